using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Song-stage director: builds the track (TrackLayout) and the script (SongPlan) from
/// the song's MIDI, then fires the plan's FX cues in the race and its camera views in the video.</summary>
public static class SongStage
{
    /// <summary>The plan made by the last Build (null before any).</summary>
    public static SongPlan Plan { get; private set; }

    /// <summary>A song stage is running.</summary>
    public static bool Active;

    /// <summary>Song time (s) of GO: the plan's goTime, or the skip point.</summary>
    public static float GoAt;

    /// <summary>The race started from a skip point, already at speed.</summary>
    public static bool Skipped;

    /// <summary>Race choreography: the song stage plays in the video, so rivals, boss and weapons
    /// follow the script.</summary>
    public static bool Choreo => Active && VideoDirector.Active;

    // GM notes read from the drum track.
    private const int Kick = 36, KickAlt = 35, Snare = 38, SnareAlt = 40, Clap = 39;
    private const int ClosedHat = 42, PedalHat = 44, OpenHat = 46, Crash = 49, CrashAlt = 57, Ride = 51, RideAlt = 59;

    // Three bars of countdown before GO: bar 3 (first beat) to bar 5, GO on bar 6.
    private const int CountBars = 3;
    // Leap of Faith zone: the same length as in TrackLayoutGen.
    private const float LeapSpan = 1970f;
    // The wormhole mouth is 50 m past the zone start.
    private const float WormholeMouth = 50f;
    private const float PlanDt = 0.05f;
    private const float LatStep = 5f;
    // Half width the plan's lateral is laid out on; the line keeps within half of it.
    private const float NominalHalfWidth = 8f;
    private const float LineFrac = 0.5f;
    // Lateral ramp of the line between notes: at most 0.15 m per metre.
    private const float LatSlope = 0.15f;
    private const float ZonePad = 120f;
    private const float GatePad = 60f;
    private const float MinWallGap = 30f;
    private const float CoastDecel = 6f;
    // The ship in the zones. Leap: 600 m of run toward 160 m/s at 50 m/s^2 (ShipController), the
    // flight meets the landing strips 800 m past the lip (TrackPath), then back to the top speed
    // at 70 m/s^2. Wormhole: warp at 1.6 times the top speed (35 m/s^2) from the mouth to 150 m
    // before the zone's end (WormholeRun), then down to the top speed at 28 m/s^2.
    private const float LeapRun = 600f, LeapFlight = 800f;
    private const float LeapRunSpeed = 160f, LeapRunAccel = 50f, LandingDecel = 70f;
    private const float WarpBoost = 1.6f, WarpAccel = 35f, WarpExit = 150f, ExitCoastDecel = 28f;
    // A skip that lands in a zone goes back this far before its entrance.
    private const float SkipMargin = 200f;

    private enum BarKind { Count, Groove, Drive, Break, Toms, Outro }

    private struct Section { public BarKind kind; public int b0, b1; }

    private static readonly List<Vector2> _zones = new List<Vector2>();
    private static int _fxIdx;
    private static int _viewIdx = -1;
    private static bool _viewsOn;
    private static bool _savedCockpit;

    /// <summary>Reads the MIDI (tracks "Drums" and "Melody") into Plan and returns the stage's
    /// layout. Throws on a file without those tracks.</summary>
    public static TrackLayout Build(byte[] midiBytes, ShipController ship)
    {
        Plan = null;
        var midi = new MidiReader(midiBytes);
        MidiReader.Track drums = midi.Find("Drums"), melody = midi.Find("Melody");
        if (drums == null || melody == null) throw new FormatException("MIDI: servono le tracce Drums e Melody");

        var p = new SongPlan();
        p.bpm = midi.Bpm;
        p.beatSec = 60f / p.bpm;
        // MidiReader keeps no metre: a bar is four quarters.
        p.barSec = 4f * p.beatSec;
        p.firstBeatTime = drums.notes[0].time;
        p.goTime = p.firstBeatTime + CountBars * p.barSec;
        float end = 0f;
        foreach (var tr in midi.Tracks)
            foreach (var n in tr.notes) end = Mathf.Max(end, midi.TickToSec(n.tick + n.dur));
        int nBars = Mathf.CeilToInt((end - p.firstBeatTime) / p.barSec - 0.001f);
        // The small bias keeps a note on a barline in its bar despite float rounding.
        int BarIdx(float t) => Mathf.FloorToInt((t - p.firstBeatTime) / p.barSec + 0.001f);
        float BarTime(int b) => p.firstBeatTime + b * p.barSec;

        // Drums and melody per bar.
        int[] kick = new int[nBars], snare = new int[nBars], hat = new int[nBars], tom = new int[nBars], mel = new int[nBars];
        bool[] ride = new bool[nBars];
        var crashes = new List<float>();
        var claps = new List<float>();
        var opens = new List<MidiReader.Note>();
        foreach (var n in drums.notes)
        {
            int b = BarIdx(n.time);
            if (b < 0 || b >= nBars) continue;
            switch (n.pitch)
            {
                case Kick: case KickAlt: kick[b]++; break;
                case Snare: case SnareAlt: snare[b]++; break;
                case Clap: claps.Add(n.time); break;
                case ClosedHat: case PedalHat: hat[b]++; break;
                case OpenHat: hat[b]++; opens.Add(n); break;
                case Crash: case CrashAlt: crashes.Add(n.time); break;
                case Ride: case RideAlt: ride[b] = true; break;
                case 41: case 43: case 45: case 47: case 48: case 50: tom[b]++; break; // toms
            }
        }
        foreach (var n in melody.notes)
        {
            int b = BarIdx(n.time);
            if (b >= 0 && b < nBars) mel[b]++;
        }
        // The last crash is the finish line; without crashes the song's end is.
        p.finishTime = crashes.Count > 0 ? crashes[crashes.Count - 1] : end;
        int finishBar = BarIdx(p.finishTime);
        // Toms = wormhole, no kick or snare = breakdown (the leap), 16th hats = drive.
        var kinds = new BarKind[nBars];
        for (int b = 0; b < nBars; b++)
            kinds[b] = b < CountBars ? BarKind.Count : b >= finishBar ? BarKind.Outro
                : tom[b] >= 4 ? BarKind.Toms : kick[b] + snare[b] == 0 ? BarKind.Break
                : hat[b] >= 12 ? BarKind.Drive : BarKind.Groove;
        var sections = new List<Section>();
        for (int b = 0; b < nBars; b++)
        {
            if (b == 0 || kinds[b] != kinds[b - 1]) sections.Add(new Section { kind = kinds[b], b0 = b, b1 = b + 1 });
            else { var sc = sections[sections.Count - 1]; sc.b1 = b + 1; sections[sections.Count - 1] = sc; }
        }

        // The first breakdown after GO is the leap, every tom section a wormhole.
        Section leap = default;
        var toms = new List<Section>();
        foreach (var sc in sections)
        {
            if (sc.kind == BarKind.Break && leap.b1 == 0) leap = sc;
            else if (sc.kind == BarKind.Toms) toms.Add(sc);
        }

        // Pace: toward the ship's top speed at each distance, scaled by the groove, and through
        // the zones as the ship goes there. Zones start at song times (leapT, whT).
        int nS = Mathf.CeilToInt((end - p.goTime) / PlanDt) + 1;
        p.t0 = p.goTime;
        p.dt = PlanDt;
        p.s = new float[nS];
        p.v = new float[nS];
        float[] whT = new float[toms.Count], whS = new float[toms.Count], releaseT = new float[toms.Count];
        float leapS = -1f, landT = -1f;
        void Integrate(float leapT)
        {
            float s = 0f, v = 0f;
            leapS = landT = -1f;
            for (int j = 0; j < toms.Count; j++) whS[j] = releaseT[j] = -1f;
            for (int i = 0; i < nS; i++)
            {
                p.s[i] = s;
                p.v[i] = v;
                float t = p.t0 + i * PlanDt;
                BarKind k = kinds[Mathf.Clamp(BarIdx(t), 0, nBars - 1)];
                float cap = Mathf.Min(ship.maxSpeed + s * ship.maxSpeedGain, ship.maxSpeedCap);
                // Drive bars push to 97% of the top speed, grooves cruise at 92%.
                float want = cap * (k == BarKind.Drive ? 0.97f : k == BarKind.Groove || k == BarKind.Outro ? 0.92f : 0.95f);
                float rate = want > v ? ship.accel : CoastDecel;
                if (leapT >= 0f && leapS < 0f && t >= leapT) leapS = s;
                if (leapS >= 0f && s < leapS + LeapSpan)
                {
                    float u = s - leapS;
                    if (u < LeapRun) { want = LeapRunSpeed; rate = LeapRunAccel; }
                    else if (u < LeapRun + LeapFlight) want = v;
                    else { if (landT < 0f) landT = t; rate = LandingDecel; }
                }
                for (int j = 0; j < toms.Count; j++)
                {
                    if (whS[j] < 0f && t >= whT[j]) whS[j] = s;
                    float u = whS[j] >= 0f ? s - whS[j] : -1f;
                    if (u >= WormholeMouth && u < TrackLayoutGen.WhZoneLen - WarpExit) { want = cap * WarpBoost; rate = WarpAccel; }
                    else if (u >= TrackLayoutGen.WhZoneLen - WarpExit && u < TrackLayoutGen.WhZoneLen + WarpExit)
                    {
                        // Released from the warp: coasting back down to the top speed.
                        if (releaseT[j] < 0f) releaseT[j] = t;
                        if (v > want) rate = ExitCoastDecel;
                    }
                }
                float v1 = Mathf.MoveTowards(v, want, rate * PlanDt);
                s += 0.5f * (v + v1) * PlanDt;
                v = v1;
            }
        }
        // Each zone is moved in time until its landing falls on the kick's return and the
        // warp's release on the end of the toms.
        float leapAt = leap.b1 > 0 ? BarTime(leap.b1) - 10f : -1f;
        for (int j = 0; j < toms.Count; j++) whT[j] = BarTime(toms[j].b1) - 20f;
        for (int it = 0; it < 5; it++)
        {
            Integrate(leapAt);
            if (leap.b1 > 0 && landT >= 0f) leapAt += BarTime(leap.b1) - landT;
            for (int j = 0; j < toms.Count; j++)
                if (releaseT[j] >= 0f) whT[j] += BarTime(toms[j].b1) - releaseT[j];
        }
        Integrate(leapAt);

        _zones.Clear();
        p.lipTime = p.landTime = p.releaseTime = -1f;
        if (leapS >= 0f)
        {
            p.lipTime = p.TimeAtS(leapS + LeapRun);
            p.landTime = landT;
            p.releaseTime = p.TimeAtS(leapS + LeapSpan);
            _zones.Add(new Vector2(leapS, leapS + LeapSpan));
        }
        var wormholes = new List<float>();
        float gateSpacing = 0f;
        for (int j = 0; j < toms.Count; j++)
        {
            if (whS[j] < 0f) continue;
            wormholes.Add(whS[j]);
            _zones.Add(new Vector2(whS[j], whS[j] + TrackLayoutGen.WhZoneLen));
            // One wormhole gate per bar at the warp's pace.
            if (gateSpacing <= 0f) gateSpacing = p.V(0.5f * (whT[j] + releaseT[j])) * p.barSec;
        }
        foreach (var z in _zones) p.exactSpans.Add(z);
        bool InZone(float ds, float pad)
        {
            foreach (var z in _zones) if (ds >= z.x - pad && ds <= z.y + pad) return true;
            return false;
        }

        // Lateral: the line follows the melody's pitch, on the centre in the zones.
        int lo = int.MaxValue, hi = int.MinValue;
        foreach (var n in melody.notes) { lo = Mathf.Min(lo, n.pitch); hi = Mathf.Max(hi, n.pitch); }
        float mid = 0.5f * (lo + hi), half = Mathf.Max(1f, 0.5f * (hi - lo));
        // The line leaves the start on the centre.
        var keys = new List<Vector2> { new Vector2(0f, 0f) };
        foreach (var n in melody.notes)
        {
            float ks = p.S(n.time);
            if (ks > 0f && !InZone(ks, ZonePad))
                keys.Add(new Vector2(ks, Mathf.Clamp((n.pitch - mid) / half, -1f, 1f) * LineFrac * NominalHalfWidth));
        }
        foreach (var z in _zones) { keys.Add(new Vector2(z.x - ZonePad, 0f)); keys.Add(new Vector2(z.y + ZonePad, 0f)); }
        keys.Sort((a, b) => a.x.CompareTo(b.x));
        int nL = Mathf.CeilToInt(p.S(end) / LatStep) + 1;
        p.latStep = LatStep;
        p.lat = new float[nL];
        int ki = 0;
        for (int i = 0; i < nL; i++)
        {
            float ds = i * LatStep;
            while (ki + 1 < keys.Count && keys[ki + 1].x <= ds) ki++;
            Vector2 a = keys[ki];
            if (ki + 1 >= keys.Count) { p.lat[i] = a.y; continue; }
            // Holds the note's lane, then ramps so the line reaches the next note on its onset.
            Vector2 b = keys[ki + 1];
            float ramp = Mathf.Min(b.x - a.x, Mathf.Abs(b.y - a.y) / LatSlope);
            float u = ramp > 0f ? Mathf.Clamp01((ds - (b.x - ramp)) / ramp) : 0f;
            p.lat[i] = Mathf.Lerp(a.y, b.y, u * u * (3f - 2f * u));
        }

        // Explicit micro-events.
        // Nothing in the first two bars after GO (the pilot's drag) nor past the finish.
        float liveFrom = p.goTime + 2f * p.barSec;
        bool Live(float t, float ds, float pad) => t >= liveFrom && t < p.finishTime && !InZone(ds, pad);
        var coins = new List<TrackLayout.CoinDef>();
        var boosts = new List<TrackLayout.BoostDef>();
        var pads = new List<TrackLayout.WeaponPadDef>();
        var gaps = new List<TrackLayout.GapDef>();
        int prevPitch = -1;
        for (int i = 0; i < melody.notes.Count; i++)
        {
            var n = melody.notes[i];
            float ds = p.S(n.time);
            float nEnd = midi.TickToSec(n.tick + n.dur);
            bool live = Live(n.time, ds, ZonePad);
            // A coin on every note, on the plan's line.
            if (live) coins.Add(new TrackLayout.CoinDef { s = ds, latFrac = p.LatAt(ds) / NominalHalfWidth });
            // A leap of an octave or more up, held a beat: the ship hops over the note.
            if (live && prevPitch >= 0 && n.pitch - prevPitch >= 12 && nEnd - n.time >= p.beatSec * 0.99f)
                p.hops.Add(new SongPlan.Hop { t0 = n.time, t1 = nEnd });
            prevPitch = n.pitch;
            // End of a phrase (a rest of a beat or more): weapon pad where the note stops, the
            // weapons in turn.
            bool phraseEnd = i + 1 >= melody.notes.Count || melody.notes[i + 1].time - nEnd >= p.beatSec * 0.9f;
            float padS = p.S(nEnd);
            if (phraseEnd && Live(nEnd, padS, ZonePad))
                pads.Add(new TrackLayout.WeaponPadDef { s = padS, lat = p.LatAt(padS), weapon = 1 + pads.Count % 5 });
        }
        // Crash: boost pad on the line.
        foreach (float t in crashes)
        {
            float ds = p.S(t);
            if (Live(t, ds, ZonePad)) boosts.Add(new TrackLayout.BoostDef { s = ds, lat = p.LatAt(ds), type = 0 });
        }
        // Open hat: a wall gap while it rings, on the side away from the line.
        foreach (var n in opens)
        {
            float s0 = p.S(n.time), s1 = Mathf.Max(p.S(midi.TickToSec(n.tick + n.dur)), s0 + MinWallGap);
            if (Live(n.time, s0, ZonePad) && !InZone(s1, ZonePad))
                gaps.Add(new TrackLayout.GapDef { start = s0, end = s1, side = p.LatAt(s0) >= 0f ? -1 : 1 });
        }
        // Clap: speed strip.
        foreach (float t in claps)
            if (Live(t, p.S(t), ZonePad)) p.speedStrips.Add(p.S(t));

        // Checkpoints every 4 bars and on leaving each zone; the last is the finish.
        var checkpoints = new List<float>();
        bool zoneBehind = false;
        for (int b = CountBars + 1, last = CountBars; b < finishBar; b++)
        {
            if (InZone(p.S(BarTime(b)), GatePad)) { zoneBehind = true; continue; }
            if (!zoneBehind && b - last < 4) continue;
            checkpoints.Add(p.S(BarTime(b)));
            p.gateBars.Add(b + 3);
            last = b;
            zoneBehind = false;
        }
        checkpoints.Add(p.S(p.finishTime));
        p.gateBars.Add(finishBar + 3);

        // Song cues: track FX zones, cosmetic events, camera views, storm.
        // Drive = hot rails, groove with melody = phosphor, drums without melody = dust.
        int fxKind = 0, fxFrom = 0;
        for (int b = CountBars; b <= finishBar; b++)
        {
            int kind = b == finishBar ? 0
                : kinds[b] != BarKind.Groove && kinds[b] != BarKind.Drive ? 0
                : mel[b] == 0 ? TrackFX.ScriptDust
                : kinds[b] == BarKind.Drive ? TrackFX.ScriptHotRails : TrackFX.ScriptPhosphor;
            if (kind == fxKind) continue;
            if (fxKind != 0)
                p.trackFx.Add(new SongPlan.TrackFxCue { s0 = p.S(BarTime(fxFrom)), s1 = p.S(BarTime(b)), kind = fxKind });
            fxKind = kind;
            fxFrom = b;
        }
        int cue = 0;
        foreach (var sc in sections)
        {
            float t0 = BarTime(sc.b0), t1 = BarTime(sc.b1);
            // A cosmetic event on each groove or drive section, from its first bar clear of the zones.
            int cb = sc.b0;
            while (cb < sc.b1 && InZone(p.S(BarTime(cb)), ZonePad)) cb++;
            if ((sc.kind == BarKind.Groove || sc.kind == BarKind.Drive) && cb < sc.b1)
                p.cosmetics.Add(new SongPlan.CosmeticCue
                    { t = BarTime(cb), kind = (CosmeticEvents.Kind)(cue++ % CosmeticEvents.KindCount), release = t1 });
            // The uplink request comes on the first drive section, from its first bar clear of the zones.
            if (p.uplinkT < 0f && sc.kind == BarKind.Drive && cb < sc.b1) p.uplinkT = BarTime(cb);
            SongPlan.ViewKind view = sc.kind == BarKind.Drive || sc.kind == BarKind.Toms ? SongPlan.ViewKind.Cockpit
                : sc.kind == BarKind.Break || sc.kind == BarKind.Outro ? SongPlan.ViewKind.Cinematic
                : SongPlan.ViewKind.External;
            p.views.Add(new SongPlan.ViewCue { t = t0, kind = view, subject = -1, shot = 0, end = t1 });
        }
        // Ride cymbal: a cosmic storm for as long as it plays, pushing toward the centre.
        for (int b = CountBars; b < finishBar; b++)
        {
            if (!ride[b] || ride[b - 1]) continue;
            int e = b;
            while (e < finishBar && ride[e]) e++;
            float t0 = BarTime(b), sum = 0f;
            for (int i = b; i < e; i++) sum += p.LatAt(p.S(BarTime(i)));
            p.fx.Add(new SongPlan.Fx { kind = SongPlan.FxKind.Storm, t = t0, dur = BarTime(e) - t0, dir = sum > 0f ? -1 : 1 });
        }

        var layout = ScriptableObject.CreateInstance<TrackLayout>();
        // Same song, same seed.
        uint h = 2166136261u;
        foreach (byte x in midiBytes) h = (h ^ x) * 16777619u;
        layout.seed = (int)(h & 0x7FFFFFFF);
        layout.valleys = new TrackLayout.ValleyDef[0];
        layout.plunges = new TrackLayout.PlungeDef[0];
        layout.screws = new float[0];
        layout.sweeps = new TrackLayout.SweepDef[0];
        layout.ridges = new TrackLayout.RidgeDef[0];
        layout.esses = new TrackLayout.EsseDef[0];
        layout.bends = new TrackLayout.BendDef[0];
        layout.shape = new TrackLayout.ShapeKey[0];
        layout.obstacleZones = new float[0];
        layout.wormholes = wormholes.ToArray();
        layout.wormholeGateSpacing = gateSpacing;
        layout.leapStart = leapS;
        layout.explicitMicro = true;
        layout.gaps = gaps.ToArray();
        layout.boosts = boosts.ToArray();
        layout.coins = coins.ToArray();
        layout.weaponPads = pads.ToArray();
        layout.checkpoints = checkpoints.ToArray();
        // Gates plus 1200 m of tail, as for the generated levels.
        layout.lengthS = checkpoints[checkpoints.Count - 1] + 1200f;

        _zones.Sort((a, b) => a.x.CompareTo(b.x));
        _fxIdx = 0;
        _viewIdx = -1;
        Plan = p;
        return layout;
    }

    /// <summary>Moves a requested skip time back before the entrance of the leap or of a wormhole
    /// (the song layout has no obstacle zone); 0 means no skip (a normal start).</summary>
    public static float ClampSkip(float t)
    {
        if (Plan == null || t <= Plan.goTime) return 0f;
        float s = Plan.S(t), s0 = s;
        // Zones are sorted by start and walked backwards, so a step back that lands in an
        // earlier zone is moved again.
        for (int i = _zones.Count - 1; i >= 0; i--)
            if (s > _zones[i].x - SkipMargin && s < _zones[i].y) s = _zones[i].x - SkipMargin;
        if (s == s0) return t;
        float back = Plan.TimeAtS(s);
        return back > Plan.goTime ? back : 0f;
    }

    /// <summary>After a skip: FX cues before song time t are not replayed.</summary>
    public static void SkipFxTo(float t)
    {
        _fxIdx = 0;
        while (_fxIdx < Plan.fx.Count && Plan.fx[_fxIdx].t < t) _fxIdx++;
    }

    /// <summary>The plan's FX cues, every racing frame. A storm is announced warningTime ahead,
    /// so it strikes on its cue. The plan makes no flyback cue: FlybackDamage has no trigger to
    /// call.</summary>
    public static void TickFx(CosmicStorm storm, FlybackDamage flyback)
    {
        float now = SongClock.Time;
        while (_fxIdx < Plan.fx.Count)
        {
            SongPlan.Fx f = Plan.fx[_fxIdx];
            bool isStorm = f.kind == SongPlan.FxKind.Storm;
            if (now < f.t - (isStorm && storm != null ? storm.warningTime : 0f)) break;
            _fxIdx++;
            if (isStorm && storm != null) storm.Trigger(f.dir, f.dur);
        }
    }

    /// <summary>Video: starts the plan's camera views from song time t, keeping the player's
    /// view preference aside.</summary>
    public static void StartViews(float t)
    {
        if (!_viewsOn) { _savedCockpit = ChaseCamera.CockpitPreferred; _viewsOn = true; }
        _viewIdx = -1;
        ApplyView(t);
    }

    /// <summary>Video: the view in force, every frame of countdown, race and outro.</summary>
    public static void TickView()
    {
        if (!_viewsOn || Plan == null) return;
        ApplyView(SongClock.Time);
    }

    /// <summary>Puts back the player's view preference that the plan's views changed.</summary>
    public static void RestoreViewPreference()
    {
        if (!_viewsOn) return;
        _viewsOn = false;
        ChaseCamera.CockpitPreferred = _savedCockpit;
        ChaseCamera.CinematicPreferred = false;
    }

    // The cue in force at t; once its end has passed, and before the first, the external view.
    private static void ApplyView(float t)
    {
        var views = Plan.views;
        while (_viewIdx + 1 < views.Count && views[_viewIdx + 1].t <= t) _viewIdx++;
        SongPlan.ViewKind kind = _viewIdx >= 0 && t < views[_viewIdx].end ? views[_viewIdx].kind : SongPlan.ViewKind.External;
        ChaseCamera.CockpitPreferred = kind == SongPlan.ViewKind.Cockpit;
        ChaseCamera.CinematicPreferred = kind == SongPlan.ViewKind.Cinematic;
    }
}
