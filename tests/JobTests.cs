using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The jobs the key scripts (host/scripts) play, on the program's race scene with the splash skipped.
[Collection("Engine")]
public class JobTests
{
    // The scripts count from the program's start: the splash is skipped at 1 s and the hangar opens
    // at 1.9 s, where a Play.Boot(Host.Scenes.Race) starts.
    const float HangarOpens = 1.9f;
    static readonly List<(float t, KeyCode key, float hold)> Keys = new List<(float, KeyCode, float)>();

    /// <summary>Script lines ("t:Key[+hold]", in script time), played as the program plays --script.</summary>
    static void Script(params string[] lines)
    {
        Keys.Clear();
        foreach (string line in lines)
        {
            string[] p = line.Split(':', '+');
            Keys.Add((float.Parse(p[0], CultureInfo.InvariantCulture) - HangarOpens, Enum.Parse<KeyCode>(p[1]),
                p.Length > 2 ? float.Parse(p[2], CultureInfo.InvariantCulture) : 0.1f));
        }
    }

    /// <summary>Steps the player loop to script time t, each key held while one of its presses is on.</summary>
    static void RunTo(float t)
    {
        while (Time.unscaledTime < t - HangarOpens)
        {
            float now = Time.unscaledTime;
            foreach (var k in Keys.Select(p => p.key).Distinct())
                Engine.SetKey(k, Keys.Any(p => p.key == k && now >= p.t && now < p.t + p.hold));
            Engine.Step();
        }
    }

    /// <summary>Segments in the hangar's overlay drawn in the demo message's red at full brightness.</summary>
    static int DemoRedSegments()
    {
        var ov = Object.FindObjectsByType<BeamMesh>(FindObjectsSortMode.None).First(b => b.name == "HubOverlayBeams");
        return ov.GetComponent<MeshFilter>().sharedMesh.colors.Count(c => c.Equals(new Color(1f, 0.42f, 0.35f, 1f))) / 2;
    }

    /// <summary>The segments VectorFont writes for a text.</summary>
    internal static int TextSegments(string text)
    {
        var b = BeamMesh.Create("probe", new GameObject("probe").transform, null);
        VectorFont.Draw(b, text, 0f, 0f, 1f, 1f, 1.55f, 0.45f, Color.white);
        b.Apply();
        int n = b.GetComponent<MeshFilter>().sharedMesh.vertices.Length / 2;
        Object.Destroy(b.transform.parent.gameObject);
        return n;
    }

    [Fact]
    public void TheHubRefusesTheLockedShipAndStageAndTheDockLaunchesTheSongStage()
    {
        Play.Boot(Host.Scenes.Race);
        Script("3.35:UpArrow+1.3", "5.15:Return", "5.85:RightArrow", "6.35:Return", "6.85:Mouse1", "7.35:Return",
            "8.05:LeftArrow", "8.55:Return", "9.15:E+0.39", "9.75:UpArrow+1.3", "11.55:Return", "12.15:RightArrow",
            "12.55:Return", "13.05:LeftArrow", "13.55:Return", "14.05:LeftArrow+1", "15.15:UpArrow+3.5");
        RunTo(6.45f);                                             // ship 1 at the pedestal: refused
        Assert.Equal(TextSegments("DEMO VERSION - BULLET ONLY"), DemoRedSegments());
        RunTo(12.65f);                                            // the next stage at the table: refused
        Assert.Equal(TextSegments("DEMO VERSION - ALGENIB ONLY"), DemoRedSegments());
        Assert.Equal("Title", Play.Game.MenuState);

        RunTo(18.65f);                                            // ship 0 and ALGENIB locked, into the dock
        Assert.Equal("Title", Play.Game.MenuState);
        Assert.True(Play.RunUntil("Countdown", 5));
        Assert.True(Play.RunUntil("Racing", 10));
        Assert.Equal(0, Play.Game.VehSel);
        Assert.Equal("ALGENIB", VectorRaceGame.CurrentStageName);
        Assert.True(SongStage.Active);
    }

    [Fact]
    public void AFinishedRaceEntersItsScoreAtTheTopOfTheTable()
    {
        Play.Boot(Host.Scenes.Race);
        var midi = new MidiReader(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "demo_song.mid")));
        float finish = midi.Find("Drums").notes.Where(n => n.pitch == 49 || n.pitch == 57).Max(n => n.time);
        Play.Game.songSkipTo = finish - 3f * 240f / midi.Bpm;     // three bars before the last gate
        Play.Game.HubLaunch(0, 0, 0);
        Assert.True(Play.RunUntil("Racing", 20));
        Play.Press(KeyCode.F10);                                  // the song pilot drives (a development build)
        Assert.True(SongPilot.Armed);
        Assert.True(Play.RunUntil("Outro", 10));
        Assert.True(Play.RunUntil("Finish", 10));
        int score = Mathf.FloorToInt(Play.Game.ship.Score);
        Assert.True(score > 0);
        Assert.Equal(new int[HiScores.Count], HiScores.Load());
        Engine.Run(6.5f);                                         // the score goes into the table at 6 s
        Assert.Equal(score, HiScores.Load()[0]);
        Assert.Equal(0, HiScores.Load()[1]);
        Play.Press(KeyCode.Return);                               // confirm on the score: back to the hangar
        Assert.Equal("Title", Play.Game.MenuState);
    }

    [Fact]
    public void AfterADeathRetryRestartsTheRaceAndHangarGoesBackToTheHangar()
    {
        Play.Boot(Host.Scenes.Race);
        Play.Game.HubLaunch(0, 0, 0);
        Assert.True(Play.RunUntil("Racing", 20));
        Assert.True(Play.RunUntil("GameOver", 15));               // no throttle: the gate timer runs out
        Assert.Equal(ShipController.DeathCause.Timeout, Play.Game.ship.LastDeathCause);
        Engine.Run(3f);                                           // the menu opens after the explosion
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.UpArrow);
        Play.Press(KeyCode.Return);                               // RETRY
        Assert.Equal("Countdown", Play.Game.MenuState);
        Assert.True(Play.RunUntil("Racing", 10));
        Assert.True(Play.RunUntil("GameOver", 15));
        Engine.Run(3f);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                               // HANGAR
        Assert.Equal("Title", Play.Game.MenuState);
        Engine.Run(1f);
        Assert.Equal("Title", Play.Game.MenuState);
    }

    [Fact]
    public void PauseFreezesTheRaceResumeGoesOnAndQuitReturnsToTheHangar()
    {
        Play.Boot(Host.Scenes.Race);
        Play.Game.HubLaunch(0, 0, 0);
        Assert.True(Play.RunUntil("Racing", 20));
        var ship = Play.Game.ship;
        Engine.SetKey(KeyCode.UpArrow, true);
        Engine.Run(2f);
        Play.Press(KeyCode.Escape);
        Assert.Equal("Paused", Play.Game.MenuState);
        float s = ship.DistanceS;
        Engine.Run(1f);
        Assert.Equal(s, ship.DistanceS);                          // throttle held, the race stands still
        Play.Press(KeyCode.Return);                               // RESUME
        Assert.Equal("Racing", Play.Game.MenuState);
        Engine.Run(1f);
        Assert.True(ship.DistanceS > s + 10f, $"ship at {ship.DistanceS}");
        Engine.SetKey(KeyCode.UpArrow, false);
        Play.Press(KeyCode.Escape);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                               // HANGAR
        Assert.Equal("Title", Play.Game.MenuState);
        Assert.Equal(1f, Time.timeScale);
    }

    [Fact]
    public void AnOptionChangedInTheMenuIsFoundAgainAtTheNextStart()
    {
        Play.Boot(Host.Scenes.Race);
        Engine.Run(1f);
        Play.Press(KeyCode.Escape);                               // the hangar's pause
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                               // OPTIONS
        Assert.Equal("Options", Play.Game.MenuState);
        Play.Press(KeyCode.LeftArrow);                            // music volume 1 -> 0.95
        for (int i = 0; i < 5; i++) Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                               // vector intensity HIGH
        for (int i = 0; i < 4; i++) Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);                               // BACK: saved
        Assert.Equal("Paused", Play.Game.MenuState);

        // A new process: the settings are read again from the same prefs file.
        typeof(GameSettings).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        GameSettings.musicVolume = 1f;
        GameSettings.vectorHigh = false;
        Play.Boot(Host.Scenes.Race, keepPrefs: true);
        Engine.Step();
        Assert.Equal(0.95f, GameSettings.musicVolume);
        Assert.True(GameSettings.vectorHigh);
        Assert.False(GameSettings.noImpactDamage);
        GameSettings.musicVolume = 1f;                            // the next tests start from the defaults
        GameSettings.vectorHigh = false;
    }
}
