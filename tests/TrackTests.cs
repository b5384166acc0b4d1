using Host;
using UnityEngine;
using Xunit;

// The track as a function of s (TrackPath) and the level layouts the program generates at start.
[Collection("Engine")]
public class TrackTests
{
    /// <summary>
    /// Only the generated pieces are compared. Gaps, checkpoints and the micro flags are left out.
    /// </summary>
    static object[] Pieces(TrackLayout l) => new object[]
    {
        l.seed, l.leapStart, l.shape, l.plunges, l.valleys, l.sweeps, l.screws, l.ridges, l.esses, l.bends,
        l.wormholes, l.obstacleZones
    };

    /// <summary>
    /// Resets the statics a race may leave behind: an origin shift moves OriginS, and endless leaps
    /// repeat the leap. TrackPath then reads the layout from s 0.
    /// </summary>
    static void Install(TrackLayout layout, float curveScale)
    {
        TrackPath.OriginS = 0f;
        TrackPath.EndlessLeaps = false;
        TrackPath.CurveScale = curveScale;
        TrackPath.SetLayout(layout);
    }

    /// <summary>Boots the race scene and starts a race as the hub does; returns when it is Racing.</summary>
    static (ShipController ship, CheckpointManager cp) Race()
    {
        Play.Boot(Scenes.Race);
        Engine.Step();
        Play.Game.HubLaunch(0, 0, 0);
        Assert.True(Play.RunUntil("Racing", 20));
        return (Object.FindFirstObjectByType<ShipController>(), Object.FindFirstObjectByType<CheckpointManager>());
    }

    [Fact]
    public void EachLevelComesFromASeedThatPassesValidateAndTheSameSaltGivesTheSameLayout()
    {
        Engine.Reset();
        // Registration generates the levels, and each one is loaded as a resource below.
        Scenes.Register();                       // the program generates the five levels at start
        for (int i = 0; i < TrackLayoutGen.Names.Length; i++)
        {
            float len = TrackLayoutGen.LengthFor(i);
            var installed = Resources.Load<TrackLayout>("Layouts/Level" + i);
            Assert.NotNull(installed);

            var again = ScriptableObject.CreateInstance<TrackLayout>();
            int salt = TrackLayoutGen.Generate(again, i, len);
            // A negative salt would mean generation found no valid seed.
            Assert.True(salt >= 0);
            Assert.Equal(Pieces(installed), Pieces(again));

            var baked = ScriptableObject.CreateInstance<TrackLayout>();
            // Baking from the salt alone must give a layout that passes Validate, so the salt is
            // enough to rebuild a level.
            Assert.True(TrackPath.BakeInto(baked, salt, len));
            Assert.True(TrackLayoutGen.Validate(baked, len), "level " + i);

            var regen = ScriptableObject.CreateInstance<TrackLayout>();
            Assert.True(TrackLayoutGen.RegenAll(regen, i, salt, len, TrackLayoutGen.GenParams.DefaultsFor(i)));
            Assert.Equal(Pieces(installed), Pieces(regen));
        }
    }

    [Fact]
    public void AlongEveryLevelTheFrameIsOrthonormalAndContinuous()
    {
        Play.Boot(Scenes.Race);
        // Quarter-metre steps. Each bound below is tied to this spacing.
        const float ds = 0.25f;
        for (int i = 0; i < Scenes.Levels.Length; i++)
        {
            Install(Scenes.Levels[i], Play.Game.stages[i].curveScale);
            TrackPath.Frame(0f, out Vector3 p0, out Vector3 f0, out Vector3 r0, out Vector3 u0);
            for (float s = ds; s < TrackLayoutGen.LengthFor(i); s += ds)
            {
                TrackPath.Frame(s, out Vector3 p, out Vector3 f, out Vector3 r, out Vector3 u);
                string at = "level " + i + " s " + s;
                // Forward and right have unit length within 1e-3, are perpendicular, and up equals
                // forward × right within 2e-3.
                Assert.True(Mathf.Abs(f.magnitude - 1f) < 1e-3f && Mathf.Abs(r.magnitude - 1f) < 1e-3f
                    && Mathf.Abs(Vector3.Dot(f, r)) < 1e-3f && (Vector3.Cross(f, r) - u).magnitude < 2e-3f, at);
                Vector3 step = p - p0;
                // With ds = 0.25 the point moves between 0.225 and 0.375 m per step.
                Assert.True(step.magnitude > 0.9f * ds && step.magnitude < 1.5f * ds, at);
                // A dot above 0.995 keeps forward within about 5.7 degrees of the step.
                Assert.True(Vector3.Dot(step.normalized, f) > 0.995f, at);     // forward is the way the road goes
                // no jumps: under 3 degrees a quarter metre (a screw rolls about 1.5)
                Assert.True(Vector3.Dot(f0, f) > 0.9986f && Vector3.Dot(r0, r) > 0.9986f && Vector3.Dot(u0, u) > 0.9986f, at);
                p0 = p; f0 = f; r0 = r; u0 = u;
            }
        }
    }

    [Fact]
    public void WallsOpenOnlyInTheLayoutGapsOrWhereAHardBankHasSunkThem()
    {
        Engine.Reset();
        var l = ScriptableObject.CreateInstance<TrackLayout>();
        l.seed = 7;
        l.explicitMicro = true;
        l.hardBanksAnyStage = true;
        l.gaps = new[]
        {
            new TrackLayout.GapDef { start = 400f, end = 440f, side = -1 },
            new TrackLayout.GapDef { start = 600f, end = 650f, side = 1 },
            new TrackLayout.GapDef { start = 900f, end = 930f, side = 0 },   // centre: no floor, walls stay
        };
        l.sweeps = new[]
        {
            new TrackLayout.SweepDef { start = 1500f, len = 900f, arcFrac = 0.4f, hardArcFrac = 0.6f, slopeMax = 0.5f, hardRoll = 0.1f }
        };
        Install(l, 1f);
        // 1770 lies inside the sweep (1500 to 2400), where its hard arc is almost fully banked.
        Assert.True(TrackPath.HardBank01(1770f) > 0.9f);
        for (float s = 0f; s <= 2600f; s += 1f)
        {
            // Gap ends are inclusive: s = 440 is still open on the left.
            bool left = s >= 400f && s <= 440f, right = s >= 600f && s <= 650f;
            Assert.Equal(left, TrackPath.EdgeOpen(s, -1));
            Assert.Equal(right, TrackPath.EdgeOpen(s, 1));
            // A centre gap (side 0) removes only the floor; both edges stay closed.
            Assert.Equal(!(s >= 900f && s <= 930f), TrackPath.HasFloor(s));
        }
        // The ship on the hard bank sinks its walls: both sides open there, and only there.
        TrackPath.UpdateHardBankWallAnim(1770f, 2f);
        Assert.True(TrackPath.EdgeOpen(1770f, -1) && TrackPath.EdgeOpen(1770f, 1));
        // 1200 lies before the sweep and 2500 after its end at 2400, so the sinking reaches
        // neither.
        Assert.False(TrackPath.EdgeOpen(1200f, -1) || TrackPath.EdgeOpen(1200f, 1));
        Assert.False(TrackPath.EdgeOpen(2500f, -1) || TrackPath.EdgeOpen(2500f, 1));
    }

    [Fact]
    public void ALeapHasNoFloorOnlyBetweenItsRunUpAndItsLandingStrips()
    {
        Engine.Reset();
        Scenes.Register();
        foreach (var level in Scenes.Levels)
        {
            Install(level, 1f);
            float L = level.leapStart;
            Assert.True(L > 0f);
            Assert.True(TrackPath.LeapStripAt(L, out float strip));
            float takeoff = L;
            while (TrackPath.InLeapRun(takeoff)) takeoff += 1f;
            // Both the run-up and the flight are over 100 m long.
            Assert.True(takeoff - L > 100f && strip - takeoff > 100f);   // a real run-up, a real flight
            // From 300 m before the leap to 2300 m after it, the floor is missing exactly over the
            // flight.
            for (float s = L - 300f; s < L + 2300f; s += 1f)
            {
                bool flying = s >= takeoff && s < strip;
                Assert.Equal(!flying, TrackPath.HasFloor(s));
                if (flying) Assert.True(TrackPath.InLeapZone(s) && !TrackPath.OnLandingStrip(s));
            }
            Assert.True(TrackPath.OnLandingStrip(strip) && TrackPath.HasFloor(strip));
        }
    }

    [Fact]
    public void GatesStayOutOfTheLeapAndDrivingThroughOneCountsIt()
    {
        var (ship, cp) = Race();                 // the demo starts the song stage: its own gate list
        float[] list = TrackPath.Layout.checkpoints;
        float leap = TrackPath.Layout.leapStart;
        Assert.Equal(cp.totalCheckpoints, list.Length);
        bool spans = false;
        for (int k = 1; k <= list.Length; k++)
        {
            Assert.Equal(list[k - 1], cp.GateS(k));
            Assert.False(TrackPath.InLeapZone(cp.GateS(k)), "gate " + k);
            if (k > 1) Assert.True(cp.GateS(k) > cp.GateS(k - 1), "gate " + k);
            // True once two consecutive gates lie on either side of leapStart.
            spans |= k < list.Length && cp.GateS(k) < leap && cp.GateS(k + 1) > leap;
        }
        Assert.True(spans);                      // the leap lies between two gates, none inside it

        float passedAt = -1f;
        cp.OnGatePassed += (s, final) => passedAt = s;
        ship.DebugPlaceAt(cp.GateS(1) - 40f);
        Engine.SetKey(KeyCode.UpArrow, true);
        // Stops on the first frame that counts the gate. The extra frame then checks that it is
        // not counted twice.
        for (int f = 0; f < 360 && cp.Passed == 0; f++) Engine.Step();
        Engine.Step();
        Assert.Equal(1, cp.Passed);
        Assert.Equal(cp.GateS(1), passedAt);
        Assert.Equal(cp.GateS(2), cp.NextCheckpointS);
        // The timer was refilled by the gate, not left running down from the start.
        Assert.True(cp.TimeLeft > cp.timeLimit - 0.1f);   // the gate restarts the timer
        Assert.False(ship.IsDead);
    }

    [Fact]
    public void AnOriginShiftMovesTheWorldAndKeepsTheShipsDistance()
    {
        var (ship, _) = Race();
        // Just short of the point where the first origin shift happens.
        ship.DebugPlaceAt(2480f);
        Assert.Equal(0f, TrackPath.OriginS);
        float told = 0f;
        System.Action<float> listener = dz => told += dz;
        TrackPath.OnOriginShift += listener;     // as the dust, sparks and rivals listen
        Engine.SetKey(KeyCode.UpArrow, true);
        float s0 = 0f;
        Vector3 pos0 = Vector3.zero, ahead0 = TrackPath.Center(2600f);
        // The loop stops on the first frame after the shift, so s0 and pos0 hold the frame before
        // it.
        for (int f = 0; f < 600 && TrackPath.OriginS == 0f; f++)
        {
            s0 = ship.DistanceS;
            pos0 = ship.transform.position;
            Engine.Step();
        }
        TrackPath.OnOriginShift -= listener;
        Assert.Equal(2000f, TrackPath.OriginS);
        Assert.Equal(2000f, told);                                        // the world was told once
        // The distance goes on by at most one frame's travel instead of dropping by 2000.
        Assert.InRange(ship.DistanceS - s0, 0f, 2f);                     // the distance goes on
        // Position z drops by the 2000 shift, give or take one frame's travel.
        Assert.InRange(ship.transform.position.z - (pos0.z - 2000f), -2f, 2f);
        Assert.Equal(ahead0.z - 2000f, TrackPath.Center(2600f).z, 2);     // the track moved back with it
        // The ship is still within 5 m of the track centre at its distance, so world and track
        // moved together.
        Assert.True((ship.transform.position - TrackPath.Center(ship.DistanceS)).magnitude < 5f);
    }
}
