using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The stroke font: every glyph is a few line segments on a 4 x 6 grid, scaled to a cell charW
/// wide and charH tall, with spacing between cells. Text runs from its left edge along right;
/// (x, y) or origin is the bottom-left corner of the first cell. Lower case is drawn as upper
/// case; a character without a glyph draws nothing but still advances.
/// </summary>
public static class VectorFont
{
    const float GridW = 4f, GridH = 6f;

    // Each stroke is a polyline of x,y digit pairs on the grid; strokes are separated by spaces.
    // A stroke from a point to itself is a dot.
    static readonly Dictionary<char, string> Strokes = new Dictionary<char, string>
    {
        ['A'] = "0004264440 0343",
        ['B'] = "00063645443303 3342413000",
        ['C'] = "4536160501103041",
        ['D'] = "00062644422000",
        ['E'] = "46060040 0333",
        ['F'] = "460600 0333",
        ['G'] = "45361605011030414323",
        ['H'] = "0006 4046 0343",
        ['I'] = "1636 2620 1030",
        ['J'] = "4641301001",
        ['K'] = "0006 460340",
        ['L'] = "060040",
        ['M'] = "0006234640",
        ['N'] = "00064046",
        ['O'] = "100105163645413010",
        ['P'] = "00063645443303",
        ['Q'] = "100105163645413010 2240",
        ['R'] = "00063645443303 2340",
        ['S'] = "453616050413334241301001",
        ['T'] = "0646 2620",
        ['U'] = "060110304146",
        ['V'] = "062046",
        ['W'] = "0610233046",
        ['X'] = "0046 0640",
        ['Y'] = "062346 2320",
        ['Z'] = "06460040",
        ['0'] = "100105163645413010 0145",
        ['1'] = "152620 1030",
        ['2'] = "05163645440040",
        ['3'] = "0516364544334241301001 1333",
        ['4'] = "30360242",
        ['5'] = "4606033342413000",
        ['6'] = "4536160501103041423303",
        ['7'] = "064610",
        ['8'] = "13040516364544331302011030414233",
        ['9'] = "4313040516364541301001",
        ['.'] = "2020",
        [','] = "222110",
        [':'] = "2121 2424",
        ['-'] = "1333",
        ['+'] = "1333 2224",
        ['='] = "1232 1434",
        ['/'] = "0046",
        ['%'] = "0046 0616150506 3141403031",
        ['('] = "36141230",
        [')'] = "16343210",
        ['['] = "36161030",
        [']'] = "16363010",
        ['<'] = "350331",
        ['>'] = "154311",
        ['?'] = "05163645442322 2020",
        ['\u221e'] = "031423344332231203",   // infinity: the endless checkpoint count
    };

    // The strokes above as segment end points, two per segment, in drawing order.
    static readonly Dictionary<char, Vector2[]> Glyphs = Build();

    static Dictionary<char, Vector2[]> Build()
    {
        var glyphs = new Dictionary<char, Vector2[]>();
        var pts = new List<Vector2>();
        foreach (var kv in Strokes)
        {
            pts.Clear();
            foreach (string poly in kv.Value.Split(' '))
            {
                for (int i = 2; i + 1 < poly.Length; i += 2)
                {
                    pts.Add(new Vector2(poly[i - 2] - '0', poly[i - 1] - '0'));
                    pts.Add(new Vector2(poly[i] - '0', poly[i + 1] - '0'));
                }
            }
            glyphs[kv.Key] = pts.ToArray();
        }
        return glyphs;
    }

    /// <summary>Width of text from the first cell's left edge to the last cell's right edge.</summary>
    public static float Measure(string text, float charW, float spacing)
        => text.Length == 0 ? 0f : text.Length * (charW + spacing) - spacing;

    /// <summary>Text in b's local XY plane at depth z, white with alpha intensity.</summary>
    public static void Draw(BeamMesh b, string text, float x, float y, float z,
        float charW, float charH, float spacing, float intensity)
        => Draw(b, text, x, y, z, charW, charH, spacing, new Color(1f, 1f, 1f, intensity));

    /// <summary>Text in b's local XY plane at depth z.</summary>
    public static void Draw(BeamMesh b, string text, float x, float y, float z,
        float charW, float charH, float spacing, Color color)
        => Lay(b, text, new Vector3(x, y, z), Vector3.right, Vector3.up, charW, charH, spacing, color,
            float.PositiveInfinity, 0f, 0f);

    /// <summary>
    /// Text laid from origin along right, with the glyphs standing along up; right and up are
    /// the unit directions of the plane, charW, charH and spacing lengths along them.
    /// </summary>
    public static void DrawOriented(BeamMesh b, string text, Vector3 origin, Vector3 right, Vector3 up,
        float charW, float charH, float spacing, Color color)
        => Lay(b, text, origin, right, up, charW, charH, spacing, color, float.PositiveInfinity, 0f, 0f);

    public static void DrawOriented(BeamMesh b, string text, Vector3 origin, Vector3 right, Vector3 up,
        float charW, float charH, float spacing, float intensity)
        => DrawOriented(b, text, origin, right, up, charW, charH, spacing, new Color(1f, 1f, 1f, intensity));

    /// <summary>
    /// Draw written stroke by stroke: character i starts charDelay * i seconds after time 0,
    /// and each of its segments takes segDur seconds, one after the other, growing from its
    /// first end. At the given time only what has been written so far is drawn.
    /// </summary>
    public static void DrawAnimated(BeamMesh b, string text, float x, float y, float z,
        float charW, float charH, float spacing, float intensity, float time, float charDelay, float segDur)
        => Lay(b, text, new Vector3(x, y, z), Vector3.right, Vector3.up, charW, charH, spacing,
            new Color(1f, 1f, 1f, intensity), time, charDelay, segDur);

    static void Lay(BeamMesh b, string text, Vector3 origin, Vector3 right, Vector3 up,
        float charW, float charH, float spacing, Color color, float time, float charDelay, float segDur)
    {
        Vector3 ux = right * (charW / GridW), uy = up * (charH / GridH);
        for (int i = 0; i < text.Length; i++)
        {
            // Seconds this character has been writing; later characters start later.
            float tc = time - charDelay * i;
            if (tc <= 0f) break;
            if (!Glyphs.TryGetValue(char.ToUpperInvariant(text[i]), out Vector2[] g)) continue;
            Vector3 cell = origin + right * ((charW + spacing) * i);
            for (int s = 0; s + 1 < g.Length; s += 2)
            {
                // Progress of segment s/2: 0 before it starts, 1 once written.
                float f = segDur > 0f ? (tc - segDur * (s / 2)) / segDur : 1f;
                if (f <= 0f) break;
                Vector3 p = cell + ux * g[s].x + uy * g[s].y;
                Vector3 q = cell + ux * g[s + 1].x + uy * g[s + 1].y;
                b.AddSegment(p, f < 1f ? Vector3.Lerp(p, q, f) : q, color);
            }
        }
    }
}
