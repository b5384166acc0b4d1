/*
 * Draws a vector-stroke wordmark into a BeamMesh as line segments, revealed by a head that sweeps
 * left to right over time. Draw first lays out an underline bracket with fading tails, then walks
 * the text glyph by glyph, drawing each glyph's polylines stroke by stroke once the head passes
 * the glyph. Width, FullWidth and Duration derive the layout span and reveal time from the same
 * constants Draw uses. Every stroke is added twice, the second copy offset and dimmer to thicken
 * it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class VectorLogo
{
    public const string Text = "NO TRACE BACK";

    private const float GlyphW = 0.868f;
    private const float Advance = 1.33f;
    private const float LineDrop = 0.30f;
    private const float LineOver = 0.18f;
    private const float StepX = 0.55f;
    private const float StepY = 0.26f;
    private const float Bold = 0.018f;
    private const float Speed = 20f;
    private const float SegDur = 0.04f;
    private const int TailPieces = 12;

    /// <summary>
    /// Twelve advances separate thirteen characters, plus one glyph width: (12 × 1.33 + 0.868) × h
    /// = 16.828h.
    /// </summary>
    public static float Width(float h) { return ((Text.Length - 1) * Advance + GlyphW) * h; }
    public static float FullWidth(float h, float tail) { return Width(h) + (LineOver + StepX) * 2f * h + 2f * tail; }
    /// <summary>
    /// This is the time for the head, moving Speed × h per unit of time, to cross the full span,
    /// plus a fixed 0.48 margin.
    /// </summary>
    public static float Duration(float h, float tail) { return FullWidth(h, tail) / (Speed * h) + 0.12f * 4f; }

    public static void Draw(BeamMesh m, Vector3 origin, Vector3 right, Vector3 up, float h, float tail, Color c, float time = 1000f)
    {
        // This maps a layout coordinate (by along right, bz along up) to world space around
        // origin.
        Vector3 P(float by, float bz) { return origin + right * by + up * bz; }
        float x0 = -Width(h) * 0.5f;
        float yt = -LineDrop * h;
        float yb = yt - StepY * h;
        // x1 is the left end of the lower rail, LineOver + StepX beyond the text's left edge. x6
        // mirrors it because the text is centred on origin.
        float x1 = x0 - (LineOver + StepX) * h;
        float x6 = -x1;
        float xs = x1 - tail;
        // head is the layout x the reveal has reached. The default time of 1000 puts it past
        // everything, so the whole logo draws.
        float head = xs + time * Speed * h;
        // The offset runs diagonally. Its length is Bold × h when right and up are orthogonal unit
        // vectors.
        Vector3 bold = (right - up) * (Bold * h * 0.7071f);

        for (int p = 0; p < TailPieces; p++)
        {
            float a = xs + tail * p / TailPieces;
            float b = xs + tail * (p + 1) / TailPieces;
            // Alpha scales with k², so the left tail fades in towards the bracket. At p = 0, k ≈
            // 0.042, so alpha is multiplied by about 0.0017.
            float k = (p + 0.5f) / TailPieces;
            Seg(m, P(a, yb), P(b, yb), a, b, head, Dim(c, c.a * k * k), bold);
        }
        // These three segments are the rising step, the top line spanning the text, and the
        // falling step.
        Seg(m, P(x1, yb), P(x0 - LineOver * h, yt), x1, x0 - LineOver * h, head, c, bold);
        Seg(m, P(x0 - LineOver * h, yt), P(-x0 + LineOver * h, yt), x0 - LineOver * h, -x0 + LineOver * h, head, c, bold);
        Seg(m, P(-x0 + LineOver * h, yt), P(x6, yb), -x0 + LineOver * h, x6, head, c, bold);
        for (int p = 0; p < TailPieces; p++)
        {
            float a = x6 + tail * p / TailPieces;
            float b = x6 + tail * (p + 1) / TailPieces;
            // k runs in reverse here, so the right tail fades out away from the bracket.
            float k = 1f - (p + 0.5f) / TailPieces;
            Seg(m, P(a, yb), P(b, yb), a, b, head, Dim(c, c.a * k * k), bold);
        }

        float x = x0;
        foreach (char ch in Text)
        {
            if (Glyphs.TryGetValue(ch, out float[][] st))
            {
                // gf is the time since the head passed this glyph's left edge. Each later stroke s
                // starts SegDur after the one before it.
                float gf = (head - x) / (Speed * h);
                int s = 0;
                foreach (float[] poly in st)
                {
                    // Polylines are flat x,y pairs, and each pair of consecutive points forms one
                    // stroke. The j + 3 bound means that a single-point array adds nothing.
                    for (int j = 0; j + 3 < poly.Length; j += 2)
                    {
                        float g = gf - s * SegDur;
                        s++;
                        if (g <= 0f) continue;
                        Vector3 a = P(x + poly[j] * h, poly[j + 1] * h);
                        Vector3 b = P(x + poly[j + 2] * h, poly[j + 3] * h);
                        // A stroke still growing is drawn only partway and brighter, like the
                        // bracket's clipped segment.
                        float wave = Mathf.Clamp01(g / SegDur);
                        if (wave < 1f)
                            Beam(m, a, Vector3.Lerp(a, b, wave), Dim(c, c.a * 1.6f), bold);
                        else
                            Beam(m, a, b, c, bold);
                    }
                }
            }
            // The pen advances even for characters without a glyph, so a space leaves a gap.
            x += Advance * h;
        }
    }

    private static void Seg(BeamMesh m, Vector3 a, Vector3 b, float xa, float xb, float head, Color c, Vector3 bold)
    {
        // If the head has not reached xa, nothing draws. If it lies between xa and xb, the segment
        // is clipped to the head and brightened. Past xb, it draws in full.
        if (head <= xa) return;
        bool far = head < xb;
        if (far) b = Vector3.Lerp(a, b, (head - xa) / (xb - xa));
        Beam(m, a, b, far ? Dim(c, c.a * 1.6f) : c, bold);
    }

    private static void Beam(BeamMesh m, Vector3 a, Vector3 b, Color c, Vector3 bold)
    {
        m.AddSegment(a, b, c);
        // The offset copy is drawn at 60% alpha.
        m.AddSegment(a + bold, b + bold, Dim(c, c.a * 0.6f));
    }

    private static Color Dim(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

    /// <summary>
    /// Coordinates are in units of h. y runs from 0 to 1, and x mostly spans 0 to GlyphW. Each
    /// inner array is one polyline.
    /// </summary>
    private static readonly Dictionary<char, float[][]> Glyphs = new Dictionary<char, float[][]>
    {
        ['N'] = new[] { new[] { 0f, 0f, 0f, 1f, GlyphW, 0f, GlyphW, 1f } },
        ['O'] = new[] { new[] { 0.197f, 0f, 0.671f, 0f, GlyphW, 0.197f, GlyphW, 0.803f, 0.671f, 1f, 0.197f, 1f, 0f, 0.803f, 0f, 0.197f, 0.197f, 0f } },
        ['T'] = new[] { new[] { -0.053f, 1f, 0.921f, 1f }, new[] { 0.434f, 1f, 0.434f, 0f } },
        ['R'] = new[] { new[] { 0f, 0f, 0f, 1f, 0.671f, 1f, 0.868f, 0.803f, 0.868f, 0.605f, 0.737f, 0.474f, 0f, 0.474f }, new[] { 0.408f, 0.474f, 0.895f, 0f } },
        ['A'] = new[] { new[] { 0f, 0f, 0f, 0.711f, 0.289f, 1f, 0.579f, 1f, 0.868f, 0.711f, 0.868f, 0f }, new[] { 0f, 0.395f, 0.868f, 0.395f } },
        ['C'] = new[] { new[] { 0.868f, 1f, 0.197f, 1f, 0f, 0.803f, 0f, 0.197f, 0.197f, 0f, 0.868f, 0f } },
        ['E'] = new[] { new[] { 0.868f, 1f, 0f, 1f, 0f, 0f, 0.868f, 0f }, new[] { 0f, 0.5f, 0.711f, 0.5f } },
        ['B'] = new[] { new[] { 0f, 0.5f, 0f, 1f, 0.671f, 1f, 0.868f, 0.803f, 0.868f, 0.592f, 0.776f, 0.5f, 0f, 0.5f, 0f, 0f, 0.671f, 0f, 0.868f, 0.197f, 0.868f, 0.408f, 0.776f, 0.5f } },
        ['K'] = new[] { new[] { 0f, 0f, 0f, 1f }, new[] { 0.908f, 1f, 0.026f, 0.5f, 0.908f, 0f } },
    };
}
