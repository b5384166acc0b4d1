using System;
using UnityEngine;

/// <summary>
/// The race camera, on the vector camera object. It chases the ship from behind and above in the
/// ship's track frame (ShipController.CameraForward/CameraUp), drops back and widens with speed,
/// turns round for the turret, rises for obstacle runs and sits in the cockpit while CockpitView
/// shows one. Cinematic views (the finish hold, the outro lead and the song stage's cinematic
/// shots) own the screen and publish how far behind and ahead of the ship they look, so the
/// track is drawn far enough.
/// </summary>
public class ChaseCamera : MonoBehaviour
{
    /// <summary>A cinematic shot, placed in the track frame of the ship.</summary>
    [Serializable]
    public class CineSpec
    {
        /// <summary>Metres behind the ship along the track (negative = ahead).</summary>
        public float back;
        /// <summary>Lateral offset from the ship's line (m, + = right).</summary>
        public float side;
        /// <summary>Height above the track (m).</summary>
        public float up;
        /// <summary>The camera looks at this point ahead of the ship (m).</summary>
        public float lookAhead;
        /// <summary>1 = the camera travels with the ship, 0 = it stays where the shot began.</summary>
        public float follow = 1f;
        public float fov = 55f;
        /// <summary>Shot length (s).</summary>
        public float dur = 3f;
    }

    static readonly CineSpec[] Shots =
    {
        new CineSpec { back = 55f, up = 16f, lookAhead = 40f, fov = 50f, dur = 4f },                  // high behind
        new CineSpec { back = 5f, side = 6.5f, up = 1.1f, lookAhead = 4f, fov = 55f, dur = 3f },       // low, alongside
        new CineSpec { back = -26f, side = -4f, up = 2.5f, fov = 50f, dur = 3f },                      // ahead, looking back
        new CineSpec { back = -90f, side = 9f, up = 3f, follow = 0f, fov = 45f, dur = 3f },            // fly-by
        new CineSpec { back = TrackRenderer.CinematicBehind, side = 30f, up = 70f, lookAhead = 120f, fov = 40f, dur = 4f }, // crane
    };

    /// <summary>The player's cockpit-view toggle (not saved).</summary>
    public static bool CockpitPreferred { get; set; }
    /// <summary>Cinematic shots wanted (song-stage views); the player's view toggle clears it.</summary>
    public static bool CinematicPreferred { get; set; }
    /// <summary>Seconds since the outro lead camera started; -1 = off.</summary>
    public static float OutroLeadT { get; set; } = -1f;
    /// <summary>Rival whose cockpit a view shows; -1 = none.</summary>
    public static int RivalCockpitNow { get; set; } = -1;
    /// <summary>A cinematic view owns the screen (HUD and warnings hide).</summary>
    public static bool CinematicNow { get; private set; }
    /// <summary>How far behind the ship the cinematic view reaches (m).</summary>
    public static float CinematicBehindNow { get; private set; }
    /// <summary>How far ahead of the ship the cinematic view needs the track (m).</summary>
    public static float CinematicAheadNow { get; private set; }

    /// <summary>Title: a slow orbit round the ship.</summary>
    [NonSerialized] public bool attractMode;
    /// <summary>Finish: the cinematic chase of the ship climbing away.</summary>
    [NonSerialized] public bool cinematicHold;
    /// <summary>Obstacle runs: high framing over the ship.</summary>
    [NonSerialized] public bool overheadMode;

    const float Distance = 7f;
    /// <summary>Distance behind the ship at top speed.</summary>
    const float FastDistance = 9f;
    const float Height = 2.4f;
    const float LookAhead = 14f;
    /// <summary>How fast the camera closes on its place (1/s).</summary>
    const float Follow = 9f;
    /// <summary>Extra field of view at top speed (degrees).</summary>
    const float FovBoost = 12f;
    const float OverheadHeight = 16f;
    const float OverheadBack = 14f;
    const float OverheadLook = 18f;
    const float TurretHeight = 1.6f;
    const float TurretForward = 1f;
    const float CockpitFov = 8f;
    /// <summary>Metres ahead of the ship the outro lead camera settles at.</summary>
    const float LeadAhead = 34f;
    /// <summary>Seconds the lead camera takes to pass the ship.</summary>
    const float LeadTime = 1.1f;
    const float ShakePerImpact = 0.012f;
    const float MaxShake = 0.5f;
    static readonly Vector3 CockpitOffset = new Vector3(0f, 0.55f, 0.9f);

    enum View { Chase, Cockpit, RivalCockpit, Cinematic, Lead, Hold, Attract, Watch }

    Camera _cam;
    ShipController _ship;
    float _baseFov = 60f;
    float _fov;
    Vector3 _pos;
    Quaternion _rot = Quaternion.identity;
    Vector3 _vel;
    Vector3 _prevShip;
    bool _have;
    float _speed01;
    float _shake;
    float _over;
    float _orbit;
    View _view = View.Chase;
    int _shot = -1;
    float _shotT;
    float _shotS0;

    void Start()
    {
        _cam = GetComponent<Camera>();
        if (_cam != null) _baseFov = _cam.fieldOfView;
        _fov = _baseFov;
        FindShip();
        _pos = transform.position;
        _rot = transform.rotation;
    }

    /// <summary>The camera follows the scene's ship.</summary>
    bool FindShip()
    {
        if (_ship != null) return true;
        _ship = FindFirstObjectByType<ShipController>();
        if (_ship == null) return false;
        _ship.OnHardLanding += HandleImpact;
        return true;
    }

    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }
    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }

    void OnDestroy()
    {
        if (_ship != null) _ship.OnHardLanding -= HandleImpact;
        CinematicNow = false;
        CinematicBehindNow = 0f;
        CinematicAheadNow = 0f;
    }

    void HandleOriginShift(float dz)
    {
        Vector3 off = new Vector3(0f, 0f, dz);
        _pos -= off;
        _prevShip -= off;
    }

    void HandleImpact(float impact) { _shake = Mathf.Min(MaxShake, Mathf.Max(_shake, impact * ShakePerImpact)); }

    public void ClearShake() { _shake = 0f; }

    /// <summary>The race starts at speed: the camera already moves with the ship.</summary>
    public void SeedLaunch(Vector3 velocity, float speed01)
    {
        _vel = velocity;
        _speed01 = Mathf.Clamp01(speed01);
    }

    static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    View Pick()
    {
        if (attractMode) return View.Attract;
        if (cinematicHold) return View.Hold;
        if (OutroLeadT >= 0f) return View.Lead;
        if (_ship.IsDead || _ship.IsFalling) return View.Watch;
        if (CinematicPreferred && !_ship.HiddenForMenu) return View.Cinematic;
        if (CockpitView.Visible) return RivalTransform() != null ? View.RivalCockpit : View.Cockpit;
        return View.Chase;
    }

    static Transform RivalTransform()
    {
        OpponentManager om = OpponentManager.Instance;
        int i = RivalCockpitNow;
        if (om == null || i < 0 || i >= om.All.Count) return null;
        Transform tf = om.All[i].tf;
        return tf != null && tf.gameObject.activeInHierarchy ? tf : null;
    }

    static bool Rigid(View v) => v == View.Cockpit || v == View.RivalCockpit || v == View.Cinematic;

    void LateUpdate()
    {
        if (!FindShip()) return;
        float dt = Time.deltaTime;
        Vector3 sp = _ship.transform.position;
        bool jump = !_have;
        if (dt > 0f && _have)
        {
            Vector3 v = (sp - _prevShip) / dt;
            // A respawn or a placement is a jump, not motion.
            if (v.sqrMagnitude > 600f * 600f) { jump = true; _vel = Vector3.zero; }
            else _vel = Vector3.Lerp(_vel, v, 1f - Mathf.Exp(-6f * dt));
        }
        _prevShip = sp;
        _have = true;
        _speed01 = Mathf.Lerp(_speed01, Mathf.Clamp01(_ship.Speed01), 1f - Mathf.Exp(-2f * dt));
        _shake *= Mathf.Exp(-6f * dt);
        _over = Mathf.MoveTowards(_over, overheadMode ? 1f : 0f, dt / 0.8f);

        View view = Pick();
        // Cockpits and cinematic shots are cuts, and so is leaving them.
        bool cut = jump || (view != _view && (Rigid(view) || Rigid(_view)));
        if (view == View.Cinematic && (_view != View.Cinematic || _shotT > Shots[Mathf.Max(_shot, 0)].dur))
        {
            _shot = (_shot + 1) % Shots.Length;
            _shotT = 0f;
            _shotS0 = _ship.DistanceS;
            cut = true;
        }
        _view = view;

        Vector3 f = _ship.CameraForward, u = _ship.CameraUp;
        Vector3 pos, look;
        Vector3 camUp = u;
        float fov = _baseFov + FovBoost * _speed01;
        float behind = 0f, ahead = 0f;
        Quaternion rot;
        switch (view)
        {
            case View.Attract:
                _orbit += dt * 0.2f;
                pos = sp + Quaternion.AngleAxis(_orbit * Mathf.Rad2Deg, Vector3.up) * new Vector3(0f, 4f, -12f);
                look = sp;
                camUp = Vector3.up;
                fov = _baseFov;
                break;
            case View.Hold:
            {
                Vector3 hf = _ship.transform.forward;
                pos = sp - hf * 16f + Vector3.up * 4.5f;
                look = sp + hf * 40f;
                camUp = Vector3.up;
                behind = 16f;
                ahead = 260f;
                break;
            }
            case View.Lead:
            {
                // The camera passes the ship beside it, then rides ahead looking back at it.
                float k = Smooth(OutroLeadT / Mathf.Max(LeadTime, 0.01f));
                float along = Mathf.Lerp(-Distance, LeadAhead, k);
                TrackPath.Frame(_ship.DistanceS + along, out Vector3 c, out _, out Vector3 right, out Vector3 up);
                pos = c + right * (_ship.Lateral + Mathf.Sin(k * Mathf.PI) * 3.5f + k * 2f) + up * Mathf.Lerp(Height, 3.2f, k);
                look = sp;
                camUp = up;
                behind = 160f * k;
                ahead = Mathf.Max(0f, along) + 60f;
                break;
            }
            case View.Cinematic:
            {
                CineSpec spec = Shots[_shot];
                _shotT += dt;
                float camS = _shotS0 + spec.follow * (_ship.DistanceS - _shotS0) - spec.back;
                TrackPath.Frame(camS, out Vector3 c, out _, out Vector3 right, out Vector3 up);
                pos = c + right * (_ship.Lateral + spec.side) + up * spec.up;
                look = sp + f * spec.lookAhead;
                camUp = up;
                fov = spec.fov;
                behind = Mathf.Max(0f, _ship.DistanceS - camS);
                ahead = Mathf.Max(0f, camS - _ship.DistanceS) + 60f;
                break;
            }
            case View.Watch:
                // Dead or falling: the camera stays put and watches.
                pos = _pos;
                look = sp;
                camUp = Vector3.up;
                break;
            case View.Cockpit:
                pos = _ship.transform.TransformPoint(CockpitOffset);
                look = pos + _ship.transform.forward;
                camUp = _ship.transform.up;
                fov += CockpitFov;
                break;
            case View.RivalCockpit:
            {
                Transform tf = RivalTransform();
                pos = tf.TransformPoint(CockpitOffset);
                look = pos + tf.forward;
                camUp = tf.up;
                fov = _baseFov + CockpitFov;
                break;
            }
            default:
            {
                float dist = Mathf.Lerp(Distance, FastDistance, _speed01);
                pos = sp - f * dist + u * Height;
                look = sp + f * LookAhead + u * 0.8f;
                float o = Smooth(_over);
                if (o > 0f)
                {
                    pos = Vector3.Lerp(pos, sp - f * OverheadBack + u * OverheadHeight, o);
                    look = Vector3.Lerp(look, sp + f * OverheadLook, o);
                }
                break;
            }
        }
        rot = Quaternion.LookRotation(look - pos, camUp);
        if (view == View.Chase)
        {
            // Turret: the camera turns round at the ship's back as TurretMode.View01 rises.
            float k = TurretMode.View01;
            if (k > 0f)
            {
                Vector3 tp = sp + u * TurretHeight + f * TurretForward;
                pos = Vector3.Lerp(pos, tp, k);
                rot = Quaternion.Slerp(rot, Quaternion.LookRotation(-f, u), k);
                fov = Mathf.Lerp(fov, _baseFov, k);
            }
        }

        if (cut || Rigid(view))
        {
            _pos = pos;
            _rot = rot;
            if (cut) _fov = fov;
        }
        else if (view != View.Watch)
        {
            // Moving with the ship's velocity first, then closing the rest, keeps the lag small at speed.
            _pos += _vel * dt;
            _pos = Vector3.Lerp(_pos, pos, 1f - Mathf.Exp(-Follow * dt));
            _rot = Quaternion.Slerp(_rot, rot, 1f - Mathf.Exp(-10f * dt));
        }
        else _rot = Quaternion.Slerp(_rot, rot, 1f - Mathf.Exp(-4f * dt));
        _fov = Mathf.Lerp(_fov, fov, 1f - Mathf.Exp(-4f * dt));

        CinematicNow = view == View.Hold || view == View.Lead || view == View.Cinematic;
        CinematicBehindNow = behind;
        CinematicAheadNow = ahead;

        Vector3 shake = Vector3.zero;
        if (_shake > 0.001f)
        {
            float t = Time.time * 25f;
            float amp = _shake * (view == View.Cockpit ? 0.4f : 1f) * 2f;
            shake = (_rot * Vector3.right) * ((Mathf.PerlinNoise(t, 0.3f) - 0.5f) * amp)
                  + (_rot * Vector3.up) * ((Mathf.PerlinNoise(0.7f, t) - 0.5f) * amp);
        }
        transform.SetPositionAndRotation(_pos + shake, _rot);
        if (_cam != null) _cam.fieldOfView = _fov;
    }
}
