using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Il volto del pilota: il muso sgangherato del vecchio boot screen rianimato,
// livello su livello con i danni dello scafo. Lo stesso volto nel boot, sul
// cruscotto (HUD) e nel monitor del body — il body era il pilota.
public static class PilotFace
{
    // Il tratto fisso del volto del boot screen, come path SVG.
    private const string StaticPath = "M20,-136 L-16,-136 L-52,-124 L-74,-96 L-72,-50 L-74,-6 L-66,30 L-54,60 L-34,86 L-14,100 " +
        "L0,103 L14,100 M20,-136 L54,-124 L74,-96 L72,-50 L76,-6 L72,30 L66,64 L40,90 L14,100 " +
        "M24,-136 L18,-90 L8,-62 L10,-20 L16,10 L12,40 L14,100 M8,-78 L20,-76 M2,-48 L14,-48 " +
        "M4,-6 L16,-6 M10,26 L22,26 M8,62 L20,62 M10,86 L22,86 M18,-90 L74,-96 M54,-124 L44,-90 " +
        "M10,-60 L72,-56 M12,-8 L76,-6 M40,90 L44,64 L66,64 M-10,-136 L-14,-152 M-2,-137 L-4,-154 " +
        "M6,-137 L6,-153 M14,-136 L16,-150 " +
        "M-62,-112 L-54,-112 L-54,-104 L-62,-104 Z M-68,-92 L-60,-92 L-60,-84 L-68,-84 Z M-70,-72 L-62,-72 L-62,-64 L-70,-64 Z " +
        "M-62,-108 L-86,-100 L-98,-60 L-104,0 L-102,80 L-110,170 M-68,-88 L-84,-76 L-90,-30 L-92,60 L-96,170 " +
        "M-70,-68 L-80,-58 L-82,-20 M72,-80 L90,-60 L98,0 L102,90 L108,170 " +
        "M-74,-30 L-86,-34 L-90,-14 L-84,10 L-74,14 " +
        "M94,-12 L92.7,-7 L89,-3.3 L84,-2 L79,-3.3 L75.3,-7 L74,-12 L75.3,-17 L79,-20.7 L84,-22 L89,-20.7 L92.7,-17 L94,-12 " +
        "M80,-12 L88,-12 " +
        "M16,-34 L24,-50 L46,-50 L54,-34 L46,-18 L24,-18 Z M47,-34 L45.4,-28 L41,-23.6 L35,-22 L29,-23.6 L24.6,-28 L23,-34 L24.6,-40 L29,-44.4 L35,-46 L41,-44.4 L45.4,-40 L47,-34 " +
        "M-4,-28 L-8,10 M-14,12 L-6,16 L4,14 " +
        "M-64,-2 L-52,14 L-48,40 M-48,-23 L-30,-20 M-46,-19 L-32,-16 " +
        "M22,40 L38,38 M22,46 L38,45 M22,52 L38,52 " +
        "M-30,92 L-32,122 M30,92 L32,122 M-26,104 L-26,116 M-23,104 L-23,113 M-21,104 L-21,116 M-17,104 L-17,111 M-15,104 L-15,116 " +
        "M-34,122 L34,122 M-38,130 L38,130 M-20,122 L-20,130 M0,122 L0,130 M20,122 L20,130 " +
        "M-124,178 L-46,130 M46,130 L124,178 M-46,130 L-32,186 M46,130 L32,186 M-124,178 L-160,196 M124,178 L160,196";

    /// <summary>
    /// Rivet positions, in the same artwork units as the path, each drawn by Dot as a short
    /// horizontal dash.
    /// </summary>
    private static readonly Vector2[] Bolts =
    {
        new Vector2(30f, -104f), new Vector2(62f, -74f), new Vector2(64f, 8f),
        new Vector2(58f, 44f), new Vector2(50f, 76f),
    };

    // Parser del sottoinsieme di path che uso (M / L / Z, coordinate assolute).
    private static List<Vector2[]> Parse(string d)
    {
        // Each M starts a new polyline, and a polyline with fewer than two points is dropped
        // because it would draw nothing.
        var polys = new List<Vector2[]>();
        var pts = new List<Vector2>();
        foreach (string tok in d.Split(' '))
        {
            // Split on single spaces leaves empty tokens for doubled spaces, so they are skipped.
            if (tok.Length == 0) continue;
            switch (tok[0])
            {
                // Z closes the shape by repeating the first point, so the last segment runs back
                // to the start.
                case 'Z':
                    if (pts.Count > 0) pts.Add(pts[0]);
                    break;
                case 'M':
                    // A pending polyline is flushed before the move, and a lone point left from a
                    // previous M is discarded.
                    if (pts.Count > 1) { polys.Add(pts.ToArray()); pts.Clear(); }
                    else if (pts.Count == 1) pts.Clear();
                    // The M token then falls through to be parsed as the first point of the new
                    // polyline.
                    goto default;
                default:
                    // Every token except Z must be a letter followed by "x,y" with
                    // invariant-culture decimals; a malformed token throws, and since this runs in
                    // a static initializer the type would fail to load.
                    string[] xy = tok.Substring(1).Split(',');
                    pts.Add(new Vector2(
                        float.Parse(xy[0], CultureInfo.InvariantCulture),
                        float.Parse(xy[1], CultureInfo.InvariantCulture)));
                    break;
            }
        }
        // The trailing polyline has no following M to flush it, so it is added here.
        if (pts.Count > 1) polys.Add(pts.ToArray());
        return polys;
    }

    /// <summary>
    /// Parsed once at type load and reused on every Draw.
    /// </summary>
    private static readonly List<Vector2[]> Static = Parse(StaticPath);

    // Occhio e sopracciglio del volto rilassato.
    private static readonly float[] Eye = { -52f, -33f, -40f, -38f, -26f, -38f, -16f, -33f, -28f, -29f, -42f, -29f, -52f, -33f };
    private static readonly float[] Brow = { -54f, -46f, -38f, -50f, -16f, -48f };

    // La bocca del volto rilassato, a doppia riga.
    private static readonly float[][] Mouth =
    {
        new[] { -22f, 44f, -6f, 43f, 10f, 44f },
        new[] { -12f, 50f, 6f, 50f },
    };

    // Le espressioni: neutro, colpo ricevuto, le due derive, boost, ghigno,
    // allarme, occhi chiusi e l'apertura degli occhi.
    public enum Expr { Neutral, Hit, Left, Right, Boost, Grin, Warn, Closed, Opening }

    // Una definizione per espressione, nell'ordine di Expr (Opening usa Closed).
    private class ExprDef { public float[] brow; public float[][] eye; public bool iris, lensCross, lensShut; public float irisDx, irisR, lensDx, lensR; public float[][] mouth; }
    /// <summary>
    /// Indexed by (int)Expr, so the order must match the enum; Opening has no entry and reads the
    /// Closed one.
    /// </summary>
    private static readonly ExprDef[] Exprs =
    {
        // Neutral
        new ExprDef { brow = Brow, eye = new[] { Eye }, iris = true, irisR = 4.5f, lensR = 6f, mouth = Mouth },
        // Hit — occhio strizzato, lens chiuso, bocca aperta con i denti
        new ExprDef { brow = new[] { -56f, -48f, -34f, -44f, -16f, -38f },
            eye = new[] { new[] { -52f, -33f, -34f, -30f, -16f, -36f }, new[] { -48f, -29f, -34f, -27f, -20f, -31f } },
            lensShut = true,
            mouth = new[] { new[] { -24f, 40f, 12f, 40f, 12f, 52f, -24f, 52f, -24f, 40f },
                            new[] { -24f, 46f, 12f, 46f }, new[] { -12f, 40f, -12f, 52f }, new[] { 0f, 40f, 0f, 52f } } },
        // Left / Right — lo sguardo segue la deriva, il lens pure
        new ExprDef { brow = Brow, eye = new[] { Eye }, iris = true, irisDx = -6f, irisR = 4.5f, lensDx = -5f, lensR = 6f, mouth = Mouth },
        new ExprDef { brow = Brow, eye = new[] { Eye }, iris = true, irisDx = 6f, irisR = 4.5f, lensDx = 5f, lensR = 6f, mouth = Mouth },
        // Boost — sopracciglia alte, occhio spalancato, lens grande a mirino,
        // bocca a tre tratti
        new ExprDef { brow = new[] { -54f, -54f, -38f, -60f, -16f, -56f },
            eye = new[] { new[] { -53f, -34f, -40f, -43f, -26f, -43f, -15f, -34f, -28f, -27f, -42f, -27f, -53f, -34f } },
            iris = true, irisR = 3.5f, lensR = 10f, lensCross = true,
            mouth = new[] { new[] { -18f, 44f, 10f, 43f }, new[] { -10f, 52f, 8f, 52f }, new[] { -18f, 44f, -10f, 52f } } },
        // Grin — occhio socchiuso, lens piccolo, bocca storta
        new ExprDef { brow = new[] { -54f, -44f, -38f, -48f, -16f, -50f },
            eye = new[] { new[] { -52f, -33f, -40f, -36f, -26f, -36f, -16f, -33f, -28f, -30f, -42f, -30f, -52f, -33f } },
            iris = true, irisR = 4.5f, lensR = 3.5f,
            mouth = new[] { new[] { -24f, 38f, -10f, 43f, 10f, 44f }, new[] { -10f, 50f, 6f, 50f } } },
        // Warn — sopracciglia alte e tese, occhio spalancato, lens a mirino, bocca serrata
        new ExprDef { brow = new[] { -54f, -52f, -38f, -58f, -16f, -54f },
            eye = new[] { new[] { -53f, -34f, -40f, -41f, -26f, -41f, -15f, -34f, -28f, -28f, -42f, -28f, -53f, -34f } },
            iris = true, irisR = 3f, lensR = 8f, lensCross = true,
            mouth = new[] { new[] { -20f, 47f, 8f, 47f } } },
        // Closed — occhio chiuso, niente iride, bocca intatta
        new ExprDef { brow = Brow, eye = new[] { new[] { -52f, -33f, -40f, -29f, -28f, -29f, -16f, -33f },
            new[] { -50f, -37f, -34f, -36f, -18f, -37f } }, lensR = 6f, mouth = Mouth },
    };

    // I segni del danno: sudore, crepa nella lamiera, taglio sul sopracciglio,
    // palpebra che cala.
    private static readonly float[] Sweat = { -62f, -60f, -58f, -50f, -62f, -46f, -66f, -50f, -62f, -60f };
    /// <summary>
    /// Arrays of this kind are flat x,y pairs drawn as an open polyline by Line.
    /// </summary>
    private static readonly float[] PlateCrack = { 56f, -12f, 62f, -2f, 58f, 6f, 66f, 16f };
    private static readonly float[] BrowCut = { -44f, -64f, -40f, -57f, -44f, -55f, -40f, -48f, -40f, -43f };
    private static readonly float[] LidDroop = { -50f, -36f, -18f, -35f };

    // Critical: occhio gonfio al posto di quello normale e segni rossi sul volto.
    private static readonly float[][] Swollen =
    {
        new[] { -52f, -33f, -34f, -40f, -16f, -33f },
        new[] { -52f, -33f, -34f, -29f, -16f, -33f },
        new[] { -56f, -42f, -34f, -52f, -12f, -42f, -14f, -24f, -34f, -18f, -56f, -24f },
    };
    private static readonly float[][] CriticalRed =
    {
        new[] { -6f, 16f, -7f, 28f, -5f, 38f },
        new[] { 8f, 18f, 8f, 27f },
        new[] { 58f, 56f, 74f, 70f, 68f, 80f },
        new[] { 62f, 50f, 80f, 58f },
        new[] { 27f, -44f, 35f, -35f, 31f, -26f },
        new[] { 35f, -35f, 44f, -30f },
    };
    // Lamiera piegata, nel colore del volto e non in rosso
    private static readonly float[] BentPlate = { 66f, 64f, 86f, 74f, 80f, 88f };
    private static readonly float[][] Tears =
    {
        new[] { -130f, 4f, 130f, 4f },
        new[] { -120f, -70f, 60f, -70f },
    };
    // Sparks — scintille al colpo, di lato al volto.
    private static readonly float[][] Sparks =
    {
        new[] { 100f, -20f, 118f, -30f },
        new[] { 100f, -4f, 122f, -4f },
        new[] { 100f, 12f, 118f, 22f },
    };

    // Flatline: occhi a X, lens spento in una riga, bocca piatta
    private static readonly float[][] Flat =
    {
        new[] { -42f, -40f, -26f, -27f }, new[] { -42f, -27f, -26f, -40f },
        new[] { 23f, -34f, 47f, -34f },
        new[] { -22f, 46f, 10f, 46f }, new[] { -10f, 53f, 6f, 53f },
    };

    /// <summary>
    /// HudLayout divides by this, so the face scales to a fraction of the screen height.
    /// </summary>
    public const float Height = 350f; // altezza utile del volto, in unità d'artwork

    /// <summary>
    /// Draw state is kept in static fields, so Draw is not reentrant and the helpers below only
    /// work during a Draw call.
    /// </summary>
    private static BeamMesh _b;
    private static Vector2 _o;
    private static float _s, _z;

    public enum Damage { Intact, Hurt, Critical, Flatline, None = Intact }

    // Apertura dell'occhio, 0 chiuso → 1 spalancato.
    public static float EyeOpen;

    /// <summary>
    /// Artwork y grows downward while world y grows upward, so y is negated. For example, with
    /// scale 0.5 the point (10, -20) maps to center + (5, 10).
    /// </summary>
    private static Vector3 P(float x, float y) { return new Vector3(_o.x + x * _s, _o.y - y * _s, _z); }
    private static void Line(float[] p, Color c)
    {
        // Walks consecutive pairs; an odd trailing value or an array with a single point draws
        // nothing.
        for (int i = 2; i + 1 < p.Length; i += 2) _b.AddSegment(P(p[i - 2], p[i - 1]), P(p[i], p[i + 1]), c);
    }
    private static void Ring(float x, float y, float r, int n, Color c)
    {
        Vector3 prev = P(x + r, y);
        for (int i = 1; i <= n; i++)
        {
            // Ring closes exactly at i = n, where the angle is 2π and the point is back at (x + r,
            // y).
            float a = i * 2f * Mathf.PI / n;
            Vector3 cur = P(x + r * Mathf.Cos(a), y + r * Mathf.Sin(a));
            _b.AddSegment(prev, cur, c);
            prev = cur;
        }
    }
    private static Color Dim(Color c, float k) { return new Color(c.r, c.g, c.b, c.a * k); }

    // I punti del boot screen sono rivetti: un trattino orizzontale.
    private static void Dot(float x, float y, Color c)
    {
        // A dash 1.6 units wide, since a zero-length segment would not show.
        _b.AddSegment(P(x - 0.8f, y), P(x + 0.8f, y), c);
    }

    // headOnly: salta i tratti tutti sotto y = 121, cioè il piastrone.
    // underlay: only the HUD names it, always false; no call asks for an underlay, so it adds nothing.
    public static void Draw(BeamMesh beams, Vector2 center, float scale, float z,
        Expr expr, Damage dmg, Color col, Color red, bool headOnly = false, bool underlay = false)
    {
        // Must be set before any P, Line, Ring or Dot call, since they read these fields.
        _b = beams; _o = center; _s = scale; _z = z;
        bool flat = dmg == Damage.Flatline;
        // In Flatline the skeleton turns red at 75% of the red alpha.
        Color skel = flat ? new Color(red.r, red.g, red.b, red.a * 0.75f) : col;

        // With headOnly, a segment is kept if either end lies above y = 121, so segments that
        // cross the line are still drawn.
        foreach (var poly in Static)
            for (int i = 1; i < poly.Length; i++)
                if (!headOnly || poly[i - 1].y < 121f || poly[i].y < 121f)
                    _b.AddSegment(P(poly[i - 1].x, poly[i - 1].y), P(poly[i].x, poly[i].y), skel);
        // Rivets are brighter than the skeleton, with alpha capped at 1.
        Color dot = skel; dot.a = Mathf.Min(1f, dot.a * 1.4f);
        foreach (var b in Bolts) Dot(b.x, b.y, dot);

        // Flatline ends the drawing here: no brow, expression, damage marks or sparks.
        if (flat) { foreach (var l in Flat) Line(l, skel); return; }

        bool baby = expr == Expr.Opening;
        // Opening uses Closed for its brow, mouth and lens, and builds its own eye below.
        ExprDef d = Exprs[baby ? (int)Expr.Closed : (int)expr];
        Line(d.brow, col);

        if (baby)
        {
            // Apertura: la palpebra sale con EyeOpen, l'iride compare oltre
            // un quarto e si allunga in verticale.
            float k = Mathf.Clamp01(EyeOpen);
            // At k = 0 the upper lid is at -29, the same as the lower lid, so the eye is shut; at
            // k = 1 it is at -38, the relaxed height.
            float lidY = Mathf.Lerp(-29f, -38f, k);
            Line(new[] { -52f, -33f, -40f, lidY, -28f, lidY, -16f, -33f }, col);
            Line(new[] { -52f, -33f, -42f, -29f, -28f, -29f, -16f, -33f }, col);
            Line(new[] { -50f, -37f - 2f * k, -34f, -36f - 3f * k, -18f, -37f - 2f * k }, Dim(col, 0.6f));
            if (k > 0.25f)
            {
                // The iris grows only vertically, from 0 at k = 0.25 to 4.5 at k = 1. At k = 0.625
                // the half-height is 2.25 while the width stays 4.5.
                float irisR = 4.5f * Mathf.InverseLerp(0.25f, 1f, k);
                Vector3 prev = P(-34f + 4.5f, -33.5f);
                for (int i = 1; i <= 10; i++)
                {
                    float a = i * 2f * Mathf.PI / 10f;
                    Vector3 cur = P(-34f + 4.5f * Mathf.Cos(a), -33.5f + irisR * Mathf.Sin(a));
                    _b.AddSegment(prev, cur, col); prev = cur;
                }
                Dot(-34f, -33.5f, col);
            }
        }
        else if (dmg == Damage.Critical)
        {
            // l'occhio gonfio al posto di quello dell'espressione
            foreach (var e in Swollen) Line(e, col);
        }
        else
        {
            foreach (var e in d.eye) Line(e, col);
            if (d.iris)
            {
                Ring(-34f + d.irisDx, -33.5f, d.irisR, 8, col);
                Dot(-34f + d.irisDx, -33.5f, col);
            }
            // The drooping lid is skipped on Hit because the squinted eye is already drawn.
            if (dmg == Damage.Hurt && expr != PilotFace.Expr.Hit) Line(LidDroop, col);
        }

        // The lens state comes from the expression even when Critical has replaced the eye.
        if (d.lensShut)
        {
            _b.AddSegment(P(23f, -37f), P(47f, -37f), red);
            _b.AddSegment(P(23f, -31f), P(47f, -31f), red);
            _b.AddSegment(P(26f, -43f), P(44f, -43f), red);
            _b.AddSegment(P(26f, -25f), P(44f, -25f), red);
        }
        else
        {
            // The lens ring is offset by lensDx, but the crosshair ticks below stay centered at
            // 35.
            Ring(35f + d.lensDx, -34f, d.lensR, 10, col);
            Dot(35f + d.lensDx, -34f, col);
            if (d.lensCross)
            {
                _b.AddSegment(P(35f, -46f), P(35f, -41f), col);
                _b.AddSegment(P(35f, -27f), P(35f, -22f), col);
                _b.AddSegment(P(23f, -34f), P(28f, -34f), col);
                _b.AddSegment(P(42f, -34f), P(47f, -34f), col);
            }
        }

        foreach (var m in d.mouth) Line(m, col);

        // Critical gets these marks too, because every level except Intact passes this check.
        if (dmg != Damage.Intact)
        {
            Line(Sweat, col);
            Line(PlateCrack, col);
            Line(BrowCut, red);
        }
        if (dmg == Damage.Critical)
        {
            foreach (var r in CriticalRed) Line(r, red);
            Line(BentPlate, col);
            // The tears use the face colour at 60% alpha.
            Color tears = col; tears.a *= 0.6f;
            foreach (var t in Tears) Line(t, tears);
        }

        if (expr == PilotFace.Expr.Hit)
            foreach (var sp in Sparks) Line(sp, red);
    }

    // Layout HUD: centro e scala del volto da mezza altezza e mezza larghezza.
    public static void HudLayout(float hh, float hw, out Vector2 center, out float scale)
    {
        // The face height is 27% of the half-height. For example, with hh = 540, scale is 540 ×
        // 0.27 / 350 ≈ 0.417.
        scale = hh * 0.27f / Height;
        // The offsets 160 and 196 scale with the face, keeping its lower right corner near a fixed
        // fraction of the screen.
        center = new Vector2(hw * 0.92f - 160f * scale, -hh * 0.785f + 196f * scale);
    }

    // Il monitor: espressione e livello di danno dallo stato della nave, più
    // la traccia ECG con i picchi dei colpi ricevuti.
    public class Monitor
    {
        private const float HitHold = 0.45f, GrinHold = 1.6f;
        private const float EcgWindow = 2.4f; // secondi per traccia
        private const int EcgSamples = 56;

        public Expr Expression { get; private set; }
        public Damage Level { get; private set; }
        private float _hitT;
        private float _grinT;
        private float _prevShield = 1f;
        private float _phase;
        private float _bpm = 70f;
        /// <summary>
        /// -99 marks a slot with no hit, so it can never fall inside the 0.09 s spike window.
        /// </summary>
        private readonly float[] _spikes = { -99f, -99f, -99f, -99f };
        private int _spikeIdx;
        private float _time;
        private bool _subscribed;

        // Intensità dello strattone, 1 appena preso e in calo, 0 dopo 0.45 s
        public float Jolt { get { return Mathf.Clamp01(_hitT / HitHold); } }

        /// <summary>
        /// Sets _prevShield to the new shield so the first Update after a reset does not read a big
        /// drop as a hit.
        /// </summary>
        public void Reset(float shield)
        {
            _prevShield = shield;
            _hitT = _grinT = 0f;
            for (int i = 0; i < _spikes.Length; i++) _spikes[i] = -99f;
            Level = LevelOf(false, shield);
            Expression = Expr.Neutral;
        }

        private static Damage LevelOf(bool dead, float shield)
        {
            if (dead) return Damage.Flatline;
            // Thresholds are on shield in 0..1: below 0.25 is Critical and below 0.6 is Hurt. For
            // example, 0.6 exactly is Intact.
            if (shield < 0.25f) return Damage.Critical;
            if (shield < 0.6f) return Damage.Hurt;
            return Damage.Intact;
        }

        public void Grin() { _grinT = GrinHold; }

        public void Update(ShipController ship, float dt)
        {
            // Ghigno quando un rivale viene distrutto.
            if (!_subscribed && OpponentManager.Instance != null)
            {
                // Subscribes once when the manager first exists, and never unsubscribes.
                OpponentManager.Instance.OnRivalOut += (msg) => { if (msg.EndsWith("DESTROYED")) Grin(); };
                _subscribed = true;
            }

            _time += dt;
            float shield = ship.Shield01;
            float drop = _prevShield - shield;
            // Any drop resets the hit hold, but only drops larger than 2% of the shield add an ECG
            // spike. The four slots are reused round-robin, so a fifth hit overwrites the oldest.
            if (drop > 0.0001f)
            {
                _hitT = HitHold;
                if (drop > 0.02f)
                {
                    _spikes[_spikeIdx] = _time;
                    _spikeIdx = (_spikeIdx + 1) % _spikes.Length;
                }
            }
            _prevShield = shield;
            // Decays in the same frame it was set, so a hit holds for a little less than HitHold.
            _hitT = Mathf.Max(0f, _hitT - dt);
            _grinT = Mathf.Max(0f, _grinT - dt);

            Level = LevelOf(ship.IsDead, shield);
            float steer = ship.SteerVisual;
            // Priority order: Hit, then Grin, then Boost, then steering past ±0.35, then Neutral.
            Expression = _hitT > 0f ? Expr.Hit
                       : _grinT > 0f ? Expr.Grin
                       : ship.IsBoosting ? Expr.Boost
                       : steer < -0.35f ? Expr.Left
                       : steer > 0.35f ? Expr.Right
                       : Expr.Neutral;

            // For example, at full speed, shield 0.5 and just hit, the target is 66 + 70 + 22.5 +
            // 25 = 183.5 bpm, approached at 40 bpm per second.
            float target = 66f + 70f * ship.Speed01 + 45f * (1f - shield) + (_hitT > 0f ? 25f : 0f);
            _bpm = Mathf.MoveTowards(_bpm, target, 40f * dt);
            // On Flatline the phase stops, but DrawEcg draws a flat line anyway.
            if (Level != Damage.Flatline) _phase += _bpm / 60f * dt;
        }

        // Nel menu scorre a bpm fisso e neutro.
        public void Tick(float dt, float bpm)
        {
            _time += dt;
            _bpm = bpm;
            _phase += bpm / 60f * dt;
            Level = Damage.Intact;
            Expression = Expr.Neutral;
        }

        // Una pulsazione dell'ECG in funzione della fase, dentro il periodo:
        // linea piatta, P, Q, spike R, S, piccola T.
        private static float Beat(float p)
        {
            if (p < 0.10f) return 0f;
            if (p < 0.18f) return 0.15f * Mathf.Sin((p - 0.10f) / 0.08f * Mathf.PI);
            if (p < 0.30f) return 0f;
            if (p < 0.33f) return -0.15f * (p - 0.30f) / 0.03f;
            if (p < 0.36f) return Mathf.Lerp(-0.15f, 1f, (p - 0.33f) / 0.03f);
            if (p < 0.39f) return Mathf.Lerp(1f, -0.45f, (p - 0.36f) / 0.03f);
            if (p < 0.42f) return Mathf.Lerp(-0.45f, 0f, (p - 0.39f) / 0.03f);
            if (p < 0.55f) return 0f;
            if (p < 0.70f) return 0.25f * Mathf.Sin((p - 0.55f) / 0.15f * Mathf.PI);
            return 0f;
        }

        public void DrawEcg(BeamMesh beams, float x0, float x1, float y, float amp, float z, Color col)
        {
            if (Level == Damage.Flatline)
            {
                beams.AddSegment(new Vector3(x0, y, z), new Vector3(x1, y, z), col);
                return;
            }
            bool critical = Level == Damage.Critical;
            Vector3 prev = Vector3.zero;
            for (int i = 0; i <= EcgSamples; i++)
            {
                float t = i / (float)EcgSamples;
                float age = (1f - t) * EcgWindow; // sinistra = più vecchio
                // Phase counts beats: the integer part k is the beat index and the fraction is the
                // position within the beat.
                float phase = _phase - age * _bpm / 60f;
                int k = Mathf.FloorToInt(phase);
                float v = Beat(phase - k);
                // Critical scales each beat by a pseudo-random factor from its index, between 0.55
                // and 1.45, constant across the whole beat.
                if (critical) v *= 0.55f + 0.9f * Mathf.Abs(Mathf.Sin(k * 12.9898f));
                float at = _time - age;
                for (int s = 0; s < _spikes.Length; s++)
                {
                    float da = at - _spikes[s];
                    // A hit adds a 0.09 s blip: it rises during the first half and dips to 60% in
                    // the opposite direction during the second half.
                    if (da > 0f && da < 0.09f)
                        v += Mathf.Sin(da / 0.09f * Mathf.PI) * 1.4f * (da < 0.045f ? 1f : -0.6f);
                }
                var p = new Vector3(Mathf.Lerp(x0, x1, t), y + v * amp, z);
                if (i > 0) beams.AddSegment(prev, p, col);
                prev = p;
            }
        }
    }
}
