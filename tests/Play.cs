using System.IO;
using Host;
using UnityEngine;

/// <summary>Test helper: a fresh start of the program's scenes, and key presses through the player loop.</summary>
static class Play
{
    public static string Prefs;

    /// <summary>A new "process": engine reset, the host's scenes and resources, boot into scene.</summary>
    public static void Boot(string scene, bool keepPrefs = false)
    {
        Engine.Reset();
        if (!keepPrefs || Prefs == null) Prefs = Path.Combine(Path.GetTempPath(), "prefs-" + System.Guid.NewGuid() + ".txt");
        Engine.PrefsPath = Prefs;
        Scenes.Register();
        Engine.Boot(scene);
    }

    public static void Press(KeyCode key, float hold = 0.1f)
    {
        Engine.SetKey(key, true);
        Engine.Run(hold);
        Engine.SetKey(key, false);
        Engine.Step();
    }

    public static VectorRaceGame Game => Object.FindFirstObjectByType<VectorRaceGame>();

    /// <summary>Runs until the game's menu state is the given one, at most maxSeconds.</summary>
    public static bool RunUntil(string state, float maxSeconds)
    {
        float end = Time.unscaledTime + maxSeconds;
        while (Time.unscaledTime < end)
        {
            if (Game != null && Game.MenuState == state) return true;
            Engine.Step();
        }
        return Game != null && Game.MenuState == state;
    }
}
