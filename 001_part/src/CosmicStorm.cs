using UnityEngine;
using UnityEngine.EventSystems;
using System;
using System.IO;

/// <summary>
/// Cosmic storm. A random event in the middle of the race: after a few seconds
/// of "WARNING" the ship is pushed sideways, the TrackPath roll is mitigated,
/// a cloud of streaked debris blows past and the storm sound is turned up.
///
/// Firing bounds: off during the leap zone, while dead, falling or cinematic,
/// during obstacle and wormhole runs and when random events are disabled.
/// Spacing with the other random events goes through RandomEventSpacing.
/// </summary>
public class CosmicStorm : MonoBehaviour
{
    public ShipController ship;
    public SfxSound sfx;
    public Material beamMaterial;
    public Camera vectorCamera;
    [Tooltip("Ancora del campo detriti: la vector camera.")]
    public Transform viewer;

    [Header("Scheduling (random)")]
    public float minInterval = 35f;
    public float maxInterval = 70f;
    public float warningTime = 3.5f;
    public float duration = 20f;
    [Tooltip("Secondi di rampa dell'intensita' (ingresso/uscita).")]
    public float rampTime = 2f;

    [Header("Effetto sulla nave")]
    [Tooltip("Mitigazione del banking durante la tempesta. 0 = nessun cambio.")]
    [Range(0f, 1f)] public float bankMitigation = 0f;
    [Tooltip("Sbandata (m/s) a tempesta piena, nella direzione dei frammenti.")]
    public float driftPush = 4.5f;

    [Header("Frammenti")]
    public int count = 90;
    public Vector3 boxSize = new Vector3(70f, 30f, 90f);
    public float debrisSpeed = 70f;
    public float streakLength = 5f;
    public Color debrisColor = new Color(1f, 0.45f, 0.25f);
    public Color warningColor = new Color(1f, 0.2f, 0.15f);

    [Header("Profondita'")]
    [Tooltip("Scala del box per lo strato piu' lontano: la tempesta riempie " +
        "lo spazio, non solo la bolla attorno al player.")]
    public float farBoxScale = 3f;
    [Tooltip("Bias in avanti dello strato lontano.")]
    public float farAheadBias = 45f;
    [Tooltip("Fade distanza dedicato ai detriti (il materiale beam di serie " +
        "taglia a ~110 m).")]
    public float fadeStart = 60f;
    public float fadeEnd = 340f;

    [NonSerialized] public float intervalScale = 1f;

    enum Phase { Idle, Warning, Active }
    Phase _phase;
    float _timer;
    float _intensity;          // 0..1 ramp attuale
    float _warnAlpha;
    int _dirSign = 1;
    // World-space debris: each piece moves on its own and wraps around inside
    // its box around the viewer, independent of the ship's transform.
    Vector3[] _pos;
    float[] _jit;
    float[] _depth;            // 0 strato vicino, 1 strato lontano
    // Where the debris drifts. Held, not read live off the ship, so a dead or
    // falling ship does not steer the storm.
    Vector3 _stormDir = Vector3.right;
    float _customDuration = 0f;
    BeamMesh _debris, _text;
    Material _mat;

    /// <summary>True while the warning line is visible.</summary>
    public static bool WarningShown { get; private set; }

    /// <summary>True while the storm is in its active phase.</summary>
    public static bool Raging { get; private set; }

    /// <summary>Scale a box (and its anchor distance) by depth: near layer is
    /// close to the box itself, far layer is larger and further ahead.</summary>
    void Layer(float d, out float scale, out float bias)
    {
        // Depth 0 gives a box scale of 0.8 and a 10 m forward bias; depth 1 gives farBoxScale and
        // farAheadBias. With defaults, d = 0.5 gives scale 1.9 and bias 27.5.
        scale = Mathf.Lerp(0.8f, farBoxScale, d);
        bias = Mathf.Lerp(10f, farAheadBias, d);
    }

    void Start()
    {
        _pos = new Vector3[count];
        _jit = new float[count];
        _depth = new float[count];
        for (int i = 0; i < count; i++)
        {
            // A uniform depth in 0..1 means the near and far layers get about the same number of
            // pieces.
            _depth[i] = UnityEngine.Random.value;
            Layer(_depth[i], out float sc, out float bias);
            // Start positions sit around the world origin, not the viewer; the first wrap in
            // DrawDebris pulls each piece into its box around the viewer.
            _pos[i] = new Vector3(
                UnityEngine.Random.Range(-0.5f, 0.5f) * boxSize.x,
                UnityEngine.Random.Range(-0.5f, 0.5f) * boxSize.y,
                UnityEngine.Random.Range(-0.5f, 0.5f) * boxSize.z) * sc;
            // The jitter range 0.65..1.35 drives speed, streak length and brightness, so it also
            // sets the 0.45..1.0 brightness factor used when drawing.
            _jit[i] = UnityEngine.Random.Range(0.65f, 1.35f);
        }

        // Scene root, NOT a child of the ship: the debris works in world space.
        _debris = BeamMesh.Create("StormDebris", transform, beamMaterial);
        // Detaching resets the world transform to identity, so segment points given in world space
        // render where they are.
        _debris.transform.SetParent(null);
        _debris.transform.position = Vector3.zero;
        _debris.transform.rotation = Quaternion.identity;
        _debris.transform.localScale = Vector3.one;
        _debris.Tint = debrisColor;
        // Distance fade is ours: the beam material's own _FadeStart/_FadeEnd sit
        // around ~110 m and would cut the far layer.
        var mr = _debris.GetComponent<MeshRenderer>();
        if (mr != null && mr.sharedMaterial != null)
        {
            // The material is copied so the fade override stays off the shared beam material; this
            // copy is destroyed in OnDestroy.
            _mat = new Material(mr.sharedMaterial);
            _mat.SetFloat("_FadeStart", fadeStart);
            _mat.SetFloat("_FadeEnd", fadeEnd);
            mr.sharedMaterial = _mat;
        }

        // Warning text lives ON the vector camera (screen space), so no extra
        // camera is needed.
        _text = BeamMesh.Create("StormWarningText", vectorCamera.transform, beamMaterial);
        // Puts the text on the ship's layer so the vector camera's culling mask, which draws the
        // ship, also draws the warning.
        _text.gameObject.layer = ship.gameObject.layer;
        _text.Tint = warningColor;

        // The first storm comes between minInterval and maxInterval seconds of racing, scaled by
        // intervalScale, which is 1 unless set from code.
        _timer = UnityEngine.Random.Range(minInterval, maxInterval) * intervalScale;
    }

    void OnEnable()
    {
        TrackPath.OnOriginShift += HandleOriginShift;
    }

    void OnDisable()
    {
        TrackPath.OnOriginShift -= HandleOriginShift;
        // Only WarningShown is cleared here; Raging keeps its last value until Update runs again.
        WarningShown = false;
    }

    void HandleOriginShift(float dz)
    {
        // Scene-root frame like the particles: shift by the same world offset.
        if (_pos == null) return;
        Vector3 p = new Vector3(0f, 0f, dz);
        // When the track shifts the world origin back by dz, the debris must move by the same
        // amount so it stays put relative to the scene.
        for (int i = 0; i < _pos.Length; i++) _pos[i] -= p;
    }

    void OnDestroy()
    {
        // Never leave the ship dragged sideways or the road rolling if the
        // storm is torn down mid-phase.
        if (ship != null) ship.ExternalLateralPush = 0f;
        TrackPath.RollScale = 1f;
        if (sfx != null) sfx.SetStorm(0f);
        if (_debris != null) Destroy(_debris.gameObject);
        if (_mat != null) Destroy(_mat);
    }

    /// <summary>
    /// Idle time counts down only while Racing holds, so time spent with input disabled, dead or
    /// falling does not bring the next storm closer.
    /// </summary>
    bool Racing => ship != null && ship.inputEnabled && !ship.IsDead && !ship.IsFalling;

    /// <summary>Called on retry: parked again, no mid-event residue.</summary>
    public void ResetSchedule()
    {
        _phase = Phase.Idle;
        _timer = UnityEngine.Random.Range(minInterval, maxInterval) * intervalScale;
        _warnAlpha = 0f;
        _intensity = 0f;
        if (ship != null) ship.ExternalLateralPush = 0f;
        TrackPath.RollScale = 1f;
        if (sfx != null) sfx.SetStorm(0f);
    }

    /// <summary>Starts the warning right away, with the given drift direction.
    /// dur <= 0 means the default duration.</summary>
    public void Trigger(int dir, float dur)
    {
        _phase = Phase.Warning;
        _timer = warningTime;
        // Any non-negative dir, zero included, gives a push to the ship's right.
        _dirSign = dir >= 0 ? 1 : -1;
        // The stored duration is used once, when Warning turns into Active, and then reset.
        _customDuration = dur;
        if (sfx != null) sfx.Beep(240f, 150f, 0.7f, 2f, sfx.countdownVolume);
        RobotVoice.Say("COSMIC STORM WARNING", false);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        // A leap zone both pauses the idle countdown and pulls intensity back to zero mid-storm;
        // the phase timer keeps running regardless.
        bool inLeap = ship != null && TrackPath.InLeapZone(ship.DistanceS);

        // Dead or cinematic: no storm, and an event already running drops back to idle.
        if (ship != null && (ship.IsDead || ship.cinematic)
            && _phase != Phase.Idle)
        {
            _phase = Phase.Idle;
            _timer = UnityEngine.Random.Range(minInterval, maxInterval) * intervalScale;
            _warnAlpha = 0f;
        }

        // Dev: anticipa l'evento per la registrazione (F8). Best-effort.
        if (DevKeys.Down(KeyCode.F8) && _phase == Phase.Idle) _timer = 0.01f;

        switch (_phase)
        {
            case Phase.Idle:
                if (Racing && !inLeap && !ObstacleRun.Active
                    && !WormholeRun.Active
                    && !GameSettings.noRandomEvents)
                {
                    _timer -= dt;
                    // Spacing gate: if another random event holds the window, retry
                    // in 6 s instead of firing together with it.
                    if (_timer <= 0f && !RandomEventSpacing.CanStart(0)) _timer = 6f;
                    if (_timer <= 0f)
                    {
                        _phase = Phase.Warning;
                        _timer = warningTime;
                        _dirSign = UnityEngine.Random.value < 0.5f ? -1 : 1;
                        if (sfx != null) sfx.Beep(240f, 150f, 0.7f, 2f, sfx.countdownVolume);
                        RobotVoice.Say("COSMIC STORM WARNING", false);
                    }
                }
                break;
            case Phase.Warning:
                _timer -= dt;
                if (_timer <= 0f) { _phase = Phase.Active;
                    // A duration of zero or less falls back to the default duration.
                    _timer = _customDuration > 0 ? _customDuration : duration; _customDuration = 0; }
                break;
            case Phase.Active:
                _timer -= dt;
                if (_timer <= 0f)
                {
                    _phase = Phase.Idle;
                    _timer = UnityEngine.Random.Range(minInterval, maxInterval) * intervalScale;
                }
                break;
        }

        // Tell the spacing registry whether this event is running.
        RandomEventSpacing.Report(0, _phase != Phase.Idle);

        // Intensity ramp: rises while active (and racing), relaxes otherwise.
        float target = (_phase == Phase.Active && !inLeap && Racing) ? 1f : 0f;
        // Intensity moves by dt / rampTime per frame, so with rampTime = 2 it takes 2 s to go from
        // 0 to 1. The 0.01 floor guards against dividing by a zero rampTime.
        _intensity = Mathf.MoveTowards(_intensity, target, dt / Mathf.Max(rampTime, 0.01f));

        // Push, roll and sound are written every frame from intensity, so they all ease out
        // together when intensity falls.
        if (ship != null) ship.ExternalLateralPush = _dirSign * driftPush * _intensity;
        // bankMitigation = 0.4 at full intensity gives RollScale 0.6; the default 0 leaves roll
        // unchanged.
        TrackPath.RollScale = 1f - bankMitigation * _intensity;
        if (sfx != null) sfx.SetStorm(_intensity);

        _warnAlpha = Mathf.MoveTowards(
            _warnAlpha, _phase == Phase.Warning ? 1f : 0f, 2.5f * dt);

        // Latched: warning line up / storm raging.
        Raging = (_phase == Phase.Active);
        WarningShown = _warnAlpha > 0.01f;
    }

    void LateUpdate()
    {
        DrawDebris();
        DrawWarning();
    }

    void DrawDebris()
    {
        _debris.Clear();
        // Drawn only while the storm has some intensity.
        if (_intensity > 0.01f && viewer != null && ship != null)
        {
            float dt = Time.deltaTime;
            // The ship's side, a touch against its forward: the debris blows
            // sideways and past the nose.
            // Held while the ship is dead or falling.
            if (!ship.IsDead && !ship.IsFalling)
                _stormDir = (ship.transform.right * _dirSign
                    - ship.transform.forward * 0.35f).normalized;
            Vector3 drift = _stormDir;
            for (int i = 0; i < count; i++)
            {
                // Move in world space, then wrap inside the layer's box around the viewer.
                _pos[i] += drift * (debrisSpeed * _jit[i] * dt);
                Layer(_depth[i], out float bsc, out float bias);
                Vector3 box = boxSize * bsc;
                Vector3 center = viewer.position + viewer.forward * bias;
                Vector3 rel = _pos[i] - center;
                // Mathf.Repeat keeps each axis inside ±half the box. A piece that leaves one side
                // comes back on the other, so the field never runs out around a moving viewer.
                rel.x = Mathf.Repeat(rel.x + box.x * 0.5f, box.x) - box.x * 0.5f;
                rel.y = Mathf.Repeat(rel.y + box.y * 0.5f, box.y) - box.y * 0.5f;
                rel.z = Mathf.Repeat(rel.z + box.z * 0.5f, box.z) - box.z * 0.5f;
                Vector3 head = center + rel;
                // Brightness follows the jitter; the far layer runs dimmer so it
                // reads as depth.
                _debris.AddSegment(head, head - drift * (streakLength * _jit[i]),
                    _intensity * (0.45f + 0.55f * (_jit[i] - 0.65f))
                                * Mathf.Lerp(1f, 0.75f, _depth[i]));
            }
        }
        // Apply runs even when nothing was added, so the debris mesh is emptied once the storm
        // fades out.
        _debris.Apply();
    }

    void DrawWarning()
    {
        _text.Clear();
        // Suppressed while the cinematic camera owns the screen.
        if (_warnAlpha > 0.01f && !ChaseCamera.CinematicNow)
        {
            // h is the height of the view at distance 1, so text sized from h keeps the same share
            // of the screen at any FOV.
            float h = 2f * Mathf.Tan(vectorCamera.fieldOfView * 0.5f
                                     * Mathf.Deg2Rad);
            // Blink in the WARNING phase only; otherwise steady.
            float blink = (_phase == Phase.Warning)
                ? 0.25f + 0.75f * Mathf.Abs(Mathf.Sin(Time.time * 8f)) : 1f;
            string s = "COSMIC STORM WARNING";
            float ch = h * 0.06f;
            float th = ch * 0.45f;
            float w = VectorFont.Measure(s, ch, th);
            VectorFont.Draw(_text, s, -w * 0.5f, h * 0.4f, 2f,
                            ch, h * 0.095f, th, _warnAlpha * blink);
        }
        _text.Apply();
    }
}
