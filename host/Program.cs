using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// The start: does what Unity does for the game (hooks, scenes, the player loop at a fixed step),
    /// with input from the command line, and prints what the game does.
    /// </summary>
    public static class Program
    {
        const string Usage =
            "usage: Host [--seconds N] [--scene Splash|VectrexRace] [--keys t:Key[+hold],...] [--script file]\n" +
            "            [--shot t:file.svg]... [--wav file.wav] [--prefs file] [--data dir] [--pad] [--quiet]";

        /// <summary>
        /// Unknown arguments exit with code 2 before any scene is built, so a mistyped option never
        /// starts a run.
        /// </summary>
        public static int Main(string[] args)
        {
            float seconds = 30f;
            string scene = Scenes.Splash, wav = null;
            var presses = new List<(float t, string key, float value, float hold)>();
            var shots = new List<(float t, string file)>();
            bool quiet = false, pad = false;
            Engine.PrefsPath = "playerprefs.txt";
            for (int i = 0; i < args.Length; i++)
            {
                // v is the next argument, or null when a is the last one; every option that takes
                // a value also skips it with i++.
                string a = args[i], v = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--seconds": seconds = F(v); i++; break;
                    case "--scene": scene = v; i++; break;
                    case "--keys": ParseKeys(v.Split(','), presses); i++; break;
                    case "--script": ParseKeys(File.ReadAllLines(v), presses); i++; break;
                    case "--shot": shots.Add((F(v.Substring(0, v.IndexOf(':'))), v.Substring(v.IndexOf(':') + 1))); i++; break;
                    case "--wav": wav = v; i++; break;
                    case "--prefs": Engine.PrefsPath = v; i++; break;
                    case "--data": Engine.DataPath = v; i++; break;
                    case "--quiet": quiet = true; break;
                    case "--pad": pad = true; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
            }

            // Hooked before Engine.Boot so that messages logged while the first scene starts are
            // printed too.
            if (!quiet) Engine.Logged += (type, msg) => Console.WriteLine($"{Time.unscaledTime,7:F2} [{type}] {msg}");
            var audio = wav != null ? new List<float>() : null;
            if (audio != null) Engine.AudioMixed += frame => audio.AddRange(frame);
            // Only a change of MenuState is printed. Because state starts null, the first frame
            // that has a game prints its state.
            string state = null;
            Engine.FrameEnded += () =>
            {
                var game = Object.FindFirstObjectByType<VectorRaceGame>();
                if (game != null && game.MenuState != state)
                {
                    state = game.MenuState;
                    Console.WriteLine($"{Time.unscaledTime,7:F2} state {state}");
                }
            };

            Scenes.Register();
            Engine.Boot(scene);
            // a gamepad inside SDL, read by the input library's SDL2 layer like a real one
            int padId = pad ? Rewired.VirtualJoystick.Attach("Virtual Pad") : -1;
            if (pad) Console.WriteLine(padId >= 0 ? "pad attached" : "pad: SDL2 refused the virtual joystick");
            // Runs until the unscaled clock reaches --seconds; Engine.Step is what moves that
            // clock.
            while (Time.unscaledTime < seconds)
            {
                float t = Time.unscaledTime;
                // a key is held while any of its presses is on, so a later press of the same key cannot release an earlier one
                foreach (var k in presses.Select(p => p.key).Distinct())
                {
                    // A press is on from its start time up to, but not including, start + hold. A
                    // press at 2.5 with a hold of 0.1 is on for 2.5 <= t < 2.6.
                    var on = presses.Where(p => p.key == k && t >= p.t && t < p.t + p.hold).ToList();
                    // Names were already checked in ParseKeys, so this parse does not fail. Pad
                    // presses are dropped when no pad is attached (padId is -1). A pad element
                    // takes the value of its first active press.
                    if (!k.StartsWith("Pad.")) Engine.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), k), on.Count > 0);
                    else if (padId >= 0) SetPad(padId, k.Substring(4), on.Count > 0 ? on[0].value : 0f);
                }
                Engine.Step();
                // A shot is written in the one step whose interval (t, new time] holds its time,
                // so each file is written at most once.
                foreach (var s in shots.Where(s => s.t <= Time.unscaledTime && s.t > t)) Svg.Write(s.file);
            }
            if (wav != null) Wav.Write(wav, audio, AudioSettings.outputSampleRate);
            PrintFigures();
            return 0;
        }

        /// <summary>
        /// The invariant culture makes "2.5" parse the same under any system locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // "2.5:Return" presses Return at 2.5 s for 0.1 s; "4:UpArrow+1.5" holds it 1.5 s; with --pad,
        // "4:Pad.A+0.5" holds the pad's A button and "5:Pad.LeftStickX=-0.8+2" holds its stick at -0.8 (GamepadLayout names).
        static void ParseKeys(IEnumerable<string> items, List<(float, string, float, float)> into)
        {
            // Blank lines and lines starting with # are skipped, so a --script file can hold
            // comments.
            foreach (string raw in items)
            {
                string item = raw.Trim();
                if (item.Length == 0 || item.StartsWith("#")) continue;
                int colon = item.IndexOf(':');
                string keyPart = item.Substring(colon + 1);
                float hold = 0.1f, value = 1f;
                // The hold is split off before the value. "5:Pad.LeftStickX=-0.8+2" first gives
                // hold 2, then value -0.8. The minus sign is not a '+', so it stays part of the
                // value.
                int plus = keyPart.LastIndexOf('+');
                if (plus > 0) { hold = F(keyPart.Substring(plus + 1)); keyPart = keyPart.Substring(0, plus); }
                int eq = keyPart.IndexOf('=');
                if (eq > 0) { value = F(keyPart.Substring(eq + 1)); keyPart = keyPart.Substring(0, eq); }
                if (!keyPart.StartsWith("Pad.")) Enum.Parse(typeof(KeyCode), keyPart); // a wrong name fails here, not mid-run
                into.Add((F(item.Substring(0, colon)), keyPart, value, hold));
            }
        }

        static void SetPad(int id, string element, float value)
        {
            // element must name a static field of GamepadLayout, and that field's value is the
            // element index.
            int index = (int)typeof(Rewired.GamepadLayout).GetField(element).GetValue(null);
            // The six names listed here are axes and take the float as given. Every other element
            // is a button, pressed for any nonzero value.
            if (Array.IndexOf(new[] { "LeftStickX", "LeftStickY", "RightStickX", "RightStickY", "LeftTrigger", "RightTrigger" }, element) >= 0)
                Rewired.VirtualJoystick.SetAxis(id, index, value);
            else Rewired.VirtualJoystick.SetButton(id, index, value != 0f);
        }

        /// <summary>
        /// Summary printed after the run. The rank line appears only when an OpponentManager
        /// exists.
        /// </summary>
        static void PrintFigures()
        {
            var game = Object.FindFirstObjectByType<VectorRaceGame>();
            if (game != null)
            {
                Console.WriteLine($"state {game.MenuState}");
                Console.WriteLine($"distance {game.ship.DistanceS:F0} m");
                Console.WriteLine($"score {(int)game.ship.Score}");
                var opp = Object.FindFirstObjectByType<OpponentManager>();
                if (opp != null) Console.WriteLine($"rank {opp.PlayerRank}");
            }
            Console.WriteLine("high scores " + string.Join(" ", HiScores.Load()));
        }
    }

    /// <summary>Stands in for the renderer: the visible beam meshes' segments, projected through the main camera.</summary>
    public static class Svg
    {
        public static void Write(string file)
        {
            Camera cam = Camera.main;
            int w = Engine.ScreenWidth, h = Engine.ScreenHeight;
            var sb = new StringBuilder();
            sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{w}\" height=\"{h}\"><rect width=\"100%\" height=\"100%\" fill=\"black\"/>\n");
            foreach (var beams in Object.FindObjectsByType<BeamMesh>(FindObjectsSortMode.None))
            {
                var filter = beams.GetComponent<MeshFilter>();
                // Skips beams the camera would not draw: inactive objects, layers outside the
                // culling mask, and objects without a mesh.
                if (cam == null || !beams.gameObject.activeInHierarchy || (cam.cullingMask & (1 << beams.gameObject.layer)) == 0
                    || filter == null || filter.sharedMesh == null) continue;
                Vector3[] v = filter.sharedMesh.vertices;
                Color[] c = filter.sharedMesh.colors;
                // Indices of submesh 0 are read in pairs as line segments. A trailing odd index is
                // ignored.
                int[] idx = filter.sharedMesh.GetIndices(0);
                for (int i = 0; i + 1 < idx.Length; i += 2)
                {
                    Vector3 a = cam.WorldToViewportPoint(beams.transform.TransformPoint(v[idx[i]]));
                    Vector3 b = cam.WorldToViewportPoint(beams.transform.TransformPoint(v[idx[i + 1]]));
                    // A segment with either end at or behind the near plane is dropped whole, not
                    // clipped.
                    if (a.z <= cam.nearClipPlane || b.z <= cam.nearClipPlane) continue;
                    // Each segment takes its first vertex's colour, or white when the mesh has no
                    // colours for it.
                    Color col = c.Length > idx[i] ? c[idx[i]] : Color.white;
                    // This string closes the stroke attribute's quote itself and opens
                    // stroke-opacity. It only works when inserted into stroke="{4}" below.
                    string stroke = string.Format(CultureInfo.InvariantCulture, "rgb({0},{1},{2})\" stroke-opacity=\"{3:F2}",
                        (int)(Mathf.Clamp01(col.r) * 255), (int)(Mathf.Clamp01(col.g) * 255), (int)(Mathf.Clamp01(col.b) * 255), Mathf.Clamp01(col.a));
                    // Viewport y grows upward while SVG y grows downward, hence 1 - y.
                    sb.AppendFormat(CultureInfo.InvariantCulture, "<line x1=\"{0:F1}\" y1=\"{1:F1}\" x2=\"{2:F1}\" y2=\"{3:F1}\" stroke=\"{4}\" stroke-linecap=\"round\"/>\n",
                        a.x * w, (1 - a.y) * h, b.x * w, (1 - b.y) * h, stroke);
                }
            }
            sb.Append("</svg>\n");
            File.WriteAllText(file, sb.ToString());
        }
    }

    /// <summary>Stands in for the sound device: the mixed filter output as 16-bit stereo PCM.</summary>
    public static class Wav
    {
        public static void Write(string file, List<float> samples, int rate)
        {
            using var w = new BinaryWriter(File.Create(file));
            // The RIFF size is 36 header bytes plus 2 bytes per sample.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Count * 2);
            // fmt chunk: 16 bytes long, PCM format 1, 2 channels. Samples are written in list
            // order, so the list must already alternate left and right.
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
            // Byte rate is rate * 4, since each frame is 2 channels of 2 bytes; 48000 Hz gives
            // 192000. Block align is 4 and depth is 16 bits.
            w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Count * 2);
            // Clamped before scaling, so -1 maps to -32767 and out-of-range samples do not wrap.
            foreach (float s in samples) w.Write((short)(Mathf.Clamp(s, -1f, 1f) * 32767));
        }
    }
}
