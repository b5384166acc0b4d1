using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// The splash draws its logo into a BeamMesh and then loads the race scene; the stroke
// font has a glyph for every character of the game's text, and Measure fits what Draw lays out.
[Collection("Engine")]
public class SplashTests
{
    [Fact]
    public void SplashDrawsItsLogoThenLoadsTheRaceScene()
    {
        Play.Boot(Host.Scenes.Splash);
        var splash = Object.FindFirstObjectByType<ThetaSplash>();
        Engine.Run(3f);   // the θ is traced (by 1.45 s), THETA and DIVISION are written (from 1.35 s)
        var beams = Object.FindFirstObjectByType<BeamMesh>();
        Mesh mesh = beams.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(MeshTopology.Lines, mesh.GetTopology(0));
        Vector3[] seg = Segments(beams);

        // The letters stand where the splash puts them in its logo's pixel frame (ThetaSplash.P):
        // THETA ends at x 142 px, DIVISION starts at 156 px, baseline 97 px, cells 5.6 x 9 px, gap 6.4 px.
        float pd = splash.planeDistance;
        float s = pd * Mathf.Tan(splash.vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad) * splash.logoScale / 90f;
        float cw = 5.6f * s, ch = 9f * s, gap = 6.4f * s, y = (90f - 97f) * s;
        var probe = BeamMesh.Create("probe", new GameObject("host").transform, null);
        VectorFont.Draw(probe, "THETA", (142f - 167f) * s - VectorFont.Measure("THETA", cw, gap), y, pd, cw, ch, gap, 1f);
        VectorFont.Draw(probe, "DIVISION", (156f - 167f) * s, y, pd, cw, ch, gap, 1f);
        probe.Apply();
        Vector3[] text = Segments(probe);
        for (int i = 0; i < text.Length; i += 2)
            Assert.True(Has(seg, text[i], text[i + 1]), $"letter segment {text[i]}-{text[i + 1]} not drawn");
        // ...and the θ's two strokes: their centre lanes have no gaps, 30 segments each.
        Assert.True(seg.Length - text.Length >= 2 * 60, $"{seg.Length / 2} segments, {text.Length / 2} of them letters");

        Engine.Run(1.7f);   // 4.7 s: switched off at 3.9 s, collapsed in 0.55 s; only the phosphor is left
        Assert.Empty(Segments(beams));
        Engine.Run(1.7f);   // 6.4 s: still in the phosphor decay (1.8 s) and black hold (0.3 s)
        Assert.Equal(Host.Scenes.Splash, SceneManager.GetActiveScene().name);
        Engine.Run(0.3f);   // 6.7 s: past 3.9 + 0.55 + 1.8 + 0.3
        Assert.Equal(Host.Scenes.Race, SceneManager.GetActiveScene().name);
        Assert.NotNull(Play.Game);
        Assert.Null(Object.FindFirstObjectByType<ThetaSplash>());
    }

    [Fact]
    public void FontHasAGlyphForEveryCharacterOfTheGamesText()
    {
        Engine.Reset();
        var b = BeamMesh.Create("font", new GameObject("host").transform, null);
        SortedSet<char> chars = GameTextChars();
        Assert.Contains('%', chars);   // the scan found the text ("99.7%")
        var missing = chars.Where(c => Lay(b, c.ToString(), 1f, 0.4f).Length == 0).ToList();
        Assert.True(missing.Count == 0, "no glyph for: " + string.Join(" ", missing.Select(c => $"'{c}' U+{(int)c:X4}")));
        Assert.Equal(Lay(b, "THETA division", 1f, 0.4f), Lay(b, "theta DIVISION", 1f, 0.4f));   // lower case drawn as upper
    }

    [Fact]
    public void MeasureSpansWhatDrawLaysOut()
    {
        Engine.Reset();
        var b = BeamMesh.Create("font", new GameObject("host").transform, null);
        foreach (var (text, cw, gap) in new[] { ("2026 THETA DIVISION", 0.17f, 0.0765f), ("99.7%", 0.42f, 0.19f), ("RACE. FIGHT. ASCEND TO POWER.", 1f, 0.45f) })
        {
            Vector3[] all = Lay(b, text, cw, gap);
            // Measure runs from the first cell's left edge to the last cell's right edge: the drawn
            // extent plus what the first glyph leaves blank on its left and the last on its right.
            float left = Lay(b, text.Substring(0, 1), cw, gap).Min(p => p.x);
            float right = cw - Lay(b, text.Substring(text.Length - 1), cw, gap).Max(p => p.x);
            Assert.Equal(VectorFont.Measure(text, cw, gap), all.Max(p => p.x) - all.Min(p => p.x) + left + right, 4);
        }
        Assert.Equal(0f, VectorFont.Measure("", 1f, 0.4f));
    }

    static Vector3[] Lay(BeamMesh b, string text, float cw, float gap)
    {
        b.Clear();
        VectorFont.Draw(b, text, 0f, 0f, 0f, cw, cw * 1.5f, gap, 1f);
        b.Apply();
        return Segments(b);
    }

    /// <summary>The uploaded segments' end points, two per segment.</summary>
    static Vector3[] Segments(BeamMesh b)
    {
        Mesh m = b.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] v = m.vertices;
        return m.GetIndices(0).Select(i => v[i]).ToArray();
    }

    static bool Has(Vector3[] seg, Vector3 a, Vector3 b)
    {
        for (int i = 0; i + 1 < seg.Length; i += 2)
            if ((seg[i] - a).sqrMagnitude < 1e-8f && (seg[i + 1] - b).sqrMagnitude < 1e-8f) return true;
        return false;
    }

    // The characters of the game's on-screen text: the string literals in 001_part/src written
    // without lower case (labels, names and messages are capitals; logs, tooltips, shader, input
    // and prefs names are not), upper-cased as VectorFont does. Left out is text never drawn: the
    // font's own stroke table, the voice's phonemes, the pilot profile file, the layout builder's
    // log, and format strings / compile symbols / prefixes tested with StartsWith.
    static SortedSet<char> GameTextChars()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "001_part", "src"))) dir = Path.GetDirectoryName(dir);
        var skip = new[] { "VectorFont.cs", "RobotVoice.cs", "PilotProfile.cs", "TrackLayoutGen.cs" };
        var chars = new SortedSet<char>();
        foreach (string file in Directory.GetFiles(Path.Combine(dir, "001_part", "src"), "*.cs"))
        {
            if (skip.Contains(Path.GetFileName(file))) continue;
            foreach (var (s, before) in Literals(File.ReadAllText(file)))
            {
                if (s != s.ToUpperInvariant() || Regex.IsMatch(before, @"(ToString|Conditional|StartsWith)\($")) continue;
                foreach (char c in s.ToUpperInvariant())
                    if (!char.IsWhiteSpace(c)) chars.Add(c);
            }
        }
        return chars;
    }

    /// <summary>The string literals of C# source (comments and char literals skipped), each with the code just before it.</summary>
    static IEnumerable<(string text, string before)> Literals(string src)
    {
        for (int i = 0; i < src.Length; i++)
        {
            if (src[i] == '/' && src[i + 1] == '/') { i = src.IndexOf('\n', i); if (i < 0) yield break; continue; }
            if (src[i] == '/' && src[i + 1] == '*') { i = src.IndexOf("*/", i + 2) + 1; continue; }
            if (src[i] == '\'') { for (i++; src[i] != '\''; i += src[i] == '\\' ? 2 : 1) { } continue; }
            if (src[i] != '"') continue;
            int start = i;
            bool verbatim = false, interpolated = false;
            for (; start > 0 && (src[start - 1] == '@' || src[start - 1] == '$'); start--)
                if (src[start - 1] == '@') verbatim = true; else interpolated = true;
            var sb = new StringBuilder();
            for (i++; src[i] != '"' || (verbatim && i + 1 < src.Length && src[i + 1] == '"' && ++i > 0); i++)
            {
                if (!verbatim && src[i] == '\\') sb.Append(src[i++]);
                sb.Append(src[i]);
            }
            string s = sb.ToString();
            if (interpolated) s = Regex.Replace(s, @"\{\{|\}\}|\{[^}]*\}", m => m.Value.Length == 2 ? m.Value.Substring(1) : "");
            if (!verbatim) s = Regex.Unescape(s);
            yield return (s, src.Substring(Math.Max(0, start - 40), start - Math.Max(0, start - 40)).TrimEnd());
        }
    }
}
