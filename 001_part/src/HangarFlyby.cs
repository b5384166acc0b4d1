/*
 * Drives a scripted camera flyby on the shared vector camera, drawing its hangar set on its own
 * culling layer. Prepare builds the geometry once and leaves it inactive. Each Frame call takes a
 * beat position and song time: the first one calls Cover, which narrows the camera to the flyby
 * layer and hides that layer from other cameras. Frame then asks Shot for a pose and FOV and
 * rebuilds the live meshes. Update restores the overridden FOV, and End or OnDestroy call Uncover
 * to put the camera state back.
 */
using System.Collections.Generic;
using UnityEngine;

// Authored cinematic flyby: a scripted eased dolly through the guided beats, drawn on a private
// culling layer on the shared vector camera.
[DefaultExecutionOrder(500)]
public class HangarFlyby : HangarSet
{
    /// <summary>
    /// Cover sets the camera's culling mask to only this layer's bit, and both flyby roots are
    /// created on it.
    /// </summary>
    const int Layer = 30;
    /// <summary>
    /// Frame clamps the beat position to 0..Beats, so the final shot spans beats 8 to 16.
    /// </summary>
    const float Beats = 16f;

    VectorRaceGame _game;
    Camera _cam;
    Transform _world, _ovRoot;
    Material _hallMat;
    BeamMesh _bgS;
    /// <summary>
    /// Cameras whose mask had the flyby bit cleared by Cover, kept so Uncover can set the bit again
    /// on exactly those.
    /// </summary>
    readonly List<Camera> _others = new List<Camera>();
    int _savedMask;
    bool _built, _covering;
    int _shot = -1;

    bool _fovSet; float _fovSaved;   // camera FOV override, persisted across frames so it can be restored
    /// <summary>
    /// True from Cover until Uncover, and readable by other classes.
    /// </summary>
    public static bool Covering { get; private set; }

    public void Init(VectorRaceGame game) { _game = game; }

    void Update()
    {
        // Restore the FOV the flyby overrode during the last frame.
        if (_fovSet && _cam != null) _cam.fieldOfView = _fovSaved;
        _fovSet = false;
    }

    static readonly Vector3[] PathPts = {
        new Vector3(-1f, 2.6f, 26f), new Vector3(-0.3f, 2f, 17.5f), new Vector3(5.5f, 1.8f, 10.5f),
        new Vector3(10.5f, 1.8f, 7.6f), new Vector3(13.4f, 2.4f, 7.5f), new Vector3(14.7f, 3.4f, 7.5f)
    };
    const int PathSteps = 64;
    /// <summary>
    /// Cumulative arc length at each path sample, built on first use and shared by every instance.
    /// </summary>
    static float[] _pathLen;

    /// <summary>
    /// Uniform Catmull-Rom through PathPts, with g in segment units 0..5; end neighbours are
    /// clamped. At g=2.5, i=2 and uu=0.5, giving the middle of the segment from point 2 to point 3.
    /// At g=5, i is capped at 4 and uu=1, which returns the last point.
    /// </summary>
    static Vector3 CatmullAt(float g)
    {
        int n = PathPts.Length - 1;
        g = Mathf.Clamp(g, 0f, n);
        int i = Mathf.Min(n - 1, Mathf.FloorToInt(g)); float uu = g - i;
        Vector3 p0 = PathPts[Mathf.Max(0, i - 1)], p1 = PathPts[i], p2 = PathPts[i + 1],
                p3 = PathPts[Mathf.Min(n, i + 2)];
        return 0.5f * (2f * p1 + (p2 - p0) * uu + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (uu * uu)
                       + (3f * p1 - p0 - 3f * p2 + p3) * (uu * uu * uu));
    }

    // Dolly position at normalized path distance s: an arc-length table over the samples gives a
    // constant-speed rail, so the pans/cuts read as speed changes instead of raw spline tempo.
    static Vector3 PathAt(float s)
    {
        // Five segments times 64 steps gives 320 intervals, so the table holds 321 entries.
        int total = (PathPts.Length - 1) * PathSteps;
        if (_pathLen == null)
        {
            _pathLen = new float[total + 1];
            for (int i = 1; i <= total; i++)
                _pathLen[i] = _pathLen[i - 1] + Vector3.Distance(CatmullAt((i - 1f) / PathSteps), CatmullAt((float)i / PathSteps));
        }
        float target = Mathf.Clamp01(s) * _pathLen[total];
        int lo = 0, hi = total;
        // The binary search keeps _pathLen[hi] >= target, ending with lo and hi on adjacent
        // samples. A target of 0 ends at lo=0, hi=1, giving f=0 and the first point.
        while (hi - lo > 1) { int m = (lo + hi) / 2; if (_pathLen[m] < target) lo = m; else hi = m; }
        float f = Mathf.InverseLerp(_pathLen[lo], _pathLen[hi], target);
        return CatmullAt((lo + f) / PathSteps);
    }

    /// <summary>
    /// Once built, later calls return at once. Without a game or camera nothing is built, and Frame
    /// then returns early.
    /// </summary>
    public void Prepare()
    {
        if (_built || _game == null || _game.vectorCamera == null) return;
        _cam = _game.vectorCamera;
        // Culling-layer world, parented to the camera.
        GameObject wgo = new GameObject("FlybyWorld") { layer = Layer };
        // The world is a child of the camera. Frame moves and rotates it by the inverse of the
        // virtual pose instead of moving the camera.
        _world = wgo.transform; _world.SetParent(_cam.transform, false);
        _hallMat = HallMaterial(_game.beamMaterial);
        _static = BeamMesh.Create("FlybyHall", _world, _hallMat);
        _bgS = BeamMesh.Create("FlybyHallLive", _world, _hallMat);
        _dyn = BeamMesh.Create("FlybyDynamic", _world, _game.beamMaterial);
        _cityS = BeamMesh.Create("FlybyCityStatic", _world, _hallMat);
        _cityD = BeamMesh.Create("FlybyCityLife", _world, _hallMat);
        _mirS = BeamMesh.Create("FlybyMirrorStatic", _world, MirrorMaterial(_game.beamMaterial));
        _mirD = BeamMesh.Create("FlybyMirrorLive", _world, MirrorMaterial(_game.beamMaterial));
        GameObject ogo = new GameObject("FlybyOverlay") { layer = Layer };
        _ovRoot = ogo.transform; _ovRoot.SetParent(_cam.transform, false);
        _ov = BeamMesh.Create("FlybyOverlayBeams", _ovRoot, Foreground.BeamAlways(_game.beamMaterial));
        _ovOcc = OccluderPanels.Create("FlybyOverlayOccluder", _ovRoot);
        BuildWallOccluder(_world, Layer);
        CreateCase(_world, Layer);
        BuildCity();
        // _m selects the mesh the following build calls write into. Here it is the static hall,
        // applied once and then mirrored.
        _m = _static; BuildHangarHall();
        _static.Apply(); MirrorStatic(_static);
        // Both roots stay hidden until Cover activates them.
        _world.gameObject.SetActive(false);
        _ovRoot.gameObject.SetActive(false);
        _built = true;
    }

    public void Frame(float b, float songT)
    {
        Prepare();
        if (!_built) return;
        // Cover runs on the first Frame after start or after End.
        if (!_covering) Cover();
        b = Mathf.Clamp(b, 0f, Beats);
        float fov = Shot(b);
        // The current FOV is saved before the override so Update or Uncover can put it back.
        _fovSaved = _cam.fieldOfView; _fovSet = true;   // Update() restores this
        _cam.fieldOfView = fov;                          // the scripted dolly owns the FOV (shared camera)
        // Sets the view size at unit distance. For fov 64, tan 32° is about 0.625, so _hh is about
        // 1.25 and _hw is _hh times the aspect.
        _hh = 2f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad); _hw = _hh * _cam.aspect;

        float t = songT;
        // The live meshes are cleared and redrawn every frame. Only the hall built in Prepare
        // persists.
        _dyn.Clear(); _bgS.Clear(); _ov.Clear(); _ovOcc.Clear();
        _m = _bgS;
        HangarFx(t, SignZ, false, SignY, 35f);
        Steam(t);
        VegvisirFx(t);
        ConsoleFx(t, 0f, false, null);
        DrawLogo(99f, 1f);                                    // logo beat done; end pose
        DrawMedallion(t, _game.stages, _game.SongStageIndex, 1f); // selected mission badge
        BackCrest(1f);
        BayDoorLights(t);
        NeuralDock(t, true, 2.6f, true);
        PedestalBase(PedPos);
        TableBase(1f);
        // Draws from here go into _dyn, which uses the game's beam material rather than the hall
        // material.
        _m = _dyn;
        GlassCase();
        MissionCarousel(t, _game.stages, Mathf.Max(0, _game.SongStageIndex), 0.6f, null, null, true, 0f);
        ShipDisplay(PedPos, Mathf.Clamp(Vehicles.Player, 0, 8), t, true);
        MirrorLive(_bgS);
        _cityD.Clear(); CityLife(t); _cityD.Apply();
        Shader.SetGlobalFloat("_VectrexLeapFar", 1f); // this camera sits outside the shell
        // Look, called from Shot, sets _vr and _vp. Because _world hangs under the camera,
        // applying the inverse pose makes the set appear as if seen from that pose.
        Quaternion inv = Quaternion.Inverse(_vr);
        _world.localRotation = inv; _world.localPosition = -(inv * _vp);
        _dyn.Apply(); _bgS.Apply(); _ov.Apply(); _ovOcc.Apply();
    }

    /// <summary>
    /// When not covering, End does nothing.
    /// </summary>
    public void End() { if (_covering) Uncover(); }

    /// <summary>
    /// Converts a target into yaw atan2(dx,dz) and pitch over the horizontal distance, both in
    /// radians. For d=(1,0,1), yaw is π/4 and pitch is 0.
    /// </summary>
    void Look(Vector3 p, Vector3 at)
    {
        Vector3 d = at - p;
        SetCam(p.x, p.y, p.z, Mathf.Atan2(d.x, d.z), Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude));
    }

    // Dolly path covering the beats:
    //   0-4  slow push-in
    //   4-6  glide across the bay
    //   6-8  glide across the opposite side
    //   8-16 spline ride through PathPts to the final sweep.
    float Shot(float b)
    {
        // The boundaries are half-open, so b=4 already belongs to shot 1 and b=8 to the spline
        // ride.
        int shot = b < 4 ? 0 : b < 6 ? 1 : b < 8 ? 2 : 3;            // hard-cut shot index
        if (shot != _shot) _shot = shot;
        switch (_shot)
        {
            case 0: // slow push-in
            {
                // The position is eased over beats 0-4, while the look target moves linearly.
                float u = b / 4f;
                Vector3 p = Vector3.Lerp(new Vector3(-8.5f, 7.6f, 37.5f),
                                         new Vector3(-6f, 6.4f, 32.5f), VectorSet.Ez(u));
                Look(p, Vector3.Lerp(new Vector3(4f, 1.2f, 10f), new Vector3(5f, PalScale, 9f), u));
                return 64f;
            }
            case 1: // across the bay
            {
                float u = (b - 4f) / 2f;
                Vector3 p = new Vector3(-6.5f, 3.4f, Mathf.Lerp(27.5f, SignZ, u));
                Look(p, new Vector3(11.85f, 4.4f, Mathf.Lerp(22f, 17.5f, u)));
                return 58f;
            }
            case 2: // across the opposite side
            {
                float u = (b - 6f) / 2f;
                Vector3 p = new Vector3(6.5f, 3.4f, Mathf.Lerp(29f, 23f, u));
                Look(p, new Vector3(-11.85f, 4.6f, Mathf.Lerp(24f, 19.5f, u)));
                return 58f;
            }
            default: // final ride: dolly through PathPts (normalized s)
            {
                float u = (b - 8f) / 8f;
                // Ease-out over the ride. At u=0.5, s = 1 - 0.5^1.6 ≈ 0.67, so the dolly covers
                // most of the rail early and slows toward the end.
                float s = 1f - Mathf.Pow(1f - u, 1.6f);
                Vector3 p = PathAt(s);
                // The look-ahead point sits 0.12 further along the rail and 0.2 lower.
                Vector3 pa = PathAt(Mathf.Min(1f, s + 0.12f)) + new Vector3(0f, -0.2f, 0f);
                // gaze: looks ahead along the path, then turns to the final sweep over the last stretch (0.62-1.0)
                Vector3 at = Vector3.Lerp(pa, new Vector3(Beats, 2.4f, 7.5f),
                              VectorSet.Ez((s - 0.15f) / VisorDropTime));
                at = Vector3.Lerp(at, new Vector3(300f, 55f, 0f), VectorSet.Ez((s - 0.62f) / 0.38f));
                Look(p, at);
                // The FOV narrows from 64 to 60 as s goes from 0 to 1.
                return Mathf.Lerp(64f, 60f, VectorSet.Ez(s));
            }
        }
    }

    void Cover()
    {
        // The saved mask is restored by Uncover. Until then the camera renders only the flyby
        // layer.
        _savedMask = _cam.cullingMask;
        _cam.cullingMask = 1 << Layer;
        foreach (Camera c in Camera.allCameras)
            if (c != _cam && (c.cullingMask & (1 << Layer)) != 0)
            { c.cullingMask &= ~(1 << Layer); _others.Add(c); }
        _savedFar = _cam.farClipPlane;
        // The far plane is at least 1400, never lowered, and the old value is saved for Uncover.
        _cam.farClipPlane = Mathf.Max(_savedFar, 1400f);
        _world.gameObject.SetActive(true);
        _ovRoot.gameObject.SetActive(true);
        // Forces Shot to treat the next beat as a new shot.
        _shot = -1;
        _covering = true; Covering = true;
    }

    void Uncover()
    {
        // These null checks matter because Uncover can also run from OnDestroy, after the camera
        // may be gone.
        if (_cam != null) { _cam.cullingMask = _savedMask; _cam.farClipPlane = _savedFar;
                            if (_fovSet) _cam.fieldOfView = _fovSaved; }
        _fovSet = false;
        foreach (Camera c in _others) if (c != null) c.cullingMask |= 1 << Layer;
        _others.Clear();
        if (_world != null) _world.gameObject.SetActive(false);
        if (_ovRoot != null) _ovRoot.gameObject.SetActive(false);
        _covering = false; Covering = false;
    }

    /// <summary>
    /// Camera and other-camera state is restored first, then the objects Prepare created are
    /// released.
    /// </summary>
    void OnDestroy()
    {
        if (_covering) Uncover();
        Covering = false;
        // The runtime-built occluder mesh is destroyed explicitly, since destroying its GameObject
        // does not free a mesh asset.
        if (_wallOcc != null) Destroy(_wallOcc.GetComponent<MeshFilter>().sharedMesh);
        ReleaseCase();
        ReleaseMirrorMaterial();
        if (_hallMat != null) Destroy(_hallMat);
        if (_world != null) Destroy(_world.gameObject);
        if (_ovRoot != null) Destroy(_ovRoot.gameObject);
    }
}
