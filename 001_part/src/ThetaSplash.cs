using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Intro "ΘDIVISION" vettoriale simil-Vectrex: la θ si disegna come testa che corre e si
/// autosegna lungo un percorso vettoriale, il punto sul trattino lampeggia, le scritte compaiono
/// attorno al logo; infine si spegne come un oscillografo e passa alla scena di gioco.
/// Nessuna immagine: il percorso è disegnato in codice su isole di punti di controllo,
/// campionato in script. Audio: sintetizzato a runtime.
/// Attaccalo a un oggetto della scena che precede quella di gioco.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class ThetaSplash : MonoBehaviour
{
    [Tooltip("Scena da caricare a splash finito.")]
    public string nextScene = "VectrexRace";
    public Camera vectorCamera;
    public Material beamMaterial;
    public float planeDistance = 2f;

    [Tooltip("Scala del logo (1 = proporzioni dell'immagine di riferimento).")]
    public float logoScale = 1.15f;
    [Range(0f, 1f)] public float volume = 0.6f;

    // ---------------------------------------------------------- TIMELINE

    const float DotStart = 0.05f;      // punto che lampeggia sul trattino
    const float BarStart = 0.40f;      // inizia a tracciarsi il trattino dell'Θ
    const float BarDur = 0.50f;
    const float StemStart = 0.95f;     // poi lo stelo, tracciato plasmandosi sui bordi della Θ
    const float StemDur = 0.50f;
    const float TextStart = 1.35f;     // scritte attorno al logo
    const float ShineStart = 2.55f;    // lingua luminosa lungo i due tratti
    const float ShineDur = 0.70f;
    const float HoldEnd = 3.90f;       // fine hold se non si è premuti nulla
    const float OffDur = 0.55f;        // collasso: prima a linea orizzontale, poi al punto
    const float DecayDur = 1.80f;      // coda di fosforo
    const float BlackHold = 0.30f;     // nero fra oscilloscopio e scena di gioco
    const float SkipSpeed = 3f;        // accelerazione dello spegnimento se saltato

    // Skip: click, conferma, qualsiasi tasto o pulsante del joystick → spegnimento accelerato.
    bool _skipped;
    /// <summary>
    /// Skipping divides each phase by SkipSpeed. For example, OffDur 0.55 s becomes about 0.18 s.
    /// </summary>
    private float OffT => _skipped ? OffDur / SkipSpeed : OffDur;
    private float DecayT => _skipped ? DecayDur / SkipSpeed : DecayDur;
    private float HoldT => _skipped ? BlackHold / SkipSpeed : BlackHold;
    static bool SkipPressed()
    {
        if (Input.GetMouseButtonDown(0) || Input.anyKeyDown || GameInput.ConfirmDown()) return true;
        // JoystickButton0 to JoystickButton19 are consecutive enum values, so adding i walks
        // through all of them.
        for (int i = 0; i < 20; i++)
            if (Input.GetKeyDown(KeyCode.JoystickButton0 + i)) return true;
        return false;
    }

    // Con il regista video attivo si resta al nero per VideoBlack secondi prima dello splash.
    private float _blackLeft = 0f;   // nero residuo prima di partire
    bool _videoChecked = false;
    const float VideoBlack = 3f;     // 3s nero iniziale

    // -------------------------------------------------------- CURVE DATA

    // Isole di punti di controllo, in px dell'immagine di riferimento:
    // le isole non condividono punti → ogni tratto riparte al pennino.
    // Coordinate → mondo: X = px + ShiftX − 160, Y = 90 − py (scalate in P).
    const float ShiftX = -7f;
    const float CapPx = 9f, CharPx = 5.6f, GapPx = 6.4f, BaselinePy = 97f;
    const float ThetaRightPx = 142f, DivisionLeftPx = 156f;
    static readonly Vector2[] BarPts =
    {   // isola del trattino dell'Θ (X = px + ShiftX − 160)
        new Vector2(113f, 74f), new Vector2(130f, 73f),
        new Vector2(150f, 71.5f), new Vector2(170f, 70.5f),
        new Vector2(186f, 69.5f), new Vector2(191f, 67.5f),
    };
    static readonly float[] BarW = { 6.0f, 5.0f, 4.2f, 3.0f, 1.6f, 0.4f };
    static readonly Vector2[] StemPts =
    {   // isola dello stelo
        new Vector2(153f, 72f), new Vector2(152f, 82f),
        new Vector2(150.5f, 93f), new Vector2(148f, 104f),
        new Vector2(144f, 113f), new Vector2(139f, 121f),
    };
    static readonly float[] StemW = { 5.5f, 5.0f, 4.2f, 3.2f, 2.0f, 0.3f };

    const int Samples = 30;
    const int Lanes = 7;   // traiettorie affiancate (semi-larghezza del tratto)

    float _hh;
    Stroke _bar, _stem;
    BeamMesh _beams;
    VectrexScreen _tube;
    float _t;
    float _offAt = -1f;
    bool _loaded;
    uint _rng = 4242;

    struct Stroke { public Vector3[,] p; public float[,] k; }

    // ------------------------------------------------------------ AUDIO

    bool _boomDone, _zapDone;
    int _sampleRate;
    volatile float _swishTarget;   // gain del rombo sui tratti
    volatile float _swishPitch;    // 0=basso … 1=alto
    volatile bool _boomReq, _zapReq, _humReq;

    // hum di spegnimento
    bool _humDone;
    float _humEnv, _humF, _humPh;

    float _swish, _bp1, _bp2;       // rombo del fascio
    float _boomEnv, _bPh1, _bPh2, _bPh3;
    float _zapEnv, _zapF, _zapPh;

    void Start()
    {
        GameSettings.Load();
        if (!vectorCamera) vectorCamera = Camera.main;
        Shader.SetGlobalFloat("_VectrexDim", 1f);
        Shader.SetGlobalFloat("_VectrexGlitch", 0f);
        Shader.SetGlobalFloat("_VectrexLeapFar", 0f);

        _beams = BeamMesh.Create("SplashBeams", vectorCamera.transform, beamMaterial);
        // The beams take the camera's layer so that camera renders them. The "Vectors" layer is
        // used only when the camera sits on layer 0, and layer 0 if that name is absent.
        _beams.gameObject.layer = vectorCamera.gameObject.layer != 0
            ? vectorCamera.gameObject.layer
            : Mathf.Max(0, LayerMask.NameToLayer("Vectors"));
        _beams.Tint = Color.white;
        _tube = Object.FindFirstObjectByType<VectrexScreen>();

        // This is the half-height of the view frustum at planeDistance. Curves placed at that
        // depth fill the screen vertically when scaled to it.
        _hh = planeDistance * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _bar = BuildStroke(BarPts, BarW, 11);
        _stem = BuildStroke(StemPts, StemW, 29);

        _sampleRate = AudioSettings.outputSampleRate;
        var src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        if (!src.isPlaying) src.Play();
    }

    // px → mondo 3D, Y ribaltata
    Vector3 P(float px, float py)
    {
        // 90 px maps to the half-height (times logoScale). With logoScale = 1, py = 0 is the top
        // edge of the view and py = 180 is the bottom edge.
        float s = _hh * logoScale / 90f;
        return new Vector3((px + ShiftX - 160f) * s, (90f - py) * s, planeDistance);
    }
    // larghezza in px → unità-mondo alla profondità delle curve
    float Px(float px) => px * _hh * logoScale / 90f;

    Stroke BuildStroke(Vector2[] pts, float[] w, uint seed)
    {
        // Each lane holds Samples + 1 points, so there are Samples segments between them.
        var s = new Stroke { p = new Vector3[Lanes, Samples + 1], k = new float[Lanes, Samples + 1] };
        for (int i = 0; i <= Samples; i++)
        {
            float u = i / (float)Samples;
            Sample(pts, w, u, out Vector2 c, out float width, out Vector2 tan);
            Vector2 nrm = new Vector2(-tan.y, tan.x);
            for (int l = 0; l < Lanes; l++)
            {
                // Lanes spread evenly across the width. With 7 lanes, l = 0 sits at −0.5·width, l
                // = 3 at 0 (the centre lane) and l = 6 at +0.5·width.
                float off = (l / (float)(Lanes - 1) - 0.5f) * width;
                Vector2 q = c + nrm * off;
                s.p[l, i] = P(q.x, q.y);
                // The hash depends only on lane, sample and seed, so the gap pattern is fixed at
                // build time and does not flicker from frame to frame. The two strokes get
                // different patterns through their seeds (11 and 29).
                uint h = (uint)(l * 73856093 ^ i * 19349663) ^ seed * 83492791u;
                h ^= h >> 13;
                h *= 1274126177u;
                // lacune sparse, più fitte verso la coda; la corsia centrale resta sempre intera
                bool gap = (h & 0xFFFFu) / 65535f < u * u * 0.45f && l != 3;
                // Segments that are drawn get a brightness between 0.75 and 1.0, taken from bits
                // 16–23 of the hash.
                s.k[l, i] = gap ? 0f : 0.75f + 0.25f * (((h >> 16) & 0xFFu) / 255f);
            }
        }
        return s;
    }

    // Catmull-Rom dentro l'isola di un tratto
    static void Sample(Vector2[] pts, float[] w, float u, out Vector2 c, out float width, out Vector2 tan)
    {
        int n = pts.Length - 1;
        float t = Mathf.Clamp01(u) * n;
        // i is capped at n − 1 so that pts[i + 1] stays in range when u = 1. With 6 points, n = 5
        // and u = 1 gives i = 4, f = 1.
        int i = Mathf.Min((int)t, n - 1);
        float f = t - i;
        // At the ends of the island the missing neighbours are replaced by repeated end points, so
        // the curve stops exactly on the first and last control point.
        Vector2 p0 = pts[Mathf.Max(i - 1, 0)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Mathf.Min(i + 2, n)];
        float f2 = f * f, f3 = f2 * f;
        c = 0.5f * (2f * p1 + (-p0 + p2) * f + (2f * p0 - 5f * p1 + 4f * p2 - p3) * f2
                    + (-p0 + 3f * p1 - 3f * p2 + p3) * f3);
        Vector2 d = 0.5f * (-p0 + p2 + 2f * (2f * p0 - 5f * p1 + 4f * p2 - p3) * f
                            + 3f * (-p0 + 3f * p1 - 3f * p2 + p3) * f2);
        // If the derivative is near zero, the tangent falls back to +X so the normal stays
        // defined.
        tan = d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.right;
        // Width is interpolated linearly between control points, independently of the spline.
        width = Mathf.Lerp(w[i], w[i + 1], f);
    }

    // --------------------------------------------------------- FRAME

    void Update()
    {
        // Se il regista video è attivo, lo splash riparte da zero dopo 3s di nero.
        if (!_videoChecked && VideoDirector.Active)
        {
            _videoChecked = true;
            // The restart happens only if the splash is still in its first second; later on the
            // running animation is kept.
            if (_t < 1f) {
                _t = 0f;                 // re-zero now that we truly start
                _blackLeft = 3f;         // 3s di nero puro
                _beams.Clear();
                _beams.Apply();
            }
        }

        if (_blackLeft > 0f)
        {
            // The step is capped at about 1/30 s so a long first frame (scene load hitch) cannot
            // swallow the black pause at once.
            _blackLeft -= Mathf.Min(Time.unscaledDeltaTime, 0.0333333f);
            return;
        }
        _t += Time.unscaledDeltaTime;

        // skip: il primo tocco avvia lo spegnimento accelerato; un tocco successivo
        // porta subito alla scena di gioco.
        if (_t > BlackHold && SkipPressed())
        {
            // The first press starts an accelerated switch-off. A second press more than 0.1 s
            // later moves _offAt back past OffT + DecayT + HoldT, so the load check below passes
            // on this same frame. The 0.1 s window keeps one press from counting twice.
            if (_offAt < 0f) { _offAt = _t; _skipped = true; }
            else if (_t - _offAt > 0.1f) _offAt = _t - (OffT + DecayT + HoldT) - 0.01f;
        }

        // Without a skip, the switch-off starts automatically at HoldEnd.
        if (_offAt < 0f && _t >= HoldEnd) _offAt = _t;

        // rombo del fascio attivo per i tratti
        bool stroking = (_t > BarStart && _t < BarStart + BarDur)
                     || (_t > StemStart && _t < StemStart + StemDur);
        _swishTarget = stroking && _offAt < 0f ? 1f : 0f;
        _swishPitch = _t < StemStart
            ? Mathf.Clamp01((_t - BarStart) / BarDur)        // trattino: rampa verso l'acuto
            : 1f - Mathf.Clamp01((_t - StemStart) / StemDur) * 0.6f; // stelo: ricade nel basso

        if (!_boomDone && _t >= StemStart + StemDur && _offAt < 0f) { _boomDone = true; _boomReq = true; }
        if (!_zapDone && _offAt >= 0f) { _zapDone = true; _zapReq = true; }

        Draw();

        // _loaded makes sure LoadScene is requested only once, even though Update keeps running
        // until the scene changes.
        if (!_loaded && _offAt >= 0f && (_t - _offAt) > OffT + DecayT + HoldT)
        {
            _loaded = true;
            if (Application.CanStreamedLevelBeLoaded(nextScene)) SceneManager.LoadScene(nextScene);
            else Debug.LogError("ThetaSplash: scena '" + nextScene + "' non nelle Build Settings.");
        }
    }

    void Draw()
    {
        _beams.Clear();
        float glow = 1f;

        // fine dello spegnimento pieno: resta solo il decadimento di fosforo sullo schermo
        if (_offAt >= 0f && _t - _offAt >= OffT)
        {
            if (_tube != null)
            {
                // persistenza del tubo che si accorcia lungo la coda di fosforo
                float d = Mathf.Clamp01((_t - _offAt - OffT) / DecayT);
                // Persistence shrinks from 0.5 to 0.012 with d². It stays long at first, then cuts
                // off quickly near the end of the decay.
                _tube.tauOverride = Mathf.Lerp(0.5f, 0.012f, d * d);
            }
            if (!_humDone) { _humDone = true; _humReq = true; }
            _beams.Apply();
            return;
        }

        float scaleX = 1f, scaleY = 1f;   // collasso: prima Y (linea), poi X (punto)
        if (_offAt >= 0f)
        {
            float u = (_t - _offAt) / OffT;
            float sy = Smooth(Mathf.Clamp01(u / OffDur));
            float sx = Smooth(Mathf.Clamp01((u - OffDur) / 0.45f));
            scaleY = Mathf.Lerp(1f, 0.004f, sy);
            scaleX = Mathf.Lerp(1f, 0.004f, sx);
            glow = 1f + 1.6f * sy;
        }
        // Scaling the beam object, which is parented to the camera, collapses the picture toward
        // the centre of the view.
        _beams.transform.localScale = new Vector3(scaleX, scaleY, 1f);

        // leggera pulsazione dell'intensità dei tratti
        float dotA = StemStart + 0.05f * Mathf.Sin(_t * 2.2f);
        // punto sul trattino: il pennino lampeggia fermo sull'estremo sinistro di BarPts[0]
        if (_t > DotStart && _t < BarStart + 0.10f)
        {
            float blink = Mathf.Clamp01((_t - DotStart) / 0.25f) * (0.6f + 0.4f * Mathf.Sin(_t * 40f));
            Vector3 dot = P(BarPts[0].x, BarPts[0].y);
            float len = Px(0.6f);
            _beams.AddSegment(dot - Vector3.right * len, dot + Vector3.right * len, 1.5f * blink * glow);
        }

        float u1 = Smooth01((_t - BarStart) / BarDur);
        float u2 = EaseIn((_t - StemStart) / StemDur);   // tracciato plasmandosi sui bordi

        // lingua luminosa: prima lungo il trattino, poi lungo lo stelo
        float s1 = (_t - ShineStart) / ShineDur;
        // sh1 runs from 0 to 2 over the shine window. After the halfway point it is past the end
        // of the bar, so the glow slides off the bar while sh2 starts on the stem.
        float sh1 = s1 >= 0f && s1 <= 1f ? s1 * 2f : -1f;
        // sh2 covers the second half of the window and goes from 0 to 1 along the stem.
        float sh2 = s1 >= 0.5f && s1 <= 1f ? (s1 - 0.5f) * 2f : -1f;

        DrawStroke(_bar, u1, sh1, glow * dotA);
        DrawStroke(_stem, u2, sh2, glow * dotA);

        // scritte: THETA a sinistra della θ, DIVISION a destra
        if (_t > TextStart)
        {
            float charW = Px(CharPx);
            float capH = Px(CapPx);
            float gap = Px(GapPx);
            float baseY = P(0f, BaselinePy).y;
            float tt = _t - TextStart;
            float thetaW = VectorFont.Measure("THETA", charW, gap);
            // THETA is right-aligned so it ends at ThetaRightPx.
            float thetaX = P(ThetaRightPx, 0f).x - thetaW;
            float divisionX = P(DivisionLeftPx, 0f).x;
            VectorFont.DrawAnimated(_beams, "THETA", thetaX, baseY, planeDistance, charW, capH, gap, 0.85f * glow, tt, 0.06f, 0.035f);
            // DIVISION parte dopo le 5 lettere di THETA
            VectorFont.DrawAnimated(_beams, "DIVISION", divisionX, baseY, planeDistance, charW, capH, gap, 0.85f * glow, tt - 5 * 0.06f, 0.06f, 0.035f);
        }

        _beams.Apply();
    }

    void DrawStroke(Stroke st, float progress, float shine, float gain)
    {
        if (progress <= 0f) return;
        for (int l = 0; l < Lanes; l++)
        {
            for (int i = 0; i < Samples; i++)
            {
                float a = i / (float)Samples, b = (i + 1) / (float)Samples;
                // Samples are in order, so once one starts past progress, none of the later ones
                // can be drawn.
                if (a >= progress) break;
                float vk = st.k[l, i];
                if (vk <= 0f) continue;   // lacuna della punteggiatura
                Vector3 A = st.p[l, i];
                Vector3 B = st.p[l, i + 1];
                if (b > progress) B = Vector3.Lerp(A, B, (progress - a) / (b - a));
                // testa del pennino più luminosa finché il tratto si traccia
                float head = progress < 1f ? Mathf.Exp(-(progress - a) / 0.06f) : 0f;
                // The shine is a Gaussian bump about 0.07 wide, centred on the parameter value
                // shine.
                float glow2 = shine >= 0f ? Mathf.Exp(-Mathf.Pow((a - shine) / 0.07f, 2f)) : 0f;
                _beams.AddSegment(A, B, vk * (0.9f + 0.9f * head + 1.3f * glow2) * gain);
            }
        }
    }

    // smoothstep
    static float Smooth(float x) => x * x * (3f - 2f * x);
    static float Smooth01(float x) => Smooth(Mathf.Clamp01(x));

    // ease-in: partenza lenta, poi traccia piena
    static float EaseIn(float x)
    {
        x = Mathf.Clamp01(x);
        // The curve is normalised so that EaseIn(1) = 1. For example, EaseIn(0.5) ≈ 0.29.
        return x * x * (2f - 0.5f * x) / 1.5f;
    }

    // --------------------------------------------------------- AUDIO

    void OnAudioFilterRead(float[] data, int channels)
    {
        // This fallback covers the case where the audio thread runs before Start has read the
        // output rate.
        if (_sampleRate <= 0) _sampleRate = 48000;
        float dt = 1f / _sampleRate;
        // Requests are set from Update and consumed here on the audio thread. Each one only
        // restarts an envelope, so a request that arrives late just delays a sound.
        if (_boomReq) { _boomReq = false; _boomEnv = 1f; }
        if (_zapReq) { _zapReq = false; _zapEnv = 1f; _zapF = 1400f; }
        if (_humReq) { _humReq = false; _humEnv = 1f; _humF = 180f; }
        float gain = volume * GameSettings.sfxVolume;

        // This is the per-sample factor for a 1.4 s exponential decay.
        float humTau = Mathf.Exp(-1f / (1.4f * _sampleRate));

        for (int i = 0; i < data.Length; i += channels)
        {
            _rng = _rng * 1664525u + 1013904223u;
            // 16 bits of the LCG state give noise in about [−1, 1).
            float noise = ((_rng >> 9) & 0xFFFFu) / 32768f - 1f;
            float s = 0f;

            // rombo continuo del fascio sui tratti
            _swish += (_swishTarget - _swish) * 0.0015f;
            if (_swish > 0.001f)
            {
                // al pitch alto il filtro si apre: il rombo sale di tono
                float fc = Mathf.Lerp(0.05f, 0.35f, _swishPitch);
                // Two cascaded one-pole low-passes. Their difference is a band-pass whose band
                // rises as fc grows.
                _bp1 += (noise - _bp1) * fc;
                _bp2 += (_bp1 - _bp2) * fc;
                s += ((_bp1 - _bp2) * 2.2f) * _swish;
            }
            // boom (sub-bassi)
            if (_boomEnv > 0.001f)
            {
                // Phases are kept in [0, 1) to keep float precision on long notes.
                _bPh1 += 55f * dt; if (_bPh1 > 1) _bPh1 -= 1;
                _bPh2 += 82.4f * dt; if (_bPh2 > 1) _bPh2 -= 1;
                _bPh3 += 110f * dt; if (_bPh3 > 1) _bPh3 -= 1;
                float sub = Mathf.Sin(_bPh1 * 6.2832f) * 0.6f + Mathf.Sin(_bPh2 * 6.2832f) * 0.3f + Mathf.Sin(_bPh3 * 6.2832f) * 0.25f;
                s += sub * _boomEnv * 0.9f;
                _boomEnv *= humTau;
            }
            // scarica elettrica
            if (_zapEnv > 0.001f)
            {
                // discesa ripida in frequenza
                _zapF += (50f - _zapF) * 7f * dt;
                _zapPh += _zapF * dt; if (_zapPh > 1f) _zapPh -= 1f;
                s += Mathf.Sin(_zapPh * 6.2832f) * _zapEnv * 0.5f;
                _zapEnv *= 1f - 3.2f * dt;
            }
            // hum di spegnimento: da 180 Hz scende verso 36 Hz
            if (_humEnv > 0.001f)
            {
                _humF += (36f - _humF) * 1.4f * dt;
                _humPh += _humF * dt; if (_humPh > 1f) _humPh -= 1f;
                s += Mathf.Sin(_humPh * 6.2832f) * _humEnv * 0.25f;
                _humEnv *= 1f - 1.6f * dt;
            }

            s *= gain;
            // The output is added to the buffer, so whatever the AudioSource is already playing
            // stays in the mix.
            for (int c = 0; c < channels; c++) data[i + c] += s;
        }
    }
}
