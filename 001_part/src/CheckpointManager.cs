using System;
using UnityEngine;

/// <summary>
/// Regole della marcia: i checkpoint sono un'unica lista ordinata `k` con
/// posizione `GateS(k)`. Compiti:
///   1. Conta i checkpoint gia' passati; quando `DistanceS` supera quello
///      successivo, viene passato e il timer riparte. Bastano un indice e N
///      distanze.
///   2. Timer per checkpoint: se non lo passa entro `timeLimit`, il giocatore
///      muore.
///   3. Passati `totalCheckpoints` checkpoint -> segnala la fine dello stage.
/// Le posizioni vengono dalla lista checkpoint di TrackPath.Layout, se presente,
/// altrimenti sono uniformi a `spacing`.
/// </summary>
public class CheckpointManager : MonoBehaviour
{
    [Header("Regole")]
    [Tooltip("Distanza tra un checkpoint e il successivo (metri). Deve rispecchiare TrackLayoutGen.CpSpacing.")]
    public float spacing = 600f;
    [Tooltip("Secondi concessi per raggiungere il prossimo checkpoint.")]
    public float timeLimit = 13f;
    [Tooltip("Sotto questi secondi parte il tick di allarme.")]
    public float warnTime = 5f;
    [Tooltip("Checkpoint per completare lo stage (impostato dallo stage selezionato).")]
    public int totalCheckpoints = 5;

    [Header("Porta")]
    public float gateHeight = 3.2f;   // altezza del perimetro della porta
    [Tooltip("Profondita' delle bandierine appese alla traversa.")]
    public float pennantDrop = 0.9f;

    [Header("Traguardo: anello portale")]
    [Tooltip("Colore del portale (mesh sua, fuori dalla palette dei checkpoint).")]
    public Color finishColor = new Color(1f, 0.82f, 0.40f);
    [Tooltip("Da quanti metri si vede arrivare il portale.")]
    public float finishViewDistance = 400f;
    [Tooltip("Raggio dell'anello rispetto alla semi-carreggiata.")]
    public float portalScale = 1.1f;
    [Tooltip("Rotazione della corona esterna (gradi/s).")]
    public float portalSpin = 25f;

    // Geometria del portale: una corona esterna segmentata e ruotante + anelli
    // pieni che si allargano e svaniscono + tre chevron.
    const float CrownRadius = 1.12f;
    const int CrownSegs = 16;
    const float CrownFill = 0.68f;      // aliquota di ogni segmento percorsa dal tratto
    const float PulseFrom = 0.2f, PulseTo = 0.95f; // raggio normalizzato dell'anello pieno
    const int PulseRings = 3;           // anelli sfasati
    const float PulseRate = 0.6f;       // cicli al secondo
    const float ChevronFrom = 1.2f,     // attacco sull'anello
        ChevronTo = 1.34f, ChevronHalf = 0.07f;
    int _nextIndex = 1;       // indice del prossimo checkpoint atteso
    float _timeLeft;
    float _lastS;
    int _lastWarnTick;

    public ShipController ship;
    public Material beamMaterial;
    public SfxSound sfx;
    // true: nessun traguardo, i checkpoint proseguono senza fine.
    [NonSerialized] public bool endless;
    public event Action OnStageComplete;

    // Un checkpoint passato: il giocatore ha attraversato la porta.
    public event Action<float, bool> OnGatePassed;   // (ring distance s, finale)

    // Vero dopo il passaggio dell'ultimo checkpoint dello stage.
    public bool StageCompleted { get; private set; }

    // Per il timer a schermo: tempo rimasto al checkpoint corrente.
    public float TimeLeft => _timeLeft;
    public bool TimedOut { get; private set; }
    public int Passed { get; private set; }
    public float NextCheckpointS => GateS(_nextIndex);
    /// <summary>
    /// Gates still to pass are totalCheckpoints - Passed, so the last one sits at _nextIndex plus
    /// that count minus one. For example, next = 3, Passed = 2 and total = 5 give GateS(5).
    /// </summary>
    public float FinalCheckpointS => GateS(_nextIndex + (totalCheckpoints - Passed) - 1);

    // Sorgente delle posizioni: la lista checkpoint del TrackLayout attivo,
    // oppure null (spazio uniforme).
    static float[] Explicit
    {
        get
        {
            var l = TrackPath.Layout;
            return (l != null && l.checkpoints != null && l.checkpoints.Length > 0) ? l.checkpoints : null;
        }
    }

    // Distanza assoluta del k-esimo checkpoint. Su una lista esplicita da' la
    // distanza Layout.checkpoints[k-1]; oltre la fine della lista, infinito.
    public float GateS(int k)
        => Explicit != null ? (k <= 0 ? 0f : k <= Explicit.Length ? Explicit[k - 1] : float.PositiveInfinity) : TrackPath.PushOutOfLeap(k * spacing);
    /// <summary>
    /// With uniform spacing the next gate index is floor(s / spacing) + 1, so s = 1250 and spacing
    /// = 600 give 3. With an explicit list it is the count of entries at or below s, plus one. A
    /// gate lying exactly at s counts as passed, which matches the s &gt;= NextCheckpointS test in
    /// Update.
    /// </summary>
    int IndexAfter(float s) { var e = Explicit; if (e == null) return Mathf.FloorToInt(s / spacing) + 1; var i = 0; while (i < e.Length && e[i] <= s) i++; return i + 1; }
    /// <summary>
    /// The world ends 60 m past the final gate. In endless mode it has no end.
    /// </summary>
    public void RefreshWorldEnd() => TrackPath.WorldEndS = endless ? float.PositiveInfinity : FinalCheckpointS + 60f;

    // Avanzamento fra il checkpoint passato e il prossimo, 0 -> 1.
    public float Progress01
    {
        get
        {
            if (ship == null) return 0f;
            float next = NextCheckpointS;
            float segLength = Explicit != null
                ? Mathf.Max(next - GateS(_nextIndex - 1), 1f)
                : spacing;
            // The segment length is at least 1 so close or equal gates cannot divide by zero.
            // Before the previous gate the result clamps to 0.
            return Mathf.Clamp01(1f - (next - ship.DistanceS) / segLength);
        }
    }

    public bool Active => ship != null && ship.inputEnabled && !ship.IsDead && !ship.IsFalling;

    // Geometry rebuilds each LateUpdate into an owned (non-child) mesh.
    public BeamMesh Beams => _beams;
    BeamMesh _beams;
    BeamMesh _finishBeams;   // mesh sua del portale del checkpoint finale

    void Start()
    {
        _beams = BeamMesh.Create("CheckpointBeams", transform, beamMaterial);
        // The mesh is detached and reset to identity so its vertices, written in world
        // coordinates, are not moved by this object's transform.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _finishBeams = BeamMesh.Create("FinishPortalBeams", transform, beamMaterial);
        _finishBeams.transform.SetParent(null);
        _finishBeams.transform.position = Vector3.zero;
        _finishBeams.transform.rotation = Quaternion.identity;
        _finishBeams.transform.localScale = Vector3.one;
        // Both meshes share a layer so the portal is drawn the same way as the gates.
        _finishBeams.gameObject.layer = _beams.gameObject.layer; // stesso render path
        // A white tint leaves the per-vertex finishColor unchanged.
        _finishBeams.Tint = Color.white;                          // colore solo via vertici
        _timeLeft = timeLimit;
        RefreshWorldEnd();
        // The matching unsubscribe is in OnDestroy.
        if (ship != null) ship.OnRespawned += ResetRun;
    }

    void OnDestroy()
    {
        if (ship != null) ship.OnRespawned -= ResetRun;
        if (_beams != null) Destroy(_beams.gameObject);
        if (_finishBeams != null) Destroy(_finishBeams.gameObject);
    }

    public void SyncTo(float s)
    {
        _nextIndex = IndexAfter(s);
        // The first index is 1, so Passed is never negative.
        Passed = Mathf.Max(0, _nextIndex - 1);
        _timeLeft = timeLimit;
        TimedOut = false;
        StageCompleted = false;
        _lastS = s;
        RefreshWorldEnd();
    }
    void ResetRun() { _nextIndex = IndexAfter(ship.DistanceS); _timeLeft = timeLimit; TimedOut = false; StageCompleted = false; Passed = Mathf.Max(0, _nextIndex - 1); _lastS = ship.DistanceS; RefreshWorldEnd(); }

    void Update()
    {
        if (ship == null) return;
        float s = ship.DistanceS;

        // Un salto brusco all'indietro (respawn) riallinea al checkpoint successivo.
        if (s < _lastS - 50f)
            { _nextIndex = IndexAfter(s); _timeLeft = timeLimit; TimedOut = false; Passed = Mathf.Max(0, _nextIndex - 1); }
        // _lastS is updated before the Active check, so a respawn is still detected while the ship
        // is inactive.
        _lastS = s;

        if (!Active) return;
        // The vertical leap lifts the ship off the ground path: hold checkpoint
        // progress until the ship is back on it.
        if (TrackPath.InLeapZone(s)) return;
        // A wormhole segment is not a ground path: checkpoint progress and the
        // countdown hold until the ship exits. ship.warp covers the warp window.
        if (TrackPath.InWormholeZone(s) || (ship != null && ship.warp)) return;

        bool passedGate = false;
        // This is a loop rather than an if, so several gates crossed in one frame all fire. Beyond
        // an explicit list GateS returns infinity, which ends the loop.
        while (!StageCompleted && s >= NextCheckpointS)
        {
            OnGatePassed?.Invoke(NextCheckpointS, !endless && Passed + 1 >= totalCheckpoints);
            _nextIndex++; Passed++;
            passedGate = true;
            if (!endless && Passed >= totalCheckpoints) { StageCompleted = true; OnStageComplete?.Invoke(); }
        }
        if (passedGate)
        {
            // The timer gets one full timeLimit however many gates were crossed this frame.
            _timeLeft = timeLimit;   // reimpostato al nuovo checkpoint
            if (sfx != null)
            {
                sfx.PlayCheckpoint();
            }
        }

        if (StageCompleted) return;

        // Con l'autopilota di debug (non in simulazione) il timer si congela.
        if (ShipController.DebugAutopilot && !ShipController.PilotSim) return;

        _timeLeft -= Time.deltaTime;
        // The tick is the whole second rounded up, so 4.3 s maps to 5. The beep plays once per
        // second inside the warning window.
        int tick = Mathf.CeilToInt(_timeLeft);
        if (_timeLeft > 0f && _timeLeft <= warnTime && tick != _lastWarnTick)
        {
            _lastWarnTick = tick;
            if (sfx != null) sfx.Beep(520f, 520f, 0.06f, 1.4f, sfx.countdownVolume);
        }

        // Con SongPilot al comando il timer non scade.
        if (_timeLeft <= 0.05f && SongPilot.Engaged) _timeLeft = 0.05f;

        if (_timeLeft <= 0f)
        {
            _timeLeft = 0f;
            // Scaduto il tempo si muore.
            TimedOut = true;
            ship.Kill();
        }
    }

    void LateUpdate()
    {
        _beams.Clear();
        _finishBeams.Clear();
        if (ship != null && !StageCompleted)
        {
            float draw = -1f;
            // Only k == 0 is drawn pulsing. The second gate stays dim.
            for (int k = 0; k < 2; k++)   // current checkpoint + the next one
            {
                // The ordinal is the gate's 1-based position within the stage, counted from the
                // gates already passed.
                int ordinal = Passed + 1 + k;
                // Gates beyond the stage total are never drawn, so nothing appears after the
                // finish.
                if (!endless && ordinal > totalCheckpoints) break;
                float dist = GateS(_nextIndex + k);
                bool isFinish = !endless && ordinal == totalCheckpoints;
                // Ordinary gates show within 160 m. The finish portal shows from
                // finishViewDistance.
                if (dist - ship.DistanceS > (isFinish ? finishViewDistance : 160f)) break;
                // Two indices that resolve to the same distance are drawn only once.
                if (Mathf.Approximately(dist, draw)) continue;
                draw = dist;
                if (isFinish) DrawPortal(dist, k == 0);   // portale attrattivo, colore suo
                else DrawGate(dist, k == 0);
            }
        }
        _beams.Apply();
        _finishBeams.Apply();
    }

    // === Il portale del traguardo, in una mesh propria con il suo colore:
    // corona esterna ruotante, anelli pieni in espansione e tre chevron.
    void DrawPortal(float cs, bool isNext)
    {
        TrackPath.Frame(cs, out Vector3 fwd, out _, out Vector3 right, out Vector3 up);
        float hw = TrackPath.HalfWidth(cs) * portalScale;
        Vector3 center = fwd + up * hw;
        float t = Time.time;

        // The next portal pulses between 0.6 and 1.0, reusing PulseFrom as the amplitude. A portal
        // that is not next stays at 0.55.
        float intensity = isNext ? 0.8f + PulseFrom * Mathf.Sin(t * 4f) : 0.55f;

        Color Col(float u) => new Color(finishColor.r, finishColor.g, finishColor.b, u);
        Color coreColor = Col(1.2f * intensity);

        // === Corona esterna segmentata e ruotante. ===
        float dOuter = hw * CrownRadius;
        // The ring is drawn at hw rather than dOuter. The broken arcs at dOuter sit just outside
        // it.
        Weapons.Ring(_finishBeams, center, right, up, hw, 0f, 360f, 48, coreColor);   // filo continuo...
        float seg = 360f / CrownSegs;
        for (int i = 0; i < CrownSegs; i++)              // ...sopra, spezzato: e' la rotazione che si legge
        {
            // The start angle advances by portalSpin degrees per second. Each arc covers CrownFill
            // of its 22.5° slot.
            float a = i * seg + t * portalSpin;
            Weapons.Ring(_finishBeams, center, right, up, dOuter, a, a + seg * CrownFill, 3, Col(0.9f * intensity));
        }

        // === Anelli pieni in espansione, sfasati di una frazione di ciclo. ===
        for (int k = 0; k < PulseRings; k++)
        {
            // With three rings the offsets are 0, 1/3 and 2/3 of a cycle, so one ring is always
            // partway through its expansion.
            float phase = Mathf.Repeat(t * PulseRate + k / (float)PulseRings, 1f);
            float dp = hw * Mathf.Lerp(PulseFrom, PulseTo, phase);
            // Alpha falls to 0 as a ring reaches PulseTo, so rings fade as they grow.
            Weapons.Ring(_finishBeams, center, right, up, dp, 0f, 360f, 32, Col(0.8f * (1f - phase) * intensity));
        }

        // === Tre chevron sull'anello. ===
        for (int i = 0; i < 3; i++)
        {
            // The chevrons sit at 0°, 90° and 180°, which is right, top and left.
            float a = i * 90f * Mathf.Deg2Rad;
            Vector3 rd = right * Mathf.Cos(a) + up * Mathf.Sin(a);
            // Crossing with the ring normal gives the in-plane direction perpendicular to rd, and
            // the chevron arms spread along it.
            Vector3 tip = Vector3.Cross(rd, Vector3.Cross(right, up));
            Vector3 arm = tip.normalized * (hw * ChevronHalf);
            Vector3 wing1 = center + rd * (hw * ChevronFrom);
            Vector3 wing2 = center + rd * (hw * ChevronTo);
            _finishBeams.AddSegment(wing1 + arm, wing2, Col(intensity));
            _finishBeams.AddSegment(wing2, wing1 - arm, Col(intensity));
            // The base bar uses PulseRate as a dimming factor, 0.6 of the arm brightness.
            _finishBeams.AddSegment(wing1 - arm, wing1 + arm, Col(PulseRate * intensity));
        }
    }

    void DrawGate(float cs, bool isNext)
    {
        TrackPath.Frame(cs, out Vector3 fwd, out _, out Vector3 right, out Vector3 up);
        float hw = TrackPath.HalfWidth(cs);   // half the road width at this checkpoint
        Vector3 left = fwd - right * hw;
        Vector3 rr = fwd + right * hw;
        Vector3 top = up * gateHeight;
        float intensity = isNext ? 0.6f + 0.4f * Mathf.Sin(Time.time * 5f) : 0.28f;

        // frame at the current gate
        Vector3 capQ = right * 0.9f;          // ogni traccia rientra un po' per il cap
        _beams.AddSegment(left, left + top + capQ, intensity);
        _beams.AddSegment(left + capQ, left + top, intensity);
        _beams.AddSegment(rr, rr + top - capQ, intensity);
        _beams.AddSegment(rr - capQ, rr + top, intensity);
        _beams.AddSegment(left + top, rr + top, intensity);

        // crossbar pennants hanging beneath it
        int segs = Mathf.Max(4, Mathf.RoundToInt(hw));
        for (int i = 0; i < segs; i++)
        {
            float lerp = i / (float)segs;
            Vector3 a = Vector3.Lerp(left, rr, lerp) + top;
            Vector3 b = Vector3.Lerp(left, rr, lerp + 1f / segs) + top;
            // Each pennant is a V hanging pennantDrop below the crossbar between its two ends.
            Vector3 mid = (a + b) * 0.5f - up * pennantDrop;
            _beams.AddSegment(a, mid, intensity);
            _beams.AddSegment(mid, b, intensity);
        }
    }
}
