using UnityEngine;

/// <summary>
/// Fondale del cielo disegnato a segmenti (BeamMesh) attorno alla
/// camera vettoriale, scelto in base allo stile dello stage corrente.
/// Il materiale è duplicato con un fade di distanza dedicato.
/// - Stage 1: luna esagonale su un'orbita lenta, con scie ondulate e
///   gocce che scendono, più stelle cadenti a intervalli casuali.
/// - Stage 2: fasce dorate di punti pulsanti; a turno (ogni 9s) una
///   fascia si accende segmento dopo segmento.
/// - Stage 3: anelli di nebulosa ondulati che ruotano attorno alla camera.
/// - Stage 4: fulmini a intervalli casuali (con tuono) e pioggia.
/// Con visibilità della pista quasi nulla non viene disegnato nulla.
/// </summary>
public class StageSky : MonoBehaviour
{
    public Camera vectorCamera;
    public Material beamMaterial;
    public TrackRenderer track;      // .visibility
    public SfxSound sfx;             // tuono allo stage 4 (opz.)
    [Tooltip("Fade distanza dedicato: il cielo sta a centinaia di metri.")]
    public float fadeStart = 120f;
    public float fadeEnd = 4000f;

    private BeamMesh _beams;
    private Material _mat;
    private float _f = 1f;              // scala rispetto al far plane
    private float _nextShootAt, _shootStart = -999f;
    private Vector3 _shootDir;
    private float _boltNextAt, _boltStart = -999f;
    private int _boltSeed;
    private const float ConstCycle = 9f;

    private void Start()
    {
        _beams = BeamMesh.Create("SkyBeams", transform, beamMaterial);
        // Detached from this object and reset to the origin with identity rotation and unit scale,
        // so segment points given in world space are drawn where they are computed.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        var mr = _beams.GetComponent<MeshRenderer>();
        if (mr != null && mr.sharedMaterial != null)
        {
            // The copy holds its own fade values so other users of the shared material keep
            // theirs; OnDestroy releases it.
            _mat = new Material(mr.sharedMaterial);
            _mat.SetFloat("_FadeStart", fadeStart);
            _mat.SetFloat("_FadeEnd", fadeEnd);
            mr.sharedMaterial = _mat;
        }
        if (track == null) track = FindFirstObjectByType<TrackRenderer>();
    }

    private void OnDestroy()
    {
        if (_beams != null) Destroy(_beams.gameObject);
        if (_mat != null) Destroy(_mat);
    }

    private static float H(int i, int salt)
    {
        // Cheap hash returning a value in [0,1); the same (i, salt) always gives the same result,
        // so layouts built from it stay fixed from frame to frame.
        float x = Mathf.Sin(i * 127.1f + salt * 311.7f) * 43758.5453f;
        return x - Mathf.Floor(x);
    }
    private static float DeltaAngle(float a, float b)
    {
        // Wraps the difference into (-PI, PI], for example a = 0.1 and b = 6.2 gives about 0.183
        // rather than -6.1.
        float d = Mathf.Repeat(a - b, Mathf.PI * 2);
        return d > Mathf.PI ? d - Mathf.PI * 2 : d;
    }
    private static float Gauss(float x, float sigma)
    {
        return Mathf.Exp(-(x * x) / (2f * sigma * sigma));
    }

    private void LateUpdate()
    {
        // Clear runs before the early return, and Apply is still called there, so a low visibility
        // leaves an empty mesh instead of the previous frame's sky.
        _beams.Clear();
        float vis = track != null ? track.visibility : 1f;
        if (vectorCamera == null || vis <= 0.01f) { _beams.Apply(); return; }
        Vector3 c = vectorCamera.transform.position;
        float t = Time.time;
        // _f scales every sky distance so the farthest element (950 * _f) stays inside the far
        // plane; with farClipPlane 600 it is 510/900 ≈ 0.567, and it caps at 1 once the far plane
        // reaches about 1059.
        _f = Mathf.Min(900f, vectorCamera.farClipPlane * 0.85f) / 900f;
        int style = VectorRaceGame.CurrentStageStyle;
        switch (style)
        {
            case 1: DrawBinary(c, t, vis); break;
            case 2: DrawGoldBands(c, t, vis); break;
            case 3: DrawNebula(c, t, vis); break;
            case 4: DrawRedSun(c, t, vis); break;
        }
        _beams.Apply();
    }

    // ---- primitive ----------------------------------------------------
    private void Ellipse(Vector3 center, Vector3 u, Vector3 v, float a, float b,
        int segs, Color col)
    {
        Vector3 prev = center + u * a;
        for (int i = 1; i <= segs; i++)
        {
            float ang = (float)i / segs * Mathf.PI * 2f;
            Vector3 p = center + u * (Mathf.Cos(ang) * a) + v * (Mathf.Sin(ang) * b);
            _beams.AddSegment(prev, p, col);
            prev = p;
        }
    }

    private void DrawBinary(Vector3 c, float t, float vis)
    {
        // Luna esagonale che percorre lentamente un arco nel cielo,
        // con scie ondulate, gocce che scendono e stelle cadenti.
        float orb = Mathf.Repeat(t * 0.0045f, 2.6f) / 2.6f;
        float yaw = Mathf.Lerp(-1.25f, 1.25f, orb);
        float elev = 0.16f + 0.18f * Mathf.Sin(orb * Mathf.PI);
        Vector3 moonDir = new Vector3(yaw, elev, 1f).normalized;
        Vector3 moonC = c + moonDir * (880f * _f);
        // Component of world up perpendicular to the moon direction, so refV and refU span the
        // plane facing the camera; moonDir always has z = 1 here, so it is never parallel to up.
        Vector3 refV = Vector3.Normalize(Vector3.up
            - moonDir * Vector3.Dot(Vector3.up, moonDir));
        Vector3 refU = Vector3.Cross(moonDir, refV);
        float r = 7.5f * _f;           // raggio dell'esagono
        // Changes twice per second, so the hexagon's vertex radii jump to new values every half
        // second rather than drifting smoothly.
        int salt = (int)(t * 2f) * 17;
        Vector3 prev = default, first = default;
        Color mcol = new Color(0.85f, 1f, 0.95f, 0.95f * vis);
        for (int k = 0; k < 6; k++)
        {
            float ang = k / 6f * Mathf.PI * 2f;
            float wob = 0.75f + 0.5f * H(salt + k, 71);  // lato diverso/vtx
            Vector3 p = moonC + (refV * Mathf.Cos(ang)
                + refU * Mathf.Sin(ang)) * (r * wob);
            if (k == 0) first = p; else _beams.AddSegment(prev, p, mcol);
            prev = p;
        }
        _beams.AddSegment(prev, first, mcol);     // chiude

        // scie: 3 linee ondulate che partono dalla luna, l'onda scorre
        // col tempo e l'alfa cala verso la punta.
        Vector3 axis = (-refU * 0.5f + refV * 0.87f).normalized;
        Vector3 gDown = -refU;
        for (int b = 0; b < 3; b++)
        {
            float off = (b - 1f) * 0.055f;
            Vector3 ab = (axis + refU * off).normalized;
            float h = (215f - Mathf.Abs(b - 1f) * 40f) * _f;
            Vector3 q = moonC;
            for (int k = 1; k <= 8; k++)
            {
                float u = (float)k / 8f;
                float wv = Mathf.Sin(u * 7f - t * 1.1f + b * 2f) * 2.2f * _f * u;
                Vector3 b2 = moonC + ab * (h * u) + refU * wv;
                float a = Mathf.Pow(1f - u, 1.4f) * 0.55f * vis;
                _beams.AddSegment(q, b2, new Color(0.55f, 0.95f, 1f, a));
                q = b2;
            }
        }
        // gocce: 4 curve paraboliche dalla luna che piegano verso il
        // basso, con alfa decrescente.
        for (int w = 0; w < 4; w++)
        {
            float off = (w - 1.5f) * 0.075f;
            float w0 = (26f + w * 9f) * _f;
            Vector3 ab = (axis + refU * off).normalized;
            float h = (150f - Mathf.Abs(w - 1.5f) * 24f) * _f;
            Vector3 q = moonC;
            for (int k = 1; k <= 7; k++)
            {
                float u = (float)k / 7f;
                Vector3 b2 = moonC + ab * (h * u) + gDown * (u * u * w0);
                float a = Mathf.Pow(1f - u, 1.6f) * 0.4f * vis;
                _beams.AddSegment(q, b2, new Color(0.7f, 1f, 0.9f, a));
                q = b2;
            }
        }

        // stella cadente: ogni 6..15s un singolo segmento che attraversa
        // il cielo in 0.7s sfumando.
        if (t >= _nextShootAt)
        {
            // Keyed on whole seconds of t; the next shooting star comes 6 to 15 seconds later.
            _nextShootAt = t + 6f + H((int)t, 7) * 9f;
            _shootStart = t;
            float sx = (H((int)t, 3) * 2f - 1f) * 0.9f;
            _shootDir = new Vector3(sx, 0.45f + 0.25f * H((int)t, 5), 1f)
                .normalized;
        }
        {
            float su = t - _shootStart;
            if (su < 0.7f)
            {
                Vector3 perp = Vector3.Cross(_shootDir, Vector3.up).normalized;
                // Moves along perp at 520 * _f per second, starting 180 * _f to one side, so it
                // covers about 364 * _f in its 0.7 s life.
                Vector3 hp = c + _shootDir * (900f * _f) + perp * ((su * 520f - 180f) * _f);
                float a = (1f - su / 0.7f) * 0.9f * vis;
                _beams.AddSegment(hp, hp - perp * (46f * _f),
                    new Color(1f, 1f, 1f, a));
            }
        }
    }

    private void DrawGoldBands(Vector3 c, float t, float vis)
    {
        // 4 fasce di punti pulsanti unite da segmenti tenui; ogni ciclo
        // di ConstCycle secondi una fascia (a turno) si accende un
        // segmento ogni 0.55s e poi sfuma verso il fondo.
        int ae = (int)(t / ConstCycle) % 4;
        float lu = Mathf.Repeat(t, ConstCycle);
        for (int l = 0; l < 4; l++)
        {
            float w0 = -1.1f + 0.75f * l + H(l, 61) * 0.3f;
            float h0 = 0.18f + 0.24f * H(l, 62);
            // From 4 to 6 points per band, since H is below 1 and 2.9 truncates to at most 2.
            int n = 4 + (int)(H(l, 63) * 2.9f);
            Vector3[] o = new Vector3[n];
            for (int b = 0; b < n; b++)
            {
                // posizione del punto con leggero scarto casuale
                float x = w0 + (H(l * 7 + b, 64) - 0.5f) * 0.3f;
                float y = h0 + (H(l * 7 + b, 65) - 0.5f) * 0.22f;
                o[b] = c + new Vector3(x, y, 1f).normalized * (920f * _f);
            }
            // pulsazione dei punti (fase/velocità per punto)
            for (int b = 0; b < n; b++)
            {
                float p = 0.55f + 0.45f * Mathf.Sin(t * (0.7f + H(l * 7 + b, 66))
                    + H(l * 7 + b, 67) * 6.28f);
                Color dotC = new Color(1f, 0.85f, 0.4f, (0.5f + 0.4f * p) * vis);
                // A zero-length segment stands for a dot; it depends on BeamMesh drawing
                // degenerate segments.
                _beams.AddSegment(o[b], o[b], dotC);
            }
            int m = n - 1;
            for (int b = 0; b < m; b++)
            {
                float r = 0.1f;                    // fondo
                if (l == ae)
                {
                    // Segment b starts lighting at lu = 0.55 * b; with 6 points the last one is
                    // complete at lu = 2.75.
                    float escD = (lu / 0.55f) - b;  // un segmento ogni 0.55s
                    if (escD <= 0f) continue;       // non ancora acceso
                    float sc = Mathf.Clamp01(escD);
                    // Extra brightness holds until lu = 6, then falls linearly to zero at lu =
                    // 7.4, leaving the fading band at its base alpha for the rest of the cycle.
                    float pu = Mathf.Clamp01((7.4f - lu) / 1.4f);
                    r = 0.1f + 0.55f * pu;
                    if (sc < 1f)
                    {
                        Vector3 pt = Vector3.Lerp(o[b], o[b + 1], sc);
                        _beams.AddSegment(o[b], pt,
                            new Color(1f, 0.9f, 0.55f, (r + 0.6f) * vis));
                        continue;
                    }
                }
                _beams.AddSegment(o[b], o[b + 1],
                    new Color(1f, 0.85f, 0.4f, r * vis));
            }
        }
    }

    private void DrawNebula(Vector3 c, float t, float vis)
    {
        // 4 anelli attorno alla camera, ondulati e rotanti in versi
        // alterni, con altezza e luminosità che variano lentamente.
        for (int w = 0; w < 4; w++)
        {
            float dir = w % 2 == 0 ? 1f : -1f;
            float r0 = 0.1f + w * 0.09f + Mathf.Sin(t * 0.06f + w * 1.3f) * 0.028f;
            // 3 to 6 waves per ring; as an integer, N keeps the wave continuous across the closing
            // join.
            int N = 3 + w;
            float brt = 0.55f + 0.45f * Mathf.Sin(t * 0.12f + w * 2.4f);
            float amp = (0.035f + w * 0.012f) * brt;
            float ph = t * (0.34f + w * 0.11f) * dir + w * 1.7f;
            Color comp = new Color(0.72f, 0.45f, 1f,
                (0.3f - w * 0.045f) * vis);
            Vector3 prev = default;
            // 49 points and 48 segments; k = 48 lands on the same angle as k = 0, so the ring
            // closes.
            for (int k = 0; k <= 48; k++)
            {
                // 0..360°, anello chiuso
                float ang = k / 48f * Mathf.PI * 2f;
                float el = r0 + Mathf.Sin(ang * N + ph) * amp;
                Vector3 dirv = new Vector3(Mathf.Sin(ang), el, Mathf.Cos(ang))
                    .normalized;
                Vector3 p = c + dirv * (950f * _f);
                if (k > 0) _beams.AddSegment(prev, p, comp);
                prev = p;
            }
        }
    }

    private void DrawRedSun(Vector3 c, float t, float vis)
    {
        // fulmine ogni 8..20s (con tuono), visibile per 0.75s
        if (t >= _boltNextAt)
        {
            // Delay between 8 and 20 seconds; the t * 7 key varies the hash within each second.
            _boltNextAt = t + 8f + H((int)(t * 7f), 71) * 12f;
            _boltStart = t;
            // The seed fixes the bolt's shape for its whole 0.75 s lifetime, so the bolt is drawn
            // the same way on every frame until the next strike.
            _boltSeed = (int)(t * 997f);
            if (sfx != null) sfx.PlayThunder();
        }
        float age = t - _boltStart;
        if (age < 0.75f)
            DrawBolt(c, age, _boltSeed, vis);
        // pioggia: 8 gocce attorno alla camera che cadono in ciclo
        for (int p = 0; p < 8; p++)
        {
            // Rain positions use fixed offsets from the camera and are not scaled by _f, so the
            // drops move with the camera at close range.
            float px = (H(p, 21) * 2f - 1f) * 55f;          // x
            float pz = (H(p, 22) * 2f - 1f) * 55f + 25f;    // z
            float f = Mathf.Repeat(t * (1.7f + H(p, 23) * 1.2f)
                + H(p, 24) * 40f, 42f);
            // f wraps over 42, so y runs from 24 down to -18 before the drop jumps back to the
            // top.
            float y = 24f - f;
            Color pc = new Color(1f, 0.5f, 0.25f, 0.2f * vis);
            Vector3 pp = c + new Vector3(px, y, pz);
            _beams.AddSegment(pp, pp + Vector3.down * 1.1f, pc);
        }
    }

    private void DrawBolt(Vector3 c, float age, int seed, float vis)
    {
        // lampo iniziale tremolante (0.14s), poi decadimento quadratico
        // fino a 0.75s.
        float a;
        Color col;
        if (age < 0.14f)
        {
            // The flicker value changes 60 times a second during the flash; an alpha above 1
            // relies on the material handling overbright values.
            float eq = 0.7f + 0.3f * H((int)(age * 60f) + seed, 73);
            a = 1.8f * eq * vis;
            col = new Color(1f, 0.55f, 0.5f, a);
        }
        else
        {
            // u falls from 1 at 0.14 s to 0 at 0.75 s, and alpha follows its square.
            float u = 1f - (age - 0.14f) / 0.61f;
            a = 1.1f * u * u * vis;
            col = new Color(1f, 0.3f, 0.22f, a);
        }
        // tronco: 8 segmenti a zigzag dall'alto verso l'orizzonte
        float bolt_x = (H(seed, 75) * 2f - 1f) * 0.8f;
        Vector3 prev = default;
        // Trunk points are kept so the branches can start from points 3 and 5.
        Vector3[] pts = new Vector3[9];
        for (int k = 0; k <= 8; k++)
        {
            float h = k / 8f;                 // 0 = cima, 1 = fondo
            float boltY = Mathf.Lerp(0.58f, 0.05f, h);
            float wob = bolt_x + (H(seed, 80 + k) - 0.5f)
                * (0.1f + 0.14f * h);
            Vector3 dirp = new Vector3(wob, boltY, 1f).normalized;
            Vector3 pp = c + dirp * (920f * _f);
            pts[k] = pp;
            if (k > 0) _beams.AddSegment(prev, pp, col);
            prev = pp;
        }
        // 2 diramazioni più tenui dai punti 3 e 5, di 2 segmenti ciascuna
        Color blob = new Color(col.r, col.g, col.b, col.a * 0.55f);
        for (int fk = 0; fk < 2; fk++)
        {
            int anc = fk == 0 ? 3 : 5;        // punto di partenza
            Vector3 pt = pts[anc];
            // Each branch heads left or right at random, always downward, with a random depth
            // offset.
            float e = H(seed, 90 + fk) > 0.5f ? 1f : -1f;
            for (int st = 1; st <= 2; st++)
            {
                Vector3 q = pt + new Vector3(e * (18f + 26f * H(seed, 92 + fk * 3 + st)),
                    -(22f + 20f * H(seed, 96 + fk * 3 + st)),
                    (H(seed, 99 + fk * 3 + st) - 0.5f) * 20f) * _f;
                _beams.AddSegment(pt, q, blob);
                pt = q;
            }
        }
    }
}
