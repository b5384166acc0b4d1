using UnityEngine;

/// <summary>
/// Disegna il tunnel di pista con i Beam: rotaie ai bordi, spalle a 45 gradi,
/// muri verticali, traversine e poste ogni rungSpacing metri, scivoli nei varchi.
///
/// Disegna dopo la fisica, in LateUpdate, seguendo la posa della pista
/// (TrackPath.Frame) attorno alla nave.
/// </summary>
public class TrackRenderer : MonoBehaviour
{
    [Tooltip("Visibilita' complessiva (0 = nascosta): la macchina a stati la usa per i fade.")]
    [Range(0f, 1f)]
    public float visibility = 1f;

    [Header("Finestra visibile (metri lungo la pista)")]
    public float ahead = 140f;
    public float behind = 70f;

    [Header("Geometria")]
    public float railStep = 2f;      // metri tra i campioni della guida
    public float rungSpacing = 10f;  // metri tra una traversina e la successiva
    public float postHeight = 0.35f;
    [Tooltip("Estensione visiva della spalla a 45 gradi (fuori e in alto): la " +
        "seconda rotaia rialzata oltre il bordo, dove c'e' il muro.")]
    public float bermVisual = 1.6f;
    [Tooltip("Altezza del muro verticale che sale dal filo della spalla: le " +
        "linee verticali che scorrono ai lati.")]
    public float wallHeight = 1.2f;
    [Tooltip("Larghezza visiva dello SCIVOLO di recupero nei varchi (rispecchia " +
        "ShipController.edgeRampWidth): discesa a 45 oltre il bordo aperto.")]
    public float edgeRampVisual = 3.5f;
    public Material beamMaterial;
    public ShipController ship;

    /// <summary>Portata visiva (m) corrente davanti alla nave, aggiornata ogni
    /// frame.</summary>
    public static float AheadNow = 140f;

    /// <summary>DISMANTLE: fronte di smontaggio (-inf = non attivo) e
    /// DISMANTLE REVERSE: fronte di rinascita (+inf = non attivo).</summary>
    [System.NonSerialized] public float dismantleFrontS = float.NegativeInfinity;
    [System.NonSerialized] public float buildFrontS = float.PositiveInfinity;

    /// <summary>Kernel davanti al fronte di smontaggio: banda sovraesposta che
    /// avanza con lui, poi tubi spenti dietro il fronte.</summary>
    const float DismantleHotBand = 9f;
    float DismantleK(float s, float layerOffset)
    {
        if (float.IsNegativeInfinity(dismantleFrontS)) return 1f;
        // Each layer subtracts its own offset, so layers vanish at different points as the front
        // passes. With the front at 100, the edge rail (offset 50) goes dark below 50 and the wall
        // top (offset 0) below 100.
        float ds = dismantleFrontS - layerOffset;
        if (s < ds) return 0f;
        // Inside the hot band just ahead of the dismantle front the kernel returns 1.7, above 1,
        // so segments there overshoot full brightness for the bloom before they drop to 0 behind
        // the front.
        if (s < ds + DismantleHotBand) return 1.7f; // sovraesposto (overflow bloom)
        return 1f;
    }

    /// <summary>Kernel rinascita: davanti al fronte non esiste, appena passato
    /// sovraesposto, poi tubi accesi.</summary>
    float BuildK(float s, float birthOffset)
    {
        if (float.IsPositiveInfinity(buildFrontS)) return 1f;
        float bs = buildFrontS - birthOffset;
        // This mirrors DismantleK with the comparisons reversed. Anything past buildFrontS -
        // birthOffset does not exist yet, and the 9 m just behind it glows at 1.7.
        if (s > bs) return 0f;
        if (s > bs - DismantleHotBand) return 1.7f;
        return 1f;
    }

    public const float CinematicBehind = 220f;

    public BeamMesh Beams { get { return _beams; } }
    BeamMesh _beams;

    void Start()
    {
        _beams = BeamMesh.Create("TrackBeams", transform, beamMaterial);
        // The mesh is unparented and put at the world origin because every point is computed in
        // world space. Any inherited transform would shift the whole track.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
    }

    void OnDestroy()
    {
        // The mesh is unparented, so it would outlive this component unless destroyed here
        // explicitly.
        if (_beams != null) Destroy(_beams.gameObject);
        TrackFX.ResetNow(); // pista nuova = onde ripartono
    }

    void LateUpdate()
    {
        if (ship == null) return;

        float bendExtra = TrackPath.BendAheadExtra(ship.DistanceS);
        float leap01 = TrackPath.LeapFlatten01(ship.DistanceS);
        // During a leap the ahead window widens toward 1400 m and behind toward 90 m. Bends, the
        // cinematic camera and turret mode can only widen the window, never shrink it.
        float aheadNow = Mathf.Lerp(ahead, 1400f, leap01);
        aheadNow = Mathf.Max(aheadNow, bendExtra);
        float behindNow = Mathf.Lerp(behind, 90f, leap01);
        if (ChaseCamera.CinematicNow)
            behindNow = Mathf.Max(behindNow, ChaseCamera.CinematicBehindNow);
        behindNow = Mathf.Max(behindNow, TurretMode.BehindView);
        if (ChaseCamera.CinematicNow)
            aheadNow = Mathf.Max(aheadNow, ChaseCamera.CinematicAheadNow);
        float from = ship.DistanceS - behindNow;
        float to = ship.DistanceS + aheadNow;
        OpponentManager opm = OpponentManager.Instance;
        int cockpitRival = ChaseCamera.RivalCockpitNow;
        // The bounds check keeps a stale rival index from throwing when the opponent list shrinks.
        // The window is stretched so the rival's cockpit view also sees 60 m behind it and the
        // full ahead distance.
        if (cockpitRival >= 0 && opm != null && cockpitRival < opm.All.Count)
        {
            float rs = opm.All[cockpitRival].s;
            from = Mathf.Min(from, rs - 60f);
            to = Mathf.Max(to, rs + aheadNow);
        }
        // This is published as a static every frame so other systems read the same ahead distance.
        // It is set before the visibility early return, so it stays current even while the track
        // is hidden.
        AheadNow = aheadNow;

        if (DevKeys.Down(KeyCode.K)) TrackFX.TestCycle(ship.DistanceS);
        TrackFX.Tick(ship.DistanceS, Time.deltaTime); // onda di luce lungo il circuito

        float t = Time.time;

        // The mesh is cleared and Apply is always called, even at zero visibility, so nothing from
        // the previous frame is left on screen.
        _beams.Clear();
        if (visibility <= 0.001f) { _beams.Apply(); return; }

        // --- Sezione iniziale: punto di partenza dei segmenti continui ---
        TrackPath.Frame(from, out Vector3 c, out Vector3 _,
            out Vector3 right, out Vector3 up);
        float hw = TrackPath.HalfWidth(from);
        float b = bermVisual;
        Vector3 l = c - right * hw, r = c + right * hw;
        Vector3 lb = l + (up - right) * b, rb = r + (up + right) * b;
        Vector3 lw = lb + up * wallHeight, rw = rb + up * wallHeight;
        // Scivoli dei varchi: estensione laterale visiva.
        Vector3 le = l + (-right - up) * edgeRampVisual;
        Vector3 re = r + (right - up) * edgeRampVisual;
        float step = railStep;

        // --- Filamenti continui (con LodLow il passo cresce fino a 4x oltre i
        // 180 m di distanza dalla nave) ---
        for (float s = from + step; s < to + step; s += step)
        {
            float dist = Mathf.Abs(s - ship.DistanceS);
            // Under LodLow the step grows from railStep at 180 m to 4x railStep at 500 m and
            // beyond. At 340 m it is 2 * (1 + 3 * 0.5) = 5 m. The step is updated before zSlot is
            // computed, so the half-step midpoint matches the step just taken.
            step = GameSettings.LodLow ? railStep * (1f + 3f * Mathf.Clamp01((dist - 180f) / 320f))
                : railStep;
            TrackPath.Frame(s, out Vector3 c2, out Vector3 fwd2,
                out Vector3 right2, out Vector3 up2);
            float hw2 = TrackPath.HalfWidth(s);
            float b2 = bermVisual * TrackPath.BermScale(s);
            Vector3 l2 = c2 - right2 * hw2, r2 = c2 + right2 * hw2;
            Vector3 lb2 = l2 + (up2 - right2) * b2, rb2 = r2 + (up2 + right2) * b2;
            // HARD BANK: il muro si accorcia fino a sparire
            float hb = TrackPath.HardBankWall01(s);
            Vector3 lw2 = lb2 + up2 * (wallHeight * (1f - hb));
            Vector3 rw2 = rb2 + up2 * (wallHeight * (1f - hb));
            Vector3 le2 = l2 + (-right2 - up2) * edgeRampVisual;
            Vector3 re2 = r2 + (right2 - up2) * edgeRampVisual;
            // WORMHOLE: la geometria della fetta viene proiettata lungo il
            // giro elicoidale. curl = 0 -> nessuna deformazione.
            float curl = TrackPath.WormholeCurl01(s);
            if (curl > 0f)
            {
                l2 = TrackPath.WormholeWarpPoint(s, l2, c2, fwd2, right2, up2);
                r2 = TrackPath.WormholeWarpPoint(s, r2, c2, fwd2, right2, up2);
                lb2 = TrackPath.WormholeWarpPoint(s, lb2, c2, fwd2, right2, up2);
                rb2 = TrackPath.WormholeWarpPoint(s, rb2, c2, fwd2, right2, up2);
                lw2 = TrackPath.WormholeWarpPoint(s, lw2, c2, fwd2, right2, up2);
                rw2 = TrackPath.WormholeWarpPoint(s, rw2, c2, fwd2, right2, up2);
            }

            // Il tratto appena percorso si valuta a meta' passo.
            float zSlot = s - step * 0.5f;
            // Floor and edge tests use the midpoint of the segment just walked, so a gap starts
            // and ends half a step from the sample points rather than snapping to one end.
            if (TrackPath.HasFloor(zSlot))
            {
                float gain = TrackFX.RailGain(zSlot, ship.DistanceS, t); // luce dei giri
                float dL = DismantleK(zSlot, 50f) * BuildK(zSlot, 0f) * gain;      // rotaia di bordo
                float dM = WallMelt(curl); // spalle e muri: vaporizzano nel wormhole
                float dR = DismantleK(zSlot, 24f) * BuildK(zSlot, 26f) * dM * gain; // spalla
                // The wall fades out completely once HardBankWall01 reaches 0.6, so it is gone
                // before its height reaches zero at 1.
                float wallK = Mathf.Clamp01(1f - TrackPath.HardBankWall01(zSlot) / 0.6f);
                float dC = DismantleK(zSlot, 0f) * BuildK(zSlot, 50f) * wallK * dM * gain; // cima del muro
                bool flatOpen = TrackPath.HardBank01(zSlot) > 0f;
                // Lato sinistro: bordo chiuso = rotaia + spalla; varco aperto =
                // rotaia attenuata + scivolo di recupero.
                if (!TrackPath.EdgeOpen(zSlot, -1) || flatOpen)
                {
                    if (dL > 0f) _beams.AddSegment(l, l2, visibility * dL);
                    if (dR > 0f) _beams.AddSegment(lb, lb2, visibility * 0.4f * dR);
                }
                // The wall top is only drawn on a closed edge. An open edge without flatOpen
                // instead gets a dimmer rail plus the ramp line going down and outward.
                if (!TrackPath.EdgeOpen(zSlot, -1))
                {
                    if (dC > 0f) _beams.AddSegment(lw, lw2, visibility * 0.45f * dC);
                }
                else if (!flatOpen && dL > 0f)
                {
                    _beams.AddSegment(l, l2, visibility * 0.5f * dL);
                    _beams.AddSegment(le, le2, visibility * 0.3f * dL);
                }
                // Lato destro: speculare
                if (!TrackPath.EdgeOpen(zSlot, 1) || flatOpen)
                {
                    if (dL > 0f) _beams.AddSegment(r, r2, visibility * dL);
                    if (dR > 0f) _beams.AddSegment(rb, rb2, visibility * 0.4f * dR);
                }
                if (!TrackPath.EdgeOpen(zSlot, 1))
                {
                    if (dC > 0f) _beams.AddSegment(rw, rw2, visibility * 0.45f * dC);
                }
                else if (!flatOpen && dL > 0f)
                {
                    _beams.AddSegment(r, r2, visibility * 0.5f * dL);
                    _beams.AddSegment(re, re2, visibility * 0.3f * dL);
                }
            }

            // porta avanti il giunto
            l = l2; r = r2;
            lb = lb2; rb = rb2;
            lw = lw2; rw = rw2;
            le = le2; re = re2;
        }

        // --- Poste e traversine: ogni rungSpacing, nello stile dello stage:
        // 0 = Falch, 1 = Cob, 2 = Vic, 3 = Nub, 4 = Eld.
        int style = VectorRaceGame.CurrentStageStyle;
        // Slots are aligned to multiples of rungSpacing in absolute distance, not relative to the
        // ship, so posts stay fixed on the track as the window scrolls.
        int slotFrom = Mathf.CeilToInt(from / rungSpacing);
        for (int slot = slotFrom; slot * rungSpacing <= to; slot++)
        {
            float s = slot * rungSpacing;
            // LOD: oltre 260 m dalla nave solo 1 slot su 3
            if (GameSettings.LodLow && Mathf.Abs(s - ship.DistanceS) > 260f) { if (slot % 3 != 0) continue; }
            if (!TrackPath.HasFloor(s)) continue; // niente pavimento, niente poste
            TrackPath.Frame(s, out Vector3 c3, out Vector3 fwd3,
                out Vector3 right3, out Vector3 up3);
            float hw3 = TrackPath.HalfWidth(s);
            Vector3 l3 = c3 - right3 * hw3, r3 = c3 + right3 * hw3;
            float b3 = bermVisual * TrackPath.BermScale(s);
            // KERNEL DISMANTLE: dR poste, dC traversine.
            float gain = TrackFX.RailGain(s, ship.DistanceS, t);
            float dR = DismantleK(s, 12f) * BuildK(s, 38f) * gain;
            float dC = DismantleK(s, 36f) * BuildK(s, 14f) * gain;
            float dot = TrackFX.Dwell(s) * visibility;
            float wallMag = TrackPath.HardBankWall01(s);
            float wallMul = 1f - wallMag;
            // Posts fade out with the wall: fully at HardBankWall01 = 0, gone at 0.6 and above.
            float dP = dR * Mathf.Clamp01(1f - wallMag / 0.6f);
            bool flatOpen = TrackPath.HardBank01(s) > 0f;
            // Wormhole: le poste si deformano e svaniscono con il tubo.
            float curlR = TrackPath.WormholeCurl01(s);
            float meltR = WallMelt(curlR);
            dR *= meltR; dP *= meltR;
            Vector3 lD = curlR > 0f
                ? TrackPath.WormholeWarpPoint(s, l3, c3, fwd3, right3, up3) : l3;
            Vector3 rD = curlR > 0f
                ? TrackPath.WormholeWarpPoint(s, r3, c3, fwd3, right3, up3) : r3;
            if (dR > 0f && TrackPath.EdgeOpen(s, -1) && !flatOpen)
                _beams.AddSegment(l3, l3 + (-right3 - up3) * edgeRampVisual,
                    visibility * 0.55f * dR); // solo scivolo di recupero
            if (dR > 0f && (!TrackPath.EdgeOpen(s, -1) || flatOpen))
            {
                Vector3 lb3 = l3 + (up3 - right3) * b3;
                Vector3 postAxis = up3;
                if (curlR > 0f)
                {
                    postAxis = TrackPath.WormholeWarpUp(s, lb3, c3, right3, up3);
                    lb3 = TrackPath.WormholeWarpPoint(s, lb3, c3, fwd3, right3, up3);
                }
                _beams.AddSegment(lD, lb3, visibility * 0.55f * dR);
                // A zero-length segment draws a single dot at the berm tip, scaled by Dwell.
                _beams.AddSegment(lb3, lb3, dot * dR);
                if (dP > 0f && !TrackPath.EdgeOpen(s, -1))
                    DrawWallPost(lb3, fwd3, postAxis, style, s, visibility * 0.9f * dP, wallMul);
            }
            if (dC > 0f)
            {
                // Above a curl of 0.03 the straight rung is swapped for the curled polyline. Below
                // that, the small warp is not bent, even though the posts are already warped when
                // curl > 0.
                if (curlR > 0.03f)
                    DrawCurledRung(c3, fwd3, right3, up3, hw3, s, visibility * dC);
                else
                {
                    DrawRung(l3, r3, fwd3, style, s, visibility * dC);
                    _beams.AddSegment(l3, l3, dot * dC);
                    _beams.AddSegment(r3, r3, dot * dC);
                }
            }
            if (dR > 0f && TrackPath.EdgeOpen(s, 1) && !flatOpen)
                _beams.AddSegment(r3, r3 + (right3 - up3) * edgeRampVisual,
                    visibility * 0.55f * dR);
            if (dR > 0f && (!TrackPath.EdgeOpen(s, 1) || flatOpen))
            {
                Vector3 rb3 = r3 + (up3 + right3) * b3;
                Vector3 postAxis = up3;
                if (curlR > 0f)
                {
                    postAxis = TrackPath.WormholeWarpUp(s, rb3, c3, right3, up3);
                    rb3 = TrackPath.WormholeWarpPoint(s, rb3, c3, fwd3, right3, up3);
                }
                _beams.AddSegment(rD, rb3, visibility * 0.55f * dR);
                _beams.AddSegment(rb3, rb3, dot * dR);
                if (dP > 0f && !TrackPath.EdgeOpen(s, 1))
                    DrawWallPost(rb3, fwd3, postAxis, style, s, visibility * 0.9f * dP, wallMul);
            }

            // Lampeggio nella zona di lancio
            float lz = TrackPath.LaunchZone01(s + rungSpacing * 0.5f);
            // Flashes are skipped inside a wormhole and wherever the dismantle or build kernel has
            // removed this layer.
            if (lz > 0.06f && curlR <= 0f
                && DismantleK(s, 30f) > 0f && BuildK(s, 20f) > 0f)
            {
                float p = 0.7f + 0.3f * Mathf.Sin(Time.time * 6f + s * 0.05f);
                // The RGB components are above 1 on purpose so the flash drives bloom. Alpha
                // pulses between 0.4 and 1 times the base value.
                Color bright = new Color(1.5f, 1.15f, 0.8f, visibility * (0.35f + 0.55f * lz) * p);
                for (int k = 0; k < 3; k++)
                {
                    float s0 = s + rungSpacing * (0.12f + k * 0.3f);
                    float s1 = s0 + rungSpacing * 0.22f;
                    TrackPath.Frame(s0, out Vector3 c0, out Vector3 _,
                        out Vector3 r0, out Vector3 _);
                    TrackPath.Frame(s1, out Vector3 c1, out Vector3 _,
                        out Vector3 r1, out Vector3 _);
                    // Each dash runs from the left side at s0 to the right side at s1, so it
                    // crosses the floor diagonally.
                    _beams.AddSegment(c0 - r0 * (TrackPath.HalfWidth(s0) * 0.85f),
                        c1 + r1 * (TrackPath.HalfWidth(s1) * 0.85f), bright);
                }
            }
        }

        // --- Onde di luce: traversa sul pavimento, spalle e muri ai lati chiusi ---
        for (float wp = TrackFX.FirstWavePeak(from, ship.DistanceS, t); wp <= to; wp += TrackFX.WaveSpacingNow)
        {
            float hotW = TrackFX.HotRails01(wp);
            if (hotW <= 0.02f) continue;
            if (!TrackPath.HasFloor(wp)) continue;
            if (TrackPath.WormholeCurl01(wp) > 0f) continue; // nessuna onda nel wormhole
            float w = DismantleK(wp, 36f) * BuildK(wp, 14f);
            if (w <= 0f) continue;
            TrackPath.Frame(wp, out Vector3 c4, out Vector3 _,
                out Vector3 right4, out Vector3 up4);
            float hw4w = TrackPath.HalfWidth(wp);
            float b4 = bermVisual * TrackPath.BermScale(wp);
            float wallRel = wallHeight * (1f - TrackPath.HardBankWall01(wp));
            Color waveC = TrackFX.HotColor;
            waveC.a = visibility * hotW * w;
            // The floor wave is lifted 4 cm so it does not z-fight with the floor itself.
            Vector3 lL = c4 - right4 * hw4w + up4 * 0.04f;
            Vector3 lR = c4 + right4 * hw4w + up4 * 0.04f;
            _beams.AddSegment(lL, lR, waveC);
            // Spalla e muro solo dove il bordo e' chiuso.
            for (int flank = -1; flank <= 1; flank += 2)
            {
                if (TrackPath.EdgeOpen(wp, flank)) continue;
                Vector3 uEnd = flank < 0 ? lL : lR;
                // Casting flank to float lets one expression build both 45-degree berm directions,
                // left and right.
                Vector3 topG = uEnd + (up4 + right4 * (float)flank) * b4; // alto: alla 45
                _beams.AddSegment(uEnd, topG, waveC);
                if (wallRel > 0.05f) _beams.AddSegment(topG, topG + up4 * wallRel, waveC);
            }
        }

        // --- Zone di LEAP: traversa e punteggio scritto sulla pista ---
        if (TrackPath.LeapStripAt(ship.DistanceS, out float stripS))
        {
            Color sig = new Color(1.35f, 1.05f, 0.65f, 1f);
            for (int li = 0; li < TrackPath.LeapZoneScores.Length; li++)
            {
                // Leap markers are spaced 150 m apart, one for each score entry, and drawn only
                // when they fall inside the visible window.
                float s = stripS + li * 150f;
                if (s < from || s > to) continue;
                TrackPath.Frame(s, out Vector3 c5, out Vector3 fwd5,
                    out Vector3 right5, out Vector3 _);
                float h4 = TrackPath.HalfWidth(s) * 0.92f;
                sig.a = 0.55f;
                _beams.AddSegment(c5 - right5 * h4, c5 + right5 * h4, sig);
                string label = TrackPath.LeapZoneScores[li].ToString();
                float gw = VectorFont.Measure(label, 2.4f, 1.08f);
                sig.a = 0.7f;
                // The label is centred across the track and placed 6 m ahead of the crossing line.
                VectorFont.DrawOriented(_beams, label,
                    c5 - right5 * (gw * 0.5f) + fwd5 * 6f,
                    right5, fwd5, 2.4f, 10f, 1.08f, sig.a);
            }
        }

        _beams.Apply();
    }

    /// <summary>Dissolvenza di spalle e muri dentro il wormhole: 1 fino a curl
    /// 0.45, 0 da 0.8 in poi (smoothstep).</summary>
    static float WallMelt(float curl)
    {
        // Smoothstep from curl 0.45 to 0.8. At curl 0.625, m = 0.5, which gives 0.5.
        float m = Mathf.Clamp01((curl - 0.45f) / 0.35f);
        return 1f - m * m * (3f - 2f * m);
    }

    void DrawRung(Vector3 l, Vector3 r, Vector3 fwd, int style, float s, float k)
    {
        Vector3 mid = (l + r) * 0.5f;
        switch (style)
        {
            case 1: // Cob: traversa con tacca centrale lungo la pista
                _beams.AddSegment(l, r, k);
                _beams.AddSegment(mid - fwd * (rungSpacing * 0.18f),
                    mid + fwd * (rungSpacing * 0.18f), k * 0.6f);
                break;
            case 2: // Vic: chevron con la punta in avanti
            {
                Vector3 pin = mid + fwd * 2.6f;
                _beams.AddSegment(l, pin, k);
                _beams.AddSegment(r, pin, k);
                break;
            }
            case 3: // Nub: losanga
            {
                Vector3 fwd1 = mid + fwd * 3.0f, back = mid - fwd * 3.0f;
                _beams.AddSegment(l, fwd1, k * 0.8f);
                _beams.AddSegment(fwd1, r, k * 0.8f);
                _beams.AddSegment(r, back, k * 0.8f);
                _beams.AddSegment(back, l, k * 0.8f);
                break;
            }
            case 4: // Eld: spezzata irregolare
            {
                Vector3 q1 = Vector3.Lerp(l, r, 0.36f) + fwd * ((H01(s, 7f) - 0.5f) * 2.4f);
                Vector3 q2 = Vector3.Lerp(l, r, 0.68f) + fwd * ((H01(s, 9f) - 0.5f) * 2.4f);
                _beams.AddSegment(l, q1, k);
                _beams.AddSegment(q1, q2, k * 0.85f);
                _beams.AddSegment(q2, r, k);
                break;
            }
            default: // Falch: traversa piena
                _beams.AddSegment(l, r, k);
                break;
        }
    }

    /// <summary>Traversa curvata nel wormhole: segue l'elica e si allarga man
    /// mano che il curl cresce.</summary>
    void DrawCurledRung(Vector3 pos, Vector3 fwd, Vector3 right, Vector3 up,
        float hw, float s, float k)
    {
        // The widening starts at curl 0.4 and is complete at 0.8, reaching HalfWidth + 3.5 m.
        // Segments go from 10 up to 18 as w rises, to keep the helix smooth.
        float w = Mathf.Clamp01((TrackPath.WormholeCurl01(s) - 0.4f) / 0.4f);
        w = w * w * (3f - 2f * w);
        float eff = Mathf.Lerp(hw, TrackPath.HalfWidth(s) + 3.5f, w);
        int seg = 10 + Mathf.RoundToInt(8f * w);
        Vector3 prev = TrackPath.WormholeWarpPoint(s, pos - right * eff, pos, fwd, right, up);
        for (int i = 1; i <= seg; i++)
        {
            // The parameter runs from -1 to 1 across the width, so the last point lands exactly on
            // the right edge.
            Vector3 next = TrackPath.WormholeWarpPoint(s, pos + right * (eff * (2f * i / seg - 1f)), pos, fwd, right, up);
            _beams.AddSegment(prev, next, k);
            prev = next;
        }
    }

    /// <summary>Hash deterministico per s: ogni palo e traversa ha un profilo
    /// distinto, riproducibile di frame in frame.</summary>
    static float H01(float s, float salt)
    {
        // The sine-fract hash depends only on s and salt, so the Eld shapes stay the same every
        // frame. Different salts give independent-looking values for the same slot.
        float v = Mathf.Sin(s * 12.9898f + salt * 78.233f) * 43758.5453f;
        return v - Mathf.Floor(v);
    }

    /// <summary>Palo che sale dalla spalla lungo il muro, nello stile dello
    /// stage; hScale accorcia il palo quando il muro si abbassa.</summary>
    void DrawWallPost(Vector3 baseP, Vector3 fwd, Vector3 up, int style, float s, float k,
        float hScale = 1f)
    {
        float h = wallHeight * hScale;
        switch (style)
        {
            case 1: // Cob: palo doppio
                _beams.AddSegment(baseP, baseP + up * h, k);
                _beams.AddSegment(baseP + fwd * 1.5f,
                    baseP + fwd * 1.5f + up * h, k * 0.7f);
                break;
            case 2: // Vic: palo inclinato in avanti
                _beams.AddSegment(baseP, baseP + up * h + fwd * 1.3f, k);
                break;
            case 3: // Nub: palo con doppia crociera
                _beams.AddSegment(baseP, baseP + up * h, k);
                _beams.AddSegment(baseP - fwd * 2.2f, baseP + up * h + fwd * 2.2f, k * 0.55f);
                _beams.AddSegment(baseP + fwd * 2.2f, baseP + up * h - fwd * 2.2f, k * 0.55f);
                break;
            case 4: // Eld: stelo di altezza e inclinazione irregolari
            {
                // The Eld stem height ranges from 0.45 to 1.5 times the wall height, so it can
                // rise above the wall.
                float a = h * (0.45f + 1.05f * H01(s, 3f));
                Vector3 tip = baseP + up * a
                    + fwd * ((H01(s, 5f) - 0.5f) * 1.2f);
                _beams.AddSegment(baseP, tip, k);
                break;
            }
            default: // Falch: palo verticale
                _beams.AddSegment(baseP, baseP + up * h, k);
                break;
        }
    }
}
