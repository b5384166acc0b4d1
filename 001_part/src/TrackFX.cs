using UnityEngine;

/// <summary>Micro-segnaletica permanente della traccia.
/// FOSFORO (aree luminose statiche), HOT RAILS (boost splash con onda che
/// viaggia) e DUST: cluster deterministici di ~320m (hash di cella 1400m, ~75%, seed proprio),
/// compaiono in zona sicura prima del rettilineo finale.</summary>
public static class TrackFX
{
    public const float Cell = 1400f;
    public const float Chance = 0.75f;
    public const float ZoneLen = 320f;
    public const float Ramp = 70f;

    // Persistenza adattiva: sale con il fosforo sotto la nave, smussata a velocita' fissa
    // (da 1 a PersistenceMax in circa 1s).
    public const float PersistenceMax = 3.5f;
    public static float PersistenceScale { get; private set; } = 1f;
    public static void Tick(float shipS, float dt)
    {
        // Target goes from 1 in open road to PersistenceMax at full phosphor. For example,
        // phosphor 0.5 gives 1 + 2.5 * 0.5 = 2.25.
        float target = 1f + (PersistenceMax - 1f) * Phosphor01(shipS);
        // The step is (PersistenceMax - 1) per second, so the full 1 to 3.5 swing takes exactly
        // one second whatever the frame rate.
        PersistenceScale = Mathf.MoveTowards(PersistenceScale, target, (PersistenceMax - 1f) * dt);
    }
    /// <summary>
    /// This also clears the test zone, so a forced zone never outlives a reset.
    /// </summary>
    public static void ResetNow() { PersistenceScale = 1f; _testKind = Kind.None; }

    // Guadagno del rail nel fosforo.
    public const float PhosphorRailGain = 0.3f;

    // Micro-evento HOT SPLASH: onde calde che viaggiano sui rail.
    public const float WaveSpacing = 36f;
    public const float WaveSpeed = 85f;
    public const float WaveWidth = 5f;
    public const float WaveGain = 3.2f;
    public static readonly Color HotColor = new Color(1.7f, 0.95f, 0.45f, 1f);

    // Guadagno di base dei rail caldi e permanenza (dwell) fuori/dentro una zona.
    public const float HotRailGain = 0.45f;
    public const float DwellBase = 0.4f;
    public const float DwellZone = 1.1f;

    /// <summary>
    /// Dwell takes the stronger of phosphor and hot rails, from 0.4 in open road to 1.1 at full
    /// intensity. Dust does not count.
    /// </summary>
    public static float Dwell(float s) { return Mathf.Lerp(DwellBase, DwellZone, Mathf.Max(Phosphor01(s), HotRails01(s))); }

    static float _testS;
    static Kind _testKind = Kind.None;

    // Test a comando: cicla la zona seguente di fronte alla nave con gli stessi rampi di
    // una zona seedata (nessuna hash coinvolta).
    public static void TestCycle(float shipS)
    {
        // Each call advances None, Phosphor, HotRails, Dust, then back to None.
        _testKind = _testKind == Kind.None ? Kind.Phosphor
            : _testKind == Kind.Phosphor ? Kind.HotRails
            : _testKind == Kind.HotRails ? Kind.Dust : Kind.None;
        // 20 - 70 puts the zone start 50m behind the ship, so the ship sits inside the ramp-up and
        // at full strength 20m ahead.
        _testS = shipS + 20f - Ramp;     // la zona inizia 50m dietro la nave
    }

    // Intensita' della zona a posizione stradale s (0 fuori).
    public static float Phosphor01(float s) { return Zone01(s, Kind.Phosphor); }
    public static float HotRails01(float s) { return Zone01(s, Kind.HotRails); }
    public static float Dust01(float s) { return Zone01(s, Kind.Dust); }

    // Onda che viaggia: la posizione sta nel TEMPO (spacing = WaveSpeed*beat in ritmo -
    // una cresta ogni beat). Senza stage: la spaziatura legacy WaveSpacing.
    static float WaveR(float t, out float spacing)
    {
        var plan = SongStage.Plan;
        // Beat sync needs an active stage, a plan, a running clock and a positive beat length.
        // Otherwise it falls back to the fixed spacing, which also avoids a zero spacing.
        if (SongStage.Active && plan != null && SongClock.Running && plan.beatSec > 0f)
        {
            // One crest per beat. For example, a 0.5s beat gives 85 * 0.5 = 42.5m between crests.
            spacing = WaveSpeed * plan.beatSec;
            // The half-beat offset cancels the 0.5 * spacing peak offset used in RailGain, so
            // crests land on beat times.
            float tw = SongClock.Time - plan.firstBeatTime + 0.5f * plan.beatSec;   // cresta SUL beat
            return Mathf.Repeat(WaveSpeed * tw, spacing);
        }
        spacing = WaveSpacing;
        return Mathf.Repeat(WaveSpeed * t, spacing);
    }
    /// <summary>
    /// The time passed is irrelevant; this call only reads the spacing.
    /// </summary>
    public static float WaveSpacingNow { get { float d; WaveR(0f, out d); return d; } }

    // Guadagno del rail pulsante a posizione s (1 = aria, >1 = fascia di fosforo / onda
    // calda). t = tempo di run (onde), shipS per l'onda relativa alla nave.
    public static float RailGain(float s, float shipS, float t)
    {
        float g = 1f + PhosphorRailGain * Phosphor01(s);
        float rail = HotRails01(s);
        if (rail > 0f)
        {
            g += HotRailGain * rail;
            float ww = WaveR(t, out float spacing);
            // C# % keeps the sign of the dividend, so negative values are wrapped into 0..1 on the
            // next line.
            float rel = ((s - shipS + ww) / spacing) % 1f;
            if (rel < 0f) rel += 1f;
            float d = (rel - 0.5f) * spacing;
            // Gaussian bump centred at rel 0.5, with a sigma of 5m, scaled by zone intensity.
            // Outside hot rails there is no wave at all.
            g += WaveGain * rail * Mathf.Exp(-d * d / (2f * WaveWidth * WaveWidth));
        }
        return g;
    }

    // Prima cresta dell'onda calda a partire da fromS (in avanti).
    public static float FirstWavePeak(float fromS, float shipS, float t)
    {
        float ww = WaveR(t, out float spacing);
        // This anchor is a crest position consistent with RailGain's peak at rel 0.5.
        float anchor = shipS - ww + 0.5f * spacing;     // pre-step: prima cresta >= fromS
        // Ceil gives the first crest at or after fromS. When fromS is exactly on a crest, that
        // crest is returned.
        return anchor + Mathf.Ceil((fromS - anchor) / spacing) * spacing;
    }

    enum Kind { None, Phosphor, HotRails, Dust }

    // === Pre-Progetto Volt: zone script-driven per gli stage musicali ===
    // Deterministiche dalla timeline, niente hash: zone s0..s1 dal chart;
    // dentro, ramp canonica 70m (accorciata sulle zone brevi).
    public const int ScriptPhosphor = 1, ScriptHotRails = 2, ScriptDust = 3;

    static float ScriptedZone01(float s, Kind want)
    {
        var plan = SongStage.Plan;
        if (plan == null) return 0f;
        // Overlapping zones of the same kind are combined with max, not summed, so the value stays
        // within 0..1.
        float best = 0f;                                // zone sovrapposte: vince la piu' intensa
        for (int i = 0; i < plan.trackFx.Count; i++)
        {
            var z = plan.trackFx[i];
            // Bounds are exclusive, so a zero-length zone never yields a value and never divides
            // by zero.
            if (z.kind != (int)want || s <= z.s0 || s >= z.s1) continue;
            float len = z.s1 - z.s0;
            float d = s - z.s0;                         // ramp canonica 70m, clampata ai bordi brevi
            float t = Mathf.Clamp01(Mathf.Min(d, len - d) / Mathf.Min(Ramp, len * PhosphorRailGain));
            // Smoothstep 3t² - 2t³ gives zero slope at both ends of the ramp.
            best = Mathf.Max(best, t * t * (3f - 2f * t));
        }
        return best;
    }

    static float Zone01(float s, Kind want)
    {
        // The test zone takes priority over scripted, explicit and hashed zones alike.
        if (_testKind == want && s > _testS && s < _testS + ZoneLen)
        {
            float d = s - _testS;
            float t = Mathf.Clamp01(Mathf.Min(d, ZoneLen - d) / Ramp);
            return t * t * (3f - 2f * t);
        }
        if (SongStage.Active) return ScriptedZone01(s, want);   // stage script-driven: mai hash
        if (TrackPath.ExplicitMicro) return 0f;                  // explicitMicro: niente hash
        int k = Mathf.FloorToInt(s / Cell);
        // The previous cell is checked too, so a zone that spans a cell boundary is still found.
        return Mathf.Max(ZoneIn(k, s, want), ZoneIn(k - 1, s, want));
    }

    static float ZoneIn(int k, float s, Kind want)
    {
        if (!ZoneOf(k, out float s0, out Kind kind) || kind != want) return 0f;
        float d = s - s0;
        if (d <= 0f || d >= ZoneLen) return 0f;
        float t = Mathf.Clamp01(Mathf.Min(d, ZoneLen - d) / Ramp);
        return t * t * (3f - 2f * t);
    }

    static bool ZoneOf(int k, out float s, out Kind kind)
    {
        s = 0f;
        kind = Kind.None;
        // Cell 0 never holds a zone, so the first 1400m is always clear.
        if (k < 1) return false;                        // la prima cella e' sempre pulita
        // With no layout, a fixed seed is used, so the result is still deterministic.
        uint seed = unchecked((uint)(TrackPath.Layout != null ? TrackPath.Layout.seed * unchecked((int)2246822519u) : 11));
        uint h = unchecked((uint)k * 2654435761u) ^ seed ^ 0x27D4EB2Fu;
        h ^= h >> 15; h = unchecked(h * 2246822519u); h ^= h >> 13;
        // The low byte decides existence. Roughly 75% of cells get a zone.
        if ((h & 0xFF) / 255f >= Chance) return false;
        float frac = ((h >> 8) & 0xFF) / 255f;
        // The start falls 0.1 to 0.55 of the way into the cell, that is 140m to 770m. The furthest
        // end is 770 + 320 = 1090m, still inside the 1400m cell.
        s = (k + 0.1f + 0.45f * frac) * Cell;
        // A zone that would reach the outro straight is dropped entirely rather than shortened.
        if (s + ZoneLen >= TrackPath.OutroStraightS) return false;
        // The third byte picks the kind, with roughly equal odds.
        switch ((h >> 16) % 3)
        {
            case 0: kind = Kind.Phosphor; break;
            case 1: kind = Kind.HotRails; break;
            default: kind = Kind.Dust; break;
        }
        return true;
    }
}
