using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The race scene's classes, run in the player loop from a hub launch of the real race scene.
[Collection("Engine")]
public class RaceTests
{
    /// <summary>The race scene as the program loads it, started from the hangar, at the green light.</summary>
    static (ShipController ship, OpponentManager rivals) StartRace()
    {
        Play.Boot(Host.Scenes.Race);
        Play.Game.HubLaunch(0, 0, 0);
        Assert.True(Play.RunUntil("Racing", 20));
        return (Play.Game.ship, OpponentManager.Instance);
    }

    /// <summary>
    /// Holds the throttle and steers with Left/Right toward a lateral line (m, + = right) for that
    /// long, or until done says so; the steer keys chase a lateral speed that closes the gap.
    /// </summary>
    static void Drive(ShipController ship, float lat, float seconds, System.Func<bool> done = null)
        => Drive(ship, () => lat, seconds, done);

    /// <summary>As Drive, toward a lateral line that moves (read each frame).</summary>
    static void Drive(ShipController ship, System.Func<float> lat, float seconds, System.Func<bool> done = null)
    {
        Engine.SetKey(KeyCode.UpArrow, true);
        float end = Time.unscaledTime + seconds, prev = ship.Lateral;
        while (Time.unscaledTime < end && (done == null || !done()))
        {
            float vel = (ship.Lateral - prev) / Engine.FixedStep, want = Mathf.Clamp((lat() - ship.Lateral) * 6f, -12f, 12f);
            prev = ship.Lateral;
            Engine.SetKey(KeyCode.LeftArrow, vel > want + 0.5f);
            Engine.SetKey(KeyCode.RightArrow, vel < want - 0.5f);
            Engine.Step();
        }
        Engine.SetKey(KeyCode.LeftArrow, false);
        Engine.SetKey(KeyCode.RightArrow, false);
    }

    [Fact]
    public void RivalsAdvanceAndTheStandingsRankThemWithThePlayer()
    {
        var (ship, om) = StartRace();
        Assert.Equal(4, om.All.Count);
        Assert.Equal(5, om.PlayerRank);                       // the player starts behind the grid
        float[] grid = om.All.Select(o => o.s).ToArray();

        Drive(ship, 2f, 10f, () => om.PlayerRank < 5);        // the player passes a rival, right of centre
        Assert.True(om.PlayerRank < 5, "the player passed no rival");
        Drive(ship, 0f, 2f);
        for (int i = 0; i < 4; i++) Assert.True(om.All[i].s > grid[i] + 100f, $"rival {i} at {om.All[i].s}");
        Assert.Equal(om.All.Count(o => o.s > ship.DistanceS) + 1, om.PlayerRank);

        om.FinishRace();                                      // as the outro does at the last gate
        Assert.Equal(5, om.Board.Count);
        Assert.Equal(1, om.Board.Count(r => r.player));
        Assert.True(om.Board[om.PlayerRank - 1].player);
        var byDistance = om.All.OrderByDescending(o => o.s).Select(o => o.col).ToList();
        Assert.Equal(byDistance, om.Board.Where(r => !r.player).Select(r => r.col).ToList());
        Assert.All(om.Board, r => Assert.Null(r.dnfCause));
    }

    [Fact]
    public void APickedUpMissileLocksFiresAndDestroysARival()
    {
        var (ship, om) = StartRace();
        var weapons = WeaponManager.Instance;
        var outs = new List<string>();
        om.OnRivalOut += outs.Add;
        Drive(ship, 0f, 3f);
        weapons.GiveBossReward();                             // the game's own pickup of a missile
        Assert.Equal(WeaponType.Missile, weapons.PlayerWeapon);
        Drive(ship, 0f, 0.7f);
        Assert.True(weapons.Locked);
        float score = ship.Score;

        Engine.SetKey(KeyCode.Space, true);                   // fire
        Engine.Step();
        Engine.SetKey(KeyCode.Space, false);
        Assert.Equal(WeaponType.None, weapons.PlayerWeapon);
        Drive(ship, 0f, 3f, () => outs.Count > 0);

        Assert.Single(outs);
        Assert.EndsWith(" DESTROYED", outs[0]);
        Assert.True(ship.Score - score >= weapons.rivalKillScore, $"score {score} -> {ship.Score}");
        Drive(ship, 0f, 2f);                                  // the blast plays, the rival is gone
        Assert.Equal(1, om.All.Count(o => o.deadT > 0f));
        om.FinishRace();
        Assert.Equal("DESTROYED", om.Board[4].dnfCause);
    }

    [Fact]
    public void FlyingThroughTheCoinsScoresEachCoin()
    {
        // The demo's song stage lays its coins on the melody's line (Layout.coins, lateral =
        // latFrac * HalfWidth, as CoinManager places them); steering onto each in turn over the
        // first 300 m takes every one, 100 points at once.
        var (ship, _) = StartRace();
        var coins = TrackPath.Layout.coins.Where(c => c.s < 300f).ToArray();
        Assert.True(coins.Length >= 5, $"{coins.Length} coins");
        float last = ship.Score;
        int picked = 0;
        Drive(ship, () =>
        {
            var next = coins.FirstOrDefault(c => c.s > ship.DistanceS, coins[coins.Length - 1]);
            return next.latFrac * TrackPath.HalfWidth(next.s);
        }, 20f, () =>
        {
            if (ship.Score - last >= 100f) picked++;          // a coin is worth 100 at once
            last = ship.Score;
            return ship.DistanceS > 305f;
        });
        Assert.True(ship.DistanceS > 305f, $"ship at {ship.DistanceS}");
        Assert.Equal(coins.Length, picked);
    }

    [Fact]
    public void HittingTheWallCostsShieldAndAtZeroShieldTheShipExplodes()
    {
        var (ship, _) = StartRace();                         // the rivals' grid is ahead: no contact
        int exploded = 0;
        ship.OnExploded += () => exploded++;
        Engine.SetKey(KeyCode.UpArrow, true);
        Engine.SetKey(KeyCode.LeftArrow, true);               // hard left into the wall
        for (int i = 0; i < 180 && ship.Shield01 >= 0.95f; i++) Engine.Step();
        Assert.True(ship.Shield01 < 0.95f, $"shield {ship.Shield01}");
        Assert.True(ship.Lateral < -TrackPath.HalfWidth(ship.DistanceS), $"lateral {ship.Lateral}");
        Assert.False(ship.IsDead);

        ship.shield = 0.05f;                                  // a worn ship: the scrape takes the rest
        for (int i = 0; i < 180 && !ship.IsDead; i++) Engine.Step();
        Assert.Equal(1, exploded);
        Assert.Equal(ShipController.DeathCause.Destroyed, ship.LastDeathCause);
        Assert.Equal("GameOver", Play.Game.MenuState);
    }
}
