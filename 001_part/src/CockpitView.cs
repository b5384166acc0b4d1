/*
 * Decides each frame whether the chase camera should sit in a cockpit, and draws the cockpit
 * overlay as beam segments on a plane in front of the camera. Update sets the static Visible flag,
 * which the chase camera reads when it picks its view, and records whether the cockpit is a
 * rival's and in what colour. LateUpdate then rebuilds the beam mesh: the canopy frame always, and
 * the gauges and labels only in the player's own cockpit. The layout is sized from the camera's
 * field of view and aspect.
 */
using UnityEngine;

/// <summary>
/// First-person cockpit overlay, a child of the vector camera. It is shown while the chase camera
/// sits in a cockpit: the player's (ChaseCamera.CockpitPreferred) or a rival's
/// (ChaseCamera.RivalCockpitNow). It draws the canopy frame and, in the player's cockpit, the
/// dashboard instruments that replace the HUD gauges: speed, shield, checkpoint timer and count,
/// and the track playing.
/// </summary>
public class CockpitView : MonoBehaviour
{
    /// <summary>The cockpit view is on: the HUD keeps only its cues, cages change.</summary>
    public static bool Visible { get; private set; }

    public ShipController ship;
    public ChaseCamera chaseCamera;
    public CheckpointManager checkpoints;
    public MusicPlayer music;
    public Material beamMaterial;
    /// <summary>Distance of the overlay plane from the camera (world units).</summary>
    const float Distance = 1.2f;

    static readonly Color Frame = new Color(0.55f, 0.9f, 1f, 0.45f);
    static readonly Color Dial = new Color(0.75f, 0.95f, 1f, 0.9f);
    static readonly Color Warn = new Color(1f, 0.3f, 0.25f, 1f);

    Camera _cam;
    BeamMesh _beams;
    Color _rivalCol;
    bool _rival;

    void Start()
    {
        _cam = GetComponentInParent<Camera>();
        _beams = BeamMesh.Create("CockpitBeams", transform, beamMaterial);
    }

    /// <summary>
    /// Clearing the flag here means a disabled overlay cannot leave Visible on and keep the chase
    /// camera in a cockpit view.
    /// </summary>
    void OnDisable() { Visible = false; }

    void Update()
    {
        _rival = false;
        // Any mode that sets the camera's framing itself (title orbit, finish hold, overhead runs,
        // cinematic views, turret) rules out both cockpits.
        bool view = chaseCamera != null && chaseCamera.isActiveAndEnabled && !chaseCamera.attractMode
            && !chaseCamera.cinematicHold && !chaseCamera.overheadMode && !ChaseCamera.CinematicNow && !TurretMode.Engaged;
        OpponentManager om = OpponentManager.Instance;
        int ri = ChaseCamera.RivalCockpitNow;
        // The rival needs a valid index and an active transform, the same checks as
        // ChaseCamera.RivalTransform, so both agree on which cockpit applies.
        if (view && om != null && ri >= 0 && ri < om.All.Count && om.All[ri].tf != null
            && om.All[ri].tf.gameObject.activeInHierarchy)
        {
            _rival = true;
            _rivalCol = om.All[ri].col;
        }
        bool own = ChaseCamera.CockpitPreferred && ship != null && !ship.HiddenForMenu && !ship.IsDead
            && !ship.IsFalling && !ship.cinematic;
        Visible = view && (_rival || own);
    }

    void LateUpdate()
    {
        if (_beams == null) return;
        _beams.Clear();
        if (Visible && _cam != null) Draw();
        // Apply also runs when nothing was drawn, so hiding the view empties the mesh instead of
        // leaving the last overlay on screen.
        _beams.Apply();
    }

    /// <summary>
    /// Points are in the beam object's local space, on the plane z = Distance.
    /// </summary>
    Vector3 L(float x, float y) => new Vector3(x, y, Distance);

    void Draw()
    {
        // Half-height and half-width of the view at the overlay plane: at a 60° field of view, hh
        // = 1.2 * tan 30° ≈ 0.69, and at 16:9, hw ≈ 1.23.
        float hh = Distance * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float hw = hh * _cam.aspect;
        Color frame = Frame;
        if (_rival) { frame = _rivalCol; frame.a = 0.5f; }

        // Canopy: two pillars and the bow over the top.
        _beams.AddSegment(L(-hw * 1.02f, -hh * 0.3f), L(-hw * 0.62f, hh * 0.98f), frame);
        _beams.AddSegment(L(hw * 1.02f, -hh * 0.3f), L(hw * 0.62f, hh * 0.98f), frame);
        // The bow rises from 0.9hh at the centre to 0.98hh at x = ±0.62hw, where it meets the
        // pillar tops.
        Polyline(-hw * 0.62f, hw * 0.62f, x => hh * (0.9f + 0.08f * Sq(x / (hw * 0.62f))), frame);
        // Dash coaming, humped in the middle.
        Polyline(-hw * 1.02f, hw * 1.02f, x => -hh * 0.6f + hh * 0.1f * (1f - Sq(x / hw)), frame);
        // A rival's cockpit shows only the frame, in that rival's colour.
        if (_rival || ship == null) return;

        float r = hh * 0.13f;
        Gauge(new Vector2(-hw * 0.5f, -hh * 0.82f), r, ship.Speed01, Dial);
        bool low = ship.Shield01 < 0.25f;
        // Below a quarter shield, the dial blinks about twice a second between full red and red
        // scaled to 40 percent, alpha included.
        Color sc = low && Mathf.Sin(Time.time * 12f) < 0f ? Warn * 0.4f : (low ? Warn : Dial);
        Gauge(new Vector2(hw * 0.5f, -hh * 0.82f), r, ship.Shield01, sc);

        float cw = hh * 0.035f, ch = hh * 0.055f, gap = cw * 0.45f;
        Label("SPD", -hw * 0.5f, -hh * 0.98f, cw, ch, gap, 0.5f);
        Label("SHD", hw * 0.5f, -hh * 0.98f, cw, ch, gap, 0.5f);
        if (checkpoints != null)
        {
            // Whole seconds are rounded up and held to two digits, so 4.2 s shows 05 and anything
            // over 99 shows 99.
            int secs = Mathf.Clamp(Mathf.CeilToInt(checkpoints.TimeLeft), 0, 99);
            bool warn = checkpoints.TimeLeft <= checkpoints.warnTime;
            float it = warn ? (Mathf.Sin(Time.time * 12f) > 0f ? 1f : 0.1f) : 0.85f;
            float dw = hh * 0.07f;
            Label(secs.ToString("D2"), 0f, -hh * 0.8f, dw, dw * 1.6f, dw * 0.45f, it);
            string cp = checkpoints.Passed.ToString("D2") + "/"
                + (checkpoints.endless ? "\u221e" : checkpoints.totalCheckpoints.ToString("D2"));
            Label(cp, 0f, -hh * 0.9f, cw, ch, gap, 0.55f);
        }
        if (music != null && music.CurrentLabel.Length > 0)
            Label(music.CurrentLabel, 0f, -hh * 0.98f, cw * 0.8f, ch * 0.8f, gap * 0.8f, 0.35f);
    }

    static float Sq(float x) => x * x;

    void Polyline(float x0, float x1, System.Func<float, float> y, Color col)
    {
        const int n = 12;
        Vector3 prev = L(x0, y(x0));
        for (int i = 1; i <= n; i++)
        {
            float x = Mathf.Lerp(x0, x1, i / (float)n);
            Vector3 p = L(x, y(x));
            _beams.AddSegment(prev, p, col);
            prev = p;
        }
    }

    /// <summary>A 240-degree dial: lit ticks up to value, plus a needle.</summary>
    void Gauge(Vector2 c, float r, float value, Color col)
    {
        const int ticks = 12;
        value = Mathf.Clamp01(value);
        for (int i = 0; i <= ticks; i++)
        {
            float f = i / (float)ticks;
            // Ticks sweep clockwise from 210° to -30°; a value of 0.5 lights ticks 0 to 6 and
            // points the needle straight up at 90°.
            float a = Mathf.Lerp(210f, -30f, f) * Mathf.Deg2Rad;
            Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Color tc = col;
            tc.a *= f <= value ? 1f : 0.2f;
            _beams.AddSegment(L(c.x + d.x * r * 0.8f, c.y + d.y * r * 0.8f), L(c.x + d.x * r, c.y + d.y * r), tc);
        }
        float na = Mathf.Lerp(210f, -30f, value) * Mathf.Deg2Rad;
        _beams.AddSegment(L(c.x, c.y), L(c.x + Mathf.Cos(na) * r * 0.7f, c.y + Mathf.Sin(na) * r * 0.7f), col);
    }

    void Label(string text, float cx, float y, float cw, float ch, float gap, float intensity)
    {
        // The measured width centres the text on cx.
        float w = VectorFont.Measure(text, cw, gap);
        VectorFont.Draw(_beams, text, cx - w * 0.5f, y, Distance, cw, ch, gap, intensity);
    }
}
