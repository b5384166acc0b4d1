/*
 * Plays a vector-drawn prologue of four timed scenes on the game's vector camera, using the bar
 * position reported by a VideoDirector. Each LateUpdate maps the current bar to a scene through
 * the SceneBar thresholds. EnterScene rebuilds that scene's static geometry once, and the matching
 * Frame method redraws the per-frame and overlay meshes every frame. Begin takes the camera over
 * with a dedicated layer, removes that layer from every other enabled camera and mutes UI sound;
 * Finish and OnDestroy undo those changes. Init must be called before the first LateUpdate. The
 * two hangar scenes build shared hangar resources lazily, and ReleaseHangar frees them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using static VectorSet;

/// <summary>
/// Four-scene prologue, driven by the song-clock bar grid: Meditation
/// Chamber, Council Bar, hangar lobby (pilot pedestal, MissionCarousel,
/// ShipDisplay) and neural dock; the last scene bridges to the race
/// (Countdown, Racing or 4 bars). Late priority, after the menu camera:
/// replaces the camera's culling and world for its duration, restores the
/// masks of every camera and dies itself.
/// </summary>
[DefaultExecutionOrder(500)]
public class StoryCinematic : HangarSet
{
    /// <summary>
    /// Layer given to every object the cinematic creates. Begin makes the story camera render this
    /// layer alone and removes it from the masks of the other cameras.
    /// </summary>
    private const int StoryLayer = 30;
    private VectorRaceGame _game;
    private VideoDirector _dir;
    private Camera _cam;
    private SfxSound _sfx;
    private Transform _world;
    private Transform _ovRoot;
    /// <summary>
    /// The story camera's culling mask from before Begin overwrote it. RestoreMasks writes it back.
    /// </summary>
    private int _savedMask;
    /// <summary>
    /// Only cameras whose mask had the story layer and lost it in Begin. RestoreMasks adds the
    /// layer back to exactly these.
    /// </summary>
    private readonly List<Camera> _others = new List<Camera>();
    /// <summary>
    /// Instance flag: Begin has run and its changes have not been undone yet. It keeps Begin from
    /// running twice, which would save the story mask as the original mask.
    /// </summary>
    private bool _covering;
    /// <summary>
    /// -1 means no SfxSound was found, so the restore paths leave the UI volume alone.
    /// </summary>
    private float _savedUi = -1f;
    /// <summary>
    /// -1 makes the first covered frame always call EnterScene, because no real scene index is
    /// negative.
    /// </summary>
    private int _scene = -1;
    /// <summary>
    /// Last visor stage handled in FrameDock, so each stage's sound plays once on the change.
    /// </summary>
    private int _visorStep;
    /// <summary>
    /// Last typing key from FrameBar. The -1 start suppresses the click on the first frame of
    /// typing.
    /// </summary>
    private int _typed = -1;
    /// <summary>
    /// One-shot flags for the spoken lines and the choice blip. EnterScene resets them, so each
    /// fires at most once per scene.
    /// </summary>
    private bool _said;
    private bool _chosen;
    /// <summary>
    /// Highest clamp index reached in FrameDock. -1 means none has closed.
    /// </summary>
    private int _clamp = -1;
    private float _coverAt;
    private Material _hallMat;
    /// <summary>
    /// Live hangar beam mesh. It exists only after EnsureHangar, so it is null in the first two
    /// scenes, and LateUpdate checks it.
    /// </summary>
    private BeamMesh _bgS;
    /// <summary>
    /// Becomes true the first frame the director reports a tour and stays true.
    /// </summary>
    private bool _tourSeen;
    /// <summary>
    /// Current logo fade level. HangarLive moves it toward LogoTarget a little each frame.
    /// </summary>
    private float _logoK = 0.08f;
    private readonly PilotFace.Monitor _face = new PilotFace.Monitor();
    /// <summary>
    /// Scene sc runs from bar SceneBar[sc] to SceneBar[sc + 1], so five values bound four scenes.
    /// After the last value the exit conditions in LateUpdate apply. Example: bar 7.5 falls in
    /// scene 1, 1.5 bars in.
    /// </summary>
    private static readonly float[] SceneBar =
        { 3f, 6f, 9f, 12f, 15f };
    private static readonly Color FaceCol = new Color(1f, 1f, 1f, 0.8f);
    private static readonly Color Sand = new Color(0.91f, 0.77f, 0.54f);
    private static readonly Color Ivory = new Color(0.95f, 0.9f, 0.82f);
    private static readonly Color Warm = new Color(1f, 0.84f, 0.6f);

    private const float MedZ = 1.3f;
    private const float NicheZ = 2.3f;
    private const float MedFs = 0.00108f;
    private const float MedNose = 0.85f;
    /// <summary>
    /// Centre height and radii of the echo's head ellipse. AstralEcho and BuildMedOccluder both use
    /// them, so the occluder matches the ghost head.
    /// </summary>
    private const float EchoHeadY = 0.86f;
    private const float EchoHeadRx = 0.1f;
    private const float EchoHeadRy = 0.13f;
    /// <summary>
    /// Vertical spacing of the glyphs in a rain trail, and the lowest height a glyph may be drawn
    /// at.
    /// </summary>
    private const float RainStep = 0.062f;
    private const float RainY0 = 0.18f;
    private const float CouncilZ = 10f;

    /// <summary>True while the story universe covers the screen.</summary>
    public static bool Covering { get; private set; }

    /// <summary>
    /// Must run before the first LateUpdate. While either reference is null, LateUpdate goes
    /// straight to Finish, which destroys this component.
    /// </summary>
    public void Init(VectorRaceGame game, VideoDirector dir)
    {
        _game = game;
        _dir = dir;
    }

    /// <summary>
    /// Runs at execution order 500, so it comes after components left at the default order in the
    /// same frame. It covers the camera, picks the scene, refills every per-frame mesh and then
    /// positions the world root.
    /// </summary>
    private void LateUpdate()
    {
        // These conditions end the cinematic for good, because Finish destroys the component.
        if (_dir == null || !VideoDirector.Active || _game == null)
        {
            Finish();
            return;
        }
        // While the song clock is stopped or not yet started, the universe
        // stays hidden.
        if (!SongClock.Running || SongClock.Time < 0f)
        {
            // The camera is taken over even while the clock is stopped. With both roots inactive
            // it renders nothing from the game until the clock runs.
            if (!_covering)
                Begin();
            _world.gameObject.SetActive(false);
            _ovRoot.gameObject.SetActive(false);
            return;
        }
        // Turns the roots back on after a stopped or not-yet-started clock hid them.
        if (_covering && !_world.gameObject.activeSelf)
        {
            _world.gameObject.SetActive(true);
            _ovRoot.gameObject.SetActive(true);
        }
        // Before bar 3 the bar is held at the first threshold. Example: BarNow 1.2 gives b = 3, so
        // scene 0 stays frozen at t = 0.
        float b = Mathf.Max(_dir.BarNow, SceneBar[0]);
        // Past bar 15 the cinematic ends as soon as the game reaches Countdown or Racing. It ends
        // at bar 19 in any case.
        if (b >= SceneBar[SceneBar.Length - 1]
            && (_game.MenuState == "Countdown" || _game.MenuState == "Racing"
                || b >= SceneBar[SceneBar.Length - 1] + 4f))
        {
            Finish();
            return;
        }
        // Begin is first reached here when the clock was already running on the first frame.
        if (!_covering)
            Begin();
        int sc;
        // The loop stops at index Length - 2, which is 3. Any bar from 12 on gives scene 3,
        // including the wait after bar 15. Example: b = 10 stops at sc = 2.
        for (sc = 0; sc < SceneBar.Length - 2 && b >= SceneBar[sc + 1]; sc++) {}
        if (sc != _scene)
            EnterScene(sc);
        // t is seconds into the scene and dur is the scene length in seconds. Example: BarSeconds
        // 2 and b = 7.5 give t = 3 and dur = 6.
        float t = (b - SceneBar[sc]) * _dir.BarSeconds;
        float dur = (SceneBar[sc + 1] - SceneBar[sc]) * _dir.BarSeconds;
        // _hh is the view height at unit distance, 2·tan(fov/2), and _hw is that height times the
        // aspect. Overlay text and panels are sized from these two values.
        _hh = 2f * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _hw = _hh * _cam.aspect;
        // Per-frame meshes are emptied before the frame methods refill them. _static is rebuilt
        // only in EnterScene.
        _dyn.Clear();
        if (_bgS != null)
        {
            _bgS.Clear();
        }
        _ov.Clear();
        _ovOcc.Clear();
        switch (sc)
        {
            case 0:
                FrameMeditation(t, dur);
                break;
            case 1:
                FrameBar(t, dur);
                break;
            case 2:
                FrameLobby(t, dur);
                break;
            default:
                FrameDock(t, dur);
                break;
        }
        // The hangar scenes also run the mirror and the city life.
        if (sc >= 2 && _cityD != null)
        {
            MirrorLive(_bgS, null);
            _cityD.Clear();
            CityLife(b * _dir.BarSeconds);
            _cityD.Apply();
            Shader.SetGlobalFloat("_VectrexLeapFar", 1f);
        }
        // The world root is a child of the camera. Giving it the inverse of the rotation _vr and
        // the position _vp makes geometry authored in world coordinates appear as seen from that
        // pose, while the real camera stays put.
        Quaternion rot = Quaternion.Inverse(_vr);
        _world.localRotation = rot;
        _world.localPosition = -(rot * _vp);
        // Meshes are applied only after every emitter for this frame has run.
        _dyn.Apply();
        if (_bgS != null)
        {
            _bgS.Apply();
        }
        _ov.Apply();
        _ovOcc.Apply();
    }

    // ----- Cover/restore ----------------------------------------------------

    private void Begin()
    {
        // The mask is saved before it is overwritten, so Begin must not run again while covering.
        _cam = _game.vectorCamera;
        _savedMask = _cam.cullingMask;
        _cam.cullingMask = 1 << StoryLayer;
        // Camera.allCameras lists only enabled cameras, so a disabled camera keeps the story layer
        // in its mask.
        foreach (Camera c in Camera.allCameras)
        {
            if (c != _cam && (c.cullingMask & (1 << StoryLayer)) != 0)
            {
                c.cullingMask &= ~(1 << StoryLayer);
                _others.Add(c);
            }
        }
        // Root for the 3D story geometry. Setting its layer makes it visible to the story camera
        // only.
        GameObject w = new GameObject("StoryWorld");
        w.layer = StoryLayer;
        _world = w.transform;
        // Passing false keeps the local transform at identity under the camera. LateUpdate then
        // sets the pose itself.
        _world.SetParent(_cam.transform, false);
        _static = BeamMesh.Create("StoryStatic", _world, _game.beamMaterial);
        _dyn = BeamMesh.Create("StoryDynamic", _world, _game.beamMaterial);
        // Separate root so holograms overlay the HUD (rendered after it).
        GameObject ov = new GameObject("StoryOverlay");
        ov.layer = StoryLayer;
        _ovRoot = ov.transform;
        _ovRoot.SetParent(_cam.transform, false);
        _ov = BeamMesh.Create("StoryOverlayBeams", _ovRoot,
            Foreground.BeamAlways(_game.beamMaterial));
        _ovOcc = OccluderPanels.Create("StoryOverlayOccluder", _ovRoot);
        // UI volume is zeroed for the duration. The old value is stored so Finish or OnDestroy can
        // put it back.
        _sfx = Object.FindFirstObjectByType<SfxSound>();
        if (_sfx != null)
        {
            _savedUi = _sfx.uiVolume;
            _sfx.uiVolume = 0f;
        }
        // _covering and Covering are set last, after every camera and sound change has been made.
        _covering = true;
        Covering = true;
        _coverAt = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Writes back the saved mask on the story camera and re-adds the story layer to the recorded
    /// cameras only. Cameras destroyed in the meantime compare equal to null and are skipped.
    /// </summary>
    private void RestoreMasks()
    {
        if (_cam != null)
        {
            _cam.cullingMask = _savedMask;
        }
        foreach (Camera c in _others)
        {
            if (c != null)
            {
                c.cullingMask |= (1 << StoryLayer);
            }
        }
        _others.Clear();
    }

    /// <summary>
    /// Ends the cinematic. Hangar resources go first, then masks, sound and both roots are restored
    /// or removed, and the component destroys itself.
    /// </summary>
    private void Finish()
    {
        // Safe to call when the hangar was never built, because ReleaseHangar returns early on a
        // null _cityS.
        ReleaseHangar();
        if (_covering)
        {
            RestoreMasks();
            if (_sfx != null && _savedUi >= 0f)
            {
                _sfx.uiVolume = _savedUi;
            }
            if (_world != null)
            {
                // Object.Destroy is deferred to the end of the frame, so the roots disappear after
                // this frame's rendering work.
                Object.Destroy(_world.gameObject);
            }
            if (_ovRoot != null)
            {
                Object.Destroy(_ovRoot.gameObject);
            }
            _covering = false;
        }
        // Cleared even when Begin never ran, so the static flag cannot stay set.
        Covering = false;
        // Destroying the component triggers OnDestroy. By then _covering is false, so only the
        // early-returning ReleaseHangar runs again.
        Object.Destroy(this);
    }

    /// <summary>
    /// Handles destruction that does not come through Finish. Masks and UI volume are still
    /// restored when the screen was covered.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseHangar();
        if (_covering)
        {
            RestoreMasks();
            if (_sfx != null && _savedUi >= 0f)
            {
                _sfx.uiVolume = _savedUi;
            }
            Covering = false;
        }
    }

    // ----- Scenes -----------------------------------------------------------

    private void EnterScene(int sc)
    {
        // The meditation occluder is its own GameObject, not part of the beam meshes, so clearing
        // _static would not remove it.
        if (_medOcc != null)
        {
            // Release the Echo's hole mesh with the scene (see BuildMedOccluder).
            Object.Destroy(_medOcc);
            _medOcc = null;
        }
        _scene = sc;
        _typed = -1;
        _clamp = -1;
        _visorStep = 0;
        _said = false;
        _chosen = false;
        _static.Clear();
        // Tints are reset because FrameMeditation hides the static mesh after the wake, and
        // FrameBar and FrameDock dim or fade both meshes.
        _static.Tint = Color.white;
        _dyn.Tint = Color.white;
        // _m is pointed at _static so the builders below write into the static mesh.
        _m = _static;
        switch (sc)
        {
            case 0:
                SetColors(Sand, Gold, Crimson);
                BuildMeditation();
                break;
            case 1:
                SetColors(Warm, Gold, Crimson);
                BuildBar();
                break;
            case 2:
                SetColors(Steel, Gold, Magenta);
                BuildLobby();
                break;
            default:
                SetColors(Steel, Gold, Magenta);
                BuildDock();
                break;
        }
        _static.Apply();
    }

    // ----- Story-local vector forms ----------------------------------------

    private void Banner(Vector3 top, Vector3 right, float len, float w, Color c)
    {
        // e is half the banner width along right, and dn is the drop.
        Vector3 e = right * (w * 0.5f);
        Vector3 dn = Vector3.down * len;
        // Hanging cloth with a notched hem.
        L(top - e, top - e + dn, c);
        L(top - e + dn, top + dn + Vector3.up * VisorDropTime, c);
        L(top + dn + Vector3.up * VisorDropTime, top + e + dn, c);
        L(top + e + dn, top + e, c);
        L(top + e, top - e, c);
        // The crest sits on the cloth, nudged off it along the face normal.
        Crest(top + dn * VisorDropTime - Vector3.Cross(right, Vector3.up) * 0.01f,
            right, w * VisorSweepTime, Gold);
    }

    /// <summary>Standing robed figure with a mask head, turned by yaw;
    /// counselor adds the sash and the chest visor plate.</summary>
    private void Robe(float x, float y0, float z, Color c, bool counselor,
        float yaw = 0f)
    {
        // rt and fw are the yawed right and forward axes. P maps local (right, up, forward)
        // offsets to world. Example: yaw 0 gives P(dx, dy, dz) = (x + dx, y0 + dy, z + dz).
        Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
        Vector3 o = new Vector3(x, y0, z), rt = rot * Vector3.right,
            fw = rot * Vector3.forward;
        Vector3 P(float dx, float dy, float dz) { return o + rt * dx + Vector3.up * dy + fw * dz; }
        // Body trapezoid: 0.48 wide at the shoulders, height 1.42, and 1.0 wide at the ground. Two
        // hood strokes rise on each side of the shoulders.
        L(P(-0.24f, 1.42f, 0f), P(-0.5f, 0f, 0f), c);
        L(P(-0.5f, 0f, 0f), P(0.5f, 0f, 0f), c);
        L(P(0.5f, 0f, 0f), P(0.24f, 1.42f, 0f), c);
        L(P(-0.24f, 1.42f, 0f), P(0.24f, 1.42f, 0f), c);
        L(P(-0.24f, 1.42f, 0f), P(-0.22f, 1.78f, 0f), c);
        L(P(-0.22f, 1.78f, 0f), P(-0.08f, 1.6f, 0f), c);
        L(P(0.24f, 1.42f, 0f), P(0.22f, 1.78f, 0f), c);
        L(P(0.22f, 1.78f, 0f), P(LogoDim, 1.6f, 0f), c);
        // The shadow mask: a featureless hood.
        Mask(P(0f, 1.72f, -0.02f), rt, Vector3.up, 1f, c,
            counselor ? Holo : Dim(Holo, VisorDropTime));
        // Plain figures stop here, without the sash or the chest plate.
        if (!counselor)
        {
            return;
        }
        L(P(0f, 1.42f, 0f), P(0f, BayZ, 0f),
            Dim(c, VisorDropTime)); // sash hangs along the robe's front seam
        // The visor rectangle on the figure's chest.
        Vector3 vA = P(-0.12f, 1.05f, -0.02f);
        Vector3 vB = P(0.12f, 1.05f, -0.02f);
        Vector3 vC = P(0.12f, 1.3f, -0.02f);
        Vector3 vD = P(-0.12f, 1.3f, -0.02f);
        L(vA, vB, Holo);
        L(vB, vC, Holo);
        L(vC, vD, Holo);
        L(vD, vA, Holo);
    }

    /// <summary>One stick-figure polyline at depth MedZ + dz. mirror also
    /// emits the x-mirror half.</summary>
    private void Fig(float dz, Color c, bool mirror, params float[] xy)
    {
        // xy is a flat x,y list, and each consecutive pair of points becomes one stroke. Six
        // numbers give two strokes; fewer than four give none. The mirror pass negates both x
        // values.
        for (int i = 2; i + 1 < xy.Length; i += 2)
        {
            L(xy[i - 2], xy[i - 1], MedZ + dz, xy[i], xy[i + 1], MedZ + dz, c);
            if (mirror)
            {
                L(-xy[i - 2], xy[i - 1], MedZ + dz, -xy[i], xy[i + 1], MedZ + dz, c);
            }
        }
    }

    /// <summary>
    /// Points on a circle of radius r around (cx, 0) in the vertical plane at depth z, from angle
    /// a0 to a1 in n steps. Angles run from +x toward +y. With n ≤ 0 nothing is emitted.
    /// </summary>
    private void ArcUpZ(float cx, float z, float r, float a0, float a1,
        Color c, int n)
    {
        Vector3 p0 = new Vector3(cx + r * Mathf.Cos(a0), r * Mathf.Sin(a0), z);
        for (int i = 1; i <= n; i++)
        {
            float a = Mathf.Lerp(a0, a1, (float)i / n);
            Vector3 p1 = new Vector3(cx + r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            L(p0, p1, c);
            p0 = p1;
        }
    }

    /// <summary>
    /// Closed horizontal ellipse at height y. The last point falls at 2π and lands back on the
    /// first.
    /// </summary>
    private void EllipseH(float cx, float y, float cz, float rx, float rz,
        Color c, int n)
    {
        Vector3 p0 = new Vector3(cx + rx, y, cz);
        for (int i = 1; i <= n; i++)
        {
            float a = i * 2f * Mathf.PI / n;
            Vector3 p1 = new Vector3(cx + rx * Mathf.Cos(a), y, cz + rz * Mathf.Sin(a));
            L(p0, p1, c);
            p0 = p1;
        }
    }

    // Meditation Chamber (scene 0): the niche's arcs with rune glyphs, the
    // grille of the window, floor ripples, the seated figure and the cable.
    private void BuildMeditation()
    {
        Color sk = Ivory;
        Color body = Dim(Ivory, 0.5f);
        Color par = Dim(Sand, 0.38f);
        Color rup = Dim(Sand, 0.15f);
        Color gold = Dim(Gold, VisorSweepTime);
        // Outer gold arc of radius 2 and inner dim arc of radius 1.78. The runes sit on the band
        // between them.
        ArcUpZ(0f, NicheZ, 2f, Mathf.PI * 0.12f, Mathf.PI * 0.88f, Gold, 30);
        ArcUpZ(0f, NicheZ, 1.78f, Mathf.PI * 0.1f, Mathf.PI * 0.9f, par, 30);
        // The 24 runes are spread evenly from 0.9π down to 0.1π. Rune i sits at π(0.9 − (i +
        // 0.5)·0.8/24), so the first lands at about 0.883π. u points outward along the radius and
        // v along the arc.
        for (int i = 0; i < Runes.Length; i++)
        {
            float a = Mathf.PI * (0.9f - (i + 0.5f) * 0.8f / Runes.Length);
            Vector3 u = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
            Vector3 v = new Vector3(Mathf.Sin(a), -Mathf.Cos(a), 0f);
            // Radius 1.885 lies between the two arcs, and depth 2.29 is just in front of the niche
            // at 2.3.
            Vector3 g = u * 1.885f + new Vector3(0f, 0f, 2.29f);
            float[] pts = Runes[i];
            // Four floats make one stroke in the unit square. They are centred at 0.5, then scaled
            // by 0.085 along the arc and 0.13 outward, so each glyph's up points away from the
            // centre. Trailing leftovers are ignored.
            for (int k = 0; k + 3 < pts.Length; k += 4)
            {
                L(g + v * ((pts[k] - 0.5f) * 0.085f) + u * ((pts[k + 1] - 0.5f) * 0.13f),
                    g + v * ((pts[k + 2] - 0.5f) * 0.085f) + u * ((pts[k + 3] - 0.5f) * 0.13f),
                    Dim(Gold, 0.75f));
            }
        }
        // The window: rows of bounded slats of random length inside the arc.
        System.Random ice = new System.Random(11);
        for (int r = 0; r < 7; r++)
        {
            // Here z is used as the row height, passed as the y coordinate. spr is the half-width
            // of a circle of radius 1.68 at that height, minus a 0.1 margin. Example: height 1.0
            // gives spr = sqrt(2.8224 − 1) − 0.1 ≈ 1.25.
            float z = VisorSweepTime + r * CarZ;
            // The Max keeps the root real. Rows at or above 1.68 get spr = −0.1 and emit no slats.
            float spr = Mathf.Sqrt(Mathf.Max(0f, 1.68f * 1.68f - z * z)) - 0.1f;
            float col = -spr;
            while (col < spr)
            {
                float len = BayZ + (float)ice.NextDouble() * LogoDim;
                // Each slat is clipped at spr. The gap after it is 0.15 to 0.25, so the loop
                // always moves forward.
                L(col, z, 2.31f, Mathf.Min(col + len, spr),
                    z, 2.31f, rup);
                col += 0.15f + (float)ice.NextDouble() * 0.1f;
            }
        }
        // Floor ripples: wavy horizontal lines.
        for (int s = 0; s < 4; s++)
        {
            // Four wavy lines at increasing depth, 31 points each from x = −2.5 to x = 2.6. The
            // s·1.7 term shifts each line's phase.
            float z = VisorDropTime + s * 0.6f;
            Vector3 pr = Vector3.zero;
            for (int k = 0; k <= 30; k++)
            {
                float x = -2.5f + k * 0.17f;
                Vector3 p = new Vector3(x, 0.015f + 0.03f * Mathf.Sin(x * 2.1f + s * 1.7f), z);
                if (k > 0)
                {
                    L(pr, p, rup);
                }
                pr = p;
            }
        }
        // The mat under the seated figure.
        EllipseH(0f, 0.01f, MedZ, 1f, VisorDropTime, gold, 32);
        EllipseH(0f, 0.01f, MedZ, 0.6f, 0.24f, gold, 24);
        // The seated figure's fixed lines.
        Fig(0f, body, true, -0.27f, 0.44f, -0.23f, 0.43f);
        Fig(0f, Ivory, true, -0.033f, 0.722f, -0.04f, 0.69f);
        Fig(-0.01f, body, false, -0.036f, 0.71f, 0.036f, 0.71f);
        Fig(-0.01f, body, false, -0.038f, 0.698f, 0.038f, 0.698f);
        Fig(-0.01f, Ivory, false, -0.17f, 0.37f, 0.17f, 0.37f);
        Fig(-0.01f, body, false, -0.17f, 0.345f, 0.17f, 0.345f);
        Fig(-0.01f, body, false, 0f, 0.59f, 0f, 0.37f);
        Fig(-0.06f, Ivory, false, -0.095f, 0.275f, -0.06f, 0.25f, 0.06f, 0.25f, 0.095f, 0.275f,
            BayZ, 0.29f, -0.05f, 0.29f, -0.095f, 0.275f);
        Fig(-0.06f, Ivory, false, -0.03f, 0.29f, 0f, 0.315f, 0.03f, 0.29f);
        Fig(-0.06f, body, false, -0.07f, 0.265f, 0.07f, 0.265f);
        Fig(0f, Ivory, true, -0.18f, 0.26f, -0.32f, CarZ, -0.44f, 0.15f, -0.48f, 0.09f,
            -0.43f, VisorRim, -0.12f, BayZ);
        Fig(-0.12f, Ivory, false, -0.42f, LogoDim, -0.15f, 0.1f, VisorBow, 0.13f);
        Fig(-0.1f, body, false, 0.42f, LogoDim, CarZ, 0.1f, -0.12f, 0.12f);
        Fig(-0.13f, Ivory, false, -0.27f, 0.165f, -0.17f, CarZ, -0.12f, 0.18f, -0.2f, 0.15f,
            -0.27f, 0.165f);
        Fig(-0.11f, Ivory, false, 0.18f, 0.12f, 0.27f, 0.15f, 0.31f, 0.115f, 0.22f, 0.1f);
        // The cable from the head down to the floor.
        Fig(0.15f, Holo, false, MedCable);
        // The occluder is built only with the meditation scene. EnterScene destroys it on the next
        // scene change.
        BuildMedOccluder();
    }

    /// <summary>Occluder fan for the astral echo's body, head and cable
    /// socket, just behind the seated figure.</summary>
    private GameObject _medOcc;
    /// <summary>
    /// Builds a filled, double-sided mesh on the story layer with the shared occluder material, at
    /// MedZ + 0.03. It is made from three fans: the body outline, an enlarged head ellipse and a
    /// small rectangle around the cable socket. _medOcc owns the GameObject.
    /// </summary>
    private void BuildMedOccluder()
    {
        GameObject go = new GameObject("MeditationOccluder");
        go.layer = StoryLayer;
        go.transform.SetParent(_world, false);
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Foreground.Occluder;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        List<Vector3> vs = new List<Vector3>();
        List<int> tri = new List<int>();
        float z = MedZ + 0.03f;
        var eyeC = new Vector2(0f, VisorSweepTime);
        var outline = new List<Vector2>(EchoBody);
        // Appends the mirrored right half in reverse, skipping index 0 at the origin. This closes
        // one polygon of 9 + 8 = 17 points.
        for (int i = EchoBody.Length - 1; i >= 1; i--)
        {
            outline.Add(new Vector2(-EchoBody[i].x, EchoBody[i].y));
        }
        Fan(vs, tri, eyeC, outline, z);
        // The head ellipse, slightly oversized.
        int rn = 20;
        var head = new List<Vector2>();
        for (int j = 0; j < rn; j++)
        {
            float ang = j * Mathf.PI * 2f / rn;
            head.Add(new Vector2(EchoHeadRx * 1.05f * Mathf.Cos(ang),
                EchoHeadY + EchoHeadRy * 1.05f * Mathf.Sin(ang)));
        }
        Fan(vs, tri, new Vector2(0f, EchoHeadY), head, z);
        // The cable socket rectangle spans x ±0.06 and y 0.68 to 0.8, fanned from its centre.
        var cables = new List<Vector2>
        {
            new Vector2(-0.06f, 0.68f), new Vector2(0.06f, 0.68f),
            new Vector2(0.06f, 0.8f), new Vector2(-0.06f, 0.8f),
        };
        Fan(vs, tri, new Vector2(0f, 0.74f), cables, z);
        Mesh m = new Mesh();
        m.name = "MeditationOccluder";
        m.SetVertices(vs);
        // All three fans share one vertex list. Fan offsets its indices by the vertex count at the
        // time it is called.
        m.SetTriangles(tri, 0);
        m.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = m;
        _medOcc = go;
    }

    /// <summary>
    /// Adds a centre vertex, then one vertex per outline point. Each outline edge, including the
    /// wrap from last to first through the modulo, becomes a triangle in both windings so it shows
    /// from either side. The fill is correct only when every outline point is visible from c. An
    /// empty outline adds just the centre.
    /// </summary>
    private static void Fan(List<Vector3> v, List<int> tri, Vector2 c,
        List<Vector2> o, float z)
    {
        int ci = v.Count;
        v.Add(new Vector3(c.x, c.y, z));
        foreach (Vector2 p in o)
        {
            v.Add(new Vector3(p.x, p.y, z));
        }
        for (int i = 0; i < o.Count; i++)
        {
            int a = ci + 1 + i, b = ci + 1 + (i + 1) % o.Count;
            tri.Add(ci); tri.Add(a); tri.Add(b);
            tri.Add(ci); tri.Add(b); tri.Add(a);
        }
    }

    /// <summary>The astral double rising off the seated figure's outline:
    /// phase-offset ghost outlines of body and head that swell and fade,
    /// settling onto the figure after the call.</summary>
    private void AstralEcho(float t, float call)
    {
        // lift grows after the call and drives both the fade-out and the shrink back onto the
        // figure.
        float lift = Ez((t - call) / VisorDropTime);
        // Four ghosts, each a quarter cycle apart in phase.
        for (int s = 0; s < 4; s++)
        {
            float ph = Mathf.Repeat(t / 5.2359877f + s * 0.25f, 1f);
            // Alpha rises over the first sixth of the cycle and then decays as (1 − ph)^1.4.
            // Example: ph = 0.5 gives 0.6·0.379 ≈ 0.23 before lift. Faint ghosts below 0.01 are
            // skipped.
            float a = 0.6f * Mathf.Pow(1f - ph, 1.4f) * Mathf.Clamp01(ph * 6f) * (1f - lift);
            if (a < 0.01f)
            {
                continue;
            }
            // The scale starts above 1 and grows with phase. As lift reaches 1 it tends to 1, so
            // the ghosts settle onto the outline. Depth also moves back as the phase grows.
            float rr = Mathf.Lerp(1.08f + ph * CaseY0, 1f, lift);
            float zz = MedZ + 0.05f + ph * 0.25f;
            Color col = Dim(Holo, a);
            // Starting at k = 2 skips the bottom segment from the origin. Each segment is emitted
            // with its mirror.
            for (int k = 2; k < EchoBody.Length; k++)
            {
                Vector2 p0 = EchoBody[k - 1] * rr, p1 = EchoBody[k] * rr;
                L(p0.x, p0.y, zz, p1.x, p1.y, zz, col);
                L(-p0.x, p0.y, zz, -p1.x, p1.y, zz, col);
            }
            // Joins the top point to its mirror across the neck.
            Vector2 eb = EchoBody[EchoBody.Length - 1] * rr;
            L(eb.x, eb.y, zz, -eb.x, eb.y, zz, col);
            // The head ellipse uses 24 segments. Its centre height is scaled by rr as well, so the
            // head rises with the swelling body.
            Vector3 prv = new Vector3(EchoHeadRx * rr, EchoHeadY * rr, zz);
            for (int k = 1; k <= 24; k++)
            {
                float ang = k * Mathf.PI * 2f / 24;
                Vector3 nx = new Vector3(EchoHeadRx * rr * Mathf.Cos(ang),
                    (EchoHeadY + EchoHeadRy * Mathf.Sin(ang)) * rr, zz);
                L(prv, nx, col);
                prv = nx;
            }
        }
    }

    /// <summary>The seated figure's breathing lines, the two swaying robe
    /// hems and the three moving strokes at the front.</summary>
    private void Robe(float t)
    {
        // BrethOf is a sine wave that travels along y, so the breathing lines ripple downward over
        // time.
        float BrethOf(float y) { return 0.012f * Mathf.Sin(t * 2.4f - y * 9f); }
        Color sk = Ivory;
        Color body = Dim(Ivory, 0.5f);
        // brd lifts the shoulders for breathing. eb and bb sway the left and right robe lines at
        // the same rate, with a MedZ phase offset between them.
        float brd = 0.009f * Mathf.Sin(t * 1.2f);
        float eb = 0.015f * Mathf.Sin(t * 1.1f);
        float bb = 0.015f * Mathf.Sin(t * 1.1f + MedZ);
        Fig(0f, sk, true, -0.04f, 0.69f + brd, -0.12f, 0.665f + brd, -0.2f, 0.64f + brd);
        Fig(-0.01f, sk, false, -0.07f, 0.685f + brd, 0f, 0.59f + brd * PalK, 0.07f, 0.685f + brd);
        Fig(0f, sk, false, -0.2f, 0.64f + brd, -0.235f - eb, 0.55f,
            -0.25f - eb * 1.4f, 0.44f, -0.21f - eb * 0.5f, 0.34f, -0.09f, 0.275f);
        Fig(0f, sk, false, CarZ, 0.64f + brd, 0.235f + bb, 0.55f,
            0.25f + bb * 1.4f, 0.44f, 0.21f + bb * 0.5f, 0.34f, 0.09f, 0.275f);
        Fig(-0.02f, body, false, -0.165f, 0.59f, -0.175f - eb * 1.6f, 0.46f,
            -0.09f, 0.31f);
        Fig(-0.02f, body, false, 0.165f, 0.59f, 0.175f + bb * 1.6f, 0.46f,
            0.09f, 0.31f);
        Fig(0f, body, false, -0.17f, 0.6f,
            -0.165f + BrethOf(0.42f), 0.42f,
            -0.18f + BrethOf(0.26f), 0.26f);
        Fig(0f, body, false, 0.17f, 0.6f,
            0.165f - BrethOf(0.42f), 0.42f,
            0.18f - BrethOf(0.26f), 0.26f);
        Fig(-0.012f, body, false, -0.08f, 0.56f + brd,
            -0.09f + BrethOf(0.5f), 0.46f,
            -0.07f, 0.38f);
        Fig(-0.012f, body, false, LogoDim, 0.56f + brd,
            0.09f - BrethOf(0.5f), 0.46f,
            0.07f, 0.38f);
        // Two swaying hem lines.
        for (int k = 0; k < 2; k++)
        {
            Vector3 pr = Vector3.zero;
            // Hem k = 0 is wider and at the figure's depth. Hem k = 1 is narrower and 0.16 nearer
            // the viewer.
            float rad = k == 0 ? 0.62f : 0.5f;
            float off = k == 0 ? 0f : -0.16f;
            for (int i = 0; i <= 14; i++)
            {
                float x = -rad + i * 2f * rad / 14;
                // An inverted V with its apex at BayZ or VisorRim and slope EchoHeadRy, floored at
                // 0, plus a travelling ripple. The outer Max keeps each point 0.004 above the
                // floor.
                float yy = Mathf.Max(0f, (k == 0 ? BayZ : VisorRim) - EchoHeadRy * Mathf.Abs(x)) + 0.018f * Mathf.Sin(x * 9f + t * (k == 0 ? 2.6f : 3.1f) + k);
                Vector3 p = new Vector3(x, Mathf.Max(0.004f, yy), MedZ + off);
                if (i > 0)
                {
                    L(pr, p, k == 0 ? body : Dim(Ivory, VisorSweepTime));
                }
                pr = p;
            }
        }
        // Three strokes spaced VisorRim apart from x = 0.09, each swinging with its own phase
        // offset of 1.1.
        for (int b = 0; b < 3; b++)
        {
            float sx = 0.09f + b * VisorRim;
            float ph = t * 3f + b * 1.1f * 1f;
            float wx = Mathf.Sin(ph) * 0.03f;
            float wb = Mathf.Sin(ph - 0.8f) * BayZ;
            Fig(-0.015f, body, false, sx, 0.36f, sx + 0.03f + wx, 0.27f,
                sx + BayZ + wb, 0.16f, sx + 0.06f + wb * MedZ, EchoHeadRx);
        }
    }

    /// <summary>
    /// Deterministic hash of three integers into [0, 1). The multiplications wrap in C#'s default
    /// unchecked context. The low 24 bits divided by 2^24 give the fraction. The same inputs give
    /// the same column properties on every frame.
    /// </summary>
    private static float Hash01(int x, int y, int z)
    {
        int h = x * 73856093 ^ y * 19349663 ^ z * 83492791;
        h = (h ^ (int)((uint)h >> 13)) * 1540483477;
        return ((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>Falling glyph trails inside the window arc, faster after
    /// the call.</summary>
    private void BitRain(float t, float call)
    {
        // The rain plane at 2.27 lies in front of the window slats at 2.31. Fall speed goes from
        // 1× to 2.6× after the call.
        float z = 2.27f;
        float speed = 1f + 1.6f * Ez((t - call) / 0.6f);
        int col = 0;
        // The left side is walked first, then the right. col numbers every column across both
        // sides, so each gets its own hash inputs.
        for (int side = -1; side <= 1; side += 2)
        {
            float off = 0.42f;
            while (off < 1.62f)
            {
                float x = side * off;
                // top is the arc's height at x minus LogoDim. Columns whose top is 0.38 or less
                // are too short and are skipped.
                float top = Mathf.Sqrt(Mathf.Max(0f, 3.0276f - x * x)) - LogoDim;
                if (top > 0.38f)
                {
                    // Trail length is 5 to 10 glyphs. Speed and start offset come from the
                    // column's hash, so columns fall out of step.
                    int n = 5 + (int)(Hash01(col, 0, 1) * 6f);
                    float v = (0.1f + 0.12f * Hash01(col, 0, 2)) * speed;
                    // span adds the trail length to the column height, so the whole trail leaves
                    // the bottom before the head wraps. Example: top 1.2 and n = 6 give span = 1.2
                    // − 0.18 + 0.372 = 1.392.
                    float span = top - RainY0 + n * RainStep;
                    float pos = t * v + Hash01(col, 0, 3) * span;
                    // cycle counts completed falls. Feeding it to the glyph hash changes the
                    // shapes on each fall.
                    int cycle = Mathf.FloorToInt(pos / span);
                    float head = RainY0 + Mathf.Repeat(pos, span);
                    for (int k = 0; k < n; k++)
                    {
                        float y = head - k * RainStep;
                        if (y < RainY0 || y > top)
                        {
                            continue;
                        }
                        // Glyphs fade within 0.15 of the top and 0.1 of the bottom. The head glyph
                        // is a brightened ivory, and the tail is gold that dims with k.
                        float fade = Mathf.Clamp01((top - y) / 0.15f) * Mathf.Clamp01((y - RainY0) / 0.1f);
                        Color c = k == 0
                            ? new Color(Ivory.r * 1.3f, Ivory.g * 1.3f, Ivory.b * 1.3f, CaseY0 * fade)
                            : Dim(Gold, (0.75f - 0.6f * k / n) * fade);
                        // The hash picks the glyph shape for this column, fall and trail slot: a
                        // vertical dash or a small plus.
                        if (Hash01(col, cycle, k) < 0.5f)
                        {
                            L(x, y - 0.016f, z, x, y + 0.016f, z, c);
                        }
                        else
                        {
                            L(x - 0.005f, y, z, x + 0.005f, y, z, c);
                            L(x, y - 0.005f, z, x, y + 0.005f, z, c);
                        }
                    }
                }
                off += VisorGlassStep;
                col++;
            }
        }
    }

    /// <summary>Scene 0: the seated figure meditates under the glyph rain,
    /// then the camera cuts to the face whose eye opens; the summons is
    /// spoken and blinks on screen.</summary>
    private void FrameMeditation(float t, float dur)
    {
        // beat is a quarter bar. The summons comes at beat 7 and the wake cut at beat 8. Example:
        // BarSeconds 2 gives call 3.5 s, wake 4 s, scene length 6 s.
        float beat = _dir.BarSeconds * 0.25f;
        float wake = 8f * beat;
        float call = 7f * beat;
        _m = _dyn;
        // The eye starts opening 0.35 s after the wake. flash peaks 0.6 s after the wake and falls
        // away over the next 0.6 s.
        float open = Ez((t - (wake + 0.35f)) / 0.55f);
        float flash = open > 0f
            ? Mathf.Clamp01(1f - (t - (wake + 0.6f)) / 0.6f) * Mathf.Clamp01(open * 3f)
            : 0f;
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 1.6f);
        // Before the wake: the chamber, the swaying camera, the breathing figure, the rain, the
        // echo, the closed face and a pulsing ring.
        if (t < wake)
        {
            _static.Tint = Color.white;
            float k = Ez(t / wake);
            SetCam(Mathf.Sin(t * 0.25f) * 0.03f, 0.6f, VisorSweepTime + 0.1f * k,
                -Mathf.Sin(t * 0.25f) * 0.012f, -0.1f);
            Robe(t);
            BitRain(t, call);
            AstralEcho(t, call);
            PilotFace.Draw(_dyn, new Vector2(0f, MedNose), MedFs, 1.28f, PilotFace.Expr.Closed,
                PilotFace.Damage.Intact, Ivory, Red, true);
            RingZ(0.0378f, 0.88672f, 1.27f, 0.00648f, Dim(Holo, 0.5f + 0.5f * pulse), 10);
            // A gold pulse travelling down the cable.
            int segs = MedCable.Length / 2 - 1;
            float pos = Mathf.Repeat(t * VisorSweepTime, 1f) * segs;
            int seg = Mathf.Min(segs - 1, Mathf.FloorToInt(pos));
            float frac = pos - seg;
            Vector3 p0 = new Vector3(MedCable[seg * 2], MedCable[seg * 2 + 1], MedZ + 0.15f);
            Vector3 p1 = new Vector3(MedCable[seg * 2 + 2], MedCable[seg * 2 + 3], MedZ + 0.15f);
            Vector3 p = Vector3.Lerp(p0, p1, frac);
            L(p, p + (p1 - p0) * 0.15f, Gold);
        }
        else
        {
            // After the wake the chamber's static mesh is made transparent. The camera jumps to a
            // distant point where only the face and its eye rings are drawn, and the face grows
            // 12% over the rest of the scene.
            _static.Tint = new Color(1f, 1f, 1f, 0f);
            float k = Ez((t - wake) / (dur - wake));
            Vector3 eye = new Vector3(0f, 50f, -100f);
            SetCam(eye.x, eye.y, eye.z, 0f, 0f);
            float scale = 0.021f * (1f + 0.12f * k);
            float fz = eye.z + PalScale;
            Vector2 fc = new Vector2(eye.x + 12f * scale, eye.y - 34f * scale);
            PilotFace.EyeOpen = open;
            PilotFace.Draw(_dyn, fc, scale, fz, PilotFace.Expr.Opening,
                PilotFace.Damage.Intact, Ivory, Red, true);
            // The eye ring sits at a fixed offset from the face centre in face units times scale.
            // It widens with flash, and a second expanding ring fades as flash drops.
            float ex = fc.x + 35f * scale;
            float ey = fc.y + 34f * scale;
            RingZ(ex, ey, fz - 0.01f, (6f + 4f * flash) * scale,
                Dim(Holo, open > 0f ? 1f : 0.5f + 0.5f * pulse), 16);
            if (flash > 0f)
            {
                RingZ(ex, ey, fz - 0.01f, (11f + 12f * (1f - flash)) * scale,
                    Dim(Holo, flash * 0.7f), 20);
            }
        }
        // The line is spoken once, guarded by _said. The text blinks on a half-second cycle and is
        // visible while the repeat value is below MedZ. With MedZ 1.3 that is 0.325 s of each 0.5
        // s.
        if (t > call)
        {
            if (!_said)
            {
                _said = true;
                RobotVoice.Say("THE COUNCIL SUMMONS YOU", false);
            }
            if (Mathf.Repeat((t - call) * 4f, 2f) < MedZ)
            {
                string msg = "THE COUNCIL SUMMONS YOU";
                // Text size follows _hh. The gold frame pads the measured text width by _hh·BayZ
                // on each side.
                float sz = _hh * 0.042f;
                float w = VectorFont.Measure(msg, sz, sz * 0.45f);
                RectOv(-w * 0.5f - _hh * BayZ, _hh * 0.72f, w * 0.5f + _hh * BayZ, _hh * 0.88f, Gold);
                TextOv(msg, -w * 0.5f, _hh * 0.76f, sz, Gold);
            }
        }
    }

    // ----- Scene 2: the Council Bar ----------------------------------------

    // Rune glyphs on the niche arc: strokes x0,y0,x1,y1 in the unit square.
    private static readonly float[][] Runes =
    {
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 0.62f, 0.9f, 1, 0.1f, 0.32f, 0.9f, 0.72f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.9f, 0 },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 0.72f, 0.8f, 0.5f, 0.8f, 0.5f, 0.1f, 0.28f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.8f, 0.75f, 0.1f, 0.75f, 0.8f, 0.5f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.8f, 0.75f, 0.8f, 0.75f, 0.1f, 0.5f,
            0.1f, 0.5f, 0.8f, 0 },
        new float[] { 0.8f, 1, 0.1f, 0.5f, 0.1f, 0.5f, 0.8f, 0 },
        new float[] { 0, 0, 1, 1, 0, 1, 1, 0 },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.8f, 0.8f, 0.8f, 0.8f, 0.1f, 0.6f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.9f, 0, 0.9f, 1, 0.1f, 0.75f, 0.9f, 0.35f },
        new float[] { 0.5f, 0, 0.5f, 1, 0.2f, 0.65f, 0.8f, 0.45f },
        new float[] { 0.5f, 0, 0.5f, 1 },
        new float[] { 0.5f, 1, 0.1f, 0.72f, 0.1f, 0.72f, 0.5f, 0.45f, 0.5f, 0.55f,
            0.9f, 0.28f, 0.9f, 0.28f, 0.5f, 0 },
        new float[] { 0.5f, 0, 0.5f, 1, 0.5f, 1, 0.85f, 0.88f, 0.5f, 0, 0.15f, 0.12f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.5f, 0.75f, 0.5f, 0.75f, 0.9f, 1,
            0.1f, 0, 0.5f, 0.25f, 0.5f, 0.25f, 0.9f, 0 },
        new float[] { 0.5f, 0, 0.5f, 1, 0.5f, 0.6f, 0.1f, 1, 0.5f, 0.6f, 0.9f, 1 },
        new float[] { 0.9f, 1, 0.1f, 0.6f, 0.1f, 0.6f, 0.9f, 0.4f, 0.9f, 0.4f, 0.1f, 0 },
        new float[] { 0.5f, 0, 0.5f, 1, 0.5f, 1, 0.1f, 0.65f, 0.5f, 1, 0.9f, 0.65f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.8f, 0.75f, 0.8f, 0.75f, 0.1f, 0.5f,
            0.1f, 0.5f, 0.8f, 0.25f, 0.8f, 0.25f, 0.1f, 0 },
        new float[] { 0.1f, 0, 0.1f, 1, 0.9f, 0, 0.9f, 1, 0.1f, 1, 0.5f, 0.6f,
            0.5f, 0.6f, 0.9f, 1 },
        new float[] { 0.1f, 0, 0.1f, 1, 0.9f, 0, 0.9f, 1, 0.1f, 1, 0.9f, 0.6f,
            0.9f, 1, 0.1f, 0.6f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.1f, 1, 0.8f, 0.7f },
        new float[] { 0.5f, 0.75f, 0.9f, 0.5f, 0.9f, 0.5f, 0.5f, 0.25f, 0.5f, 0.25f,
            0.1f, 0.5f, 0.1f, 0.5f, 0.5f, 0.75f },
        new float[] { 0.1f, 0, 0.1f, 1, 0.9f, 0, 0.9f, 1, 0.1f, 1, 0.9f, 0,
            0.1f, 0, 0.9f, 1 },
        new float[] { 0.5f, 1, 0.85f, 0.62f, 0.85f, 0.62f, 0.5f, 0.25f, 0.5f, 0.25f,
            0.15f, 0.62f, 0.15f, 0.62f, 0.5f, 1, 0.32f, 0.43f, 0.85f, 0, 0.68f, 0.43f,
            0.15f, 0 },
    };

    // The cable from the seated figure's head to the floor (x, y pairs).
    private static readonly float[] MedCable =
    {
        -0.02f, 0.8f, -0.04f, 0.66f, -0.2f, 0.52f, -0.27f, 0.4f, -0.34f, 0.2f,
        -0.5f, 0.02f, -1.6f, 0.02f
    };

    // Right half of the astral echo's body outline (mirrored in x).
    private static readonly Vector2[] EchoBody =
    {
        new Vector2(0f, 0f), new Vector2(0.62f, 0f), new Vector2(0.62f, 0.03f),
        new Vector2(0.5f, 0.09f), new Vector2(0.44f, 0.15f), new Vector2(0.24f, 0.3f),
        new Vector2(0.25f, 0.44f), new Vector2(0.2f, 0.645f), new Vector2(0.045f, 0.7f),
    };

    /// <summary>
    /// Typed in the dialogue panel before the choices. BarReply replaces it from 3.6 s.
    /// </summary>
    private const string BarLine = "VALKYR LOST TWICE. THEIR BANNER FELL AT DAWN.";

    private const string BarReply = "THE COUNCIL. LOSE TONIGHT AND YOURS IS NEXT.";

    /// <summary>
    /// Only the first choice is ever highlighted. The code reads no input here.
    /// </summary>
    private static readonly string[] BarChoices =
    {
        "WHO GAVE THE ORDER?", "NOT MY CONCERN", "DISMISS",
    };

    /// <summary>Council hall: a ringed wall with pillars, three bench tiers,
    /// nine arches (the middle one gold) with three seated councillors,
    /// floor and gallery rings, two banners around the crest and the
    /// counselor in front.</summary>
    private void BuildBar()
    {
        // A wall ring of radius 9 at the floor and at height 6.
        Color red = Dim(Warm, 0.85f);
        Color red2 = Dim(Warm, 0.25f);
        float zR = CouncilZ;
        ArcH(0f, 0f, zR, 9f, 0f, Mathf.PI * 2f, red, 36);
        ArcH(0f, 6f, zR, 9f, 0f, Mathf.PI * 2f, red2, 36);
        // 18 pillars at 20° steps. Those with sin a < −0.6, at 220° through 320°, are skipped,
        // which leaves 12 pillars.
        for (int i = 0; i < 18; i++)
        {
            float a = i * Mathf.PI / 9f;
            float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
            if (sa >= -0.6f)
            {
                L(9f * ca, 0f, zR + 9f * sa, 9f * ca, 6f, zR + 9f * sa, red2);
            }
        }
        // Bench tiers across the back of the hall.
        float a0 = Mathf.PI * 0.15f, a1 = Mathf.PI * 0.85f;
        float[] tierR = { 6.4f, 7.4f, WinY1 };
        float[] tierY = { 0.5f, 1f, PalScale };
        for (int k = 0; k < 3; k++)
        {
            ArcH(0f, tierY[k], zR, tierR[k], a0, a1, red, 24);
            ArcH(0f, tierY[k] - 0.5f, zR, tierR[k], a0, a1, red2, 24);
        }
        // Nine arches along the wall; the middle one gold.
        for (int i = 0; i < 9; i++)
        {
            // Nine arches from 0.2π to 0.8π, 0.075π apart. Arch 4 falls at 0.5π, straight down +z,
            // and is drawn gold. o is the tangent half-width of 0.35.
            float a = Mathf.PI * 0.2f + i * 0.6f * Mathf.PI / 8f;
            Vector3 n = new Vector3(8.3f * Mathf.Cos(a), PalScale, zR + 8.3f * Mathf.Sin(a));
            Vector3 o = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.35f;
            Color c = i == 4 ? Gold : red;
            L(n - o, n - o + Vector3.up * 2.2f, c);
            L(n - o + Vector3.up * 2.2f, n + Vector3.up * 2.6f, c);
            L(n + Vector3.up * 2.6f, n + o + Vector3.up * 2.2f, c);
            L(n + o + Vector3.up * 2.2f, n + o, c);
            L(n - o + Vector3.up * 0.5f, n + o + Vector3.up * 0.5f, c);
        }
        // Councillors in front of three of the arches.
        foreach (int s in new[] { 1, 3, 6 })
        {
            // Councillors stand at radius 7.6, slightly in front of arches 1, 3 and 6 at radius
            // 8.3.
            float a = Mathf.PI * 0.2f + s * 0.6f * Mathf.PI / 8f;
            Robe(7.6f * Mathf.Cos(a), 1f, zR + 7.6f * Mathf.Sin(a), Dim(Warm, 0.35f), false);
        }
        // Floor rings, the central dais and the gallery above.
        ArcH(0f, 0.01f, zR, 2.6f, 0f, Mathf.PI * 2f, red2, 24);
        ArcH(0f, 0.01f, zR, 4.6f, 0f, Mathf.PI * 2f, red2, 32);
        ArcH(0f, 0.9f, zR, PalK, 0f, Mathf.PI * 2f, Gold, 24);
        ArcH(0f, 0f, zR, 1.4f, 0f, Mathf.PI * 2f, red, 20);
        ArcH(0f, 5.2f, zR, 2.4f, 0f, Mathf.PI * 2f, Holo, 24);
        ArcH(0f, 5f, zR, 1.4f, 0f, Mathf.PI * 2f, red2, 16);
        Banner(new Vector3(-2.2f, 6f, zR + 8.9f), Vector3.right, 3.2f, 1.1f, Crimson);
        Banner(new Vector3(2.2f, 6f, zR + 8.9f), Vector3.right, 3.2f, 1.1f, Crimson);
        Crest(new Vector3(0f, 4.4f, zR + 8.95f), Vector3.right, 0.8f, Gold);
        // The counselor stands near the centre, turned 22°, in the full counselor form.
        Robe(2.4f, 0f, zR - 0.6f, Gold, true, 22f);
    }

    /// <summary>Council Bar: a slow dolly into the hall, then the
    /// counselor's dialogue panel types the line, offers the choices and
    /// types the reply.</summary>
    private void FrameBar(float t, float dur)
    {
        // Dolly from z −0.5 to 5.8 while x slides from −0.6 to 0.6. The pitch term eases from 0.04
        // to 0.46 between 13% and 58% of the scene.
        float k = Ez(t / dur);
        SetCam(Mathf.Lerp(-0.6f, 0.6f, k), 1.7f, -0.5f + 6.3f * k,
            0.04f + 0.42f * Ez((t - 0.13f * dur) / (0.45f * dur)),
            Mathf.Lerp(0.06f, -0.06f, k));
        _m = _dyn;
        // A slowly turning figure-eight over the dais with a marker riding it.
        {
            Vector3 pp = new Vector3(0f, MedZ, CouncilZ);
            // The figure-eight rotates by VisorDropTime radians per second. The marker steps
            // through its 24 points at 3 per second, and winR keeps the point at that index.
            float bs = t * VisorDropTime;
            float co = Mathf.Cos(bs), si = Mathf.Sin(bs);
            Vector3 prE = Vector3.zero, winR = Vector3.zero;
            int wi = Mathf.FloorToInt(Mathf.Repeat(t * 3f, 24f));
            for (int i = 0; i <= 24; i++)
            {
                float ang = i / 24f * 2f * Mathf.PI;
                float lx = Mathf.Cos(ang) * 1.3f + Mathf.Sin(2f * ang) * 0.35f;
                float lz = Mathf.Sin(ang) * 0.75f;
                Vector3 q = pp + new Vector3(lx * co - lz * si, 0f, lx * si + lz * co);
                if (i > 0)
                {
                    L(prE, q, Holo);
                }
                if (i == wi)
                {
                    winR = q;
                }
                prE = q;
            }
            L(winR, winR + Vector3.up * 0.15f, Gold);
        }
        // The dialogue panel opens 0.35 s into the scene.
        if (t < 0.35f)
        {
            return;
        }
        // The hall dims behind the dialogue.
        _static.Tint = new Color(1f, 1f, 1f, 0.5f);
        _dyn.Tint = new Color(1f, 1f, 1f, 0.6f);
        float px0 = -_hw * 0.8f, px1 = _hw * 0.8f;
        // The panel spans 80% of the half-width on each side, from −_hh·CaseY0 up to −0.52·_hh.
        // The portrait square takes 80% of the panel height.
        float y0 = -_hh * CaseY0, y1 = -_hh * 0.52f;
        PanelOv(px0, y0, px1, y1, Gold);
        float psz = (y1 - y0) * 0.8f;
        float ppx = px0 + _hh * 0.04f;
        float ppy = y0 + (y1 - y0) * 0.1f;
        RectOv(ppx, ppy, ppx + psz, ppy + psz, Dim(Gold, 0.5f));
        PortraitOv(ppx + psz * 0.5f, ppy, psz);
        float tx = ppx + psz + _hh * 0.06f;
        float tsz = _hh * 0.032f;
        TextOv("COUNSELOR HALDAN", tx, y1 - _hh * 0.1f, tsz, Gold);
        // The line types from 0.55 s and the reply from 3.6 s, at 32 characters per second.
        // Example: t = 1.55 shows 32 characters of BarLine.
        bool choose = t > 3.6f;
        string line = choose ? BarReply : BarLine;
        int kline = Mathf.Clamp(Mathf.FloorToInt((t - (choose ? 3.6f : 0.55f))
            * 32), 0, line.Length);
        // The 1000 offset keeps reply counts distinct from line counts, so the switch registers as
        // a change. At most one click plays per frame, only after the first frame, and none for a
        // space.
        int key = (choose ? 1000 : 0) + kline;
        if (key != _typed)
        {
            if (_typed >= 0 && kline > 0 && _sfx != null && line[kline - 1] != ' ')
            {
                _sfx.Click(0.18f, 1.7f);
            }
            _typed = key;
        }
        string shown = line.Substring(0, kline);
        // While typing, a trailing dash blinks with a one-third-second period.
        if (kline < line.Length && Mathf.Repeat(t * 6f, 2f) < 1f)
        {
            shown += "-";
        }
        TextOv(shown, tx, y1 - _hh * 0.21f, tsz * 1.05f, Warm);
        // The choices, the first one selected with a blinking cursor.
        if (!choose && t > NicheZ)
        {
            float cx = tx;
            for (int i = 0; i < BarChoices.Length; i++)
            {
                bool sel = i == 0;
                bool cur = sel && t > 3.2f && Mathf.Repeat(t * CouncilZ, 2f) < 1f;
                Color c = sel ? Gold : Dim(Warm, 0.55f);
                if (cur) { c.a = 0.25f; }
                string s2 = (sel ? "> " : "  ") + BarChoices[i];
                TextOv(s2, cx, y0 + _hh * 0.07f, tsz, c);
                cx += VectorFont.Measure(s2, tsz, tsz * 0.45f) + _hh * 0.1f;
            }
            // One select blip as the cursor lands, never looped.
            if (t > 3.2f && !_chosen)
            {
                _chosen = true;
                if (_sfx != null)
                {
                    _sfx.Beep(700f, 1100f, LogoDim, 1f, VisorSweepTime);
                }
            }
        }
    }

    // ----- Hangar -----------------------------------------------------------

    private void EnsureHangar()
    {
        // _cityS doubles as the built flag. The dock scene reuses what the lobby built.
        if (_cityS != null)
        {
            return;
        }
        _hallMat = HallMaterial(_game.beamMaterial);
        // The static mesh is switched to the hall material, so hangar statics share the look of
        // the live hangar meshes.
        _static.GetComponent<MeshRenderer>().sharedMaterial = _hallMat;
        _bgS = BeamMesh.Create("StoryHallLive", _world, _hallMat);
        _cityS = BeamMesh.Create("StoryCityStatic", _world, _hallMat);
        _cityD = BeamMesh.Create("StoryCityLife", _world, _hallMat);
        _mirS = BeamMesh.Create("StoryMirrorStatic", _world, MirrorMaterial(_game.beamMaterial));
        _mirD = BeamMesh.Create("StoryMirrorLive", _world, MirrorMaterial(_game.beamMaterial));
        BuildWallOccluder(_world, StoryLayer);
        CreateCase(_world, StoryLayer);
        // The far clip is saved and raised to at least 1400. ReleaseHangar restores it.
        _savedFar = _cam.farClipPlane;
        _cam.farClipPlane = Mathf.Max(_savedFar, 1400f);
        BuildCity();
    }

    /// <summary>
    /// Undoes EnsureHangar: restores the far clip, frees the wall occluder mesh, the mirror and
    /// case resources and the hall material. It returns early when nothing is built, so repeated
    /// calls from Finish and OnDestroy do no harm.
    /// </summary>
    private void ReleaseHangar()
    {
        if (_cityS == null)
        {
            return; // already released
        }
        if (_cam != null)
        {
            _cam.farClipPlane = _savedFar;
        }
        // Release the wall occluder's mesh.
        if (_wallOcc != null)
        {
            Object.Destroy(_wallOcc.GetComponent<MeshFilter>().sharedMesh);
        }

        // Nulling _cityS marks the hangar as released for the next EnsureHangar and ReleaseHangar
        // calls.
        _cityS = _cityD = _mirS = _mirD = _bgS = null;
        ReleaseMirrorMaterial();
        ReleaseCase();
        if (_hallMat != null)
        {
            Object.Destroy(_hallMat);
        }
        _hallMat = null;
    }

    // Live hangar effects: steam, vegvisir, console, the logo fading in,
    // the medallion, the back crest and the bay door lights.
    private void HangarLive(float t, int stage)
    {
        HangarFx(t, SignZ, false, SignY, 35f);
        Steam(t);
        VegvisirFx(t);
        ConsoleFx(t, 0f, false, null);
        // The logo shows in the dock, or once a tour has been seen and ended.
        _tourSeen |= _dir.TourActive;
        // The logo shows in the dock, or in the lobby once a tour has run and ended. The medallion
        // target is set only in the dock.
        bool logoOn = _scene >= 3 || (_tourSeen && !_dir.TourActive);
        bool medOn = _scene >= 3;
        // _logoK changes by at most Time.deltaTime/0.6 per frame, so the fade runs at the same
        // speed at any frame rate.
        _logoK = Mathf.MoveTowards(_logoK, LogoTarget(logoOn, medOn),
            Time.deltaTime / 0.6f);
        DrawLogo(99f, _logoK);
        DrawMedallion(t, _game.stages, stage, _logoK);
        BackCrest(_logoK);
        BayDoorLights(t);
    }

    private void BuildLobby()
    {
        // Must run before BuildHangarHall, because it swaps the static mesh's material and creates
        // the hangar meshes.
        EnsureHangar();
        BuildHangarHall();
        MirrorStatic(_static);
    }

    private void FrameLobby(float t, float dur)
    {
        // The camera orbits the carousel axis. Its distance shrinks from 6.2 to 3.2, its angle
        // moves from −0.3 to 0.15 rad and its height offset goes from BayZ to −0.1.
        Vector3 pod = PedPos + new Vector3(0f, PalK, 0f); // carousel axis
        float k = Ez(t / dur);
        float decay = Mathf.Lerp(6.2f, 3.2f, k);
        float ang = Mathf.Lerp(-0.3f, 0.15f, k);
        Vector3 o = pod + new Vector3(Mathf.Sin(ang) * decay,
            Mathf.Lerp(BayZ, -0.1f, k),
            -Mathf.Cos(ang) * decay);
        // The gaze aims just beside the pedestal.
        Vector3 right = Vector3.Cross(Vector3.up, (pod - o).normalized);
        // The gaze targets a point 1.45 to the right of the pedestal. Yaw is atan2(x, z) and pitch
        // is atan2(y, horizontal length).
        Vector3 gz = pod + right * 1.45f - o;
        SetCam(o.x, o.y, o.z, Mathf.Atan2(gz.x, gz.z),
            Mathf.Atan2(gz.y, new Vector2(gz.x, gz.z).magnitude));
        // _m is pointed at _bgS for the hangar emitters and at _dyn for the case, carousel and
        // ship.
        _m = _bgS;
        HangarLive(t, -1);
        NeuralDock(t, true, 2.6f, true);
        PedestalBase(PedPos);
        TableBase(1f);
        _m = _dyn;
        GlassCase();
        MissionCarousel(t, _game.stages, Mathf.Max(0, _game.SongStageIndex), 0.6f,
            null, null, false, 1f);
        // The vehicle index is clamped to 0–8. The panorama view is used whenever no tour is
        // active.
        int sv = Mathf.Clamp(_dir.TourVehicle, 0, 8);
        bool pano = !_dir.TourActive;
        ShipDisplay(PedPos, sv, t,
            pano, 1f, null, 1f);
    }

    // ----- Scene 3: the neural dock -----------------------------------------

    /// <summary>The pilot's seat in front of the neural dock, at eye
    /// height.</summary>
    private static Vector3 Seat { get { return new Vector3(DockPos.x, 1.1f, DockPos.z - 0.75f); } }

    /// <summary>
    /// Builds the hangar hall as in the lobby, plus the seat's two arm rests, each a rail with a
    /// small pad on top.
    /// </summary>
    private void BuildDock()
    {
        EnsureHangar();
        BuildHangarHall();
        _a = Dim(Steel, 0.6f);
        _b = Dim(Gold, 0.55f);
        // The seat's arm rests.
        Vector3 floor = Seat - new Vector3(0f, 1.1f, 0f);
        for (int side = -1; side <= 1; side += 2)
        {
            L(floor + new Vector3(side * 0.42f, 0.78f, -0.3f),
                floor + new Vector3(side * 0.42f, 0.78f, 0.5f), _a);
            L(floor + new Vector3(side * 0.42f, 0.78f, 0.5f),
                floor + new Vector3(side * 0.42f, CarZ, 0.55f), _a);
            RectH(floor.x + side * 0.36f, floor.x + side * 0.48f, 0.79f,
                floor.z + 0.25f, floor.z + 0.45f, _b);
        }
        MirrorStatic(_static);
    }

    private void FrameDock(float t, float dur)
    {
        // a is one beat, a quarter bar. Example: BarSeconds 2 gives clamps at 2.0, 2.5 and 3.0 s,
        // the ready point at 3.35 s and the quiet time at 5.4 s of a 6 s scene.
        float a = _dir.BarSeconds * 0.25f;
        Vector3 seat = Seat;
        // The camera sits at the seat. Its pitch eases from 0.8 to 0 between 7% and 52% of the
        // scene.
        SetCam(seat.x, seat.y, seat.z, 0f, 0.8f - 0.8f * Ez((t - 0.07f * dur) / (0.45f * dur)));
        _m = _bgS;
        // The medallion gets the song's stage index only after 6.7 beats, and −1 before that.
        HangarLive(t, t > 6.7f * a ? _game.SongStageIndex : -1);
        NeuralDock(t, true, MedY - 0.85f * Ez(t / (WinZ0 * a)), false);
        PedestalBase(PedPos);
        TableBase(1f);
        _m = _dyn;
        GlassCase();
        MissionCarousel(t, _game.stages, Mathf.Max(0, _game.SongStageIndex), 0.6f,
            null, null, true, 1f);
        // The three neural clamps close one per beat.
        int vs = -1;
        // Clamps close at beats 4, 5 and 6, and vs is the highest one reached. A change plays one
        // stab, so each clamp sounds once.
        for (int i = 0; i < 3; i++)
        {
            if (t >= (4 + i) * a)
            {
                vs = i;
            }
        }
        if (vs != _clamp)
        {
            _clamp = vs;
            if (vs >= 0 && _sfx != null)
            {
                _sfx.Stab(55f, 0.35f, 0.25f);
            }
        }
        // A short red flash on each clamp.
        if (vs >= 0 && t < (4 + vs) * a + 0.12f)
        {
            RectOv(-_hw * 0.97f, -_hh * CaseY0, _hw * 0.97f, _hh * CaseY0, Red);
        }
        float col = _hh * VisorRim;
        if (vs >= 0 && t < 6.7f * a)
        {
            // The panel is sized for the "3/3" text, so its width stays fixed while the count
            // changes.
            TagPanel("NEURAL CLAMP 3/3", -_hh * 0.82f, col, Dim(Gold, 0.5f));
            TextC("NEURAL CLAMP " + (vs + 1) + "/3", -_hh * 0.82f, col, _b);
        }
        float wz = WinZ0 * a;
        // Visor stage 0 lasts until WinZ0 beats, stage 1 lasts VisorDropTime seconds after that,
        // and stage 2 follows. Each change plays its sound once.
        int vstep = t < wz ? 0 : t < wz + VisorDropTime ? 1 : 2;
        if (vstep != _visorStep)
        {
            _visorStep = vstep;
            if (_sfx != null && vstep == 1)
            {
                _sfx.Phaser(1400f, 380f, VisorDropTime, 1f, MirrorK, 11f);
            }
            else if (_sfx != null && vstep == 2)
            {
                _sfx.Click(VisorDropTime, 1.6f);
            }
        }
        // The visor drops, fading out at the end.
        float vt = t - wz;
        // Visor alpha starts fading 0.6 s before the scene end over 0.45 s, and never drops below
        // 0.35.
        Visor(vt, Mathf.Max(1f - Mathf.Clamp01((t - (dur - 0.6f)) / 0.45f), 0.35f));
        float rdT = 6.7f * a;
        float quietT = dur - 0.6f;
        // The line is spoken once, and only between the ready point and the quiet time.
        if (t > rdT && t < quietT && !_said)
        {
            _said = true;
            RobotVoice.Say("NEURAL LINK ESTABLISHED", false);
        }
        // The HUD face, ECG and neural readout appear half a beat after the ready point.
        if (t > rdT + a * 0.5f) // computes its own dt from Time.deltaTime
        {
            _face.Tick(Time.deltaTime, 72f);
            Vector2 oc;
            float mc;
            PilotFace.HudLayout(_hh, _hw, out oc, out mc);
            PilotFace.Draw(_ov, oc, mc, 2f, PilotFace.Expr.Neutral,
                PilotFace.Damage.Intact, FaceCol, new Color(1f, 0.25f, CarZ, CaseY0), false);
            _face.DrawEcg(_ov, _hw * 0.45f, oc.x - 185f * mc, -_hh * 0.7f, _hh * 0.045f, 2f,
                new Color(1f, 1f, 1f, 0.7f));
            float tsz = _hh * 0.026f;
            VectorFont.Draw(_ov, "NEURAL 100%", _hw * 0.45f, -_hh * 0.615f,
                2f, tsz, _hh * 0.04f, tsz * 0.45f, new Color(1f, 1f, 1f, 0.75f));
        }

        // At the end the whole hangar fades and the sync word blinks.
        if (t > quietT)
        {
            // Every mesh fades to zero over 0.45 s from the quiet time. The sync word blinks with
            // a one-third-second period.
            float fl = 1f - Mathf.Clamp01((t - quietT) / 0.45f);
            _static.Tint = new Color(1f, 1f, 1f, fl);
            _dyn.Tint = new Color(1f, 1f, 1f, fl);
            if (_cityS != null)
            {
                _cityS.Tint = new Color(1f, 1f, 1f, fl);
                _cityD.Tint = new Color(1f, 1f, 1f, fl);
                _mirS.Tint = new Color(1f, 1f, 1f, fl);
                _mirD.Tint = new Color(1f, 1f, 1f, fl);
                _bgS.Tint = new Color(1f, 1f, 1f, fl);
            }
            if (Mathf.Repeat(t * 6f, 2f) < MedZ)
            {
                string word = "NEURAL SYNC";
                float sz = _hh * 0.07f;
                TextOv(word, -VectorFont.Measure(word, sz, sz * 0.45f) * 0.5f,
                    _hh * BayZ, sz, _b);
            }
        }
    }

    /// <summary>
    /// Open box outline: floor and ceiling edges along both sides and across the back, plus the two
    /// back verticals. The front at z = 0 is left open.
    /// </summary>
    private void Room(float x0, float x1, float h, float z1, Color c)
    {
        for (int i = 0; i < 2; i++)
        {
            float y = i == 0 ? 0f : h;
            L(x0, y, 0f, x0, y, z1, c);
            L(x1, y, 0f, x1, y, z1, c);
            L(x0, y, z1, x1, y, z1, c);
        }
        L(x0, 0f, z1, x0, h, z1, c);
        L(x1, 0f, z1, x1, h, z1, c);
    }

    /// <summary>Counselor portrait on the overlay: the mask head and the
    /// shoulder line.</summary>
    private void PortraitOv(float cx, float y0, float h)
    {
        // _m is saved and pointed at _ov so Mask goes to the overlay. It is put back before
        // returning.
        BeamMesh save = _m;
        _m = _ov;
        Vector3 p = new Vector3(cx, y0 + h * 0.5f, 2f);
        Mask(p, Vector3.right, Vector3.up, h * 1.25f, Gold, Holo);
        float s = h * 1.25f;
        // Shoulder line in three segments added straight to the overlay at the portrait's depth of
        // 2, scaled by s = 1.25·h.
        _ov.AddSegment(p + new Vector3(-0.3f * s, -0.32f * s, 0f),
            p + new Vector3(-0.12f * s, -0.22f * s, 0f), Warm);
        _ov.AddSegment(p + new Vector3(-0.12f * s, -0.22f * s, 0f),
            p + new Vector3(0.12f * s, -0.22f * s, 0f), Warm);
        _ov.AddSegment(p + new Vector3(0.12f * s, -0.22f * s, 0f),
            p + new Vector3(VisorSweepTime * s, -0.32f * s, 0f), Warm);
        _m = save;
    }
}
