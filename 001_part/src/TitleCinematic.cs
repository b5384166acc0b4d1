using System.Collections.Generic;
using UnityEngine;

// The game's closing short, drawn on a private Unity layer while VideoDirector drives the song:
// the counselor's line, the houses rising under the title, the pilot's face under fire, and the
// hangar fly-away that hands the frame back to the game.
[DefaultExecutionOrder(500)]
public class TitleCinematic : VectorSet
{
    const int Layer = 30;

    // The counselor's line follows the kill by a bar; the rise runs over bars 87-89.
    const float CounselorDelay = 1f;
    const float CounselorLen = 1f;
    const float BarStart = 87f;
    const float BarEnd = 89f;

    // The hangar fly-away, bars 89-93.
    const float FlyBar = 89f;
    const float FlyLen = 4f;
    HangarFlyby _fly;

    // The close is 'YOU DID WELL.', the game's voice.
    const string Line = "YOU DID WELL.";

    const float BarFace = 61f;      // the pilot's face opens here
    const float FaceLen = 1f;       // one bar
    float _cBar = -1f;              // the first bar of the counselor's line, from the song plan

    const float K = 1.8f;

    VectorRaceGame _game;
    VideoDirector _dir;

    Camera _cam;
    Transform _world;
    Transform _ovRoot;
    int _savedMask;
    bool _covering;
    float _fovSaved;
    bool _fovSet;
    bool _said;
    float _shake;

    public static bool Covering { get; private set; }

    // True while the cinematic owns the frame: the engine sound is muted
    public static bool MuteEngine { get; private set; }

    /// <summary>
    /// Statics read the shared song plan so other scripts can ask about timing without an instance.
    /// LateUpdate latches its own copy in _cBar.
    /// </summary>
    public static float CounselorBar
    {
        get
        {
            SongPlan plan = SongStage.Plan;
            // The !(x > 0) form also sends a NaN kill bar to the default.
            if (plan == null || !(plan.killBar > 0f)) return BarStart;
            return plan.killBar + CounselorDelay;
        }
    }

    public static float KillBar
    {
        get
        {
            SongPlan plan = SongStage.Plan;
            if (plan == null || !(plan.killBar > 0f)) return 86f;
            return plan.killBar;
        }
    }

    public void Init(VectorRaceGame game, VideoDirector dir)
    {
        _game = game;
        _dir = dir;
        RobotVoice.Prepare("YOU DID WELL");

        // The fly-away, so the clip's end shot is the game's.
        _fly = gameObject.AddComponent<HangarFlyby>();
        _fly.Init(game);
    }

    void Update()
    {
        // This runs before the game's own updates. The camera is unpinned and its FOV restored
        // first, so the game positions a normal camera. LateUpdate then re-pins it.
        Unpin();
        // With the camera back, so nothing writes the mask's FOV while we're gone
        if (_fovSet && _cam != null) _cam.fieldOfView = _fovSaved;
        _fovSet = false;
    }

    void LateUpdate()
    {
        if (_dir == null || !VideoDirector.Active || _game == null) { Finish(); return; }
        float b = _dir.BarNow;

        // The counselor's start bar is latched once, on the first frame that is racing with a song
        // plan; later plan changes don't move it.
        if (_cBar < 0f && SongStage.Plan != null && _game.MenuState == "Racing")
        { _cBar = SongStage.Plan.killBar > 0f ? SongStage.Plan.killBar + CounselorDelay : BarStart; }
        // cb0 is the end of the counselor's line: start plus CounselorDelay, one bar. It stays -1
        // until the start is latched, so the end test below can pass without it.
        float cb0 = _cBar >= 0f ? _cBar + CounselorDelay : -1f;
        // The clip ends only when all three spans are behind the playhead: fly-away (bar 93),
        // counselor line, and face (bar 62).
        if (b >= FlyBar + FlyLen && b >= cb0 && b >= BarFace + FaceLen)
        { _fly.End(); Finish(); return; }   // past the last shot: the game gets its window back

        // Only once the race is actually underway
        bool racing = _game.MenuState == "Racing";
        bool counselor = racing && _cBar >= 0f && b >= _cBar && b < cb0;
        bool face = racing && b >= BarStart && b < BarEnd;          // the rise
        bool holo = racing && b >= BarFace && b < BarFace + FaceLen; // the pilot's face
        bool hangarBars = racing && b >= FlyBar && b < FlyBar + FlyLen;   // the pull-away

        // Prepared a bar ahead of the fly-away and through it
        if (racing && b >= FlyBar - 1f && b < FlyBar + FlyLen) _fly.Prepare();
        // The voice cuts away during the counselor, the rise and the hangar, but not during the
        // pilot's face span.
        RobotVoice.Cutaway(counselor | face | hangarBars);

        if (hangarBars)
        {
            // The hangar owns every beam of this frame: the overlays disengage and the camera
            // goes back to the game's.
            if (_covering) Uncover();
            MuteEngine = true;
            _fly.Frame((b - FlyBar) * 4f, b * _dir.BarSeconds);
            Shader.SetGlobalFloat("_VectrexGlitch", 0f);
            PinCamera(_game.vectorCamera);
            return;
        }
        // The fly-away is ended on every non-hangar frame. Doing it here, ahead of the early
        // returns below, means a seek out of bars 89-93 still releases it.
        _fly.End();   // before we might return, or a seek past the pull-away strands it

        if (!(counselor || face || holo)) { if (_covering) Uncover(); MuteEngine = false; return; }

        if (!_covering) Cover();
        // The engine stays audible only during the face span. The rise and the counselor line mute
        // it.
        MuteEngine = !holo;
        _headRoot.SetActive(holo);
        _dyn.Clear();

        _ov.Clear();   // the holographic UI, drawn over the occluder
        _ovOcc.Clear();   // and its matte

        // The static stars and floor show only during the rise
        _static.Tint = new Color(1f, 1f, 1f, face ? 1f : 0f);
        _dyn.Tint = Color.white;
        float tb = (b - BarStart) * 4f;   // beats into the rise
        float fov = holo
            ? ShotFace((b - BarFace) * 4f, 4f)
            : counselor ? ShotCounselor((b - _cBar) * _dir.BarSeconds, CounselorLen * _dir.BarSeconds)
            : ShotRise(tb, (BarEnd - BarStart) * 4f);
        // The game's FOV is saved before this frame's shot overrides it. Update puts it back the
        // next frame, so the game never sees the cinematic's value.
        _fovSaved = _cam.fieldOfView; _fovSet = true;
        _cam.fieldOfView = fov;
        Shader.SetGlobalFloat("_VectrexLeapFar", 1f);
        // _hh and _hw are the view's full height and width at unit depth. For example, FOV 50
        // gives _hh = 2·tan 25° ≈ 0.93. The overlay and captions scale from these.
        _hh = 2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad); _hw = _hh * _cam.aspect;
        if (holo) FaceOverlay((b - BarFace) * 4f);
        else if (counselor) CounselorCaption((b - _cBar) * _dir.BarSeconds);
        else PrestigeCaption(tb);

        // Fixed viewpoint: pin the camera after the game's own camera has positioned itself
        Quaternion t = Quaternion.Inverse(_vr);
        // Inverting the shot's pose on the world root fakes the camera move. The world hangs under
        // the real camera, so it is moved the opposite way.
        _world.localRotation = t; _world.localPosition = -(t * _vp);
        _dyn.Apply();
        // The overlay is applied after its occluder, so the matte is in place beneath the beams it
        // backs.
        _ov.Apply(); _ovOcc.Apply();   // the overlay last, over its occluder, in the camera's frame
        Shader.SetGlobalFloat("_VectrexGlitch", 0f);
        PinCamera(_cam);
    }

    void Cover()
    {
        _cam = _game.vectorCamera;
        _savedMask = _cam.cullingMask;
        // The vector camera then draws only the title layer, which hides the game scene.
        _cam.cullingMask = 1 << Layer;

        const int showing = 1 << Layer;   // other cameras stop drawing the title layer
        foreach (Camera c in Camera.allCameras)
        {
            // Only cameras that were drawing the title layer are recorded. Uncover restores
            // exactly those.
            if (c == _cam || (c.cullingMask & showing) == 0) continue;
            c.cullingMask &= ~showing;
            _others.Add(c);
        }

        var wg = new GameObject("TitleWorld"); wg.layer = Layer;
        _world = wg.transform; _world.SetParent(_cam.transform, false);
        _static = BeamMesh.Create("TitleStatic", _world, _game.beamMaterial);
        _dyn = BeamMesh.Create("TitleDynamic", _world, _game.beamMaterial);

        // The holographic UI: a child of its own camera-space root, never pinned; the occluder
        // matte keeps the scene from showing through it.
        var og = new GameObject("TitleOverlay"); og.layer = Layer;
        _ovRoot = og.transform; _ovRoot.SetParent(_cam.transform, false);
        _ov = BeamMesh.Create("TitleOverlayBeams", _ovRoot, Foreground.BeamAlways(_game.beamMaterial));
        _ovOcc = OccluderPanels.Create("TitleOverlayOccluder", _ovRoot);

        BuildStatic();
        BuildHeadOccluder();
        _covering = true; Covering = true;
    }

    void Uncover()
    {
        // Restoring the FOV here too covers the case where Uncover runs between LateUpdate and the
        // next Update.
        if (_cam != null) { _cam.cullingMask = _savedMask; if (_fovSet) _cam.fieldOfView = _fovSaved; }
        _fovSet = false;   // whichever layer restores the FOV now, this one doesn't
        foreach (Camera c in _others) if (c != null) c.cullingMask |= (1 << Layer);
        _others.Clear();
        if (_world != null) Destroy(_world.gameObject);
        if (_ovRoot != null) Destroy(_ovRoot.gameObject);   // its occluder is a child
        _covering = false; Covering = false; MuteEngine = false;
    }

    void Finish()
    {
        if (_covering) Uncover();
        // Covering is cleared even when not covering, so a Finish without a Cover still leaves the
        // flag false.
        Covering = false;
        Destroy(this);
    }

    void OnDestroy()
    {
        Unpin();
        if (_covering) Uncover();
        Covering = false; MuteEngine = false;
        RobotVoice.Cutaway(false);
        // The hangar rides our lifetime: a seek or a STOP mid-sweep must not strand it
        if (_fly != null) Destroy(_fly);
    }

    void Cam(Vector3 p, float yaw, float pitch, float roll)
    {
        _vp = p; _vr = Quaternion.Euler(-pitch, yaw, roll);
    }

    void BuildStatic()
    {
        _m = _static; _static.Clear();

        // Lit stars
        const int stars = 260;
        // A fixed seed places the same 260 stars in every run.
        var rng = new System.Random(7);
        for (int i = 0; i < stars; i++)
        {
            float th = (float)rng.NextDouble() * Mathf.PI * 2f;
            // The asin of a uniform sample spreads stars evenly over the upper sky band. Sine of
            // the elevation runs from 0.03 to 0.98, so none sit on the horizon or the zenith.
            float ph = Mathf.Asin((float)rng.NextDouble() * 0.95f + 0.03f);
            Vector3 s = new Vector3(Mathf.Cos(ph) * Mathf.Sin(th), Mathf.Sin(ph), Mathf.Cos(ph) * Mathf.Cos(th));
            Vector3 c = new Vector3(0f, 0f, 100f) + s * 900f;
            float r = 1.2f + (float)rng.NextDouble() * 2f;
            // Each star is a short horizontal dash 2r long, facing the viewer. Cross with up is
            // zero only at the exact zenith, which the 0.98 cap excludes.
            Vector3 side = Vector3.Cross(s, Vector3.up).normalized * r;
            L(c - side, c + side, new Color(0.8f, 0.9f, 1f, 0.25f + (float)rng.NextDouble() * 0.5f));
        }

        // Floor: a 12-unit lattice
        var gc = new Color(Steel.r, Steel.g, Steel.b, 0.22f);
        for (int x = -140; x <= 140; x += 12) L(x, 0, -40, x, 0, 320, gc);
        for (int z = -40; z <= 320; z += 12) L(-140, 0, z, 140, 0, z, gc);

        _static.Apply();
    }

    // One palace: `grow` is the rise (0..1), `lit` opens the windows, `flash` the landing flash.
    void Palace(House h, float grow, float lit, float flash)
    {
        NoblePalace(h.x, h.z, h.h, h.col, grow, lit, flash, h.emblem);
    }

    static readonly Color Warm = new Color(1.0f, 0.84f, 0.6f);   // the counselor's lamp

    float ShotCounselor(float t, float dur)
    {
        if (!_said) { _said = true; RobotVoice.SayCinematic("YOU DID WELL"); }
        // Easing t/dur, rather than the angle alone, makes the swing and the close-in start and
        // stop together.
        float e = Ez(t / dur);   // the ease eases the whole move, the turn included
        Vector3 head = new Vector3(0f, 1.72f, 0f);

        // The camera swings round and closes in on the head
        float ang = Mathf.Lerp(-0.12f, 0.05f, e);
        float r = Mathf.Lerp(0.95f, 0.78f, e);
        Vector3 dir = new Vector3(Mathf.Sin(ang) * r, -0.06f, -Mathf.Cos(ang) * r);
        _vp = head + dir;
        _vr = Quaternion.LookRotation(head + new Vector3(0f, 0.04f, 0f) - _vp, Vector3.up);
        _m = _dyn;

        // Rings, a dome arc and crimson drapes around him
        Color ring = new Color(Warm.r, Warm.g, Warm.b, 0.16f);
        for (int i = 0; i < 4; i++) ArcH(0f, 0.4f + i * 0.55f, 6f, 5f + i * 1.2f, 0.37699112f, 2.7646017f, ring, 24);
        ArcH(0f, 4.2f, 6f, 3.4f, 0f, Mathf.PI * 2f, new Color(Gold.r, Gold.g, Gold.b, 0.22f), 36);   // sky-dome arc
        for (int i = -2; i <= 2; i++)
        { float x = i * 2.2f; L(x, 3.6f, 9f, x, 1.2f, 9f, new Color(Crimson.r, Crimson.g, Crimson.b, 0.18f)); }

        // The holographic card, fading in and out over the line
        float inb = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((dur - t) / 0.4f);
        Color card = new Color(Holo.r, Holo.g, Holo.b, 0.5f + 0.7f * inb * (0.75f + 0.25f * Mathf.Sin(t * 30f)));
        Mask(head, Vector3.right, Vector3.up, 1f, Gold, card);

        // The counselor's shoulders and collar, drawn last so they sit over the rest
        Color inkm = new Color(Warm.r, Warm.g, Warm.b, 0.75f);
        L(head + new Vector3(-0.15f, -0.2f, 0.05f), head + new Vector3(-0.42f, -0.36f, 0.12f), inkm);
        L(head + new Vector3( 0.15f, -0.2f, 0.05f), head + new Vector3( 0.42f, -0.36f, 0.12f), inkm);
        L(head + new Vector3(-0.42f, -0.36f, 0.12f), head + new Vector3(-0.5f, -0.75f, 0.15f), inkm);
        L(head + new Vector3( 0.42f, -0.36f, 0.12f), head + new Vector3( 0.5f, -0.75f, 0.15f), inkm);
        L(head + new Vector3(-0.1f, -0.2f, 0f), head + new Vector3(0f, -0.42f, -0.02f), inkm);
        L(head + new Vector3( 0.1f, -0.2f, 0f), head + new Vector3(0f, -0.42f, -0.02f), inkm);
        L(head + new Vector3(0f, -0.42f, -0.02f), head + new Vector3(0f, -0.75f, 0f),
          new Color(Gold.r, Gold.g, Gold.b, 0.6f));
        return 48f;
    }

    // The title card: PRESTIGE INCREASE, blinking on the beat, with a gold drop shadow.
    void PrestigeCaption(float tb)
    {
        // The caption blinks on each beat, visible for the first 0.72 of it, between beat 0.25 and
        // 7.2 of the eight-beat rise.
        if (tb < 0.25f || tb > 7.2f || Mathf.Repeat(tb, 1f) > 0.72f) return;
        float s = _hh * 0.070f;
        float w = VectorFont.Measure("PRESTIGE INCREASE", s, s * 0.45f);
        float y = -_hh * 0.66f;
        TextOv("PRESTIGE INCREASE", -w * 0.5f, y, s, Gold);
        TextOv("PRESTIGE INCREASE", -w * 0.5f + s * 0.06f, y - s * 0.04f, s, new Color(Gold.r, Gold.g, Gold.b, 0.6f));
    }

    void CounselorCaption(float t)
    {
        float s = _hh * 0.050f;
        float w = VectorFont.Measure(Line, s, s * 0.45f);
        // The caption types one character every 0.06 s. All 13 letters of the line are shown by
        // about 0.78 s.
        int n = Mathf.Clamp(Mathf.FloorToInt(t / 0.06f), 0, Line.Length);
        TextOv(Line.Substring(0, n), -w * 0.5f, -_hh * 0.72f, s, Gold);
    }

    // Face coordinates: u right and v down, in model units, centred between the eyes.
    static readonly Vector2 FaceC = new Vector2(0f, 0.010f);   // u, v of the face's own centre
    const float FaceS = 0.0019f;                            // world units per model unit
    const float FaceZ = 1f;

    // The pilot's head, hung under an empty so it nods and sways as one object.
    GameObject _headOcc, _headRoot;
    BeamMesh _head;
    const float NeckV = 110f;                               // the neck ring, at the shoulder plate

    // The head's damped springs: roll, yaw and nod, each with its velocity.
    float _hRoll, _hRollV, _hYaw, _hYawV, _hNod, _hNodV;
    Vector2 _hLag;       // the head lagging behind the shake
    Vector2 _fshake;     // the recoil of a hit, decaying
    float _fx;           // the hit strength the warning overlay reads

    /// <summary>
    /// FU maps face model units to a point at depth z. Its x and y scale with z, so points keep
    /// their screen position at any depth; v grows downward.
    /// </summary>
    Vector3 FU(float u, float v, float z) { return new Vector3((FaceC.x + _fshake.x + u * FaceS) * z, (FaceC.y + _fshake.y - v * FaceS) * z, z); }

    void BuildHeadOccluder()
    {
        _headRoot = new GameObject("PilotHead") { layer = Layer };
        _headRoot.transform.SetParent(_world, false);
        _head = BeamMesh.Create("PilotHeadBeams", _headRoot.transform, _game.beamMaterial);
        _headOcc = new GameObject("PilotHeadOccluder") { layer = Layer };
        _headOcc.transform.SetParent(_headRoot.transform, false);
        // The occluder's pivot is the neck ring, set 0.02 behind the face so the face beams stay
        // in front of it.
        _headOcc.transform.localPosition = new Vector3(0f, NeckV * FaceS, 0.020f);   // neck ring, behind the face
        // The silhouette of the head, so the beams behind it are hidden
        var rr = _headOcc.AddComponent<MeshRenderer>();
        rr.sharedMaterial = Foreground.Occluder;
        rr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rr.receiveShadows = false;
        // A triangle fan from the neck ring works only while the silhouette is star-shaped around
        // that point.
        var pts = new List<Vector3> { Vector3.zero };   // fan from the neck ring
        foreach (Vector2 p in HeadSil) pts.Add(new Vector3(p.x * FaceS, -p.y * FaceS, 0f));
        var tris = new List<int>();
        for (int i = 0; i < HeadSil.Length; i++)
        {
            int a = 1 + i, b = 1 + (i + 1) % HeadSil.Length;
            // The mesh is built with both windings, so culling never removes it whichever way the
            // head turns.
            tris.Add(0); tris.Add(a); tris.Add(b);   // both windings, so it hides from either side
            tris.Add(0); tris.Add(b); tris.Add(a);
        }
        var m = new Mesh { name = "PilotHeadOccluder" };
        m.SetVertices(pts); m.SetTriangles(tris, 0); m.RecalculateBounds();
        _headOcc.AddComponent<MeshFilter>().sharedMesh = m;
        _headRoot.SetActive(false);
    }

    Vector3 HeadPoint(float u, float v, float dz)
    {
        Transform t = _headRoot.transform;
        return t.localPosition + t.localRotation * new Vector3(u * FaceS, (NeckV - v) * FaceS, dz);
    }

    // The head's sway: noise drives the springs, roll follows the body, and the head lags the shake.
    void HeadSway(float t, float shipRoll, float dt)
    {
        float r = (Mathf.PerlinNoise(t * 0.9f, 1.3f) - 0.5f) * 2.4f;
        float y = (Mathf.PerlinNoise(t * 0.7f, 4.1f) - 0.5f) * 3.6f;
        float n = (Mathf.PerlinNoise(t * 1.1f, 7.7f) - 0.5f) * 2.4f + 0.6f * Mathf.Sin(t * 1.3f);
        Spring(ref _hRoll, ref _hRollV, -shipRoll * 0.6f + r, 60f, 9f, dt);
        Spring(ref _hYaw,  ref _hYawV,  y, 45f, 8f, dt);
        Spring(ref _hNod,  ref _hNodV,  n, 55f, 9f, dt);
        // The exponential lerp makes the lag frame-rate independent, with a time constant of 0.1
        // s.
        _hLag = Vector2.Lerp(_hLag, -_fshake * 0.55f, 1f - Mathf.Exp(-10f * dt));
        Transform head = _headRoot.transform;
        // The 0.209 drop matches the face offset passed to PilotFace.Draw, which keeps the face
        // and its occluder aligned.
        head.localPosition = new Vector3(FaceC.x + _fshake.x + _hLag.x,
                                         FaceC.y + _fshake.y + _hLag.y - 0.209f, FaceZ);
        head.localRotation = Quaternion.Euler(_hNod, _hYaw, _hRoll);
    }

    static void Spring(ref float x, ref float v, float target, float k, float c, float dt)
    {
        // Semi-implicit Euler: velocity first, then position. This stays stable for these
        // stiffnesses at normal frame times.
        v += ((target - x) * k - v * c) * dt; x += v * dt;
    }

    // The pilot's face, drawn over the head occluder, hit five times over the span.
    void FaceOverlay(float tb)
    {
        if (_fx > 0.05f)   // the warning frame, four rects in, decaying
        {
            for (int i = 0; i < 4; i++)
            {
                float k = _hh * (0.020f + i * 0.025f);
                RectOv(-_hw + k, -_hh + k, _hw - k, _hh - k, new Color(1f, 0.25f, 0.2f, _fx * (0.8f - i * 0.18f)));
            }
        }
        var p = _game.hud != null ? _game.hud.Pilot : null;
        if (p != null) p.DrawEcg(_ov, -_hw * 0.9f, -_hw * 0.35f, -_hh * 0.8f, _hh * 0.08f, 2f, new Color(1f, 0.30f, 0.25f, 0.9f));
    }

    // ============ THE RISE: the city lit under the title ============

    readonly List<Camera> _others = new List<Camera>();
    float _lastHitBeat = -99f;
    void DrawCity(float tb)
    {
        _m = _dyn; _shake = 0f;
        for (int i = 0; i < Houses.Length; i++)
        {
            House h = Houses[i];
            // House i starts at beat Start[i] and finishes Rise[i] beats later. The central palace
            // starts at 3.5 and finishes at 5.5.
            float grow = Mathf.Clamp01((tb - Start[i]) / Rise[i]);
            if (grow <= 0f) continue;
            float e = 1f - (1f - grow) * (1f - grow) * (1f - grow);   // each house built, ease-out
            float after = tb - Start[i] - Rise[i];
            // The landing flash decays by e every third of a beat after a house is complete.
            float flash = after >= 0f ? Mathf.Exp(-after * 3f) : 0f;
            Palace(h, e, after >= 0f ? 1f : 0f, flash);
            // The raise is a burst: two rings spreading from the foundation
            float bt = tb - Start[i];
            if (bt < 1.2f) {
                _pcx = h.x; _pcz = h.z;
                float fr = 1f - bt / 1.2f;
                RingP(10f + bt * 14f, 0.05f, new Color(h.col.r, h.col.g, h.col.b, 0.8f * fr), 32);
                RingP(8f + bt * 9f, 0.05f, new Color(1.4f, 1.3f, 1.1f, 0.6f * fr), 32);
            }
            if (after >= 0f)
                _shake = Mathf.Max(_shake, Mathf.Exp(-after * 6f) * (i == Houses.Length - 1 ? 1.2f : 0.45f));
        }
    }

    float ShotRise(float tb, float total)
    {
        // A flash at the start, decaying
        float fl = tb < 0.3f ? 1f + (0.3f - tb) * 3f : 1f;
        _dyn.Tint = new Color(fl, fl, fl, 1f);
        DrawCity(tb);
        // The camera climbs away from the city
        float u = Mathf.Clamp01(tb / total);
        float d = u * u * (3f - 2f * u);                       // smoothstep
        float q = 1f - (1f - u) * (1f - u);                    // ease-out
        Vector3 pos = new Vector3(Mathf.Sin(u * 3.1f) * 4f,
                                  Mathf.Lerp(1f, 62f, d),
                                  Mathf.Lerp(4f, 112f, q));
        // The shake jitter uses wall time, so it keeps moving even while the bar position holds
        // still.
        float ba = Time.time * 47f;
        pos += new Vector3(Mathf.Sin(ba), Mathf.Sin(ba * 1.37f), 0f) * (_shake * 0.6f);
        Cam(pos, Mathf.Sin(u * 2.2f) * 6f, Mathf.Lerp(14f, 34f, d), Mathf.Lerp(-9f, 7f, d));
        return Mathf.Lerp(88f, 70f, d);
    }

    // The seven houses: NAME, CENTER, HEIGHT, COLOUR, EMBLEM
    struct House { public string name; public float x, z, h; public Color col; public int emblem;
        public House(string n, float x, float z, float h, Color c, int e) { name = n; this.x = x; this.z = z; this.h = h; col = c; emblem = e; } }

    static readonly House[] Houses =
    {
        new House("VALKYR",     -30f,  52f,  64f, new Color(1.0f, 0.5f, 0.2f), 1),
        new House("ASTRAEA",     30f,  48f,  72f, new Color(0.45f, 1.0f, 0.5f), 2),
        new House("SLEIPNIR",   -38f, 100f,  56f, new Color(0.68f, 0.5f, 1.0f), 3),
        new House("VULCAN",      40f, 106f,  52f, new Color(1.0f, 0.45f, 1.0f), 4),
        new House("AEGIS",      -70f, 155f,  48f, new Color(1.0f, 0.32f, 0.30f), 5),
        new House("CHIRON",      72f, 165f,  45f, new Color(0.75f, 1.0f, 0.25f), 6),
        new House("PROMETHEUS",   0f, 150f, 105f, new Color(1.0f, 0.78f, 0.4f), 0),   // at the centre
    };
    /// <summary>
    /// Start and Rise are indexed alongside Houses and must keep its length of seven.
    /// </summary>
    static readonly float[] Start = { 0.0f, 0.5f, 1.0f, 1.5f, 2.0f, 2.5f, 3.5f };
    static readonly float[] Rise  = { 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 0.9f, 2.0f };

    static readonly float[] HitBeats = { 0.50f, 1.25f, 2.00f, 2.75f, 3.25f };   // the five impacts, in beats

    // The head's silhouette, u right and v down, in model units.
    static readonly Vector2[] HeadSil =
    {
        new Vector2(  20,-150), new Vector2( -16,-140), new Vector2( -52,-126), new Vector2( -76, -96),
        new Vector2( -74, -50), new Vector2( -76,  -6), new Vector2( -68,  30), new Vector2( -56,  60),
        new Vector2( -36,  88), new Vector2( -34, 122), new Vector2( -46, 130), new Vector2(-124, 178),
        new Vector2(-160, 196), new Vector2( 160, 196), new Vector2( 124, 178), new Vector2(  46, 130),
        new Vector2(  34, 122), new Vector2(  42,  90), new Vector2(  68,  64), new Vector2(  74,  30),
        new Vector2(  78,  -6), new Vector2(  74, -50), new Vector2(  76, -96), new Vector2(  56,-126),
    };

    float ShotFace(float tb, float total)                    // tb: beats into the face span
    {
        _m = _dyn;
        PilotFace.Monitor fmon = _game.hud != null ? _game.hud.Pilot : null;

        // Time since the last hit
        float since = 99f;
        // since is the time in beats since the latest hit already passed; 99 means no hit yet.
        foreach (float hb in HitBeats) if (tb >= hb) since = Mathf.Min(since, tb - hb);
        if (fmon != null && fmon.Jolt > 0.6f) since = Mathf.Min(since, 0.2f);   // the game's own blow, not just ours
        float st = Mathf.Exp(-since * 5f);
        bool warn = since < 1.2f;

        // One new hit a beat: kick the shake and the springs.
        int beat = Mathf.FloorToInt(tb * 4f);
        // _lastHitBeat allows only one kick per quarter-beat step, however many frames fall inside
        // the 0.05-beat window.
        if (since < 0.05f && _lastHitBeat != beat)
        {
            _lastHitBeat = beat;
            // rr is a repeatable pseudo-random value in [0,1) taken from the beat. It picks the
            // recoil side and the spring kicks.
            float rr = (beat * 37 % 11) / 11f;
            _fshake = new Vector2(rr < 0.5f ? -0.020f : 0.020f, 0.012f * (rr - 0.5f));
            _hNodV -= 70f; _hYawV += (rr < 0.5f ? 1f : -1f) * 45f; _hRollV += (rr - 0.5f) * 60f;
        }
        // The recoil decays with real frame time, not song time, so it settles even while the song
        // is paused.
        _fshake *= Mathf.Exp(-Time.deltaTime * 8f);

        float roll = st * 5f * (_lastHitBeat % 2 == 0 ? 1f : -1f);
        Cam(Vector3.zero, 0f, 0f, roll);                  // the view rolls off the shock
        // One beat lasts a quarter bar, so beats × BarSeconds / 4 gives seconds.
        float sec = tb * _dir.BarSeconds * 0.25f;         // seconds into the span
        HeadSway(sec, roll, Time.deltaTime);
        Color line = new Color(Steel.r, Steel.g, Steel.b, 0.85f);
        Color dark = new Color(Steel.r, Steel.g, Steel.b, 0.4f);
        Vector3 p0 = FU(300, -40, 1.3f);                  // the helmet's brim arc
        for (int i = 1; i <= 40; i++)
        {
            float th = Mathf.PI * i / 40f;
            Vector3 p1 = FU(300 * Mathf.Cos(th), -40 - 330 * Mathf.Sin(th) + 80, 1.3f);
            if (i > 1) L(p0, p1, new Color(Steel.r, Steel.g, Steel.b, 0.55f));
            p0 = p1;
        }
        for (int m = -1; m <= 1; m += 2)
        {
            L(FU(m * 118, -150, 1.12f), FU(m * 170, -90, 1.12f), line);   // helmet side seams
            L(FU(m * 170, -90, 1.12f), FU(m * 190, 40, 1.12f), line);
            L(FU(m * 190, 40, 1.12f), FU(m * 215, 196, 1.12f), line);
            L(FU(m * 100, -120, 1.12f), FU(m * 140, -70, 1.12f), dark);   // inner seams
            L(FU(m * 140, -70, 1.12f), FU(m * 156, 40, 1.12f), dark);
            L(FU(m * 156, 40, 1.12f), FU(m * 172, 196, 1.12f), dark);
            Color gold = new Color(Gold.r, Gold.g, Gold.b, 0.75f);         // the gold rim
            L(FU(m * 130, -60, 1.06f), FU(m * 90, 120, 1.04f), gold);
            L(FU(m * 90, 120, 1.04f), FU(m * 70, 196, 1.03f), gold);
        }
        float[] jaw = { -118, -150, -110, -205, -60, -228, 60, -228, 110, -205, 118, -150 };  // the helmet's crown line
        // The points are read as u,v pairs joined into one polyline. The array must keep an even
        // length.
        for (int i = 2; i + 1 < jaw.Length; i += 2) L(FU(jaw[i - 2], jaw[i - 1], 1.12f), FU(jaw[i], jaw[i + 1], 1.12f), line);
        Color simC = new Color(Holo.r, Holo.g, Holo.b, 0.9f);
        Vector3 camNote = FU(0, -200, 1.12f);
        RingZ(camNote.x, camNote.y, camNote.z, 0.029792f, simC, 12);
        if (warn) RingZ(camNote.x, camNote.y, camNote.z, 0.046816f, new Color(1f, 0.35f, 0.3f, st), 12);
        for (int m = -8; m <= 8; m += 8)           // struts from the ring down to the head
        {
            L(FU(m, -188, 1.12f), FU(m * 1.2f, -170, 1.07f), simC);
            L(FU(m * 1.2f, -170, 1.07f), HeadPoint(m * 0.8f, -152, 0.01f), simC);
        }
        // The damage shown: the pilot monitor's, or hurt after the second hit
        PilotFace.Monitor fm = fmon;
        PilotFace.Damage dmg = fm != null ? fm.Level : PilotFace.Damage.Hurt;
        // Without a monitor, the face is hurt from the start. With one, an undamaged face is shown
        // hurt once the second hit has passed.
        if (dmg == PilotFace.Damage.None && tb > HitBeats[1]) dmg = PilotFace.Damage.Hurt;
        _head.Clear();
        Color rider = new Color(0.95f, 0.90f, 0.82f, 0.90f);
        PilotFace.Draw(_head, new Vector2(0, 0.209f), FaceS, 0f, warn ? PilotFace.Expr.Warn : PilotFace.Expr.Neutral, dmg, rider, Red, false);
        _head.Apply();
        float span = _dir.BarSeconds * 0.25f;
        for (int i = 0; i < HitBeats.Length; i++)
        {
            // age is seconds since hit i. Sparks are drawn only for SparkLife, 1.1 s, after each
            // hit.
            float age = (tb - HitBeats[i]) * span;
            if (age < 0f || age > 1.1f) continue;
            SparkBurst(i, age);
        }
        NeuralArcs(sec);
        _fx = st;
        return 50f;
    }

    // Spark origins, one per hit, and the pull on the sparks.
    static readonly Vector3 SparkG = new Vector3(0, -7f, 0);
    static readonly Vector3[] SparkSpots =
    {
        new Vector3(-0.42f, 0.22f, 1.22f), new Vector3(0.40f, 0.30f, 1.25f),
        new Vector3(0.36f, -0.24f, 1.18f), new Vector3(-0.05f, 0.44f, 1.2f),
        new Vector3(-0.38f, -0.28f, 1.18f),
    };
    const float SparkLife = 1.1f;
    const int SparksPerHit = 90;

    // A hash to [0,1): the same sparks and arcs every time.
    static float H01(int h, int i, int k)
    {
        // The integer products wrap, as the build runs unchecked by default. That keeps the hash
        // repeatable.
        int a = h * 73856093 ^ i * 19349663 ^ k * 83492791;
        int b = (a ^ (int)((uint)a >> 13)) * 1540483477;
        // The low 24 bits divided by 2^24 give a value in [0,1).
        return (uint)((b ^ (int)((uint)b >> 15)) & 0xFFFFFF) / 16777216f;
    }

    // A hit: a flash ring with rays, a shower of falling sparks, and streaks on the glass.
    void SparkBurst(int h, float age)
    {
        Vector3 o = SparkSpots[h % SparkSpots.Length];
        float life = SparkLife;
        if (age < 0.15f)
        {
            float f = 1f - age / 0.15f;
            Color flash = new Color(1.9f, 1.8f, 1.6f, f);
            RingZ(o.x, o.y, o.z - 0.02f, 0.03f + age * 1.6f, flash, 14);
            for (int i = 0; i < 12; i++)
            {
                float ang = (i * Mathf.PI / 6f) + h;
                float len = (0.12f + 0.20f * H01(h, i, 9)) * f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0);
                L(o + dir * 0.02f, o + dir * (0.02f + len), flash);
            }
        }
        for (int i = 0; i < SparksPerHit; i++)
        {
            float li = life * (0.45f + 0.55f * H01(h, i, 1));   // lifetimes vary per spark
            if (age > li) continue;
            float fade = 1f - age / li;
            Vector3 dir = new Vector3(H01(h, i, 2) * 2f - 1f, H01(h, i, 3) * 1.6f - 0.5f,
                                      -0.6f - 1.4f * H01(h, i, 4));
            dir.Normalize();
            // Squaring the hash skews speeds toward the slow end: most sparks move near 1.6, a few
            // reach 7.1.
            float v0 = 1.6f + 5.5f * H01(h, i, 5) * H01(h, i, 5);
            Vector3 vel = dir * v0 + SparkG * age;
            Vector3 c = o + dir * v0 * age + 0.5f * SparkG * age * age;
            // Sparks that come nearer than depth 0.32 are dropped, so they don't fill the view.
            if (c.z < 0.32f) continue;
            Vector3 tail = c - vel * (0.018f + 0.012f * H01(h, i, 6));
            Color cl = fade > 0.75f ? new Color(1.9f, 1.8f, 1.55f, 1f)   // white-hot, then orange, then red
                     : fade > 0.40f ? new Color(1.6f, 1.15f, 0.45f, fade * 1.3f)
                     : new Color(1.2f, 0.45f, 0.15f, fade * 1.8f);
            L(tail, c, cl);
        }
        // Streaks that land on the glass and run down
        if (age < 0.6f)
        {
            // Dividing by depth projects the spot into overlay space. The factor 2 matches the
            // overlay's use of full-height units.
            float cxNdc = o.x / o.z * 2f, cyNdc = o.y / o.z * 2f;
            for (int i = 0; i < 26; i++)
            {
                float ang = H01(h, i, 7) * Mathf.PI * 2f;
                float len = (0.25f + 0.9f * H01(h, i, 8)) * _hh;
                float f = Mathf.Clamp01(age / 0.18f);
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Vector2 tip = new Vector2(cxNdc, cyNdc) + dir * len * f * 0.55f;
                Vector2 tail = new Vector2(cxNdc, cyNdc) + dir * len * f;
                tail.y -= age * age * _hh * 0.6f;
                float a = 1f - age / 0.6f;
                _ov.AddSegment(new Vector3(tip.x, tip.y, 2f), new Vector3(tail.x, tail.y, 2f),
                               new Color(1.7f, 1.3f, 0.6f, a * 0.9f));
            }
        }
    }

    // Up to three flickering arcs from the helmet ring, redrawn at 20 Hz.
    void NeuralArcs(float t)
    {
        int frame = Mathf.FloorToInt(t * 20f);
        Vector3 root = FU(0, -200, 1.12f);
        for (int c = 0; c < 3; c++)
        {
            // Each arc shows on about 55% of the 20 Hz frames. Because the hash is keyed on the
            // frame, a replay flickers the same way.
            if (H01(frame, c, 11) < 0.45f) continue;
            Vector3 prev = root;
            float ang = H01(frame, c, 12) * Mathf.PI * 2f;
            for (int s = 1; s <= 5; s++)
            {
                Vector3 next = root + new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * (0.03f * s)
                             + new Vector3(H01(frame, c * 7 + s, 13) - 0.5f, H01(frame, c * 7 + s, 14) - 0.5f, 0f) * 0.035f;
                L(prev, next, new Color(Holo.r * 1.4f, Holo.g * 1.4f, Holo.b * 1.4f, 0.9f));
                prev = next;
            }
        }
    }
}
