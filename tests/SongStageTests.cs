using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

// The song stage - SongStage.Build on the shipped MIDI, and a race on it in the player loop.
[Collection("Engine")]
public class SongStageTests
{
    static byte[] Midi() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "demo_song.mid"));

    [Fact]
    public void BuildTimesThePlanByTheMidiTempoAndLaysGatesAndCoinsOnTheSong()
    {
        Play.Boot(Host.Scenes.Race);
        byte[] bytes = Midi();
        var midi = new MidiReader(bytes);
        var layout = SongStage.Build(bytes, Play.Game.ship);
        var p = SongStage.Plan;

        // A bar is four quarters of the file's tempo (138 BPM); GO comes after three bars of count-in.
        Assert.Equal(138f, midi.Bpm, 0.01f);
        Assert.Equal(midi.TickToSec(4 * midi.Division), p.barSec, 4);
        Assert.Equal(240f / 138f, p.barSec, 3);
        Assert.Equal(midi.Find("Drums").notes[0].time + 3f * p.barSec, p.goTime, 4);
        // The finish is the song's last crash cymbal.
        float lastCrash = midi.Find("Drums").notes.Where(n => n.pitch == 49 || n.pitch == 57).Max(n => n.time);
        Assert.Equal(lastCrash, p.finishTime, 4);

        bool InZone(float s, float pad) => p.exactSpans.Any(z => s >= z.x - pad && s <= z.y + pad);
        // Gates: on barlines (gateBars counts the first beat as bar 3), at least four bars apart
        // except after a zone, none in a zone; the last is the finish.
        float[] cps = layout.checkpoints;
        Assert.Equal(cps.Length, p.gateBars.Count);
        Assert.Equal(p.S(p.finishTime), cps[cps.Length - 1], 1);
        for (int i = 0; i < cps.Length - 1; i++)
        {
            Assert.Equal(p.S(p.firstBeatTime + (p.gateBars[i] - 3) * p.barSec), cps[i], 1);
            Assert.False(InZone(cps[i], 0f), $"gate {i} at {cps[i]} in a zone");
            if (i > 0 && !p.exactSpans.Any(z => z.x > cps[i - 1] && z.x < cps[i]))
                Assert.True(p.gateBars[i] - p.gateBars[i - 1] >= 4, $"gates {i - 1},{i} bars {p.gateBars[i - 1]},{p.gateBars[i]}");
        }

        // Coins: one on each melody note from two bars after GO to the finish, at the distance the
        // plan reaches at the note's time, right of centre above the melody's middle pitch, left below.
        var melody = midi.Find("Melody").notes;
        float mid = 0.5f * (melody.Min(n => n.pitch) + melody.Max(n => n.pitch));
        var window = melody.Where(n => n.time >= p.goTime + 2f * p.barSec && n.time < p.finishTime).ToList();
        var used = new HashSet<int>();
        foreach (var c in layout.coins)
        {
            int k = window.FindIndex(n => Mathf.Abs(p.S(n.time) - c.s) < 0.05f);
            Assert.True(k >= 0 && used.Add(k), $"coin at {c.s} on no note of its own");
            Assert.False(InZone(c.s, 0f));
            Assert.True(Mathf.Abs(c.latFrac) <= 0.5f);
            if (Mathf.Abs(window[k].pitch - mid) >= 2f)
                Assert.Equal(Math.Sign(window[k].pitch - mid), Math.Sign(c.latFrac));
        }
        Assert.All(window.Where(n => !InZone(p.S(n.time), 200f)), n => Assert.Contains(window.IndexOf(n), used));
        Assert.True(used.Count > 40);
    }

    [Fact]
    public void ARaceOnTheSongStageRunsOnTheSongClockAndTheArmedPilotDrives()
    {
        Play.Boot(Host.Scenes.Race);
        Play.Game.HubLaunch(0, 0, 0);                          // the demo sends the hub to the song stage
        Assert.True(Play.RunUntil("Racing", 30));
        Assert.True(SongStage.Active);
        var p = SongStage.Plan;
        var ship = Play.Game.ship;
        var src = SongClock.Source;
        // GO falls on the plan's go time, read from the playing song.
        Assert.True(src.isPlaying);
        Assert.InRange(SongClock.Time - SongStage.GoAt, 0f, 0.05f);

        SongPilot.Armed = true;                               // as F10 (dev builds) or the video does; no key held
        float clock0 = SongClock.Time, time0 = Time.unscaledTime;
        void RunTo(float songT)
        {
            while (SongClock.Time < songT)
            {
                Engine.Step();
                Assert.InRange(SongClock.Time - (float)src.timeSamples / src.clip.frequency, -0.05f, 0.05f);
            }
        }
        // The two drag bars: the ship runs to the plan's pace on the lane it started on.
        RunTo(SongStage.GoAt + 1.8f * p.barSec);
        Assert.True(SongPilot.Engaged);
        Assert.InRange(SongClock.Time - clock0, Time.unscaledTime - time0 - 0.05f, Time.unscaledTime - time0 + 0.05f);
        Assert.True(ship.DistanceS > 50f, $"ship at {ship.DistanceS}");
        Assert.InRange(ship.DistanceS - p.S(SongClock.Time), -3f, 3f);
        float lat = p.LatAt(ship.DistanceS);
        Assert.True(Mathf.Abs(lat) > 2f, $"plan line at {lat}");
        Assert.InRange(ship.Lateral, -1f, 1f);
        // Half a bar after the blend toward the plan it flies on the plan's line.
        RunTo(SongStage.GoAt + 3.5f * p.barSec);
        lat = p.LatAt(ship.DistanceS + ship.Speed * 0.12f);
        Assert.True(Mathf.Abs(lat) > 0.5f, $"plan line at {lat}");
        Assert.InRange(ship.Lateral - lat, -0.3f, 0.3f);
        Assert.InRange(ship.DistanceS - p.S(SongClock.Time), -3f, 3f);

        // A real steer takes the ship back.
        Play.Press(KeyCode.LeftArrow, 0.2f);
        Assert.False(SongPilot.Armed);
        Assert.False(SongPilot.Engaged);
    }

    [Fact]
    public void AMidiWithoutTheMelodyTrackFallsBackToARaceWithoutSong()
    {
        Play.Boot(Host.Scenes.Race);
        var game = Play.Game;
        var stage = game.stages[game.SongStageIndex];
        byte[] bytes = Midi();
        int at = Encoding.ASCII.GetString(bytes).IndexOf("Melody", StringComparison.Ordinal);
        bytes[at + 5] = (byte)'x';                            // the track is now "Melodx"
        stage.songMidi = new TextAsset(bytes);
        var errors = new List<string>();
        Engine.Logged += OnLog;
        void OnLog(string type, string msg) { if (type == "Error") errors.Add(msg); }
        try
        {
            game.HubLaunch(0, 0, 0);
            Assert.True(Play.RunUntil("Racing", 30));
        }
        finally { Engine.Logged -= OnLog; }

        Assert.Contains(errors, e => e.StartsWith("SongStage:") && e.Contains("Melody"));
        Assert.False(SongStage.Active);
        Assert.Null(SongStage.Plan);
        Assert.False(SongPilot.Armed);
        var music = UnityEngine.Object.FindFirstObjectByType<MusicPlayer>();
        Assert.Contains(music.CurrentLabel, music.trackLabels);   // the shuffle plays one of its tracks instead
        Assert.True(music.GetComponent<AudioSource>().isPlaying);
    }
}
