/*
 * Builds line-segment emblems in the XY plane: six rune seals, each one entry of the rune stroke
 * table inside a double ring, and a vegvisir with one rune per direction and eight decorated
 * spokes. The private Shape routine picks the emblem from an index and emits each segment through
 * a Seg callback, in local coordinates around the origin. Draw sends those segments to a BeamMesh
 * offset by a centre point, and Collect appends them to a list as point pairs. Every size is a
 * fraction of the radius r, so an emblem scales uniformly.
 */
using System.Collections.Generic;
using UnityEngine;

// Line-art emblems: rune seals (a rune inside a double ring) and the
// vegvisir, a way-sign with a small rune for every direction and eight
// ornamented spokes at the compass points.
public static class VectorSymbols
{
    /// <summary>
    /// Equals the index that falls through to the default branch in Shape, the only one that draws
    /// the vegvisir.
    /// </summary>
    public const int VegvisirIndex = 6;
    /// <summary>
    /// Shape wraps any index by this count, so indices 0 to 6 are the distinct emblems.
    /// </summary>
    public static int Count => 7;

    /// <summary>The stages' emblem indices, in stage order.</summary>
    public static class Type
    {
        /// <summary>
        /// These are only indices into Shape's switch, and the names do not describe the drawing.
        /// For example, Star = 4 draws a rune seal of table entry 2.
        /// </summary>
        public const int Diamond = 0, Triangle = 1, Cross = 2, Hexagon = 3, Star = 4;
    }

    /// <summary>
    /// Receives one segment in emblem-local space, with the centre at the origin and z always 0.
    /// </summary>
    delegate void Seg(Vector3 a, Vector3 b);

    /// <summary>
    /// Draws in white, with k used as the alpha channel.
    /// </summary>
    public static void Draw(BeamMesh b, int index, Vector3 c, float r, float k)
        => Draw(b, index, c, r, new Color(1f, 1f, 1f, k));

    /// <summary>
    /// Offsets every local segment by the centre c before it reaches the mesh.
    /// </summary>
    public static void Draw(BeamMesh b, int index, Vector3 c, float r, Color col)
        => Shape(index, r, (p, q) => b.AddSegment(c + p, c + q, col));

    // The same shapes as point pairs — the index arithmetic lives once;
    // the two callers differ only in where a segment goes.
    public static void Collect(int index, float r, List<Vector3> pairs)
        => Shape(index, r, (p, q) => { pairs.Add(p); pairs.Add(q); });

    /// <summary>
    /// The double modulo also maps negative indices into 0..6. For example, -1 gives ((-1 % 7) + 7)
    /// % 7 = 6, the vegvisir, and 9 gives 2.
    /// </summary>
    static void Shape(int index, float r, Seg seg)
    {
        switch (((index % Count) + Count) % Count)
        {
            case 0: RuneSeal(4, r, seg); break;
            case 1: RuneSeal(15, r, seg); break;
            case 2: RuneSeal(14, r, seg); break;
            case 3: RuneSeal(16, r, seg); break;
            case 4: RuneSeal(2, r, seg); break;
            case 5: RuneSeal(18, r, seg); break;
            default: Vegvisir(r, seg); break;
        }
    }

    /// <summary>
    /// Draws two rings at r and 0.9r, then each stroke of the chosen rune twice. The second copy is
    /// shifted right by 0.035r, which thickens the stems.
    /// </summary>
    static void RuneSeal(int rune, float r, Seg seg)
    {
        Circle(0, 0, r, 48, seg);
        Circle(0, 0, r * 0.9f, 44, seg);
        // Scaling by 1.3r and subtracting 0.5 from y centres the stave vertically. A unit-height
        // rune spans y from -0.65r to 0.65r and x within ±0.325r, so its farthest corner lies
        // about 0.73r out, inside the 0.9r ring.
        float k = r * 1.3f;
        float[] sg = Runes[rune];
        // Strokes are read four floats at a time, and any incomplete trailing group is ignored.
        for (int i = 0; i + 3 < sg.Length; i += 4)
        {
            Vector3 p = P(sg[i] * k, (sg[i + 1] - 0.5f) * k);
            Vector3 q = P(sg[i + 2] * k, (sg[i + 3] - 0.5f) * k);
            seg(p, q);
            Vector3 t = new Vector3(r * 0.035f, 0, 0);   // stems doubled
            seg(p + t, q + t);
        }
    }

    // vegvisir — one rune per direction around the rim, eight spokes from the hub
    static void Vegvisir(float r, Seg seg)
    {
        // The rings are the rim, an inner ring at 0.78r and a hub at 0.12r. The spokes start
        // exactly at the hub radius.
        Circle(0, 0, r, 48, seg);
        Circle(0, 0, r * 0.78f, 40, seg);
        Circle(0, 0, r * 0.12f, 12, seg);
        // The table holds 24 runes, and 24 × 15° covers the full circle, so the rune signs are
        // evenly spaced around the band.
        for (int dir = 0; dir < Runes.Length; dir++)
        {
            // Each step subtracts 15°, which moves clockwise: dir 0 sits at 165° and dir 1 at
            // 150°.
            float a = (165 - dir * 15) * Mathf.Deg2Rad;   // from 165°, then clockwise
            Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Vector2 v = new Vector2(u.y, -u.x);           // to the sign's right
            // The rune foot sits at 0.82r, just outside the 0.78r ring. With a height of 0.14r its
            // top reaches 0.96r, and it spans ±0.035r sideways, so it stays inside the rim.
            Vector2 o = u * (r * 0.82f);
            float sc = r * 0.14f;
            float[] sg = Runes[dir];
            for (int i = 0; i + 3 < sg.Length; i += 4)
            {
                Vector2 p = o + (v * sg[i] + u * sg[i + 1]) * sc;
                Vector2 q = o + (v * sg[i + 2] + u * sg[i + 3]) * sc;
                seg(P(p.x, p.y), P(q.x, q.y));
            }
        }

        // eight spokes, due north first, then clockwise; each ends in its own tip
        for (int arm = 0; arm < 8; arm++)
        {
            // Arm 0 points along +y at 90°, and each following arm is 45° further clockwise.
            float a = (90 - arm * 45) * Mathf.Deg2Rad;
            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            // n is d rotated a quarter turn anticlockwise, the across axis for this arm.
            Vector2 n = new Vector2(-d.y, d.x);

            // Maps (along, across), both given as fractions of r, into local space for the current
            // arm.
            Vector3 A(float along, float across)
            {
                Vector2 q = (d * along + n * across) * r;
                return P(q.x, q.y);
            }

            // Draws a crossbar perpendicular to the spoke, with half-width hw.
            void Bar(float along, float hw) => seg(A(along, -hw), A(along, hw));

            // Draws one line parallel to the spoke for each across offset, running from along to
            // along + len.
            void Prongs(float along, float len, float[] xs)
            {
                foreach (float x in xs)
                    seg(A(along, x), A(along + len, x));
            }

            // Uses nine points over a half turn. The ends sit at along with across ±rad, and the
            // middle is displaced by open × 0.8 × rad: toward the hub when open is 1 and outward
            // when it is -1. For example, Crescent(0.4, 0.07, 1) has its middle at along 0.344.
            void Crescent(float along, float rad, float open)
            {
                Vector3 prev = default(Vector3);
                for (int s = 0; s <= 8; s++)
                {
                    float t = Mathf.PI * s / 8f;
                    Vector3 cur = A(along - open * Mathf.Sin(t) * rad * 0.8f, Mathf.Cos(t) * rad);
                    // The first point only seeds prev, so the default value is never drawn.
                    if (s > 0) seg(prev, cur);
                    prev = cur;
                }
            }

            // Every arm's shaft runs from the hub at 0.12r to 0.62r. None of the tips below
            // reaches beyond about 0.69r, which keeps them clear of the 0.78r rune band.
            seg(A(0.12f, 0), A(0.62f, 0));
            switch (arm)
            {
                case 0:
                    Bar(0.47f, 0.06f);
                    Bar(0.54f, 0.06f);
                    Bar(0.62f, 0.08f);
                    Prongs(0.62f, 0.07f, new[] { -0.08f, 0f, 0.08f });
                    break;
                case 1:
                    Crescent(0.4f, 0.07f, 1f);
                    Bar(0.6f, 0.08f);
                    Prongs(0.6f, 0.08f, new[] { -0.08f, 0f, 0.08f });
                    break;
                case 2:
                    Crescent(0.38f, 0.07f, -1f);
                    Bar(0.48f, 0.05f);
                    Bar(0.62f, 0.09f);
                    Prongs(0.62f, 0.07f, new[] { -0.09f, 0f, 0.09f });
                    break;
                case 3:
                    Bar(0.46f, 0.05f);
                    Bar(0.54f, 0.07f);
                    Bar(0.62f, 0.09f);
                    break;
                case 4:
                    Bar(0.6f, 0.1f);
                    Prongs(0.6f, 0.08f, new[] { -0.1f, 0f, 0.1f });
                    // These ticks run from the bar ends back toward the hub and outward, from
                    // across ±0.1 to ±0.14.
                    seg(A(0.6f, -0.1f), A(0.56f, -0.14f));
                    seg(A(0.6f, 0.1f), A(0.56f, 0.14f));
                    break;
                case 5:
                    Crescent(0.38f, 0.07f, 1f);
                    Bar(0.49f, 0.05f);
                    Bar(0.61f, 0.08f);
                    Prongs(0.61f, 0.07f, new[] { -0.08f, 0.08f });
                    break;
                case 6:
                    Bar(0.62f, 0.11f);
                    Prongs(0.62f, 0.07f, new[] { -0.11f, -0.037f, 0.037f, 0.11f });
                    break;
                case 7:
                    Crescent(0.3f, 0.06f, -1f);
                    // A small ring of radius 0.045r is centred on the shaft at 0.43r, followed by
                    // a diamond from 0.53r to 0.63r.
                    Vector3 o = A(0.43f, 0);
                    Circle(o.x, o.y, r * 0.045f, 10, seg);
                    seg(A(0.53f, 0), A(0.58f, 0.05f));
                    seg(A(0.58f, 0.05f), A(0.63f, 0));
                    seg(A(0.63f, 0), A(0.58f, -0.05f));
                    seg(A(0.58f, -0.05f), A(0.53f, 0));
                    break;
            }
        }
    }

    /// <summary>
    /// Draws n chords counterclockwise from angle 0. The last point, at 2π, returns to the start,
    /// so the loop closes; an n of 0 draws nothing.
    /// </summary>
    static void Circle(float cx, float cy, float rad, int n, Seg seg)
    {
        Vector3 prev = P(cx + rad, cy);
        for (int i = 1; i <= n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            Vector3 cur = P(cx + Mathf.Cos(a) * rad, cy + Mathf.Sin(a) * rad);
            seg(prev, cur);
            prev = cur;
        }
    }

    static Vector3 P(float x, float y) => new Vector3(x, y, 0);

    static void Ring(Vector2[] pts, float r, Seg seg)   // closed polyline
    {
        for (int i = 0; i < pts.Length; i++)
        {
            Vector2 a = pts[i] * r, b = pts[(i + 1) % pts.Length] * r;
            seg(P(a.x, a.y), P(b.x, b.y));
        }
    }

    static void StarFour(float r, Seg seg)
    {
        Ring(new[] {
            new Vector2(0, 1), new Vector2(0.22f, 0.22f), new Vector2(1, 0), new Vector2(0.22f, -0.22f),
            new Vector2(0, -1), new Vector2(-0.22f, -0.22f), new Vector2(-1, 0), new Vector2(-0.22f, 0.22f)
        }, r, seg);
    }

    static void Burst(float r, Seg seg)
    {
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f;
            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            seg(P(d.x * r * 0.35f, d.y * r * 0.35f), P(d.x * r, d.y * r));
        }
    }

    static void DoubleDelta(float r, Seg seg)
    {
        Ring(new[] { new Vector2(0, 1), new Vector2(0.95f, -0.7f), new Vector2(-0.95f, -0.7f) }, r, seg);
        Ring(new[] { new Vector2(0, -0.55f), new Vector2(-0.45f, 0.25f), new Vector2(0.45f, 0.25f) }, r, seg);
    }

    static void HexEye(float r, Seg seg)
    {
        Vector2[] hex = new Vector2[6];
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3f + Mathf.PI / 6f;
            hex[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        }
        Ring(hex, r, seg);
        seg(P(-r * 0.55f, 0), P(r * 0.55f, 0));
        seg(P(-r * 0.12f, r * 0.18f), P(r * 0.12f, -r * 0.18f));
    }

    static void SquareSpiral(float r, Seg seg)
    {
        seg(P(r, r), P(-r, r));
        seg(P(-r, r), P(-r, -r));
        seg(P(-r, -r), P(r, -r));
        seg(P(r, -r), P(r, r * 0.5f));
        seg(P(r, r * 0.5f), P(-r * 0.5f, r * 0.5f));
        seg(P(-r * 0.5f, r * 0.5f), P(-r * 0.5f, -r * 0.5f));
        seg(P(-r * 0.5f, -r * 0.5f), P(r * 0.35f, -r * 0.5f));
        seg(P(r * 0.35f, -r * 0.5f), P(r * 0.35f, 0));
        seg(P(r * 0.35f, 0), P(0, 0));
    }

    // Rune strokes, one rune per entry. Segments as quads (ax, ay, bx, by);
    // x runs across the stave around 0, y from 0 at the foot to 1 at the top.
    static readonly float[][] Runes =
    {
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 0.7f, 0.25f, 0.95f, -0.2f, 0.4f, 0.25f, 0.65f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.25f, 0.7f, 0.25f, 0.7f, 0.25f, 0f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 0.75f, 0.2f, 0.5f, 0.2f, 0.5f, -0.2f, 0.25f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.2f, 0.75f, -0.2f, 0.7f, 0.2f, 0.45f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.2f, 0.75f, 0.2f, 0.75f, -0.2f, 0.5f, -0.2f, 0.5f, 0.2f, 0f },
        new[] { 0.2f, 1f, -0.2f, 0.5f, -0.2f, 0.5f, 0.2f, 0f },
        new[] { -0.25f, 0f, 0.25f, 1f, 0.25f, 0f, -0.25f, 1f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.2f, 0.8f, 0.2f, 0.8f, -0.2f, 0.6f },
        new[] { -0.2f, 0f, -0.2f, 1f, 0.2f, 0f, 0.2f, 1f, -0.2f, 0.6f, 0.2f, 0.4f },
        new[] { 0f, 0f, 0f, 1f, -0.2f, 0.65f, 0.2f, 0.4f },
        new[] { 0f, 0f, 0f, 1f },
        new[] { -0.05f, 0.95f, -0.25f, 0.7f, -0.25f, 0.7f, -0.05f, 0.45f, 0.05f, 0.55f, 0.25f, 0.3f, 0.25f, 0.3f, 0.05f, 0.05f },
        new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.2f, 0.85f, 0f, 0f, -0.2f, 0.15f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.2f, 0.8f, -0.2f, 0f, 0.2f, 0.2f },
        new[] { 0f, 0f, 0f, 1f, 0f, 0.55f, -0.25f, 0.95f, 0f, 0.55f, 0.25f, 0.95f },
        new[] { 0.15f, 1f, -0.15f, 0.6f, -0.15f, 0.6f, 0.15f, 0.4f, 0.15f, 0.4f, -0.15f, 0f },
        new[] { 0f, 0f, 0f, 1f, 0f, 1f, -0.25f, 0.75f, 0f, 1f, 0.25f, 0.75f },
        new[] { -0.2f, 0f, -0.2f, 1f, -0.2f, 1f, 0.2f, 0.75f, 0.2f, 0.75f, -0.2f, 0.5f, -0.2f, 0.5f, 0.2f, 0.25f, 0.2f, 0.25f, -0.2f, 0f },
        new[] { -0.25f, 0f, -0.25f, 1f, 0.25f, 0f, 0.25f, 1f, -0.25f, 1f, 0f, 0.7f, 0f, 0.7f, 0.25f, 1f },
        new[] { -0.25f, 0f, -0.25f, 1f, 0.25f, 0f, 0.25f, 1f, -0.25f, 1f, 0.25f, 0.5f, 0.25f, 1f, -0.25f, 0.5f },
        new[] { -0.15f, 0f, -0.15f, 1f, -0.15f, 1f, 0.2f, 0.75f },
        new[] { 0f, 0.2f, 0.25f, 0.5f, 0.25f, 0.5f, 0f, 0.8f, 0f, 0.8f, -0.25f, 0.5f, -0.25f, 0.5f, 0f, 0.2f },
        new[] { -0.25f, 0f, -0.25f, 1f, 0.25f, 0f, 0.25f, 1f, -0.25f, 1f, 0.25f, 0f, -0.25f, 0f, 0.25f, 1f },
        new[] { 0f, 1f, 0.25f, 0.65f, 0.25f, 0.65f, -0.15f, 0f, 0f, 1f, -0.25f, 0.65f, -0.25f, 0.65f, 0.15f, 0f }
    };
}
