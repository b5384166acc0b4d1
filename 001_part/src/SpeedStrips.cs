/*
 * Draws yellow boost strips on the track each frame and calls ShipController.SpeedStrip while the
 * ship drives inside one. LateUpdate tracks the race start distance until input is enabled,
 * collects the strips from 10 m behind to 320 m ahead, tests the ship against each one and draws
 * it. In a music stage the strips come from the song plan, skipping those within startClear of the
 * start; otherwise a seeded hash chooses at most one strip per fixed-length cell. ResetRace clears
 * the last strip key, the test strip and the frozen start.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Striscia di VELOCITA' (freccette gialle): chi la percorre dentro la sua
/// corsia riceve la spinta (ShipController.SpeedStrip).</summary>
public class SpeedStrips : MonoBehaviour
{
    [Header("Piazzamento")]
    public float cell = 520f;
    /// <summary>
    /// Compared with 8 bits of the cell hash, so about this fraction of cells get a strip.
    /// </summary>
    [Range(0f, 1f)] public float chance = 0.55f;
    [Tooltip("Lunghezza della striscia (m).")] public float length = 48f;
    [Tooltip("Larghezza in frazione della carreggiata.")]
    [Range(0.2f, 1f)] public float widthFrac = 0.5f;

    [Header("Resa")]
    public Color color = new Color(1f, 0.85f, 0.2f, 1f);
    [Tooltip("Velocita' (m/s) delle frecce che scorrono.")] public float arrowSpeed = 30f;
    [Tooltip("Velocita' delle frecce prima del VIA (frazione): nel 3-2-1 scorrono piano, al VIA scattano.")]
    [Range(0f, 1f)] public float arrowIdle = 0.06f;
    /// <summary>
    /// Multiplier of the arrow speed; it eases toward 1 after the start and toward arrowIdle before
    /// it.
    /// </summary>
    float _arrowK = 1f;
    public float arrowGap = 4f;

    [Tooltip("Al via nessuna striscia: quelle del copione entro questi metri dalla partenza si saltano.")]
    public float startClear = 200f;
    /// <summary>
    /// Negative infinity makes the startClear test skip nothing until the first LateUpdate sets
    /// this value.
    /// </summary>
    float _raceStartS = float.NegativeInfinity;
    bool _raceStartFrozen;

    public ShipController ship;
    public Material beamMaterial;
    public SfxSound sfx;

    /// <summary>
    /// Song strips use keys -100 - i, the test strip uses -7, and cell strips use k &gt;= 2, so
    /// keys from different sources never match.
    /// </summary>
    int _lastStrip = int.MinValue;     // chiave dell'ultima striscia presa
    float _testS = -1f;                // debug: J = una striscia 120 m davanti
    float _testLat;
    float _arrowPhase;
    BeamMesh _b;

    void Start()
    {
        // The mesh is detached and set to the identity transform so the points built from
        // TrackPath.Frame in Draw keep their world positions.
        _b = BeamMesh.Create("SpeedStrips", transform, beamMaterial);
        _b.transform.SetParent(null);
        _b.transform.position = Vector3.zero;
        _b.transform.rotation = Quaternion.identity;
        _b.transform.localScale = Vector3.one;
    }

    void OnDestroy()
    {
        // Being detached, the mesh object would not go away with this one, so it is destroyed
        // here.
        if (_b != null) Destroy(_b.gameObject);
    }

    public void ResetRace()
    {
        _lastStrip = int.MinValue;
        _testS = -1f;
        _raceStartS = float.NegativeInfinity;
        _raceStartFrozen = false;
    }

    static bool ZoneBad(float s)
    {
        // True inside any special track zone, past the start of the outro straight, or where there
        // is no floor; no strip is accepted there.
        return TrackPath.InWormholeZone(s) || TrackPath.WormholeFlatten01(s) > 0f
            || TrackPath.WormholeCurl01(s) > 0f || TrackPath.ObstacleFlatten01(s) > 0f
            || TrackPath.InLeapZone(s) || TrackPath.InLeapRun(s) || TrackPath.LeapFlatten01(s) > 0f
            || TrackPath.HardBank01(s) > 0f || s >= TrackPath.OutroStraightS
            || !TrackPath.HasFloor(s);
    }

    /// <summary>Cella deterministica: hash(k). True se la cella k (inizio a
    /// k + 15%..65% della cella, lane a caso -1/0/+1) ha una striscia.</summary>
    bool InCell(int k, out float s, out float lane)
    {
        s = 0f; lane = 0f;
        // This also rejects the negative cells that Collect can ask for near the start.
        if (k < 2) return false;   // celle 0-1 escluse
        // Hash di seed e cella: seed diversi -> strisce diverse.
        uint baseSeed = TrackPath.Layout != null
            ? (uint)TrackPath.Layout.seed * 2654435761u : 7u;
        uint h = (uint)k * 0x85EBCA6Bu ^ baseSeed ^ 0xC2B2AE35u;
        h ^= h >> 16;
        h *= 0x7FEB352Du;
        h ^= h >> 15;
        if ((h & 0xFFu) / 255f >= chance) return false;
        // Bits 8 to 15 place the start between 15% and 65% of the cell. For k = 3 and a cell of
        // 520 m, that is between 1638 m and 1898 m.
        s = (k + 0.15f + 0.5f * (((h >> 8) & 0xFFu) / 255f)) * cell;
        int l = (int)((h >> 16) % 3u);
        // Bits 16 and up, taken modulo 3, choose lane -1, 0 or +1, which is then scaled to a
        // lateral fraction.
        lane = (l - 1) * (1f - widthFrac);
        // Niente dentro una zona curl/flatten/cliff. Una striscia per cella basta.
        for (float z = s; z <= s + length; z += 12f)
            if (ZoneBad(z)) return false;
        return true;
    }

    /// <summary>
    /// Each entry holds the strip's key, start distance, lane fraction, length and width fraction.
    /// </summary>
    readonly List<(int key, float s0, float lane, float len, float wf)> _strips = new();

    /// <summary>Strisce da disegnare e su cui si guida tra s0 e s1: in stage musicale
    /// quelle del copione, altrimenti quelle delle celle deterministiche.</summary>
    void Collect(float s0, float s1)
    {
        _strips.Clear();
        if (_testS > 0f && _testS + length >= s0 && _testS <= s1)
            _strips.Add((-7, _testS, _testLat, length, widthFrac));
        // Stage-song: strisce SOLO dal copione, sulla corsia piu' vicina al piano.
        if (SongStage.Active)
        {
            SongPlan pl = SongStage.Plan;
            if (pl != null)
                for (int i = 0; i < pl.speedStrips.Count; i++)
                {
                    float ss = pl.speedStrips[i];
                    if (ss + length < s0 || ss > s1) continue;
                    if (ZoneBad(ss) || ZoneBad(ss + length)) continue;
                    // Strips that start within startClear of the frozen start distance are
                    // skipped.
                    if (ss < _raceStartS + startClear) continue;
                    float lanec = ss + length * 0.5f;
                    // Rounds the plan's lateral at the middle of the strip to the nearest lane.
                    // With lat 3, half-width 8 and widthFrac 0.5: 3 / 8 / 0.5 = 0.75, which rounds
                    // to 1, giving lane 0.5.
                    float lane = Mathf.Clamp(Mathf.Round(pl.LatAt(lanec) / Mathf.Max(TrackPath.HalfWidth(lanec), 1f) / (1f - widthFrac)), -1f, 1f) * (1f - widthFrac);
                    _strips.Add((-100 - i, ss, lane, length, widthFrac));
                }
        }
        else
        {
            // Cell strips are off when ExplicitMicro is set.
            if (TrackPath.ExplicitMicro) return;
            // Starting one strip length before s0 finds strips that begin in an earlier cell but
            // still reach s0.
            int k0 = Mathf.FloorToInt((s0 - length) / cell);
            int k1 = Mathf.FloorToInt(s1 / cell);
            for (int k = k0; k <= k1; k++)
                if (InCell(k, out float cs, out float lane) && cs + length >= s0 && cs <= s1)
                    _strips.Add((k, cs, lane, length, widthFrac));
        }
    }

    void LateUpdate()
    {
        if (_b == null || ship == null) return;
        _b.Clear();
        float ps = ship.DistanceS;
        // The start distance follows the ship until input is enabled, then stays fixed until
        // ResetRace.
        if (!_raceStartFrozen)
        {
            _raceStartS = ps;
            // Si congela quando il pilota PUO' guidare (inputEnabled = VIA).
            if (ship.inputEnabled) _raceStartFrozen = true;
        }
        if (DevKeys.Down(KeyCode.J))
        {
            _testS = ps + 120f;
            float hw = TrackPath.HalfWidth(_testS);
            // The test strip takes the ship's lateral fraction, clamped so that the whole strip
            // stays on the track.
            _testLat = Mathf.Clamp(ship.Lateral / Mathf.Max(hw, 1f), -(1f - widthFrac), 1f - widthFrac);
        }
        Collect(ps - 10f, ps + 320f);
        // Frecce lente PRIMA del VIA.
        float kt = ship.inputEnabled ? 1f : arrowIdle;
        // Speeds up at 5 per second and slows down at 10 per second. Going from 0.06 to 1 takes
        // about 0.19 s.
        _arrowK = Mathf.MoveTowards(_arrowK, kt, (kt > _arrowK ? 5f : 10f) * Time.deltaTime);
        _arrowPhase += Time.deltaTime * arrowSpeed * _arrowK;
        float t = _arrowPhase;   // fase delle frecce: stessa per tutte le strisce
        foreach (var st in _strips)
        {
            // The boost applies only over the strip's length, and only with the ship on the
            // ground, alive and accepting input.
            if (ps >= st.s0 && ps <= st.s0 + st.len && !ship.IsAirborne && !ship.IsDead && ship.inputEnabled)
            {
                float hw = TrackPath.HalfWidth(ps);
                float lt = st.lane * hw;
                float lh = st.wf * hw;
                // Allows 0.3 m past the strip edge, measured with the half-width at the ship's
                // distance.
                if (Mathf.Abs(ship.Lateral - lt) <= lh + 0.3f)
                {
                    // This call repeats every frame the ship is inside; only the sound is limited
                    // by the key check.
                    ship.SpeedStrip(0.12f);
                    if (_lastStrip != st.key)
                    {
                        _lastStrip = st.key;
                        if (sfx != null) sfx.Phaser(300f, 1600f, 0.45f, 1.5f, sfx.blipVolume, 12f);
                    }
                }
            }
            Draw(st.s0, st.lane, t, ps, st.len, st.wf);
        }
        _b.Apply();
    }

    void Draw(float s0, float lane, float t, float ps, float length, float widthFrac)
    {
        // The strip brightens by 1.4 while the ship reports a boost and is within this strip's
        // range.
        float glow = (ship.OnSpeedStrip && ps >= s0 && ps <= s0 + length) ? 1.4f : 1f;
        Color c = color * glow;
        c.a = 1f;
        // Rettangolo lungo, giallo pieno
        Vector3 pL = default, pR = default;
        bool first = true;
        // Samples the edges every 3 m. The first sample draws the front crossbar and the later
        // ones extend the side rails. The 0.01 tolerance keeps the exact end when the length is a
        // multiple of 3.
        for (float ds = s0; ds <= s0 + length + 0.01f; ds += 3f)
        {
            float hw = TrackPath.HalfWidth(ds);
            float lt = lane * hw;
            float lh = widthFrac * hw;
            TrackPath.Frame(ds, out Vector3 P, out _, out Vector3 R, out Vector3 U);
            Vector3 l0 = P + R * (lt - lh) + U * 0.05f;
            Vector3 r0 = P + R * (lt + lh) + U * 0.05f;
            if (first) _b.AddSegment(l0, r0, c);
            else
            {
                _b.AddSegment(pL, l0, c);
                _b.AddSegment(pR, r0, c);
            }
            pL = l0; pR = r0; first = false;
        }
        _b.AddSegment(pL, pR, c);   // chiusura di coda
        // Frecce scorrenti (>) dentro il rettangolo, piu' intense verso la fine.
        float tt = Mathf.Repeat(t, arrowGap);
        while (tt < length - 2f)
        {
            float ds = s0 + tt;
            float hw = TrackPath.HalfWidth(ds);
            float lt = lane * hw;
            float lh = widthFrac * hw * 0.75f;
            TrackPath.Frame(ds, out Vector3 P1, out _, out Vector3 r1, out Vector3 u1);
            TrackPath.Frame(ds + 2.2f, out Vector3 P2, out _, out Vector3 r2, out Vector3 u2);
            Vector3 aL = P1 + r1 * (lt - lh) + u1 * 0.06f;
            Vector3 a = P2 + r2 * lt + u2 * 0.06f;
            Vector3 aR = P1 + r1 * (lt + lh) + u1 * 0.06f;
            // Brightness and alpha rise from 0.45 at the start of the strip to nearly 1 at its
            // end.
            float fade = 0.45f + 0.55f * (tt / length);
            Color cf = color * (glow * fade);
            cf.a = fade;
            _b.AddSegment(aL, a, cf);
            _b.AddSegment(a, aR, cf);
            tt += arrowGap;
        }
    }
}
