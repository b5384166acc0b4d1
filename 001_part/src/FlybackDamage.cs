using UnityEngine;

/// <summary>
/// FLYBACK DAMAGE: random track event, the cosmic storm's sibling in RandomEventSpacing. After a
/// spoken, blinking warning the display's flyback is damaged for a while: the beam's return
/// strokes, normally blanked, streak across the view from right to left, the picture glitches and
/// the tube crackles. It obscures the road; it does not touch the ship.
///
/// Firing bounds as the storm: only while racing, not in the leap zone, not during obstacle and
/// wormhole runs, not when random events are disabled, and not after Suppress (song stages).
/// </summary>
public class FlybackDamage : MonoBehaviour
{
    public ShipController ship;
    public SfxSound sfx;
    public Material beamMaterial;
    public Camera vectorCamera;

    const float MinInterval = 45f, MaxInterval = 85f;
    const float WarningTime = 3f;
    const float Duration = 8f;
    const float RampTime = 0.6f;
    const int Streaks = 12;
    const float PlaneZ = 2f;            // camera-space depth of the streaks and the text
    const float GlitchLevel = 0.3f;     // _VectrexGlitch at full damage
    static readonly Color StreakColor = new Color(0.7f, 1f, 0.85f, 1f);
    static readonly Color WarningColor = new Color(1f, 0.2f, 0.15f, 1f);

    enum Phase { Idle, Warning, Active }
    Phase _phase;
    float _timer;
    float _level;           // 0..1 damage ramp
    float _warnAlpha;
    float _crackleT;
    bool _suppressed;
    bool _glitchSet;
    BeamMesh _streaks, _text;

    void Start()
    {
        // Both meshes live on the vector camera, in its local space, on the ship's layer so the
        // vector camera draws them.
        _streaks = BeamMesh.Create("FlybackStreaks", vectorCamera.transform, beamMaterial);
        _streaks.gameObject.layer = ship.gameObject.layer;
        _streaks.Tint = StreakColor;
        _text = BeamMesh.Create("FlybackWarningText", vectorCamera.transform, beamMaterial);
        _text.gameObject.layer = ship.gameObject.layer;
        _text.Tint = WarningColor;
        _timer = Random.Range(MinInterval, MaxInterval);
    }

    void OnDestroy()
    {
        if (_glitchSet) Shader.SetGlobalFloat("_VectrexGlitch", 0f);
        RandomEventSpacing.Report(RandomEventSpacing.Flyback, false);
    }

    bool Racing => ship != null && ship.inputEnabled && !ship.IsDead && !ship.IsFalling;

    /// <summary>New race: back to idle with a fresh timer; random flybacks allowed again.</summary>
    public void ResetSchedule()
    {
        _phase = Phase.Idle;
        _timer = Random.Range(MinInterval, MaxInterval);
        _level = 0f;
        _warnAlpha = 0f;
        _suppressed = false;
    }

    /// <summary>No random flyback for the rest of this race.</summary>
    public void Suppress()
    {
        _suppressed = true;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        bool inLeap = ship != null && TrackPath.InLeapZone(ship.DistanceS);
        // Dead or cinematic: an event in progress drops back to idle.
        if (ship != null && (ship.IsDead || ship.cinematic) && _phase != Phase.Idle)
        {
            _phase = Phase.Idle;
            _timer = Random.Range(MinInterval, MaxInterval);
        }

        switch (_phase)
        {
            case Phase.Idle:
                if (Racing && !_suppressed && !inLeap && !ObstacleRun.Active && !WormholeRun.Active
                    && !GameSettings.noRandomEvents)
                {
                    _timer -= dt;
                    // Another random event holds the window: retry in 6 s.
                    if (_timer <= 0f && !RandomEventSpacing.CanStart(RandomEventSpacing.Flyback)) _timer = 6f;
                    if (_timer <= 0f)
                    {
                        _phase = Phase.Warning;
                        _timer = WarningTime;
                        if (sfx != null) sfx.Beep(1400f, 200f, 0.6f, 2f, sfx.countdownVolume);
                        RobotVoice.Say("FLYBACK DAMAGE", false);
                    }
                }
                break;
            case Phase.Warning:
                _timer -= dt;
                if (_timer <= 0f) { _phase = Phase.Active; _timer = Duration; }
                break;
            case Phase.Active:
                _timer -= dt;
                if (_timer <= 0f)
                {
                    _phase = Phase.Idle;
                    _timer = Random.Range(MinInterval, MaxInterval);
                }
                break;
        }
        RandomEventSpacing.Report(RandomEventSpacing.Flyback, _phase != Phase.Idle);

        float target = _phase == Phase.Active && Racing ? 1f : 0f;
        _level = Mathf.MoveTowards(_level, target, dt / RampTime);
        _warnAlpha = Mathf.MoveTowards(_warnAlpha, _phase == Phase.Warning ? 1f : 0f, 2.5f * dt);

        // The picture glitch flickers with the damage and is cleared once when it ends.
        if (_level > 0f)
        {
            Shader.SetGlobalFloat("_VectrexGlitch", GlitchLevel * _level * (Random.value < 0.3f ? 1f : 0.4f));
            _glitchSet = true;
            _crackleT -= dt;
            if (_crackleT <= 0f)
            {
                _crackleT = Random.Range(0.05f, 0.25f);
                if (sfx != null) sfx.Click(sfx.uiVolume * 0.5f * _level, Random.Range(0.4f, 1.6f));
            }
        }
        else if (_glitchSet)
        {
            Shader.SetGlobalFloat("_VectrexGlitch", 0f);
            _glitchSet = false;
        }
    }

    void LateUpdate()
    {
        if (_streaks == null) return;
        // Size of the view at the drawing depth.
        float hh = PlaneZ * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float hw = hh * vectorCamera.aspect;
        _streaks.Clear();
        if (_level > 0.01f)
        {
            // Return strokes: from the right edge back to the left, each falling a little, at
            // heights re-rolled every frame like an unsteady deflection.
            for (int i = 0; i < Streaks; i++)
            {
                float y = Random.Range(-hh, hh);
                float drop = Random.Range(0.02f, 0.12f) * hh;
                float x0 = hw * Random.Range(0.6f, 1f), x1 = -hw * Random.Range(0.6f, 1f);
                _streaks.AddSegment(new Vector3(x0, y, PlaneZ), new Vector3(x1, y - drop, PlaneZ),
                    _level * Random.Range(0.25f, 0.9f));
            }
        }
        _streaks.Apply();

        _text.Clear();
        if (_warnAlpha > 0.01f && !ChaseCamera.CinematicNow)
        {
            const string msg = "FLYBACK DAMAGE";
            float h = 2f * hh / PlaneZ;
            float ch = h * 0.06f, th = ch * 0.45f;
            float blink = 0.25f + 0.75f * Mathf.Abs(Mathf.Sin(Time.time * 8f));
            VectorFont.Draw(_text, msg, -VectorFont.Measure(msg, ch, th) * 0.5f, h * 0.4f, 2f,
                ch, h * 0.095f, th, _warnAlpha * blink);
        }
        _text.Apply();
    }
}
