using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The pilot profile, music and synth audio jobs on the program's scenes.
[Collection("Engine")]
public class MediaJobTests
{
    /// <summary>
    /// An empty buffer gives 0 instead of NaN from a division by zero. Squares are summed as
    /// doubles, so { 0.5, -0.5 } gives 0.5.
    /// </summary>
    static float Rms(float[] a) => a.Length == 0 ? 0f : (float)Math.Sqrt(a.Sum(x => (double)x * x) / a.Length);

    /// <summary>Pause, down twice to HANGAR, confirm: back to the hangar.</summary>
    static void QuitToHangar()
    {
        Play.Press(KeyCode.Escape);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.DownArrow);
        Play.Press(KeyCode.Return);
        Assert.Equal("Title", Play.Game.MenuState);
    }

    [Fact]
    public void PilotaTxtIsWrittenAtTheFirstRaceStartAndItsKeysChangeTheShipAtTheNext()
    {
        // A fresh folder per run, so no pilota.txt is left over from an earlier run. The file sits
        // beside Data, one level above Engine.DataPath.
        string dir = Path.Combine(Path.GetTempPath(), "pilot-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        string file = Path.Combine(dir, "pilota.txt");
        Engine.DataPath = Path.Combine(dir, "Data");
        try
        {
            Play.Boot(Host.Scenes.Race);
            Play.Game.HubLaunch(0, 0, 0);
            Assert.True(Play.RunUntil("Countdown", 5));
            Assert.Contains("attivo = 0", File.ReadAllText(file));  // the template, inactive
            Assert.False(PilotProfile.Active);
            // The same ship object is checked after the relaunch, so the trip through the hangar
            // must keep it.
            var ship = Play.Game.ship;
            float stock = ship.MaxSpeedUnboosted;
            Assert.True(Play.RunUntil("Racing", 15));
            QuitToHangar();

            // Written between races: the keys must be read at the next race start, not at the
            // first one.
            File.WriteAllText(file, "attivo = 1\nnome = ace\ntop_speed = 1.5\n");
            Play.Game.HubLaunch(0, 0, 0);
            Assert.True(Play.RunUntil("Countdown", 5));
            Assert.True(PilotProfile.Active);
            Assert.Equal("ACE", PilotProfile.Nome);
            Assert.Equal(0f, ship.DistanceS);
            // The profile scales the stock value. A stock top speed of 100 becomes 150.
            Assert.Equal(stock * 1.5f, ship.MaxSpeedUnboosted, 3);
            Assert.Equal(stock * 1.5f, ship.MaxSpeedNow, 3);
        }
        finally
        {
            // Later tests in the Engine collection would otherwise read a folder that the next
            // line deletes.
            Engine.DataPath = ".";
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void TheSongStartsOnTheDspClockAfterTheCountdownAndFadesOutWhenTheRaceIsQuit()
    {
        Play.Boot(Host.Scenes.Race);
        Play.Game.HubLaunch(0, 0, 0);
        // One frame, so the music player exists and has scheduled the clip.
        Engine.Step();
        var music = Object.FindFirstObjectByType<MusicPlayer>();
        var src = music.GetComponent<AudioSource>();
        Assert.Equal("VECTOR HEART", music.CurrentLabel);
        Assert.Equal("demo_song", src.clip.name);
        Assert.True(SongClock.Running);
        Assert.False(src.isPlaying);                              // scheduled, not yet playing
        float before = SongClock.Time;
        // The start is scheduled more than a second ahead, so the clock reads negative through the
        // countdown.
        Assert.True(before < -1f, $"clock {before}");
        // The 10 s cap ends the loop if the clip never starts.
        while (!src.isPlaying && Time.unscaledTime < 10f)
        {
            Assert.True(AudioSettings.dspTime < SongClock.DspStart);
            Assert.True(SongClock.Time >= before);               // the countdown runs up towards 0
            before = SongClock.Time;
            Engine.Step();
        }
        Assert.True(src.isPlaying);
        Assert.True(AudioSettings.dspTime >= SongClock.DspStart);
        Engine.Run(1f);
        // Samples over rate gives seconds: 44100 samples at 44100 Hz is 1 s.
        float played = src.timeSamples / (float)src.clip.frequency;
        Assert.InRange(played, 0.95f, 1.05f);                     // the clip's cursor runs with the clock
        Assert.InRange(SongClock.Time, played - 0.05f, played + 0.05f);

        Assert.True(Play.RunUntil("Racing", 15));
        float full = src.volume;
        Assert.True(full > 0f);
        QuitToHangar();
        // The fade outlasts 0.6 s and ends within 1.5 s of the quit.
        Engine.Run(0.6f);
        Assert.True(src.isPlaying);
        Assert.InRange(src.volume, full * 0.2f, full * 0.8f);     // fading, not cut
        Engine.Run(0.9f);
        Assert.False(src.isPlaying);
        Assert.Equal(0f, src.volume);
    }

    [Fact]
    public void TheSplashSoundsWhileItDrawsAndTheRobotSaysGetReadyAtTheRaceStart()
    {
        Play.Boot(Host.Scenes.Splash);
        var quiet = new List<float>();
        var stroke = new List<float>();
        Action<float[]> splash = a =>
        {
            // Frames between 0.38 and 0.5 s and after 0.85 s are left out, so the edges of the
            // stroke count for neither list.
            if (Time.unscaledTime < 0.38f) quiet.Add(Rms(a));           // before the bar is traced
            else if (Time.unscaledTime > 0.5f && Time.unscaledTime < 0.85f) stroke.Add(Rms(a));
        };
        Engine.AudioMixed += splash;
        try { Engine.Run(1f); }
        finally { Engine.AudioMixed -= splash; }
        Assert.All(quiet, r => Assert.Equal(0f, r));
        Assert.True(stroke.Min() > 0.02f, $"splash rms {stroke.Min()}");
        Assert.True(Play.RunUntil("Title", 8));                   // the splash loads the race scene

        float sfx = GameSettings.sfxVolume;
        // Restored in the finally block, because the setting outlives this test.
        GameSettings.sfxVolume = 0f;                              // effects off: only the voice sounds
        try
        {
            Play.Game.HubLaunch(0, 0, 0);
            var before = new List<float>();
            // Duck01 leaves 0 when the voice starts. The 20 s cap stops the loop if it never does.
            while (RobotVoice.Duck01 == 0f && Time.unscaledTime < 20f)
            {
                Engine.Step();
                before.Add(Rms(Engine.FrameAudio));
            }
            Assert.Equal("Countdown", Play.Game.MenuState);
            // The frame count is read at 60 a second, so more than one second of silence comes
            // before the voice.
            Assert.True(before.Count > 60);
            Assert.All(before.Take(before.Count - 1), r => Assert.Equal(0f, r));
            // The frame that raised Duck01 already carries the voice, so it moves to the speech
            // list.
            var speech = new List<float> { before.Last() };
            while (RobotVoice.Duck01 > 0f)
            {
                Engine.Step();
                speech.Add(Rms(Engine.FrameAudio));
            }
            // 30 to 90 frames at 60 a second.
            Assert.InRange(speech.Count / 60f, 0.5f, 1.5f);       // GET READY
            Assert.True(speech.Average() > 0.05f, $"voice rms {speech.Average()}");
            Engine.Run(0.2f);
            Assert.Equal(0f, Rms(Engine.FrameAudio));             // the line is over
        }
        finally { GameSettings.sfxVolume = sfx; }
    }
}
