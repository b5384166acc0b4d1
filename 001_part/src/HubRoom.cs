using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(500)]
public class HubRoom : HangarSet
{
    private enum Mode { Walk, Ship, Mission, Launch }

    // dedicated culling layer: other cameras have it masked out, only the hub camera renders it
    private const int HubLayer = 30;
    // standing eye height
    private const float Eye = 1.65f;
    private const float WalkSpeed = 5.6f;
    private const float TurnSpeed = 120f;
    private const float LookSpeed = 90f;
    // time taken in the launch sequence before the game starts
    private const float LaunchAt = 2.2f;
    // when the visor starts to drop during launch
    private const float VisorDropAt = 0.8f;
    // when the visor is fully sealed
    private const float VisorSealAt = 1.2f;
    // true shows the mode row on the mission table
    private static readonly bool ModeSelect;

    private float _core0 = 0.8f;
    private float _glow0 = 3f;

    private VectorRaceGame _game;
    private Camera _cam;
    private SfxSound _sfx;
    private Transform _world;      // parent of static, mirror and dynamic meshes
    private Transform _ovRoot;     // parent of overlay meshes
    private BeamMesh _bg;          // background beams, defocused with the hall
    private Material _blurMat;     // copy of the beam material the focus views defocus
    private float _focus;          // 0 walking, 1 focus view, eased
    private int _focusOn;          // fed to the focus view: 1 ship, 2 mission, 0 none
    private int _savedMask;
    private float _fade = 1f;
    private bool _covering;
    private bool _entered;
    private readonly List<Camera> _others = new List<Camera>();
    private Mode _mode = Mode.Walk;
    private float _t;              // hub clock, runs while covering
    private float _modeT;
    private float _enterT;         // hub clock at the last cover
    private float _logoT0;         // hub clock the logo animation starts from
    private Vector3 _pos;          // avatar root on the ground
    private Vector3 _vel;
    private float _yaw;
    private float _pitch;
    private float _bobPh;
    private float _lift;
    private Quaternion _fromRot = Quaternion.identity;
    private Vector3 _fromPos;
    private float _navX;
    private float _navY;
    // cleared once the mouse axes turn out to be missing
    private bool _mouseOk = true;
    private bool _locked;
    // committed hangar choices, ship -1 and mission -1 means not yet
    private int _shipLocked = -1;
    private int _gmLocked = -1;
    private int _stageLocked = -1;
    // current browsing choices
    private int _veh;
    private int _gm;
    private int _stage;
    private bool _readySaid;
    private bool _launched;
    private float _deniedT = -100f;  // last try to launch before choosing
    private readonly float[] _statAnim = new float[5];
    private bool _statInit;
    private float _cardK;
    private float _trackCardK;
    private InteriorAmbient _amb;
    private float _logoK = 0.08f;
    private const float StepLen = 2.2f;  // world distance covered per footstep
    private float _stepDist;
    private bool _stepFoot; // alternates left and right footsteps
    private int _clamp = -1;  // last neural clamp sounded during launch
    private float _conWake;  // video terminal wake while looked at
    private string _videoDur;  // cached mm:ss from the song clip, display only
    private string _demoMsg = "";  // message shown when the demo blocks a choice
    private float _demoMsgT = -100f;
    // set when the video is launched from the hub
    private static bool _videoReturn;
    // hub state saved before the video, restored on return
    private static Vector3 _videoRetPos;
    private static float _videoRetYaw, _videoRetPitch;
    private static int _videoRetPlayer, _videoRetVeh, _videoRetGm, _videoRetStage, _videoRetShipL, _videoRetGmL, _videoRetStageL;

    public static bool Covering { get; private set; }
    // ship and mode are committed, the dock engages
    private bool Ready { get { return _shipLocked >= 0 && _gmLocked >= 0; } }
    private bool Maniac { get { return _gm == 1; } }
    // maniac always shows the first track
    private int ShownStage { get { return Maniac ? 0 : _stage; } }
    public bool Launching { get { return _mode == Mode.Launch; } }
    public bool WantsCover
    {
        get
        {
            // The hub only covers when no video or cinematic holds the screen; while loading it
            // stays up only during a launch, so the fade can finish over the load.
            return _game != null && !VideoDirector.Active && !StoryCinematic.Covering && !DuelCinematic.Covering && !DuelCinematic.Reserved
                && _game.InHubState && (!_game.Loading || _mode == Mode.Launch);
        }
    }

    public void Init(VectorRaceGame game)
    {
        _game = game;
        // interior ambience tied to the engine sound
        _amb = InteriorAmbient.Create(FindFirstObjectByType<EngineSound>());
        _veh = Mathf.Clamp(Vehicles.Player, 0, 8);
        _gm = game.ModeSel;
        _stage = game.StageSel;
        if (!ModeSelect) { _gm = 0; _stage = Mathf.Max(0, game.SongStageIndex); }
        if (Demo.On)
        {
            // demo starts on the first ship, the first mode and the song track
            _veh = 0; _gm = 0; _stage = Mathf.Max(0, game.SongStageIndex);
        }
    }

    // shows the demo message with the error sound
    private bool DemoBlocked(string msg)
    {
        _demoMsg = msg; _demoMsgT = _t;
        if (_sfx != null) _sfx.Stab(70f, _sfx.uiVolume * 0.6f, 0.15f);
        return true;
    }

    private bool DemoTrackLocked(int i) { return Demo.On && i != _game.SongStageIndex; }

    // covers and uncovers the view as the game state asks, then draws the hub
    private void LateUpdate()
    {
        // ambience off while the hub is not shown
        if (!WantsCover)
        {
            InteriorAmbient.Level = 0f;
            // Uncover runs once on the first frame the hub is no longer wanted, and puts back the
            // camera mask, the far plane and the other cameras.
            if (_covering) Uncover();
            return;
        }
        InteriorAmbient.Level = _fade;
        if (!_covering) Cover();
        float dt = Time.deltaTime;
        _t += dt;
        _modeT += dt;
        // The resume frame is skipped so the input that brought the game back to the title is not
        // read again as a hub action on the same frame.
        bool open = _game.MenuState == "Title" && Time.frameCount != _game.HubResumeFrame;
        SetCursor(open && _mode != Mode.Launch);
        if (open) Tick(dt);
        // the exact field of view of the vector camera
        _hh = 2f * Mathf.Tan(_cam.fieldOfView * Mathf.Deg2Rad * 0.5f);
        _hw = _hh * _cam.aspect;
        UpdateFocus(dt);
        _dyn.Clear(); _bg.Clear(); _ov.Clear(); _ovOcc.Clear();
        Draw();
        _cityD.Clear(); CityLife(_t); _cityD.Apply();
        Shader.SetGlobalFloat("_VectrexLeapFar", 1f);
        // the whole hub is authored in world coordinates, so it is parented under the camera and the camera's rotation undone, distances pass through unchanged and vector geometry reprojects exactly as it would at a fixed world position
        Quaternion inv = Quaternion.Inverse(_vr);
        _world.localRotation = inv;
        _world.localPosition = -(inv * _vp);
        MirrorLive(_bg);
        _dyn.Apply(); _bg.Apply(); _ov.Apply(); _ovOcc.Apply();
    }

    // camera blur ease and dim
    private void UpdateFocus(float dt)
    {
        bool focusing = _mode == Mode.Ship || _mode == Mode.Mission;
        if (focusing) _focusOn = _mode == Mode.Ship ? 1 : 2;
        _focus = Mathf.MoveTowards(_focus, focusing ? 1f : 0f, dt / 0.45f);
        if (!focusing && _focus <= 0f) _focusOn = 0;
        float e = VectorSet.Ez(_focus);
        // defocus widens the beams
        _blurMat.SetFloat("_CorePx", Mathf.Lerp(_core0, _core0 * 0.45f, e));
        _blurMat.SetFloat("_GlowPx", Mathf.Lerp(_glow0, _glow0 * 2.2f, e));
        // defocus dim
        Color tint = new Color(1, 1, 1, _fade * Mathf.Lerp(1f, 0.07f, e));
        _static.Tint = tint; _bg.Tint = tint; _cityS.Tint = tint; _mirS.Tint = tint; _mirD.Tint = tint; _cityD.Tint = tint;
        // the dynamic layer only follows the fade
        _dyn.Tint = new Color(1, 1, 1, _fade);
    }

    private void Cover()
    {
        _cam = _game.vectorCamera; _sfx = _game.sfx;
        // The mask is saved before the hub layer takes over, so Uncover and OnDestroy can put the
        // exact earlier value back.
        _savedMask = _cam.cullingMask;
        // hub layer only
        _cam.cullingMask = 1 << HubLayer;
        foreach (Camera c in Camera.allCameras)
        {
            // Other cameras that render the hub layer lose it while covering and are stored in
            // _others, so only those get the layer back later.
            if (c != _cam && ((c.cullingMask & (1 << HubLayer)) != 0)) { c.cullingMask &= ~(1 << HubLayer); _others.Add(c); }
        }
        _world = new GameObject("HubWorld") { layer = HubLayer }.transform;
        _world.SetParent(_cam.transform, false);
        _blurMat = new Material(_game.beamMaterial) { name = _game.beamMaterial.name + " (hub blur)", renderQueue = HallQueue };
        // defocus starting point from the shared beam shader
        if (_blurMat.HasProperty("_CorePx")) _core0 = _blurMat.GetFloat("_CorePx");
        if (_blurMat.HasProperty("_GlowPx")) _glow0 = _blurMat.GetFloat("_GlowPx");
        _static = BeamMesh.Create("HubStatic", _world, _blurMat);
        _bg = BeamMesh.Create("HubBackground", _world, _blurMat);
        _mirS = BeamMesh.Create("HubMirrorStatic", _world, MirrorMaterial(_game.beamMaterial));
        _mirD = BeamMesh.Create("HubMirrorLive", _world, MirrorMaterial(_game.beamMaterial));
        _dyn = BeamMesh.Create("HubDynamic", _world, _game.beamMaterial);
        _cityS = BeamMesh.Create("HubCityStatic", _world, _blurMat);
        _cityD = BeamMesh.Create("HubCityLife", _world, _blurMat);
        BuildWallOccluder(_world, HubLayer);
        CreateCase(_world, HubLayer);
        // hall stretches past the default far plane
        _savedFar = _cam.farClipPlane;
        _cam.farClipPlane = Mathf.Max(_savedFar, 1400f);
        _ovRoot = new GameObject("HubOverlay") { layer = HubLayer }.transform;
        _ovRoot.SetParent(_cam.transform, false);
        _ov = BeamMesh.Create("HubOverlayBeams", _ovRoot, Foreground.BeamAlways(_game.beamMaterial));
        _ovOcc = OccluderPanels.Create("HubOverlayOccluder", _ovRoot);
        _game.HubText(true);
        _covering = true;
        Covering = true;
        // On the first entry the player starts near the pedestal facing it and the logo animation
        // waits for the visor time; later entries start at the table with no logo intro.
        if (!_entered)
        {
            _pos = new Vector3(0.6f, 0f, 1.6f);
            _logoT0 = _t + VisorDropTime;
        }
        else
        {
            // back from a launch, the player starts near the mission table
            _pos = TablePos + new Vector3(-1.2f, 0f, -3.8f);
            _logoT0 = -100f;
        }
        Vector3 dir = (_entered ? TablePos : PedPos) - _pos;
        _yaw = Mathf.Atan2(dir.x, dir.z);
        _pitch = -0.04f;
        // back from the video, the player returns as they left
        if (_videoReturn)
        {
            _videoReturn = false;
            _pos = _videoRetPos; _yaw = _videoRetYaw; _pitch = _videoRetPitch;
            _logoT0 = -100f;
            Vehicles.Player = _videoRetPlayer;
            _veh = _videoRetVeh; _gm = _videoRetGm; _stage = _videoRetStage;
            _shipLocked = _videoRetShipL; _gmLocked = _videoRetGmL; _stageLocked = _videoRetStageL;
        }
        _entered = true;
        _enterT = _t;
        _mode = Mode.Walk;
        _modeT = 0f;
        _vel = Vector3.zero;
        _lift = 0f;
        // Marking ready as already said on entry stops the dock voice line from repeating each
        // time the hub reopens with both choices already locked.
        _readySaid = Ready;
        _launched = false;
        _clamp = -1;
        _focus = 0f; _focusOn = 0; _fade = 1f;
        // snap the stick so the re-cover transition frame cannot read as a new edge
        _navX = GameInput.Steer(); _navY = GameInput.MenuVertical();
        WalkPose();
        BuildHall();
        BuildCity();
    }

    private void Uncover()
    {
        if (_cam != null) { _cam.cullingMask = _savedMask; _cam.farClipPlane = _savedFar; }
        foreach (Camera c in _others) { if (c != null) c.cullingMask |= 1 << HubLayer; }
        _others.Clear();
        // The wall occluder mesh is destroyed on its own, since destroying the world object leaves
        // the mesh asset behind.
        if (_wallOcc != null) Destroy(_wallOcc.GetComponent<MeshFilter>().sharedMesh);
        if (_world != null) Destroy(_world.gameObject);
        if (_ovRoot != null) Destroy(_ovRoot.gameObject);
        if (_blurMat != null) Destroy(_blurMat);
        ReleaseMirrorMaterial();
        ReleaseCase();
        if (_game != null) _game.HubText(false);
        SetCursor(false);
        _mode = Mode.Walk;
        _covering = false; Covering = false;
    }

    private void OnDestroy()
    {
        if (_amb != null) Destroy(_amb.gameObject);
        // restore the cameras if still covering
        if (_covering)
        {
            if (_cam != null) { _cam.cullingMask = _savedMask; _cam.farClipPlane = _savedFar; }
            foreach (Camera c in _others) { if (c != null) c.cullingMask |= 1 << HubLayer; }
            SetCursor(false);
        }
        Covering = false;
    }

    private void SetCursor(bool locked)
    {
        // The cursor state is only written on a change, so it is not set again every frame.
        if (locked == _locked) return;
        _locked = locked;
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
    }

    private void Tick(float dt)
    {
        switch (_mode)
        {
            case Mode.Walk: TickWalk(dt); break;
            case Mode.Ship: TickShip(); break;
            case Mode.Mission: TickMission(); break;
            default: TickLaunch(); break;
        }
    }

    private void TickWalk(float dt)
    {
        float fwd = GameInput.MenuVertical();
        float str = GameInput.Steer();
        // look reads the aim pad, drive reads the stick, Q and E also turn so every control is reachable without a pointer, mouse look layers on top
        float turn = Stick(GameInput.AimX()) + (Input.GetKey(KeyCode.Q) ? -1f : 0f) + (Input.GetKey(KeyCode.E) ? 1f : 0f);
        // Stick, Q and E are added together and then clamped, so pressing both never turns faster
        // than TurnSpeed.
        _yaw += Mathf.Clamp(turn, -1f, 1f) * TurnSpeed * Mathf.Deg2Rad * dt;
        _pitch = Mathf.Clamp(_pitch + Stick(GameInput.LookY()) * LookSpeed * Mathf.Deg2Rad * dt, -0.9f, 0.7f);
        Vector2 md = MouseDelta();
        _yaw += md.x * 0.03f;
        _pitch = Mathf.Clamp(_pitch + md.y * 0.03f, -0.9f, 0.7f);
        Vector3 fl = new Vector3(Mathf.Sin(_yaw), 0f, Mathf.Cos(_yaw));
        Vector3 rt = new Vector3(fl.z, 0f, -fl.x);
        Vector3 want = fl * fwd + rt * str;
        // Only vectors longer than one are normalized, so a partial stick push still walks slower,
        // while a diagonal does not walk faster.
        if (want.sqrMagnitude > 1f) want.Normalize();
        // Exponential smoothing that does not depend on frame rate; at 60 fps each frame covers
        // about 15% of the gap to the target speed.
        _vel = Vector3.Lerp(_vel, want * WalkSpeed, 1f - Mathf.Exp(-10f * dt));
        _pos = Resolve(_pos + _vel * dt);
        _bobPh += _vel.magnitude * dt * 2.3f;
        Footstep();
        _lift *= Mathf.Exp(-5f * dt);
        WalkPose();
        if (Ready && !_readySaid) { _readySaid = true; RobotVoice.Say("NEURAL DOCK READY"); }
        // edges are taken before the confirm so entering the focus view cannot read as a new edge
        _navX = GameInput.Steer(); _navY = GameInput.MenuVertical();
        int f = Focus();
        if (f != 0 && UseDown())
        {
            // The console only answers once the hub has been open longer than VisorDropAt, so the
            // confirm that opened the hub cannot start the video at once.
            if (f == 4) { if (_t - _enterT > VisorDropAt) LaunchVideo(); }
            else if (f == 3) { if (Ready) StartLaunch(); else { _deniedT = _t; if (_sfx != null) _sfx.Stab(70f, _sfx.uiVolume * 0.6f, 0.15f); } }
            else Engage(f == 1 ? Mode.Ship : Mode.Mission);
            return;
        }
        // Once both choices are locked, walking within 1 m of the seat starts the launch with no
        // press needed.
        if (Ready && Flat(_pos - SeatPos).magnitude < 1f) StartLaunch();
    }

    // one step each StepLen of travel, alternating feet
    private void Footstep()
    {
        float speed = _vel.magnitude;
        _stepDist += speed * Time.deltaTime;
        if (_stepDist < StepLen) return;
        // The step length is subtracted rather than reset, so the leftover distance carries into
        // the next step.
        _stepDist -= StepLen;
        float t = Mathf.Clamp01(speed / WalkSpeed);
        // idle micro movement stays silent
        if (_sfx == null || t < 0.15f) return;
        _stepFoot = !_stepFoot;
        float pitch = (_stepFoot ? 1f : 0.94f) * Random.Range(0.97f, 1.03f);
        _sfx.Step(_sfx.uiVolume * Mathf.Lerp(0.65f, VisorDropAt, t), pitch);
    }

    private void WalkPose()
    {
        float bob = Mathf.Sin(_bobPh) * 0.03f * Mathf.Clamp01(_vel.magnitude / WalkSpeed);
        _vp = new Vector3(_pos.x, Eye + bob + _lift, _pos.z);
        _vr = Quaternion.Euler(-_pitch * Mathf.Rad2Deg, _yaw * Mathf.Rad2Deg, 0f);
    }

    // mouse look delta, zero once the mouse axes are missing
    private Vector2 MouseDelta()
    {
        if (!_mouseOk) return Vector2.zero;
        try { return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")); }
        catch (System.ArgumentException) { _mouseOk = false; return Vector2.zero; }
    }

    // pad style response curve so soft palm rests read as no input
    private static float Stick(float v)
    {
        // Input below 0.15 counts as zero, and the rest is squared, so small pushes turn slowly.
        float m = Mathf.Clamp01((Mathf.Abs(v) - 0.15f) / MedR);
        return Mathf.Sign(v) * m * m;
    }

    private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }
    // seat point just in front of the dock
    private static Vector3 SeatPos { get { return DockPos + new Vector3(0f, 0f, -0.4f); } }

    // walls, the pedestal, the table and the closed dock hold the player out
    private Vector3 Resolve(Vector3 p)
    {
        // The hall is narrower, at 9.3 m, between z 12.6 and 30.4, and 11.2 m elsewhere.
        float hallEdge = p.z > 12.6f && p.z < 30.4f ? 9.3f : 11.2f;
        // past the side wall only the opening is walkable
        if (p.x > 11.2f) p.z = Mathf.Clamp(p.z, 3.85f, 11.15f);
        // the opening reaches further out than the hall
        float crossEdge = p.z > 3.8f && p.z < 11.2f ? 13.55f : hallEdge;
        p.x = Mathf.Clamp(p.x, -hallEdge, crossEdge);
        p.z = Mathf.Clamp(p.z, VisorDropAt, 38.7f);
        p = Push(p, PedPos, Mathf.Max(PalScale, CaseR + 0.35f));
        p = Push(p, TablePos, Mathf.Max(2.2f, 2.5f));
        // The dock only blocks the player until both choices are locked; after that the seat can
        // be reached.
        if (!Ready) p = Push(p, DockPos, 1.3f);
        p.y = 0f;
        return p;
    }

    private static Vector3 Push(Vector3 p, Vector3 c, float r)
    {
        Vector3 o = Flat(p - c);
        float m = o.magnitude;
        if (m >= r) return p;
        // A point right on the centre has no direction, so it is pushed straight back.
        o = m < 0.0001f ? Vector3.back : o / m;
        return new Vector3(c.x, 0f, c.z) + o * r;
    }

    // object the player looks at: 1 pedestal, 2 table, 3 dock, 4 video console
    private int Focus()
    {
        Vector3 fwd = new Vector3(Mathf.Sin(_yaw), 0f, Mathf.Cos(_yaw));
        // The checks run in order, so when several objects lie in the view cone the pedestal wins,
        // then the table, then the dock.
        if (Sees(PedPos, 4.6f, fwd)) return 1;
        if (Sees(TablePos, 5f, fwd)) return 2;
        if (Sees(DockPos, 5f, fwd)) return 3;
        if (Sees(ConsolePos, 5.5f, fwd)) return 4;
        return 0;
    }

    // mm:ss of the song track, computed once
    private string VideoDuration()
    {
        if (_videoDur != null) return _videoDur;
        int i = _game.SongStageIndex;
        AudioClip song = i >= 0 && _game.stages != null && i < _game.stages.Length ? _game.stages[i].song : null;
        if (song == null) return null;
        // Rounded to whole seconds; a 185.6 s clip shows as 03:06.
        int sec = Mathf.RoundToInt(song.length);
        _videoDur = (sec / 60).ToString("00") + ":" + (sec % 60).ToString("00");
        return _videoDur;
    }

    // plays the song video, saving the hub state for the return
    private void LaunchVideo()
    {
        int i = _game.SongStageIndex;
        // A song index out of range leaves the hub as it is and saves no return state.
        if (i < 0 || _game.stages == null || i >= _game.stages.Length) return;
        _videoReturn = true;
        _videoRetPos = _pos; _videoRetYaw = _yaw; _videoRetPitch = _pitch;
        _videoRetPlayer = Vehicles.Player; _videoRetVeh = _veh; _videoRetGm = _gm; _videoRetStage = _stage;
        _videoRetShipL = _shipLocked; _videoRetGmL = _gmLocked; _videoRetStageL = _stageLocked;
        if (_sfx != null) _sfx.Beep(420f, 1400f, 0.35f, 2f, _sfx.uiVolume);
        VideoDirector.LaunchFromHub(_game.stages[i].song);
    }

    private bool Sees(Vector3 c, float range, Vector3 f)
    {
        Vector3 o = Flat(c - _pos);
        float m = o.magnitude;
        // A dot product above 0.72 is a cone of about 44 degrees either side of the facing;
        // distances below 0.01 are ignored so no division by zero happens.
        return m < range && m > 0.01f && Vector3.Dot(o / m, f) > 0.72f;
    }

    // glide from the current pose into the ship or mission view
    private void Engage(Mode m)
    {
        _fromPos = _vp; _fromRot = _vr; _mode = m; _modeT = 0f; _vel = Vector3.zero;
        if (_sfx != null) _sfx.Stab(110f, _sfx.uiVolume, 0.45f);
    }

    // back to walking, the avatar stands where the camera is
    private void Leave()
    {
        Vector3 fwd = _vr * Vector3.forward;
        // Resolve puts the camera position back inside the walls, and _lift keeps the eye height
        // so WalkPose does not jump, since the lift fades away while walking.
        _pos = Resolve(new Vector3(_vp.x, 0f, _vp.z));
        _yaw = Mathf.Atan2(fwd.x, fwd.z);
        _pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)), -0.9f, 0.7f);
        _lift = _vp.y - Eye;
        _vel = Vector3.zero;
        _mode = Mode.Walk;
        _modeT = 0f;
        WalkPose();
    }

    private void Blend(Vector3 p, Quaternion r)
    {
        float e = VectorSet.Ez(_modeT / 0.55f);
        _vp = Vector3.Lerp(_fromPos, p, e);
        _vr = Quaternion.Slerp(_fromRot, r, e);
    }

    // stick push edge returns plus or minus one once per push, neutral to push transition and never double fires
    private int EdgeX()
    {
        float s = GameInput.Steer();
        // An edge fires only when the value crosses 0.55 from at or below it, so holding the stick
        // gives one step and the previous value must be stored each call.
        int e = s > 0.55f && _navX <= 0.55f ? 1 : s < -0.55f && _navX >= -0.55f ? -1 : 0;
        _navX = s; return e;
    }

    private int EdgeY()
    {
        float s = GameInput.MenuVertical();
        int e = s > 0.55f && _navY <= 0.55f ? 1 : s < -0.55f && _navY >= -0.55f ? -1 : 0;
        _navY = s; return e;
    }

    // confirm is the pad confirm or a left click
    private static bool UseDown() { return GameInput.ConfirmDown() || Input.GetMouseButtonDown(0); }

    // back is the pad back without pause, or a right click
    private static bool BackPressed()
    {
        return GameInput.BackDown() && !GameInput.PauseDown() || Input.GetMouseButtonDown(1);
    }
    // browse and back sounds
    private void Zap() { if (_sfx != null) _sfx.Phaser(750f, 320f, 0.09f, 0.9f, _sfx.uiVolume, 14f); }
    private void BackSound() { if (_sfx != null) _sfx.Phaser(600f, 85f, 0.32f, 1f, _sfx.uiVolume, 6f); }

    // camera distance that fits a half width and half height in view
    private float FitDist(float halfW, float halfH)
    {
        float th = Mathf.Tan((_cam != null ? _cam.fieldOfView : 60f) * Mathf.Deg2Rad * 0.5f);
        float asp = _cam != null ? _cam.aspect : 16f / 9f;
        // The larger of the two distances fits both halves; for example with a 60 degree view at
        // 16:9, a half width of 3.3 gives about 3.3 m.
        return Mathf.Max(halfW / (th * asp), halfH / th);
    }

    // ship view framing, a fixed focus point and fit distance
    private void ShipPose(out Vector3 p, out Quaternion r)
    {
        Vector3 fwd = new Vector3(-Mathf.Sin(0.15f), 0f, Mathf.Cos(0.15f));
        Vector3 rt = Vector3.Cross(Vector3.up, fwd);
        Vector3 c = PedPos + new Vector3(0f, 1.9f, 0f) + rt * 1.05f;
        p = c - fwd * FitDist(3.3f, PalK) + Vector3.up * 0.1f;
        r = Quaternion.LookRotation(c - p, Vector3.up);
    }

    // left right browses ships, confirm locks one in
    private void TickShip()
    {
        ShipPose(out Vector3 p, out Quaternion r);
        Blend(p, r);
        int ex = EdgeX(); EdgeY();
        // For the first 0.15 seconds of the glide, edges are still read so their state stays
        // current, but nothing acts on them, so the confirm that opened the view cannot also lock
        // a ship.
        if (_modeT < 0.15f) return;
        // Adding 9 before the modulo keeps the index at or above zero when stepping left from ship
        // 0, so it wraps to 8.
        if (ex != 0) { _veh = (_veh + ex + 9) % 9; Zap(); }
        if (UseDown())
        {
            if (Demo.On && _veh != 0 && DemoBlocked("DEMO VERSION - BULLET ONLY")) return;
            _shipLocked = _veh;
            if (_sfx != null) _sfx.Stab(110f, _sfx.uiVolume, 0.45f);
            RobotVoice.Say("SHIP LOCKED IN");
            Leave();
        }
        else if (BackPressed())
        {
            // back abandons, the last locked ship returns
            if (_shipLocked >= 0) _veh = _shipLocked;
            BackSound();
            Leave();
        }
    }

    // mission table view framing
    private void MissionPose(out Vector3 p, out Quaternion r)
    {
        Vector3 c = TablePos + new Vector3(0.7f, ModeSelect ? 2.3f : 2.05f, CarZ);
        Vector3 fwd = new Vector3(0f, -0.15f, 1f).normalized;
        p = c - fwd * FitDist(2.95f, ModeSelect ? PalScale : 1.3f);
        r = Quaternion.LookRotation(fwd, Vector3.up);
    }
    // up down cycles the modes, left right switches tracks, confirm commits both
    private void TickMission()
    {
        MissionPose(out Vector3 p, out Quaternion r);
        Blend(p, r);
        int ex = EdgeX(); int ey = EdgeY();
        // The same 0.15 second hold as the ship view keeps the opening confirm from committing the
        // mission at once.
        if (_modeT < 0.15f) return;
        if (ey != 0)
        {
            // The mode wraps over three entries, and up lowers the index; if the new mode does not
            // allow the current track, the next allowed track is picked.
            if (ModeSelect) { _gm = (_gm - ey + 3) % 3; if (!_game.StageAllowedFor(_gm, _stage)) _stage = NextStage(_stage, 1); Zap(); }
        }
        if (ex != 0)
        {
            if (Maniac) { if (_sfx != null) _sfx.Stab(70f, _sfx.uiVolume * 0.6f, 0.15f); }
            else { _stage = NextStage(_stage, ex); Zap(); }
        }
        if (UseDown())
        {
            // demo blocks before either lock is written
            if (Demo.On && _gm != 0 && DemoBlocked("DEMO VERSION - ARCADE ONLY")) return;
            if (DemoTrackLocked(ShownStage) && DemoBlocked("DEMO VERSION - ALGENIB ONLY")) return;
            _gmLocked = _gm;
            _stageLocked = ShownStage;
            if (_sfx != null) _sfx.Stab(110f, _sfx.uiVolume, 0.45f);
            RobotVoice.Say("MISSION SET");
            Leave();
        }
        else if (BackPressed())
        {
            // Back brings the browsed mode back to the committed one; in maniac the track stays,
            // because only the first track is shown there.
            if (_gmLocked >= 0) { _gm = _gmLocked; if (!Maniac) _stage = _stageLocked; }
            BackSound();
            Leave();
        }
    }

    /// <summary>
    /// Walks in direction d from i, wrapping, and returns the first track the current mode allows.
    /// It tries each track once and falls back to 0 if none is allowed. With 5 tracks, i 4 and d +1
    /// it tries 0 first.
    /// </summary>
    private int NextStage(int i, int d)
    {
        for (int n = _game.stages.Length, step = 0; step < n; step++)
        {
            i = (i + d + n) % n;
            if (_game.StageAllowedFor(_gm, i)) return i;
        }
        return 0;
    }

    // the dock runs the launch sequence
    private void StartLaunch() { _fromPos = _vp; _fromRot = _vr; _mode = Mode.Launch; _modeT = 0f; _clamp = -1; _launched = false; _vel = Vector3.zero; _visorStep = 0; }

    // glide into the dock, clamps and neural link, visor drop and seal, then hand off to the game
    private int _visorStep;
    private void TickLaunch()
    {
        Vector3 dp = new Vector3(DockPos.x, 1.1f, DockPos.z - 0.75f);
        // the view lowers from looking up to level as the visor comes down
        Quaternion dr = Quaternion.Euler(-(VisorDropAt - VisorDropAt * VectorSet.Ez((_modeT - 0.35f) / 1.1f)) * Mathf.Rad2Deg, 0f, 0f);
        float e = VectorSet.Ez(_modeT / 0.7f);
        _vp = Vector3.Lerp(_fromPos, dp, e);
        _vr = Quaternion.Slerp(_fromRot, dr, e);
        int c = -1;
        // Clamps fire at 0.9 s and then at steps of CarZ; c is the last step already reached, or
        // -1 before the first.
        for (int step = 0; step < 3; step++) if (_modeT >= 0.9f + step * CarZ) c = step;
        // A sound plays only when the clamp index changes, so each clamp sounds once even though
        // the loop runs every frame.
        if (c != _clamp)
        {
            _clamp = c;
            if (c >= 0 && _sfx != null) _sfx.Stab(55f, 0.35f, 0.25f);
            if (c == 2) RobotVoice.Say("NEURAL LINK ESTABLISHED");
        }
        // visor drop and seal sounds
        int vs = _modeT >= VisorSealAt ? 2 : _modeT >= VisorDropAt ? 1 : 0;
        if (vs != _visorStep)
        {
            _visorStep = vs;
            if (_sfx != null)
            {
                if (vs == 1) _sfx.Phaser(1400f, 380f, VisorDropTime, 1f, _sfx.uiVolume * 0.7f, 11f);
                else _sfx.Click(_sfx.uiVolume, 1.6f);
            }
        }
        // The view fades out between 1.7 s and 2.15 s, so it is black just before the handoff at
        // LaunchAt (2.2 s).
        _fade = 1f - Mathf.Clamp01((_modeT - 1.7f) / 0.45f);
        // _launched keeps the game handoff to a single call, even though the launch mode keeps
        // ticking after LaunchAt while the cover stays up.
        if (!_launched && _modeT >= LaunchAt)
        {
            _launched = true;
            _game.HubLaunch(_gmLocked, _shipLocked, _stageLocked);
        }
    }

    private void BuildHall()
    {
        _static.Clear();
        _static.Tint = Color.white;
        _dyn.Tint = Color.white;
        _m = _static;
        BuildHangarHall();
        _static.Apply();
        MirrorStatic(_static);
    }

    private void Draw()
    {
        _m = _bg;
        HangarFx(_t, SignZ, false, SignY, 35f);
        Steam(_t);
        VegvisirFx(_t);
        // video terminal wakes while looked at
        _conWake = Mathf.MoveTowards(_conWake, _mode == Mode.Walk && Focus() == 4 ? 1f : 0f, Time.deltaTime / VisorDropTime);
        ConsoleFx(_t, _conWake, true, VideoDuration());
        // logo grows as the choices are locked
        _logoK = Mathf.MoveTowards(_logoK, HangarSet.LogoTarget(_shipLocked >= 0, _gmLocked >= 0), Time.deltaTime / 0.6f);
        DrawLogo(_t - _logoT0, _logoK);
        DrawMedallion(_t, _game.stages, _stageLocked, _logoK);
        BackCrest(_logoK);
        BayDoorLights(_t);
        DrawDock();
        PedestalBase(PedPos);
        TableBase(1f);
        _m = _focusOn == 2 ? _bg : _dyn;
        GlassCase();
        // statistics ease toward the browsed ship, snapping on the first frame
        float k = _statInit ? 1f - Mathf.Exp(-10f * Time.deltaTime) : 1f;
        _statInit = true;
        for (int i = 0; i < 5; i++) _statAnim[i] = Mathf.Lerp(_statAnim[i], Vehicles.Stat(_veh, i), k);
        _cardK = Mathf.MoveTowards(_cardK, _mode == Mode.Ship ? 1f : 0f, Time.deltaTime / 0.45f);
        ShipDisplay(PedPos, _veh, _t, _veh == _shipLocked, _focusOn == 1 ? 1f - 0.75f * VectorSet.Ez(_focus) : 1f, _statAnim, _cardK);
        _m = _focusOn == 1 ? _bg : _dyn;
        DrawMission();
        DrawOverlay();
    }

    // mission table: track carousel, mode row and the caption of the browsed mode
    private void DrawMission()
    {
        float dim = _mode == Mode.Mission ? 1f : 0.6f;
        Vector3 tp = TablePos;
        StageDef[] stages = _game.stages;
        int show = Mathf.Clamp(ShownStage, 0, stages.Length - 1);
        // The track is shown as committed only when the browsed mode matches the committed one
        // and, outside maniac, the track matches too.
        bool st = _gmLocked == _gm && (Maniac || _stageLocked == _stage);
        _trackCardK = Mathf.MoveTowards(_trackCardK, _mode == Mode.Mission ? 1f : 0f, Time.deltaTime / 0.45f);
        MissionCarousel(_t, stages, show, dim, i => _game.StageAllowedFor(_gm, i), DemoTrackLocked, st, _trackCardK);
        string[] names = VectorRaceGame.ModeNames;
        for (int i = 0; i < names.Length && ModeSelect; i++)
        {
            Vector3 mp = tp + new Vector3((i - 1) * 1.25f, 3.3f, CarZ);
            bool sel = i == _gm;
            Color c = sel ? Dim(VectorSet.Gold, dim) : Dim(VectorSet.Steel, VisorDropTime * dim);
            // demo: only the first mode is live
            if (Demo.On && i != 0) c = sel ? Dim(VectorSet.Red, VisorDropAt * dim) : Dim(VectorSet.Red, VisorSweepTime * dim);
            Text3D(names[i], mp, Vector3.right, Vector3.up, 0.1f, 0.15f, c);
            if (sel)
            {
                float hw = VectorFont.Measure(names[i], 0.1f, 0.045f) * 0.5f + LogoDim;
                RectZ(mp.x - hw, mp.y - VisorBow, mp.x + hw, mp.y + VisorBow, mp.z, c);
            }
        }
        // caption of the browsed mode
        if (ModeSelect) Text3D(VectorRaceGame.ModeCaptions[_gm], tp + new Vector3(0f, 3.02f, CarZ), Vector3.right, Vector3.up, 0.045f, 0.07f, Dim(VectorSet.DataUx, 0.5f * dim));
    }

    // the dock lowers during launch
    private void DrawDock() { bool ln = _mode == Mode.Launch; NeuralDock(_t, Ready, ln ? MedY - MedR * VectorSet.Ez(_modeT / 1.1f) : 2.6f, !ln); }

    private void DrawVisor() { Visor(_modeT - VisorDropAt, Mathf.Max(_fade, 0.35f)); }

    private void DrawOverlay()
    {
        if (_mode == Mode.Launch)
        {
            DrawVisor();
            // red flash on each clamp
            if (_clamp >= 0 && _modeT < 0.9f + _clamp * CarZ + 0.1f) RectOv(-_hw * 0.97f, -_hh * CaseY0, _hw * 0.97f, _hh * CaseY0, VectorSet.Red);
            // clamp count until the sync
            float my = _hh * VisorRim;
            if (_clamp >= 0 && _modeT < 1.7f) { TagPanel("NEURAL CLAMP 3/3", -_hh * 0.82f, my, Dim(VectorSet.Gold, 0.5f)); TextC("NEURAL CLAMP " + (_clamp + 1) + "/3", -_hh * 0.82f, my, VectorSet.Gold); }
            if (_modeT > 1.7f && UnityEngine.Mathf.Repeat(_modeT * 6f, 2f) < 1.3f) TextC("NEURAL SYNC", _hh * BayZ, _hh * 0.07f, VectorSet.Gold);
            return;
        }
        // locked choices, top left
        float na = _hh * 0.03f;  // name letter size
        float nx = -_hw * 0.92f;
        float ny = _hh * 0.86f;
        float dn = _hh * 0.075f; // slot pitch
        Color gold = new Color(0.45f, 1f, 0.6f, 0.9f), idle = Dim(VectorSet.DataUx, 0.35f);
        string[] lab = { "SHIP", "MODE", "TRACK" };
        // The track slot follows the mode lock, since both are set together when the mission is
        // confirmed.
        string[] val = { _shipLocked >= 0 ? Vehicles.Names[_shipLocked] : "--", _gmLocked >= 0 ? VectorRaceGame.ModeNames[_gmLocked] : "--", _gmLocked >= 0 ? _game.stages[Mathf.Clamp(_stageLocked, 0, _game.stages.Length - 1)].name : "--" };
        bool[] lk = { _shipLocked >= 0, _gmLocked >= 0, _gmLocked >= 0 };
        float fade = 1f - VectorSet.Ez(_focus * 2f); // labels fade out in the focus views
        int slot = 0;
        for (int i = 0; i < 3 && fade > 0.01f; i++)
        {
            // slot only grows for rows that are drawn, so skipping the mode row leaves no gap.
            if (i == 1 && !ModeSelect) continue; // one track build has no mode to show
            Color c = lk[i] ? gold : idle; c.a *= fade;
            TextOv(lab[i], nx, ny - slot * dn, na, c);
            TextOv(val[i], nx + na * 8.5f, ny - slot * dn, na, c);
            slot++;
        }
        if (fade > 0.5f && Ready && UnityEngine.Mathf.Repeat(_t * 3f, 2f) < 1.4f) TextOv("DOCK READY", nx, ny - (slot + VisorSweepTime) * dn, na, VectorSet.Gold);
        // control hints at the bottom
        float ha = _hh * 0.038f, hy = -_hh * 0.84f;
        // a fresh demo message takes precedence over the demo notices
        if (_t - _demoMsgT < 2.2f && UnityEngine.Mathf.Repeat((_t - _demoMsgT) * 4f, 2f) < PalScale) TextC(_demoMsg, -_hh * 0.7f, _hh * 0.042f, VectorSet.Red);
        else if (Demo.On && _mode == Mode.Ship && _veh != 0) TextC("FULL GAME ONLY", -_hh * 0.7f, _hh * 0.034f, Dim(VectorSet.Red, 0.7f));
        else if (Demo.On && _mode == Mode.Mission && (_gm != 0 || DemoTrackLocked(ShownStage))) TextC("FULL GAME ONLY", -_hh * 0.7f, _hh * 0.034f, Dim(VectorSet.Red, 0.7f));
        if (_mode == Mode.Ship) { TextC("< >  SHIP     A  LOCK IN     B  BACK", hy, ha, Dim(VectorSet.Gold, MedR)); return; }
        if (_mode == Mode.Mission) { TextC(!ModeSelect ? "< >  TRACK     A  CONFIRM     B  BACK" : Maniac ? "UP DOWN  MODE     A  CONFIRM     B  BACK" : "UP DOWN  MODE     < >  TRACK     A  CONFIRM     B  BACK", hy, ha, Dim(VectorSet.Gold, MedR)); return; }
        // walk mode crosshair
        float cr = _hh * 0.012f;
        _ov.AddSegment(new Vector3(-cr, 0f, 2f), new Vector3(cr, 0f, 2f), Dim(VectorSet.DataUx, 0.45f));
        _ov.AddSegment(new Vector3(0f, -cr, 2f), new Vector3(0f, cr, 2f), Dim(VectorSet.DataUx, 0.45f));
        int f = Focus();
        float gap = Flat(_pos - DockPos).magnitude;
        if (f == 1) TextC("A  SHIP", hy, ha, VectorSet.Gold);
        else if (f == 2) TextC("A  MISSION", hy, ha, VectorSet.Gold);
        else if (f == 4) TextC("A  PLAY THE VIDEO", hy, ha, VectorSet.Gold);
        else if (f == 3 && Ready) TextC("A  ENTER THE DOCK", hy, ha, VectorSet.Gold);
        else if (f == 3 || (_t - _deniedT < 2f)) TextC("CHOOSE SHIP AND MISSION FIRST", hy, ha, Dim(VectorSet.Red, _t - _deniedT < 2f ? 1f : 0.7f));
        else if (Ready && gap < 7f && UnityEngine.Mathf.Repeat(_t * 3f, 2f) < 1.4f) TextC("ENTER THE DOCK", hy, ha, VectorSet.Gold);
    }
}
