/*
 * Builds and animates a first-person hangar hub entirely from beam line segments: a hall with a
 * bay door, balcony window, wall crests, console, floor rune and exhaust grates, plus a city far
 * below seen through the window. The Build methods lay down static geometry once, and the methods
 * taking a time t redraw their animated lines on each call. BuildCity and CityLife point the
 * inherited _m at the city meshes while they draw, and put the previous mesh back afterwards. The
 * overlay writer _ov carries the visor. _vp, the viewer position, turns the glass cases. The glass
 * case needs CreateCase before GlassCase fills its meshes, and ReleaseCase and
 * ReleaseMirrorMaterial free what was created.
 */
using System.Collections.Generic;
using UnityEngine;

// The hangar -- the mission hub. One set, walked in first person between the
// mission pedestal, the selection table and the ship's dock. Ships, the logo,
// the console and the visor are all animated beam lines.
//
// Everything is built from code (this set has no prefabs). The bay wall and the
// city beyond it are drawn through the window on the right-hand wall.

public abstract class HangarSet : VectorSet
{
    /// <summary>
    /// Hall extents in world units: the hall runs from ZFrom to ZTo along z, the right-hand window
    /// spans WinZ0 to WinZ1 and rises from the floor to WinY1, and the balcony reaches out to x =
    /// BalconyX.
    /// </summary>
    protected const float ZFrom = 4, ZTo = 40, WinZ0 = 3.5f, WinZ1 = 11.5f, WinY0 = 0, WinY1 = 8.4f, BalconyX = 14;

    /// <summary>
    /// BuildCity clears, fills and applies _cityS once; CityLife draws into _cityD by pointing _m
    /// at it for the length of the call.
    /// </summary>
    protected BeamMesh _cityS, _cityD; // the city beyond the bay wall; s = static, d = live
    /// <summary>
    /// Created by BuildWallOccluder and parented under the world transform.
    /// </summary>
    protected GameObject _wallOcc; // occluder for the hall's walls, floor and ceiling
    protected float _savedFar;
    /// <summary>
    /// MirrorStatic and MirrorLive return at once while these are null, so a set that never creates
    /// them draws no reflection.
    /// </summary>
    protected BeamMesh _mirS, _mirD; // the reflection of everything above the floor line
    /// <summary>
    /// Cached by MirrorMaterial until ReleaseMirrorMaterial destroys it.
    /// </summary>
    protected Material _mirMat;
    protected const float MirrorK = 0.28f, MirrorFade = 4f;
    protected const float SignZ = 21.5f, SignY = 7.35f, PanelZ = 35f;
    /// <summary>
    /// VegR is the radius the rune outline is collected at. _veg caches that outline as point pairs
    /// whose x and y become floor x and z.
    /// </summary>
    const float VegR = 3.4f; List<Vector3> _veg; // Vegvisir rune staves on the floor
    /// <summary>
    /// The console is a rectangle on the left wall at x = ConX, from z 30.6 to 38.6 and y 1.6 to
    /// 6.2. ConSplit is the z of the divider between the code pane and the number pane.
    /// </summary>
    const float ConX = -11.8f, ConZ0 = 30.6f, ConZ1 = 38.6f, ConY0 = 1.6f, ConY1 = 6.2f, ConSplit = 35.4f;
    /// <summary>
    /// Rows of scrolling code sit ConPitch apart, rise at ConSpeed units per second, and are drawn
    /// only between ConBot and ConTop.
    /// </summary>
    const float ConPitch = 0.3f, ConSpeed = 0.5f, ConTop = 5.58f, ConBot = 1.9000001f;
    const float EqH = 0.6f;
    /// <summary>
    /// _carAnim is the carousel's smoothed position in slots. _medStage starts at -1 so the first
    /// DrawMedallion call with a locked stage sees a change and stamps _medT0.
    /// </summary>
    protected float _carAnim, _medT0; protected int _medStage = -1;
    protected readonly List<int> _car = new List<int>();
    /// <summary>
    /// Holds the stage count seen on the last carousel call; -1 forces a snap to the selection on
    /// the first call.
    /// </summary>
    protected int _carN = -1;
    /// <summary>
    /// Carousel slot placement is relative to TablePos. PalScale multiplies the heights of the
    /// city's noble houses.
    /// </summary>
    protected const float CarZ = 0.2f, CarY = 1.75f, CarR = 1.15f, PalScale = 1.5f;
    protected static readonly Vector3 PedPos = new Vector3(-4, 0, 11);
    protected static readonly Vector3 TablePos = new Vector3(4.5f, 0, 17);
    protected static readonly Vector3 DockPos = new Vector3(0, 0, 31);
    protected static readonly Vector3 VegPos = new Vector3(0, 0.012f, 23.5f);
    protected static readonly Vector3 ConsolePos = new Vector3(-11.8f, 0, 34.6f);
    // wall crests: the house whose colour each takes, and its emblem
    static readonly int[,] WallCrests = { { 0, 1 }, { 1, 2 }, { 2, 3 }, { 3, 4 }, { 5, 5 }, { 6, 6 } };
    /// <summary>
    /// Both walls share these three z positions, picked by i % 3 in BuildCrests.
    /// </summary>
    static readonly float[] WallCrestZ = { 16.5f, 21.5f, 26.5f };
    protected const int HallQueue = 2990; // HUD overlays at 3000: they cover the hall, never the other way
    /// <summary>
    /// Written to the glass shader's _Dim property when CreateCase builds the material.
    /// </summary>
    protected const float GlassDim = 0.6f;
    Material _glassMat;
    protected const float CaseY0 = 0.95f, CaseY1 = 2.8f;
    /// <summary>
    /// One game object, mesh and four-vertex array per case; index 0 is the pedestal and index 1
    /// the table.
    /// </summary>
    readonly GameObject[] _caseGo = new GameObject[2];
    readonly Mesh[] _caseMesh = new Mesh[2];
    /// <summary>
    /// These arrays are allocated once and rewritten in place by OneCase each frame; until then
    /// they hold zero vectors.
    /// </summary>
    readonly Vector3[][] _caseV = { new Vector3[4], new Vector3[4] };
    const int Cases = 2;  // the mission pedestal and the selection table
    protected const float TableCaseR = 1.95f, TableCaseY0 = 1, TableCaseY1 = 3.35f;
    protected const float VisorDropTime = 0.4f, VisorSweepTime = 0.3f, VisorBow = 0.14f, VisorRim = 0.035f;
    protected const float VisorGlassStep = 0.11f, BayZ = 0.05f;
    /// <summary>
    /// PortalW is the inner arch's half-width, PortalSpring the height its curves start from, and
    /// PortalR the ratio of arc radius to half-width, giving a pointed arch.
    /// </summary>
    const float PortalW = 5.6f, PortalSpring = 1f, PortalR = 1.5f, PillarX = 7.2f, PillarH = 8.6f;
    /// <summary>
    /// Static and negative until first computed, so the value is shared by every instance and
    /// worked out once per run.
    /// </summary>
    static float _caseR = -1;
    protected static float CaseR
    {
        get
        {
            // The radius is the largest over vehicles 0 to 8 of 0.75 times an edge point's
            // horizontal distance from the origin plus 0.12, but never below 1.1. An edge point at
            // (2, 0, 0) gives 0.75 × 2 + 0.12 = 1.62.
            if (_caseR < 0)
            {
                float r = 1.1f;  // never smaller than the mission pedestal
                for (int i = 0; i < 9; i++)
                {
                    foreach (Vector3 e in Vehicles.Edges(i))
                    {
                        r = Mathf.Max(r, new Vector2(e.x, e.z).magnitude * 0.75f + 0.12f);
                    }
                }
                _caseR = r;
            }
            return _caseR;
        }
    }

    // ---------------- the floor reflection ----------------

    // a copy of the beam material for the reflection, drawn in the hall's queue
    // with a thinner core and a softer glow
    protected Material MirrorMaterial(Material beam)
    {
        // Later calls return the first copy unchanged, even for a different beam material, until
        // ReleaseMirrorMaterial clears it. The core width is halved and the glow width scaled by
        // PalK, each only if the shader has that property.
        if (_mirMat != null)
        {
            return _mirMat;
        }
        _mirMat = new Material(beam) { name = beam.name + " (riflesso)", renderQueue = HallQueue };
        if (_mirMat.HasProperty("_CorePx"))
        {
            _mirMat.SetFloat("_CorePx", _mirMat.GetFloat("_CorePx") * 0.5f);
        }
        if (_mirMat.HasProperty("_GlowPx"))
        {
            _mirMat.SetFloat("_GlowPx", _mirMat.GetFloat("_GlowPx") * PalK);
        }
        return _mirMat;
    }

    protected void ReleaseMirrorMaterial()
    {
        // Nulling the field after destroying it lets the next MirrorMaterial call build a fresh
        // copy.
        if (_mirMat != null)
        {
            Object.Destroy(_mirMat);
        }
        _mirMat = null;
    }

    protected void MirrorStatic(BeamMesh src)
    {
        if (_mirS == null)
        {
            return;
        }
        // Clearing first makes repeated calls replace the reflection instead of stacking copies.
        _mirS.Clear();
        _mirS.AddMirrored(src, MirrorFade, MirrorK);
        _mirS.Apply();
    }

    /// <summary>
    /// Rebuilds the live reflection from one or two source meshes combined into _mirD, with the
    /// same fade and strength as the static one.
    /// </summary>
    protected void MirrorLive(BeamMesh a, BeamMesh b = null)
    {
        if (_mirD == null)
        {
            return;
        }
        _mirD.Clear();
        _mirD.AddMirrored(a, MirrorFade, MirrorK);
        if (b != null)
        {
            _mirD.AddMirrored(b, MirrorFade, MirrorK);
        }
        _mirD.Apply();
    }

    // ---------------- the hall ----------------

    protected void BuildHangarHall()
    {
        // SetColors runs first so the palette is set before the dim tones and the builders below
        // use it. Each builder appends lines to the current mesh.
        SetColors(Steel, Gold, Magenta);
        _a = Dim(Steel, 0.45f);
        _b = Dim(Gold, 0.55f);
        _d = Dim(Steel, 0.14f);
        Hangar(ZFrom, ZTo, false, WinZ0, WinZ1);
        BuildBalcony();
        BuildBayDoor();
        // z = 14, 19, 24 and 29 gives four side docks down each wall, at x = ±10.5.
        for (int z = 14; z <= 29; z += 5)
        {
            HangarDock(-10.5f, z, false);
            HangarDock(10.5f, z, false);
        }
        // Two faint gold guide lines run from the bay door at z = 0 up to 2.2 short of the dock.
        L(-0.7f, 0.01f, 0, -0.7f, 0.01f, DockPos.z - 2.2f, Dim(Gold, 0.3f));
        L(0.7f, 0.01f, 0, 0.7f, 0.01f, DockPos.z - 2.2f, Dim(Gold, 0.3f));
        Dock(DockPos.x, DockPos.z, false, 8.4f, false);
        List<Vector3> veg = Vegvisir();
        Color vc = Dim(Gold, 0.32f);
        // The outline comes as segment endpoint pairs, so i steps by 2; each point's y becomes a
        // floor z offset from VegPos.
        for (int i = 0; i + 1 < veg.Count; i += 2)
        {
            L(VegPos + new Vector3(veg[i].x, 0, veg[i].y), VegPos + new Vector3(veg[i + 1].x, 0, veg[i + 1].y), vc);
        }
        // Seven diagonal strokes 0.4 apart span x from -1.3 to 1.3 around the dock's axis.
        for (int i = 0; i < 7; i++) // chevrons in front of the dock
        {
            L(DockPos.x - 1.3f + i * 0.4f, 0.01f, DockPos.z - 1.75f,
              DockPos.x - 1.1f + i * 0.4f, 0.01f, DockPos.z - 1.45f, Dim(Amber, 0.5f));
        }
        BuildCrests();
        BuildSteamGrates();
        BuildScores();
        BuildConsole();
    }

    // a house's shield, twice outlined, with its emblem inside
    protected void HouseCrest(Vector3 o, Vector3 right, float s, int emblem, Color col, float k = 1)
    {
        // W maps crest coordinates (u, v) into the world along the given right and up axes, scaled
        // by s. CrestShield and each emblem stroke are read as flat x, y pairs joined point to
        // point, so a run of n points gives n - 1 segments. The shield is drawn twice, the second
        // time at 0.88 scale and dimmer. k scales every alpha.
        Vector3 W(float u, float v) => o + right * (u * s) + Vector3.up * (v * s);

        Color ec = new Color(col.r, col.g, col.b, 0.95f * k);
        for (int pass = 0; pass < 2; pass++)
        {
            float sc = pass == 0 ? 1 : 0.88f;
            Color rim = pass == 0 ? Dim(Gold, 0.8f * k) : Dim(Gold, 0.36f * k);
            float[] sh = CrestShield;
            for (int i = 2; i < sh.Length; i += 2)
            {
                L(W(sh[i - 2] * sc, sh[i - 1] * sc), W(sh[i] * sc, sh[i + 1] * sc), rim);
            }
        }
        foreach (float[] st in CrestEmblems[emblem])
        {
            for (int i = 2; i < st.Length; i += 2)
            {
                L(W(st[i - 2], st[i - 1]), W(st[i], st[i + 1]), ec);
            }
        }
    }

    /// <summary>
    /// Subclasses can override this to leave the back wall without its crest.
    /// </summary>
    protected virtual bool BackWallCrest => true;

    protected void BackCrest(float lk)
    {
        if (BackWallCrest)
        {
            // Uses City[4]'s colour with emblem 0; lk scales its brightness.
            HouseCrest(new Vector3(0, 7.45f, 39.85f), Vector3.right, 1.35f, 0, City[4].col, lk);
        }
    }

    // three crests down each side wall, each with a pair of amber lamps under it
    protected void BuildCrests()
    {
        // The crest's right axis is (0, 0, -side): +z on the left wall and -z on the right, so a
        // crest on either wall reads correctly from inside the hall. Row 4, for example, sits on
        // the right wall at z = 21.5 in City[5]'s colour with emblem 5.
        for (int i = 0; i < 6; i++)
        {
            int side = i < 3 ? -1 : 1;
            float z = WallCrestZ[i % 3], x = side * 11.85f;
            CityHouse h = City[WallCrests[i, 0]];
            HouseCrest(new Vector3(x, 4.7f, z), new Vector3(0, 0, -side), 1.1f, WallCrests[i, 1], h.col);
            Color lamp = Dim(Amber, 0.6f);
            L(x, 3.3f, z - 0.4f, x, 3.75f, z - 0.25f, lamp);
            L(x, 3.3f, z + 0.4f, x, 3.75f, z + 0.25f, lamp);
        }
    }

    // the socket at the dock, pulsing when the ship can be boarded
    protected void NeuralDock(float t, bool ready, float cy, bool labels)
    {
        // pulse swings from 0 to 1 with a period of about 1.57 s. A ready ring brightens between
        // 0.55 and 1.0, and a locked one stays at 0.25. With labels false, only the socket rings
        // and the four ceiling cables are drawn.
        Vector3 o = DockPos;
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 4);
        float z = o.z - 0.6f;
        Color ring = ready ? Dim(Gold, 0.55f + 0.45f * pulse) : Dim(Gold, 0.25f);
        RingH(o.x, cy, z, 0.32f, ring, 12);
        RingH(o.x, cy - 0.05f, z, 0.26f, Dim(Steel, ready ? 0.6f : 0.25f), 12);
        for (int i = 0; i < 4; i++) // cables up to the ceiling
        {
            float a = i * Mathf.PI * 0.5f + 0.4f;
            L(o.x + 0.32f * Mathf.Cos(a), cy, z + 0.32f * Mathf.Sin(a),
              o.x + 0.5f * Mathf.Cos(a), 8.4f, z + 0.5f * Mathf.Sin(a), Dim(Steel, 0.18f));
        }
        if (!labels)
        {
            return;
        }
        Text3D("NEURAL DOCK", new Vector3(o.x, 3.7f, o.z - 0.2f), Vector3.right, Vector3.up, 0.16f, 0.25f, Dim(Steel, 0.8f));
        if (ready)
        {
            // READY shows for 70% of each two-thirds of a second: Repeat(t * 3, 2) < 1.4.
            if (Mathf.Repeat(t * 3, 2) < 1.4f)
            {
                Text3D("READY", new Vector3(o.x, 3.3f, o.z - 0.2f), Vector3.right, Vector3.up, 0.13f, 0.2f, Gold);
            }
            Vector3 g = o + new Vector3(0, 0, -0.4f);
            for (int i = 0; i < 2; i++) // rings spreading on the floor
            {
                // Two rings half a cycle apart grow from radius 0.9 to 1.8 while fading to
                // nothing, each cycle lasting about 1.67 s.
                float f = Mathf.Repeat(t * 0.6f + i * 0.5f, 1);
                RingH(g.x, 0.02f, g.z, 0.9f + f * 0.9f, Dim(Gold, 0.6f * (1 - f)), 20);
            }
            return;
        }
        Text3D("LOCKED", new Vector3(o.x, 3.3f, o.z - 0.2f), Vector3.right, Vector3.up, 0.11f, 0.17f, Dim(Red, 0.6f));
    }

    protected List<Vector3> Vegvisir()
    {
        // Collected lazily as symbol 6 at radius VegR; the same cached list serves both the static
        // floor rune and the effect.
        if (_veg == null)
        {
            _veg = new List<Vector3>();
            VectorSymbols.Collect(6, VegR, _veg);
        }
        return _veg;
    }

    // a radar sweep round the rune on the floor, and a ring pulsing outward
    protected void VegvisirFx(float t)
    {
        // Each segment is lit from its midpoint's normalised radius r and its angle behind the
        // sweep. The sweep turns once every 2π / 0.9 ≈ 7 s. The ring wave runs from 0 to PalK over
        // 5 s.
        List<Vector3> veg = Vegvisir();
        float sweep = Mathf.Repeat(t * 0.9f, Mathf.PI * 2);
        float wave = Mathf.Repeat(t / 5, 1) * PalK;
        for (int i = 0; i + 1 < veg.Count; i += 2)
        {
            Vector3 a = veg[i], b = veg[i + 1];
            float mx = (a.x + b.x) * 0.5f, my = (a.y + b.y) * 0.5f;
            float r = Mathf.Sqrt(mx * mx + my * my) / VegR;
            float behind = Mathf.Repeat(sweep - Mathf.Atan2(my, mx), Mathf.PI * 2);
            // Segments up to 0.9 rad behind the sweep light, fully in the outer band r > 0.7 and
            // at 0.3 further in. A segment 0.45 rad behind at r = 0.8 gets beam 0.5, squared to
            // 0.25.
            float beam = behind < 0.9f ? (1 - behind / 0.9f) * (r > 0.7f ? 1 : 0.3f) : 0;
            // Lights segments within 0.1 of the wave's radius, peaking where r equals wave.
            float ring = Mathf.Max(0, 1 - Mathf.Abs(r - wave) / 0.1f);
            float lit = Mathf.Max(beam * beam, ring);
            // Nearly dark segments are skipped, so only the sweep and the ring cost any lines.
            if (lit < 0.02f)
            {
                continue;
            }
            // Colour channels above 1 make these lines brighter than the gold of the static rune,
            // which sits just below them at y = 0.004 lower.
            Color c = new Color(1.6f, 1.35f, 0.75f, 0.9f * lit);
            L(VegPos + new Vector3(a.x, 0.004f, a.y), VegPos + new Vector3(b.x, 0.004f, b.y), c);
        }
    }

    // ---------------- the wall console ----------------

    // a stable pseudo-random value in [0, 1) for a row and a slot
    static float ConHash(int a, int b)
    {
        // Mixes the two integers with multiplies and xor-shifts; overflow wraps. It keeps the low
        // 24 bits and divides by 2^24, so equal inputs always give the same value. Callers pass
        // the row id as a and a channel as b (1 colour, 2 indent, 10+ word length, 30+ line break,
        // 50+ hot column) to get separate values per row.
        int h = a * 73856093 ^ b * 19349663 ^ -1640531527;
        h = (h ^ (int)((uint)h >> 13)) * 1540483477;
        return ((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// The static console frame is an outer gold rectangle on the wall plane, an inner steel inset
    /// 0.15 smaller at x = -11.79, two legs down to the floor and the pane dividers. The animated
    /// lines go at -11.78, so each layer sits slightly further into the hall than the one behind
    /// it.
    /// </summary>
    protected void BuildConsole()
    {
        Color fr = Dim(Gold, 0.85f), inner = Dim(Steel, 0.35f);
        L(ConX, ConY0, ConZ0, ConX, ConY0, ConZ1, fr);
        L(ConX, ConY0, ConZ1, ConX, ConY1, ConZ1, fr);
        L(ConX, ConY1, ConZ1, ConX, ConY1, ConZ0, fr);
        L(ConX, ConY1, ConZ0, ConX, ConY0, ConZ0, fr);
        L(-11.79f, ConY0 + 0.15f, ConZ0 + 0.15f, -11.79f, ConY0 + 0.15f, ConZ1 - 0.15f, inner);
        L(-11.79f, ConY0 + 0.15f, ConZ1 - 0.15f, -11.79f, ConY1 - 0.15f, ConZ1 - 0.15f, inner);
        L(-11.79f, ConY1 - 0.15f, ConZ1 - 0.15f, -11.79f, ConY1 - 0.15f, ConZ0 + 0.15f, inner);
        L(-11.79f, ConY1 - 0.15f, ConZ0 + 0.15f, -11.79f, ConY0 + 0.15f, ConZ0 + 0.15f, inner);
        L(ConX, ConY0, ConZ0 + 1.2f, ConX, 0, ConZ0 + 1.2f, Dim(Steel, 0.4f));
        L(ConX, ConY0, ConZ1 - 1.2f, ConX, 0, ConZ1 - 1.2f, Dim(Steel, 0.4f));
        L(-11.78f, ConY0 + 0.2f, ConSplit, -11.78f, ConY1 - 0.5f, ConSplit, Dim(Steel, 0.4f));
        L(-11.78f, ConY1 - 0.5f, ConZ0 + 0.2f, -11.78f, ConY1 - 0.5f, ConZ1 - 0.2f, Dim(Steel, 0.4f));
    }

    // Code scrolling up the left pane and numbers up the right, the status lamps
    // along the top, and for the player the level meters and, on waking, the
    // plug-in prompt with its timeline.
    protected void ConsoleFx(float t, float wake = 0, bool player = false, string duration = null)
    {
        // fade dims the scrolling content as wake brings the prompt in. A row with a fixed id sits
        // at y = ConBot + t × ConSpeed − id × ConPitch, so content rises smoothly while each row
        // keeps its hashed look. rows = ceil(3.68 / 0.3) + 1 = 14 covers the band plus one partial
        // row.
        float fade = 1 - wake;
        float hp = t * ConSpeed;
        int row0 = Mathf.FloorToInt(hp / ConPitch);
        float off = hp - row0 * ConPitch;
        int rows = Mathf.CeilToInt((ConTop - ConBot) / ConPitch) + 1;
        for (int r = 0; r < rows; r++)
        {
            int id = row0 - r;
            float y = ConBot + off + r * ConPitch;
            if (y > ConTop)
            {
                continue;
            }
            // edge fades rows in over 0.15 at the bottom and out over 0.35 at the top; age dims
            // them from 1 at the bottom to 0.45 at the top.
            float edge = Mathf.Clamp01((ConTop - y) / 0.35f) * Mathf.Clamp01((y - ConBot) / 0.15f);
            float age = Mathf.Lerp(1, 0.45f, (y - ConBot) / (ConTop - ConBot));
            // About one row in ten is amber instead of holo.
            Color c = ConHash(id, 1) < 0.1f
                ? new Color(Amber.r, Amber.g, Amber.b, 0.85f * edge * age * fade)
                : new Color(Holo.r, Holo.g, Holo.b, 0.75f * edge * age * fade);
            // About 35% of rows are indented by 0.3.
            float z = 30.85f + (ConHash(id, 2) < 0.35f ? 0.3f : 0);
            for (int s = 0; s < 9; s++) // words of glyphs, indented now and then
            {
                // Each word has 2 to 9 glyphs 0.128 wide. The line stops before passing z = 35.2,
                // just short of the divider, and after each word there is a 12% chance the line
                // ends early.
                int n = 2 + (int)(ConHash(id, 10 + s) * 8);
                float len = n * 0.128f;
                if (z + len > 35.2f)
                {
                    break;
                }
                L(-11.78f, y, z, -11.78f, y, z + len, new Color(c.r, c.g, c.b, c.a * 0.5f));
                for (int g = 0; g < n; g++)
                {
                    float gz = z + g * 0.128f + 0.03f;
                    float gh = 0.16f * (0.5f + 0.5f * ConHash(id * 31 + s, g));
                    L(-11.78f, y, gz, -11.78f, y + gh, gz, c);
                }
                z += len + 0.11f;
                if (ConHash(id, 30 + s) < 0.12f)
                {
                    break;
                }
            }
            // For the player, the lower right pane below y = 2.75 is kept clear for the level
            // meters.
            if (!player || y >= 2.75f) // the meters take the lower right pane
            {
                for (int col = 0; col < 4; col++)
                {
                    float cz = 35.65f + col * 0.78f;
                    // About 8% of number columns in a row are drawn 1.4× brighter.
                    float hot = ConHash(id, 50 + col) < 0.08f ? 1.4f : 1;
                    Color gc = new Color(Gold.r * hot, Gold.g * hot, Gold.b * hot, 0.55f * edge * age * fade);
                    for (int ch = 0; ch < 4; ch++)
                    {
                        float gz = cz + ch * 0.15f;
                        float gh = 0.13f * (0.6f + 0.4f * ConHash(id * 7 + col, ch));
                        L(-11.78f, y, gz, -11.78f, y + gh, gz, gc);
                    }
                }
            }
        }

        // blink runs from 0.4 to 1.0.
        float blink = 0.4f + 0.6f * (0.5f + 0.5f * Mathf.Sin(t * 3.1f));
        for (int i = 0; i < 6; i++) // status lamps, one alarm among them
        {
            // Six lamp boxes 0.9 wide start 1.25 apart from z = 30.9, between y = 5.8 and 5.98.
            float z0 = 30.9f + i * 1.25f, z1 = z0 + 0.9f;
            float y0 = ConY1 - 0.4f, y1 = 5.98f;
            Color c = i == 3 ? new Color(Red.r, Red.g, Red.b, blink) : Dim(Holo, 0.55f);
            L(-11.78f, y0, z0, -11.78f, y0, z1, c);
            L(-11.78f, y0, z1, -11.78f, y1, z1, c);
            L(-11.78f, y1, z1, -11.78f, y1, z0, c);
            L(-11.78f, y1, z0, -11.78f, y0, z0, c);
            // For the player, the last lamp shows a play triangle instead of a progress bar.
            if (player && i == 5)
            {
                float my = (y0 + y1) * 0.5f, mz = (z0 + z1) * 0.5f;
                Color pc = Dim(Gold, blink);
                L(-11.78f, my + 0.07f, mz - 0.07f, -11.78f, my - 0.07f, mz - 0.07f, pc);
                L(-11.78f, my - 0.07f, mz - 0.07f, -11.78f, my, mz + 0.09f, pc);
                L(-11.78f, my, mz + 0.09f, -11.78f, my + 0.07f, mz - 0.07f, pc);
            }
            else
            {
                // Lamp 3, the red alarm, holds a full bar; the others fill cyclically at staggered
                // phases.
                float f = i == 3 ? 1 : Mathf.Repeat(t * 0.13f + i * 0.37f, 1);
                L(-11.78f, (y0 + y1) * 0.5f, z0 + 0.06f, -11.78f, (y0 + y1) * 0.5f, z0 + 0.06f + (z1 - z0 - 0.12f) * f, c);
            }
        }
        if (!player)
        {
            return;
        }

        // Fourteen meters share the span z = 35.65 to 38.3, each about 0.189 wide.
        float e0 = 35.65f, ew = (38.3f - e0) / 14;
        for (int i = 0; i < 14; i++) // level meters
        {
            // A slow term plus a fast term weighted down toward the higher meters. The peak is
            // 0.25 + 0.35 + 0.4 = 1.0, clamped before use, and each meter is drawn as two sides
            // and a top.
            float lv = 0.25f + 0.35f * Mathf.Abs(Mathf.Sin(t * (2.1f + i * 0.37f) + i * 1.3f))
                     + 0.4f * Mathf.Abs(Mathf.Sin(t * 7.3f + i * i * 0.21f)) * (1 - i / 14f);
            float h = EqH * Mathf.Clamp01(lv);
            float zc = e0 + (i + 0.5f) * ew;
            Color c = i < 7 ? Dim(Holo, 0.75f) : Dim(Gold, 0.75f);
            L(-11.78f, ConBot, zc - ew * 0.3f, -11.78f, ConBot + h, zc - ew * 0.3f, c);
            L(-11.78f, ConBot, zc + ew * 0.3f, -11.78f, ConBot + h, zc + ew * 0.3f, c);
            L(-11.78f, ConBot + h, zc - ew * 0.3f, -11.78f, ConBot + h, zc + ew * 0.3f, c);
        }
        if (wake <= 0.01f)
        {
            return;
        }

        // Smoothstep of wake, so the prompt eases in and out.
        float w = wake * wake * (3 - 2 * wake);
        const float Zc = 34.6f, Yc = 4, Rad = 0.75f;
        float pulse = 0.75f + 0.25f * Mathf.Sin(t * 3);
        Color ring = Dim(Gold, w * pulse);
        Vector3 a = new Vector3(-11.78f, Yc + Rad, Zc);
        // A 32-segment ring of radius 0.75 around (y 4, z 34.6), starting from its top point; the
        // arrow inside it points along +z.
        for (int i = 1; i <= 32; i++)
        {
            float th = i * Mathf.PI * 2 / 32;
            Vector3 b = new Vector3(-11.78f, Yc + Rad * Mathf.Cos(th), Zc + Rad * Mathf.Sin(th));
            L(a, b, ring);
            a = b;
        }
        Color arrow = Dim(Gold, w);
        L(-11.78f, Yc + 0.42f, Zc - 0.26f, -11.78f, Yc - 0.42f, Zc - 0.26f, arrow);
        L(-11.78f, Yc - 0.42f, Zc - 0.26f, -11.78f, Yc, Zc + 0.45f, arrow);
        L(-11.78f, Yc, Zc + 0.45f, -11.78f, Yc + 0.42f, Zc - 0.26f, arrow);
        // The caption is measured first so it can be centred on the ring's z.
        float tw = VectorFont.Measure("PLUG AND PLAY", 0.17f, 0.075f);
        VectorFont.DrawOriented(_m, "PLUG AND PLAY", new Vector3(-11.78f, 4.98f, Zc - tw * 0.5f), Vector3.forward, Vector3.up,
                                0.17f, 0.28f, 0.075f, Dim(DataUx, 0.9f * w));
        // The timeline bar runs from z = 31.1 to 38.1 with a double tick at its start. Its end
        // label is drawn right-aligned to the bar's end only when duration is non-empty.
        float b0 = 31.1f, b1 = 38.1f, by = 2.95f;
        Color bar = Dim(Holo, 0.7f * w);
        L(-11.78f, by, b0, -11.78f, by, b1, bar);
        L(-11.78f, by - 0.08f, b0, -11.78f, by + 0.08f, b0, Dim(Gold, w));
        L(-11.78f, by - 0.08f, b0 + 0.06f, -11.78f, by + 0.08f, b0 + 0.06f, Dim(Gold, w));
        VectorFont.DrawOriented(_m, "00:00", new Vector3(-11.78f, 2.62f, b0), Vector3.forward, Vector3.up,
                                0.1f, 0.17f, 0.045f, Dim(Holo, 0.8f * w));
        if (!string.IsNullOrEmpty(duration))
        {
            float dw = VectorFont.Measure(duration, 0.1f, 0.045f);
            VectorFont.DrawOriented(_m, duration, new Vector3(-11.78f, 2.62f, b1 - dw), Vector3.forward, Vector3.up,
                                    0.1f, 0.17f, 0.045f, Dim(Holo, 0.8f * w));
        }
    }

    // ---------------- the selection table ----------------

    // The stages' symbols turning on a ring over the table, the selected one at the
    // front in its frame, and its name card typed out beside it.
    protected void MissionCarousel(float t, StageDef[] stages, int sel, float k, System.Func<int, bool> allowed,
                                   System.Func<int, bool> locked, bool missionSet, float cardK = 1)
    {
        // _car is rebuilt with every stage index in order, so IndexOf(sel) is sel when it is in
        // range and 0 otherwise. n is at least 1, which keeps the wrap maths defined for an empty
        // list.
        Vector3 o = TablePos;
        float sw = t * 0.8f;
        L(o.x, 1.02f, o.z, o.x + Mathf.Cos(sw) * 1.6f, 1.02f, o.z + Mathf.Sin(sw) * 1.6f, Dim(Magenta, 0.3f * k));
        _car.Clear();
        for (int i = 0; i < stages.Length; i++)
        {
            _car.Add(i);
        }
        int n = Mathf.Max(1, _car.Count);
        int at = Mathf.Max(0, _car.IndexOf(sel));
        // When the stage count changes, the carousel snaps to the selection instead of spinning
        // there.
        if (n != _carN)
        {
            _carN = n;
            _carAnim = at;
        }
        // step is the shortest signed way round the ring. With n = 6, at = 5 and _carAnim = 0.5:
        // Repeat(7.5, 6) − 3 = −1.5, so it turns backward through the wrap.
        float step = Mathf.Repeat(at - _carAnim + n * 0.5f, n) - n * 0.5f;
        // Moves a frame-rate independent fraction of the way each frame: 1 − e^(−9·dt), about 0.14
        // at 60 fps.
        _carAnim = Mathf.Repeat(_carAnim + step * (1 - Mathf.Exp(-9 * Time.deltaTime)), n);
        for (int i = 0; i < _car.Count; i++)
        {
            int s = _car[i];
            // a is 0 for the slot at the front. back runs from 0 at the front to 1 at the rear and
            // raises, pushes back, shrinks (1 to 0.4) and fades (1 to 0.12) each slot. A slot a
            // quarter turn round has back 0.5, scale 0.7 and alpha 0.56.
            float a = (i - _carAnim) / n * 2 * Mathf.PI;
            float back = (1 - Mathf.Cos(a)) * 0.5f;
            Vector3 p = o + new Vector3(Mathf.Sin(a) * CarR, CarY + back * 0.9f, CarZ + back * 0.6f);
            float sc = Mathf.Lerp(1, 0.4f, back);
            float al = Mathf.Lerp(1, 0.12f, back) * k;
            bool isSel = s == sel;
            // A null allowed lets every stage through; a null locked marks none as full.
            bool ok = allowed == null || allowed(s);
            bool full = locked != null && locked(s);
            if (!ok || full)
            {
                al *= 0.3f;
            }
            Color col = stages[s].trackColor;
            col.a = al;
            List<Vector3> mark = Symbol(stages[s].symbol);
            float ms = 0.34f * sc;
            // Only the selected symbol wobbles, ±18° about the vertical.
            Quaternion spin = isSel ? Quaternion.AngleAxis(Mathf.Sin(t * 1.3f) * 18, Vector3.up) : Quaternion.identity;
            for (int j = 0; j + 1 < mark.Count; j += 2)
            {
                L(p + spin * (mark[j] * ms), p + spin * (mark[j + 1] * ms), col);
            }
            // Names are drawn only on the front half of the ring: gold for the selection, data
            // colour if allowed, red otherwise. FULL GAME takes precedence over ARCADE ONLY.
            if (back <= 0.6f)
            {
                Text3D(stages[s].name, p - Vector3.up * (ms + 0.14f * sc), Vector3.right, Vector3.up, 0.08f * sc, 0.12f * sc,
                       isSel ? Dim(Gold, k) : ok ? Dim(DataUx, 0.6f * al) : Dim(Red, 0.5f * k * (1 - back)));
                if ((!ok || full) && back < 0.6f)
                {
                    Text3D(full ? "FULL GAME" : "ARCADE ONLY", p - Vector3.up * (ms + 0.3f * sc), Vector3.right, Vector3.up,
                           0.045f * sc, 0.07f * sc, Dim(Red, 0.5f * k));
                }
            }
        }

        // Four corner brackets frame the front slot, 1.0 wide and running from 0.72 below to 0.44
        // above its centre; a faint line joins the table top to the frame's bottom middle.
        Vector3 c = o + new Vector3(0, CarY, CarZ);
        Color fc = Dim(Gold, 0.8f * k);
        Vector3 bl = c + new Vector3(-0.5f, -0.72f, 0), br = c + new Vector3(0.5f, -0.72f, 0);
        Vector3 tl = c + new Vector3(-0.5f, 0.44f, 0), tr = c + new Vector3(0.5f, 0.44f, 0);
        L(bl, bl + Vector3.right * 0.12f, fc);
        L(bl, bl + Vector3.up * 0.12f, fc);
        L(br, br - Vector3.right * 0.12f, fc);
        L(br, br + Vector3.up * 0.12f, fc);
        L(tl, tl + Vector3.right * 0.12f, fc);
        L(tl, tl - Vector3.up * 0.12f, fc);
        L(tr, tr - Vector3.right * 0.12f, fc);
        L(tr, tr - Vector3.up * 0.12f, fc);
        L(new Vector3(o.x, 1.02f, o.z + CarZ), bl + new Vector3(0.5f, 0, 0), Dim(Gold, 0.25f * k));
        if (cardK <= 0)
        {
            return;
        }

        // cardK staggers three phases: the leader line grows over 0–0.3, the corners open from 15%
        // to full over 0.15–0.5 eased by Ez, and the name types over 0.3–0.75. At cardK 0.6, an
        // eight-letter name shows ceil(8 × 0.667) = 6 letters.
        float lead = Mathf.Clamp01(cardK / 0.3f);
        float open = Ez(Mathf.Clamp01((cardK - 0.15f) / 0.35f));
        float type = Mathf.Clamp01((cardK - 0.3f) / 0.45f);
        // Needs sel to be a valid index whenever cardK > 0.
        StageDef st = stages[sel];
        Vector3 tp = o + new Vector3(2.3f, 2.05f, CarZ);
        float tw = VectorFont.Measure(st.name, 0.11f, 0.05f);
        Vector3 l0 = o + new Vector3(0.55f, CarY, CarZ), l1 = tp + new Vector3(-0.14f, 0.08f, 0);
        L(l0, Vector3.Lerp(l0, l1, lead), Dim(Gold, 0.4f * k));
        Vector3 lo = tp + new Vector3(-0.1f, -0.36f, 0), hi = tp + new Vector3(tw + 0.1f, 0.28f, 0), mid = (lo + hi) * 0.5f;
        Color cc = Dim(Gold, 0.7f * k * open);
        foreach (Vector2 q in new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) })
        {
            Vector3 p = new Vector3(Mathf.Lerp(lo.x, hi.x, q.x), Mathf.Lerp(lo.y, hi.y, q.y), lo.z);
            p = Vector3.Lerp(mid, p, 0.15f + 0.85f * open);
            // sx and sy point each corner's two ticks inward along the card's edges.
            float sx = q.x < 0.5f ? 1 : -1, sy = q.y < 0.5f ? 1 : -1;
            L(p, p + Vector3.right * (0.1f * sx), cc);
            L(p, p + Vector3.up * (0.1f * sy), cc);
        }
        int shown = Mathf.CeilToInt(st.name.Length * type);
        if (shown > 0)
        {
            VectorFont.DrawOriented(_m, st.name.Substring(0, shown), tp, Vector3.right, Vector3.up, 0.11f, 0.17f, 0.05f, Dim(Gold, k));
        }
        // The cursor is drawn only while typing is under way and unfinished.
        if (shown < st.name.Length && type > 0) // the cursor
        {
            float cx = tp.x + VectorFont.Measure(st.name.Substring(0, shown), 0.11f, 0.05f) + 0.03f;
            L(new Vector3(cx, tp.y, tp.z), new Vector3(cx, tp.y + 0.17f, tp.z), Dim(Gold, k));
        }
        // MISSION SET blinks in once the name is fully typed.
        if (missionSet && type >= 1 && Mathf.Repeat(t * 4, 2) < 1.4f)
        {
            VectorFont.DrawOriented(_m, "MISSION SET", tp + Vector3.down * 0.24f, Vector3.right, Vector3.up, 0.06f, 0.09f, 0.027f, Dim(Holo, k));
        }
    }

    protected static Material HallMaterial(Material beam)
    {
        // Each call returns a new copy that the caller owns. The hall queue keeps it under HUD
        // overlays.
        return new Material(beam) { name = beam.name + " (sala)", renderQueue = HallQueue };
    }

    void CaseShape(int i, out Vector3 c, out float r, out float y0, out float y1)
    {
        // Case 0 is the mission pedestal; any other index gets the selection table's shape.
        if (i == 0)
        {
            c = PedPos;
            r = CaseR;
            y0 = CaseY0;
            y1 = CaseY1;
            return;
        }
        c = TablePos + new Vector3(0, 0, CarZ);
        r = TableCaseR;
        y0 = 1;
        y1 = TableCaseY1;
    }

    protected void CreateCase(Transform world, int layer)
    {
        // Loads the glass shader from Resources once. If it is missing, the cases fall back to the
        // occluder material.
        if (_glassMat == null)
        {
            Shader sh = Resources.Load<Shader>("VectrexGlass");
            if (sh != null)
            {
                _glassMat = new Material(sh) { name = "Hangar glass" };
                _glassMat.SetFloat("_Dim", GlassDim);  // the mission panel's level, not the game frame's
            }
        }
        for (int i = 0; i < Cases; i++)
        {
            GameObject go = new GameObject(i == 0 ? "HangarCaseGlass" : "HangarTableGlass") { layer = layer };
            go.transform.SetParent(world, false);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _glassMat != null ? _glassMat : Foreground.Occluder;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            Mesh mesh = new Mesh { name = go.name };
            mesh.MarkDynamic();
            mesh.vertices = _caseV[i];
            // Both windings of the quad, so the slab renders from either side whichever way it is
            // turned.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            _caseGo[i] = go;
            _caseMesh[i] = mesh;
        }
    }

    /// <summary>
    /// Destroys the case meshes and the glass material. The case game objects stay under the world;
    /// only the references are dropped.
    /// </summary>
    protected void ReleaseCase()
    {
        for (int i = 0; i < Cases; i++)
        {
            if (_caseMesh[i] != null)
            {
                Object.Destroy(_caseMesh[i]);
            }
            _caseMesh[i] = null;
            _caseGo[i] = null;
        }
        if (_glassMat != null)
        {
            Object.Destroy(_glassMat);
        }
        _glassMat = null;
    }

    // one glass slab per case, turned to face the viewer, with the case's rims,
    // side posts and glints drawn as beams
    protected void GlassCase()
    {
        // Called each frame after CreateCase. Without it the meshes are null and only the beam
        // rims and glints are drawn.
        for (int i = 0; i < Cases; i++)
        {
            CaseShape(i, out Vector3 c, out float r, out float y0, out float y1);
            OneCase(i, c, r, y0, y1);
        }
    }

    void OneCase(int i, Vector3 c, float r, float y0, float y1)
    {
        // d is the horizontal direction from the case centre to the viewer. F captures d by
        // reference, so it sees the normalised value by the time it is called. F(a, y) is the rim
        // point a radians round from the side facing the viewer, at height y.
        Vector3 d = new Vector3(_vp.x - c.x, 0, _vp.z - c.z);
        Vector3 F(float a, float y) => c + Quaternion.AngleAxis(a * Mathf.Rad2Deg, Vector3.up) * d * r + Vector3.up * y;

        // A viewer within 0.1 of the centre would give no direction, so it defaults to
        // Vector3.back.
        if (d.sqrMagnitude < 0.01f)
        {
            d = Vector3.back;
        }
        d.Normalize();
        Vector3 s = new Vector3(d.z, 0, -d.x);
        Mesh mesh = _caseMesh[i];
        if (mesh != null)
        {
            Vector3[] v = _caseV[i];
            // The slab is 2r wide and stands 0.97 r from the centre on the side away from the
            // viewer, with s running across it.
            Vector3 p = c - d * (r * 0.97f);
            v[0] = p - s * r + Vector3.up * y0;
            v[1] = p + s * r + Vector3.up * y0;
            v[2] = p + s * r + Vector3.up * y1;
            v[3] = p - s * r + Vector3.up * y1;
            mesh.vertices = v;
            mesh.RecalculateBounds();
        }

        // the rims of the case, top and bottom
        Color bright = Dim(Gold, 0.75f), dim = Dim(Gold, 0.35f), wall = Dim(Steel, 0.4f);
        RingH(c.x, y0 + 0.02f, c.z, r, bright, 40);
        RingH(c.x, y1, c.z, r, bright, 40);
        RingH(c.x, y1 + 0.08f, c.z, r * 0.96f, dim, 40);
        // Side posts stand at ±r along s; fainter inner posts sit just inside them, 0.08 toward
        // the viewer.
        for (int w = -1; w <= 1; w += 2)
        {
            Vector3 p = c + s * (w * r);
            L(p.x, y0, p.z, p.x, y1, p.z, wall);
            Vector3 q = c + s * (w * r * 0.97f) + d * 0.08f;
            L(q.x, y0 + 0.1f, q.z, q.x, y1 - 0.1f, q.z, Dim(Steel, 0.18f));
        }

        float ch = y1 - y0;                                              // glints on the glass
        Color gl = new Color(0.85f, 0.95f, 1, 0.32f), hair = new Color(0.85f, 0.95f, 1, 0.14f);
        L(F(-0.62f, y0 + 0.22f * ch), F(-0.18f, y1 - VisorBow * ch), gl);
        L(F(-0.48f, y0 + 0.16f * ch), F(-0.06f, y1 - 0.24f * ch), hair);
        L(F(0.5f, y0 + VisorBow * ch), F(0.5f, y1 - 0.16f * ch), hair);
        L(F(0.62f, y0 + 0.48f * ch), F(0.62f, y0 + 0.75f * ch), gl);
        // Eight segments along the top rim between −0.7 and 0.7 rad, with alpha shaped by a sine
        // so the middle glints brightest (about 0.34) and the ends fade.
        for (int k = 0; k < 8; k++)
        {
            L(F(-0.7f + k * 0.175f, y1 - BayZ), F(-0.7f + (k + 1) * 0.175f, y1 - BayZ),
              new Color(1, 0.95f, 0.85f, 0.35f * Mathf.Sin((k + 0.5f) / 8f * Mathf.PI)));
        }
    }

    // The helmet visor: its lens edge drops down over the screen, then the frame
    // locks in with a sweep, corner hooks and the sealed notice.
    protected void Visor(float drop, float a)
    {
        // A negative drop means no visor. The first VisorDropTime seconds, until the eased p
        // reaches 1, draw the falling lens edge; after that the frame locks in. Everything goes to
        // the overlay at z = 2, scaled by the half-sizes _hw and _hh.
        if (drop < 0)
        {
            return;
        }
        float t = drop, hh = _hh, hw = _hw, p = Ez(drop / VisorDropTime);
        Color m = Dim(Holo, 0.85f * a), dim = Dim(Holo, VisorBow * a);

        if (p < 1) // dropping: a curved lens edge sweeping down over the view
        {
            // The edge falls from 1.29 hh above centre to 1.2 hh below. A second, dimmer edge
            // trails VisorRim × hh above it.
            float y0 = Mathf.Lerp(hh * 1.29f, -hh * 1.2f, p);
            VisorEdge(y0, hw, hh, m);
            VisorEdge(y0 + hh * VisorRim, hw, hh, Dim(Holo, 0.45f * a));
            // Faint horizontal lines VisorGlassStep × hh apart fill the glass above the edge, and
            // f slowly scrolls them.
            float f = Mathf.Repeat(t * 0.6f, VisorGlassStep) * hh;
            for (float y = y0 + hh * 0.075f + f; y < hh * 1.05f; y += hh * VisorGlassStep)
            {
                _ov.AddSegment(new Vector3(-hw * 1.05f, y, 2), new Vector3(hw * 1.05f, y, 2), dim);
            }
            // Two diagonal streaks slide right as the edge falls.
            float x = Mathf.Lerp(-hw * 0.6f, hw * 0.3f, p);
            for (int i = 0; i < 2; i++)
            {
                float tx = x + i * hw * 0.12f;
                _ov.AddSegment(new Vector3(tx, y0 + hh * 0.12f, 2), new Vector3(tx + hw * 0.1f, y0 + hh * 0.42f, 2),
                               Dim(DataUx, 0.35f * a));
            }
            return;
        }

        float q = drop - VisorDropTime;
        // si falls from 1 to 0 over 0.25 s after the drop, so the frame and hooks start bright and
        // settle.
        float si = Mathf.Clamp01(1 - q / 0.25f);
        Color strut = Dim(Holo, (0.5f + 0.4f * si) * a);             // the frame: side posts and brow
        VisorPillar(-1, hw, hh, strut);
        VisorPillar(1, hw, hh, strut);
        VisorBrow(hw, hh, strut);
        // A single line sweeps up across the view for VisorSweepTime seconds after the lock.
        if (q < VisorSweepTime)
        {
            float y = Mathf.Lerp(-hh * CaseY0, hh * 0.9f, q / VisorSweepTime);
            _ov.AddSegment(new Vector3(-hw * CaseY0, y, 2), new Vector3(hw * CaseY0, y, 2), Dim(Holo, 0.7f * a));
        }
        // Hooks sit at ±0.8 hw and ±0.68 hh, each arm 0.08 hh long and pointing toward the centre.
        float mx = hw * 0.8f, my = hh * 0.68f, ml = hh * 0.08f;
        Color hook = Dim(Gold, (VisorDropTime + 0.5f * si) * a); // the corner hooks
        for (int i = -1; i <= 1; i += 2)
        {
            for (int j = -1; j <= 1; j += 2)
            {
                Vector3 c = new Vector3(i * mx, j * my, 2);
                _ov.AddSegment(c, c - new Vector3(i * ml, 0, 0), hook);
                _ov.AddSegment(c, c - new Vector3(0, j * ml, 0), hook);
            }
        }
        // For 0.6 s the notice panel stays steady while its text blinks, on for 70% of each 0.25
        // s.
        if (q < 0.6f)
        {
            TagPanel("VISOR SEALED", hh * 0.74f, hh * 0.03f, Dim(Holo, 0.5f * a));
            if (Mathf.Repeat(q * 8, 2) < 1.4f)
            {
                TextC("VISOR SEALED", hh * 0.74f, hh * 0.03f, Dim(Holo, 0.9f * a));
            }
        }
    }

    protected void VisorEdge(float y, float hw, float hh, Color c)
    {
        // Sixteen segments of a parabola 1.05 hw wide at each side, with ends at y and the middle
        // sagging VisorBow × hh lower.
        const int N = 16; Vector3 a = default;
        for (int i = 0; i <= N; i++)
        {
            float x = (float)i / N * 2 - 1;
            Vector3 b = new Vector3(x * hw * 1.05f, y - hh * VisorBow * (1 - x * x), 2);
            if (i > 0)
            {
                _ov.AddSegment(a, b, c);
            }
            a = b;
        }
    }

    protected void VisorPillar(float side, float hw, float hh, Color c)
    {
        // At its middle the post sits at 0.985 hw, curving in to 0.935 hw at its ends, ±0.93 hh;
        // those ends meet the brow's ends.
        const int N = 10; Vector3 a = default;
        for (int i = 0; i <= N; i++)
        {
            float sh = (float)i / N * 2 - 1;
            float x = side * (hw * 0.985f - hw * BayZ * sh * sh);
            Vector3 b = new Vector3(x, sh * hh * 0.93f, 2);
            if (i > 0)
            {
                _ov.AddSegment(a, b, c);
            }
            a = b;
        }
    }

    protected void VisorBrow(float hw, float hh, Color c)
    {
        // Arches from 0.98 hh at the centre to 0.93 hh at x = ±0.935 hw, which are the pillars'
        // top ends, so the frame closes.
        const int N = 14;
        Vector3 a = default;
        for (int i = 0; i <= N; i++)
        {
            float x = (float)i / N * 2 - 1;
            Vector3 b = new Vector3(x * hw * 0.935f, hh * (0.98f - 0.05f * x * x), 2);
            if (i > 0)
            {
                _ov.AddSegment(a, b, c);
            }
            a = b;
        }
    }

    /// Text in running mono, centred on x.
    protected void TextC(string s, float y, float cw, Color c)
    {
        // Measures with glyph width cw and spacing 0.45 cw, then starts half that width left of
        // zero.
        TextOv(s, -VectorFont.Measure(s, cw, cw * 0.45f) * 0.5f, y, cw, c);
    }

    // a little black nameplate behind a run of text
    protected void TagPanel(string s, float y, float cw, Color frame)
    {
        // Uses the same measure as TextC, so the panel fits its text: a margin of 0.7 cw round a
        // box 1.55 cw tall.
        float w = VectorFont.Measure(s, cw, cw * 0.45f) * 0.5f, m = cw * 0.7f;
        PanelOv(-w - m, y - m, w + m, y + cw * 1.55f + m, frame);
    }

    // Concentric magenta rings on the floor about the selection table and at
    // table height, joined by spokes.
    protected void TableBase(float k)
    {
        // Rings at three heights about the table, joined by eight spokes that go from the floor
        // ring in to the middle ring and out again to the upper one; k scales every alpha.
        Vector3 o = TablePos;
        Color ring = Dim(Magenta, MedR * k), mist = Dim(Magenta, 0.35f * k);
        RingH(o.x, 0.005f * 4, o.z, 1, ring, 20);
        RingH(o.x, MedR, o.z, 0.6f, mist, 16);
        RingH(o.x, 1f, o.z, CarY, ring, 32);
        RingH(o.x, 0.96f, o.z, ConY0, mist, 32);
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4, cx = Mathf.Cos(a), cz = Mathf.Sin(a);
            L(o.x + cx, 0.005f * 4, o.z + cz, o.x + 0.6f * cx, MedR, o.z + 0.6f * cz, mist);
            L(o.x + 0.6f * cx, MedR, o.z + 0.6f * cz, o.x + ConY0 * cx, 0.96f, o.z + ConY0 * cz, mist);
        }
    }

    protected void BuildScores()
    {
        // Scores are read when this runs and become static lines. Up to ten rows are drawn 0.32
        // apart, downward from y = 4.4.
        int[] hs = HiScores.Load();
        Color fr = Dim(Holo, 0.6f);
        L(ConX, CarR, 4.4f, ConX, CarR, 7.6f, fr);
        L(ConX, CarR, 7.6f, ConX, 5.2f, 7.6f, fr);
        L(ConX, 5.2f, 7.6f, ConX, 5.2f, 4.4f, fr);
        L(ConX, 5.2f, 4.4f, ConX, CarR, 4.4f, fr);
        const float zc = 6;
        Text3D("HI SCORES", new Vector3(ConX, 4.88f, zc), Vector3.forward, Vector3.up, 0.17f, 0.26f, Dim(Gold, 0.9f));
        for (int i = 0; i < 10 && i < hs.Length; i++)
        {
            // Two-digit rank and six-digit zero-padded score: rank 3 with 4200 reads "03 004200".
            // The top row is brighter.
            string s = (i + 1).ToString("D2") + " " + hs[i].ToString("D6");
            Text3D(s, new Vector3(ConX, 4.4f - i * 0.32f, zc), Vector3.forward, Vector3.up, 0.13f, CarZ,
                   Dim(DataUx, i == 0 ? 0.9f : 0.55f));
        }
    }

    /// <summary>
    /// The window frame sits at x = 11.95. The balcony floor, mid-rail and top rail run out to
    /// BalconyX. The outer wall's lines sit at x = 12.08, behind the occluder at 12.03, so they
    /// show only through the window.
    /// </summary>
    protected void BuildBalcony()
    {
        Color oc = Dim(Gold, 0.85f);
        Color gl = Dim(Steel, 0.45f);
        RectX(11.95f, 0, WinY1, WinZ0, WinZ1, oc);
        Color rim = Dim(Gold, 0.8f), dim = Dim(Gold, 0.45f);
        L(12.0f, 0.005f, WinZ0, BalconyX, 0.005f, WinZ0, dim);
        L(BalconyX, 0.005f, WinZ0, BalconyX, 0.005f, WinZ1, dim);
        L(BalconyX, 0.005f, WinZ1, 12.0f, 0.005f, WinZ1, dim);
        L(12.0f, 1.05f, WinZ0, BalconyX, 1.05f, WinZ0, rim);
        L(BalconyX, 1.05f, WinZ0, BalconyX, 1.05f, WinZ1, rim);
        L(BalconyX, 1.05f, WinZ1, 12.0f, 1.05f, WinZ1, rim);
        L(BalconyX, 0.6f, WinZ0, BalconyX, 0.6f, WinZ1, dim);
        // The small tolerance keeps the last strut at WinZ1 despite float drift.
        for (float z = WinZ0; z <= WinZ1 + 0.01f; z += 0.5f)  // dim struts so it reads as glass
        {
            L(BalconyX, 0, z, BalconyX, 1.05f, z, dim);
        }
        for (float z = WinZ0 + 0.2f; z < WinZ1; z += 0.6f)   // hazard stripes along the balcony floor
        {
            L(13.55f, 0.005f * 2, z, 13.9f, 0.005f * 2, z + 0.3f, Dim(Amber, 0.5f));
        }
        Color str = Dim(Steel, 0.3f);
        foreach (float y in new[] { 0f, 7.6f, 10f })
        {
            L(12.08f, y, 0, 12.08f, y, ZTo, str);
        }
        // Outer-wall posts every 4 units skip the window span; z = 4 and 8 fall inside 3.5–11.5
        // and are left out.
        for (float z = 0; z <= ZTo; z += 4)
        {
            if (z < WinZ0 || z > WinZ1)
            {
                L(12.08f, 0, z, 12.08f, 10, z, str);
            }
        }
        RectX(12.08f, -0.15f, 8.55f, TableCaseY1, WinZ1 + 0.15f, oc);
        // Short links at the window's corners join the inner frame to the outer wall.
        foreach (float y in new[] { 0f, WinY1 })
        {
            foreach (float z in new[] { WinZ0, WinZ1 })
            {
                L(11.95f, y, z, 12.08f, y, z, gl);
            }
        }
    }

    float PortalArch(float w, float z, Color c)
    {
        // Each half is an arc of radius s = 1.5 w whose centre sits at x = 0.5 w on the opposite
        // side, so the halves meet in a point at x = 0. The first segment is the vertical jamb
        // from the floor. It returns the apex height: for w = 5.6 this is 1 + 8.4 sin(acos(−1/3))
        // ≈ 8.92.
        float s = PortalR * w, cx = s - w, th = Mathf.Acos(-cx / s);
        var a = new Vector3(-w, 0, z);
        var b = new Vector3(w, 0, z);
        const int N = 28;
        for (int i = 0; i <= N; i++)
        {
            float th2 = Mathf.PI - (Mathf.PI - th) * i / N;
            var p = new Vector3(cx + s * Mathf.Cos(th2), PortalSpring + s * Mathf.Sin(th2), z);
            L(a, p, c);
            var q = new Vector3(-p.x, p.y, z);
            L(b, q, c);
            a = p;
            b = q;
        }
        return a.y;
    }

    // height of the inner arch at horizontal position x
    float PortalTop(float x)
    {
        // The same circle as PortalArch for PortalW, mirrored by taking |x|, with 1 standing for
        // PortalSpring. At x = 4.2: d = 7, sqrt(70.56 − 49) ≈ 4.64, so the arch is at about 5.64
        // there.
        float r = PortalR * PortalW, s2 = r - PortalW;
        float d = Mathf.Abs(x) + s2;
        return 1f + Mathf.Sqrt(Mathf.Max(0, r * r - d * d));
    }

    protected void BuildBayDoor()
    {
        // An outer gold arch and an inner steel one. The seam stops 0.6 under the apex and the
        // rafters 0.3 under the inner arch.
        PortalArch(6.1f, 0.05f, Dim(Gold, MedR));
        float top = PortalArch(PortalW, 0.07f, Dim(Steel, 0.55f));
        Color seam = Dim(Steel, 0.8f), raft = Dim(Steel, 0.25f);
        L(0, 0, 0.08f, 0, top - 0.6f, 0.08f, seam);
        foreach (float x in new[] { -4.2f, -2.8f, -1.4f, 1.4f, 2.8f, 4.2f })
        {
            L(x, 0.6f, 0.08f, x, PortalTop(x) - 0.3f, 0.08f, raft);
        }
        foreach (float y in new[] { 2.4f, 4.6f })
        {
            L(-PortalW, y, 0.08f, PortalW, y, 0.08f, raft);
        }
        RingZ(0, 5.6f, 0.1f, 1.25f, Dim(Gold, 0.9f), 40);
        HouseCrest(new Vector3(0, 5.6f, VisorGlassStep), Vector3.left, 0.78f, 0, City[4].col);
        for (int i = -1; i <= 1; i += 2)
        {
            L(i * 0.35f, 0.8f, 0.09f, i * 0.35f, 4.1f, 0.09f, Dim(Holo, 0.7f));
        }
        L(-PortalW, 0.45f, 0.08f, PortalW, 0.45f, 0.08f, Dim(Amber, 0.5f));
        // The amber rail at 0.45 has diagonal hazard stripes below it every 0.5 across the door.
        for (float x = -PortalW; x < PortalW - 0.3f; x += 0.5f)
        {
            L(x, 0.005f * 4, 0.08f, x + 0.5f, 0.43f, 0.08f, Dim(Amber, 0.42f));
        }
        // Each pillar is three vertical lines, 0.25 apart, at x = ±PillarX.
        for (int i = -1; i <= 1; i += 2)
        {
            float x = i * PillarX;
            L(x, 0, BayZ, x, PillarH, BayZ, Dim(Gold, VisorDropTime));
            L(x - 0.25f, 0, BayZ, x - 0.25f, PillarH, BayZ, Dim(Gold, 0.18f));
            L(x + 0.25f, 0, BayZ, x + 0.25f, PillarH, BayZ, Dim(Gold, 0.18f));
        }
    }

    // Red warning lamps pulsing over the door's two pillars.
    protected void BayDoorLights(float t)
    {
        // Brightness runs from 0.35 to 1.0 with a period of about 2.6 s. The lamps hang at y = 9.1
        // above pillars at x = ±7.2.
        float b = 0.35f + 0.65f * (0.5f + 0.5f * Mathf.Sin(t * 2.4f));
        Color lamp = new Color(Red.r, Red.g, Red.b, b);
        foreach (float x in new[] { -7.2f, 7.2f })
        {
            RingZ(x, 9.1f, 0.15f, 0.25f, lamp, 10);
            RingZ(x, 9.1f, 0.15f, 0.1f, lamp, 6);
        }
    }

    // an invisible occluder for the hall's walls, floor and ceiling, with the window left open
    protected void BuildWallOccluder(Transform world, int layer)
    {
        // The box is slightly larger than the hall (x ±12.03, z −0.03 to 40.03), so the hall's own
        // beams stay in front of it. Quad adds four vertices and both windings.
        _wallOcc = new GameObject("HubWallOccluder") { layer = layer };
        _wallOcc.transform.SetParent(world, false);
        MeshRenderer mr = _wallOcc.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Foreground.Occluder;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        const float X = 12.03f, Y0 = -10.6f, Z0 = -0.03f, Z1 = 40.03f;
        List<Vector3> v = new List<Vector3>();
        List<int> tri = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int n = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            tri.Add(n); tri.Add(n + 1); tri.Add(n + 2);
            tri.Add(n); tri.Add(n + 2); tri.Add(n + 3);
            tri.Add(n); tri.Add(n + 2); tri.Add(n + 1);
            tri.Add(n); tri.Add(n + 3); tri.Add(n + 2);
        } // both windings, so it occludes from either side
        void SideX(float x, float za, float ya, float zb, float yb) { Quad(new Vector3(x, ya, za), new Vector3(x, ya, zb), new Vector3(x, yb, zb), new Vector3(x, yb, za)); }
        // The right wall is built in four pieces around the window hole: below the floor down to
        // CityY, above the window, and two columns beside it.
        SideX(X, Z0, CityY, Z1, 0);                                          // the wall below the window
        SideX(X, Z0, WinY1, Z1, 10.05f);                                     // and above it
        SideX(X, Z0, 0, WinZ0, WinY1);                                       // the window's columns
        SideX(X, WinZ1, 0, Z1, WinY1);
        SideX(-X, Z0, CityY, Z1, 10.05f);                                    // the far solid side wall

        foreach (float z in new[] { Z0, Z1 })
        {
            Quad(new Vector3(-X, CityY, z), new Vector3(X, CityY, z), new Vector3(X, 10.05f, z), new Vector3(-X, 10.05f, z));
        }
        // A ceiling quad at 10.05 and a quad at Y0 below close the box.
        Quad(new Vector3(-X, 10.05f, Z0), new Vector3(X, 10.05f, Z0), new Vector3(X, 10.05f, Z1), new Vector3(-X, 10.05f, Z1));
        Quad(new Vector3(-X, Y0, Z0), new Vector3(X, Y0, Z0), new Vector3(X, Y0, Z1), new Vector3(-X, Y0, Z1));
        Mesh mesh = new Mesh { name = "HubWallOccluder" };
        mesh.SetVertices(v);
        mesh.SetTriangles(tri, 0);
        mesh.RecalculateBounds();
        _wallOcc.AddComponent<MeshFilter>().sharedMesh = mesh;
    }

    // ---------- the world beyond ----------

    // The city beyond the bay wall, far below the hall, fading with distance from its centre.
    protected const float CityY = -30, CityFar = 860, Grid = 60;
    /// <summary>
    /// CityC is the city's centre on its floor, 30 below the hall. FarK fades from 1 at the centre
    /// to 0.35 at CityFar and beyond: 430 units out gives 0.675.
    /// </summary>
    protected static readonly Vector3 CityC = new Vector3(0, -30, 20);
    protected static float FarK(float dist) => Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(dist / CityFar));
    /// <summary>
    /// Uses horizontal distance only, so height does not change the fade.
    /// </summary>
    protected static float FarAt(Vector3 p) => FarK(new Vector2(p.x - CityC.x, p.z - CityC.z).magnitude);
    /// <summary>
    /// City coordinates: depth runs along +x outward from the window wall at x = 12, and lat along
    /// z from 7.5, the window's middle.
    /// </summary>
    protected static Vector3 CP(float depth, float y, float lat) => new Vector3(12 + depth, CityY + y, 7.5f + lat);

    // The noble houses standing in the city, each drawn at palace scale.
    protected bool NearPalace(float depth, float lat, float r) // within r of a noble house, either way
    {
        // A square test: both the depth and the lat difference must be under r.
        foreach (var c in City)
        {
            if (Mathf.Abs(depth - c.depth) < r && Mathf.Abs(lat - c.lat) < r)
            {
                return true;
            }
        }
        return false;
    }

    // whether x, z lies within m of the hall's own footprint
    protected static bool InTower(float x, float z, float m)
    {
        // The hall spans x ±12 and z 0 to ZTo; m grows that footprint on every side.
        return Mathf.Abs(x) < 12 + m && z > -m && z < ZTo + m;
    }

    protected void BuildCity()
    {
        // Drawing is redirected into _cityS and restored at the end. The fixed seed gives the same
        // city every build. Any change to the order or number of R() calls reshuffles everything
        // drawn after it.
        BeamMesh pal = _m;
        _m = _cityS;
        _cityS.Clear();
        var rnd = new System.Random(1789);
        float R() => (float)rnd.NextDouble();
        const float Cx = 12, Cz = 7.5f;
        // k = ceil(860 / 60) + 1 = 16 cells each way. Every segment whose midpoint lies beyond
        // CityFar is dropped, leaving a round grid.
        int k = Mathf.CeilToInt(CityFar / Grid) + 1;
        for (int i = -k; i <= k; i++)
        {
            for (int j = -k; j < k; j++)
            {
                for (int axis = 0; axis < 2; axis++)
                {
                    Vector3 a = axis == 0 ? new Vector3(Cx + i * Grid, CityY, Cz + j * Grid)
                                          : new Vector3(Cx + j * Grid, CityY, Cz + i * Grid);
                    Vector3 b = a + (axis == 0 ? Vector3.forward : Vector3.right) * Grid;
                    Vector3 mid = (a + b) * 0.5f;
                    if (new Vector2(mid.x - CityC.x, mid.z - CityC.z).magnitude > CityFar)
                    {
                        continue;
                    }

                    // Axis-1 segments run along x at lat i × Grid. They are drawn brighter when
                    // that lat is listed in AvenueLat, as with i = −3, 0 and 3.
                    bool av = axis == 1 && System.Array.IndexOf(AvenueLat, i * Grid) >= 0;
                    L(a, b, Dim(Steel, (av ? 0.5f : 0.22f) * FarAt(mid)));
                }
            }
        }
        for (int i = -11; i < 11; i++)
        {
            for (int j = -11; j < 11; j++)
            {
                float x = Cx + (i + 0.5f) * Grid, z = Cz + (j + 0.5f) * Grid;
                // R() is drawn before the other tests, so the sequence advances for every cell.
                // About 45% of cells stay empty, and blocks near the hall or within 50 of a house
                // are skipped.
                if (R() < 0.45f || InTower(x, z, 32) || NearPalace(x - Cx, z - Cz, 50))
                {
                    continue;
                }

                // Blocks have a half-width of 10 to 22 and a height of 6 to 22.
                float s = 10 + R() * 12, h = 6 + R() * 16;
                Box(x - s, CityY, z - s, x + s, CityY + h, z + s, Dim(Steel, CarZ * FarAt(new Vector3(x, 0, z))));
            }
        }
        // a ring of towers among the houses
        for (int i = 0; i < 16; i++)
        {
            // Sixteen towers at radius 230 to 610 with jittered angles. Those with x > 60 within
            // 300 of the window's lat are skipped. Each is a base to 0.65 h, a narrower top and a
            // mast line.
            float a = i * Mathf.PI * 2 / 16 + R() * 0.25f, r = 230 + R() * 380;
            float x = CityC.x + Mathf.Cos(a) * r, z = CityC.z + Mathf.Sin(a) * r;
            if (x > Grid && Mathf.Abs(z - Cz) < 300)
            {
                continue;
            }

            float s = 7 + R() * 5, h = 45 + R() * 50;
            Color c = Dim(Steel, 0.42f * FarAt(new Vector3(x, 0, z)));
            Box(x - s, CityY, z - s, x + s, CityY + h * 0.65f, z + s, c);
            Box(x - s * 0.6f, CityY + h * 0.65f, z - s * 0.6f, x + s * 0.6f, CityY + h, z + s * 0.6f, c);
            L(x, CityY + h, z, x, CityY + h * CarR, z, c);
        }

        // the hangar's outer wall, dropping from the window to the city floor
        float s0 = 0, s1 = ZTo;
        Color col = Dim(Steel, 0.3f), dm = Dim(Steel, 0.16f);
        // Outer-wall posts every 4 from z 0 to 40. Horizontal bands every 3.5 run up from −30 to
        // −2, and only the bottom one, at −30, is bright.
        for (float z = s0; z <= s1 + 0.01f; z += 4)
        {
            L(12.08f, CityY, z, 12.08f, 0, z, col);
        }
        for (float y = CityY; y < -0.5f; y += 3.5f)
        {
            L(12.08f, y, s0, 12.08f, y, s1, y <= -29.99f ? col : dm);
        }
        for (float y = -28.3f; y < -1; y += 3.5f)
        {
            for (float z = s0 + 0.6f; z < s1 - 2.5f; z += 4)
            {
                // Roughly 30% of slots get an amber dash 1 to 3 long.
                if (R() < 0.3f)
                {
                    L(12.1f, y, z, 12.1f, y, z + 1 + R() * 2, Dim(Amber, 0.35f));
                }
            }
        }
        // the balcony's struts and underside, seen from outside
        foreach (float z in new[] { WinZ0, (WinZ0 + WinZ1) * 0.5f, WinZ1 })
        {
            L(BalconyX, 0, z, 12.08f, -3, z, Dim(Gold, 0.45f));
        }
        L(12.08f, -0.3f, WinZ0, BalconyX, -0.3f, WinZ0, Dim(Gold, 0.3f));
        L(BalconyX, -0.3f, WinZ0, BalconyX, -0.3f, WinZ1, Dim(Gold, 0.3f));
        L(BalconyX, -0.3f, WinZ1, 12.08f, -0.3f, WinZ1, Dim(Gold, 0.3f));
        L(BalconyX, 0, WinZ0, BalconyX, -0.3f, WinZ0, Dim(Gold, 0.3f));
        L(BalconyX, 0, WinZ1, BalconyX, -0.3f, WinZ1, Dim(Gold, 0.3f));

        foreach (var c in City) // ground rings, one per house
        {
            Vector3 b = CP(c.depth, 0, c.lat);
            // A ring of radius 36 marks each house's ground position.
            RingH(b.x, b.y + 0.1f, b.z, 36, Dim(Gold, VisorDropTime), 40);
        }

        // the noble houses at palace scale, farthest first
        _pcy = CityY;
        _ps = PalScale;
        var byDepth = new List<CityHouse>(City);
        // Sorted by descending depth so nearer houses draw after farther ones.
        byDepth.Sort((p, q) => q.depth.CompareTo(p.depth));
        const int RingN = 96;
        Vector3 Ridge(int i)
        {
            float th = i * Mathf.PI * 2 / RingN;
            // 96 points at radius 870, just past CityFar, each with a height from summed sines
            // between about 25 and 88.
            float h = 25 + 45 * Mathf.Abs(Mathf.Sin(i * 1.7f)) + 18 * Mathf.Sin(i * 0.6f);
            return new Vector3(CityC.x + Mathf.Cos(th) * 870, CityY + h, CityC.z + Mathf.Sin(th) * 870);
        }
        foreach (var c in byDepth)
        {
            Vector3 p = CP(c.depth, 0, c.lat);
            NobleFacing(p.x, p.z, c.h, c.col, c.emblem);
        }
        _ps = 1;
        _pcy = 0;
        // the ridge closing the horizon, and the city's edge under it
        for (int i = 0; i < RingN; i++)
        {
            L(Ridge(i), Ridge(i + 1), Dim(Steel, 0.55f));
            float a = i * Mathf.PI * 2 / RingN, b = (i + 1) * Mathf.PI * 2 / RingN;
            L(CityC + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * CityFar,
              CityC + new Vector3(Mathf.Cos(b), 0, Mathf.Sin(b)) * CityFar, Dim(Steel, 0.45f));
        }
        for (int i = 0; i < 420; i++) // a starfield past the ridge
        {
            // R() × R() biases elevations toward 0.12 rad, so the 420 stars crowd the horizon.
            // Each is a horizontal dash tangent to a sphere of radius 930, 1.6 to 4.8 long.
            float a = R() * Mathf.PI * 2, lat = Mathf.Lerp(0.12f, 1.2f, R() * R()); // denser at the horizon
            Vector3 dir = CityC + new Vector3(Mathf.Cos(a) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(a) * Mathf.Cos(lat))
                      * 930;
            float s = 0.8f + R() * 1.6f;
            Vector3 un = Vector3.Cross(dir - CityC, Vector3.up).normalized;
            L(dir - un * s, dir + un * s, new Color(0.8f, 0.9f, 1, 0.3f + 0.5f * R()));
        }
        // Apply is called before _m is restored, so the static city is uploaded once here.
        _cityS.Apply();
        _m = pal;
    }

    // A noble house drawn with the palace rotation on.
    protected void NobleFacing(float cx, float cz, float h, Color col, int emblem)
    {
        // The rotation flag is on only for this one palace.
        _palRot = true;
        NoblePalace(cx, cz, h, col, 1, 1, 0, emblem);
        _palRot = false;
    }

    // The city's live layer: traffic on the avenues, high craft, searchlights and beacons.
    protected void CityLife(float t)
    {
        // Draws into _cityD for the length of the call. Each avenue carries 30 cars with
        // alternating directions at speeds of 24 to 32. Depth wraps over 1376 units from −688.
        // Lanes sit ±1.5 off the avenue, warm going out and cool coming back; i = 3, for example,
        // runs back at 27.
        BeamMesh pal = _m;
        _m = _cityD;
        Color warm = new Color(1.2f, 1.2f, 1.25f, MedR), cool = new Color(1, 0.25f, CarZ, MedR);
        foreach (float lat in AvenueLat)
        {
            for (int i = 0; i < 30; i++)
            {
                bool fwd = i % 2 == 0;
                float spd = 24 + (i * 7) % 9, depth = -688 + Mathf.Repeat(i * 97.1f + lat + (fwd ? spd : -spd) * t, 1376);
                float l = lat + (fwd ? 1.5f : -1.5f);
                L(CP(depth, 0.4f, l), CP(depth + (fwd ? -4 : 4), 0.4f, l), fwd ? warm : cool);
            }
        }
        for (int i = 0; i < 5; i++) // high-altitude craft, to sell the scale
        {
            // Five craft move along lat at 38 units per second, wrapping over 1400, each with an
            // 18-long trail behind a bright head.
            float dir = i % 2 == 0 ? 1 : -1, depth = -700 + Mathf.Repeat(i * 290 + dir * t * 38f, 1400);
            Vector3 p = CP(200 + i * 45, 70 + (i % 3) * 22, depth);
            L(p, p - Vector3.forward * dir * 18, Dim(Holo, 0.4f));
            L(p, p + Vector3.forward * dir * 1.5f, new Color(1.5f, 1.5f, 1.5f, 1));
        }
        // City[4], at height 105, is the tallest house. Its two beams, 500 long, start at its
        // scaled top and sway to opposite sides.
        var e = City[4];
        Vector3 ant = CP(e.depth, e.h * PalScale, e.lat);
        for (int w = 0; w < 2; w++) // searchlights off the tallest house
        {
            float th = Mathf.Sin(t * 0.25f + w * 2.4f) * 0.6f;
            Vector3 dir = new Vector3(-0.15f, 1, Mathf.Sin(th) * (w == 0 ? 1 : -1));
            L(ant, ant + dir.normalized * 500, new Color(e.col.r, e.col.g, e.col.b, 0.28f));
        }
        var beacon = new Color(1, 0.25f, CarZ, 0.9f);
        foreach (var c in City) // one red airway light winking on each mast top
        {
            // Each beacon is lit for 45% of a 1.25 s cycle, phased by lat, as a cross 3 wide at
            // 1.08 of the scaled height.
            if (Mathf.Repeat(t * 0.8f + c.lat * 0.01f, 1) < 0.45f)
            {
                Vector3 p = CP(c.depth, c.h * PalScale * 1.08f, c.lat);
                L(p + Vector3.forward * 1.5f, p - Vector3.forward * 1.5f, beacon);
                L(p + Vector3.up * 1.5f, p - Vector3.up * 1.5f, beacon);
            }
        }
        _m = pal;
    }

    // ---------------- the exhaust grates ----------------

    const float GrateHalfX = 0.5f, GrateHalfZ = 0.3f;
    /// <summary>
    /// Grate centres come in pairs across SteamX and SteamZ; the two arrays must stay the same
    /// length.
    /// </summary>
    static readonly float[] SteamX = { -7, 7.5f, -3.5f };   // exhaust grates in the floor
    static readonly float[] SteamZ = { 21, 9, 35 };
    void BuildSteamGrates()
    {
        Color fr = Dim(Steel, 0.5f), bar = Dim(Steel, 0.3f);
        for (int i = 0; i < SteamX.Length; i++)
        {
            float x = SteamX[i], z = SteamZ[i], y = 0.012f;
            RectH(x - GrateHalfX, x + GrateHalfX, y, z - GrateHalfZ, z + GrateHalfZ, fr);
            for (int b = 1; b < 6; b++)
            {
                // b × 1 / 6f spaces five bars evenly at sixths across the 1-unit grate.
                float bx = x - GrateHalfX + b * 1 / 6f;
                L(bx, y, z - GrateHalfZ, bx, y, z + GrateHalfZ, bar);
            }
        }
    }

    // Smoke rings rising from each grate, and twin wavering jets.
    protected void Steam(float t)
    {
        for (int i = 0; i < SteamX.Length; i++)
        {
            float x = SteamX[i], z = SteamZ[i];
            for (int k = 0; k < 3; k++) // smoke rings rising and thinning
            {
                // Three rings per grate, a third of a cycle apart, rise to 2.5 and widen from 0.12
                // to 0.54. They fade in over the first sixth and out linearly, drifting as they
                // rise.
                float f = Mathf.Repeat(t * 0.32f + k / 3f + i * 0.21f, 1), rr = 0.1f + f * 2.4f;
                float dx = Mathf.Sin(t * 0.8f + i * 1.7f + k) * 0.25f * f, dz = Mathf.Cos(t * 0.6f + i + k * 2) * 0.15f * f;
                RingH(x + dx, rr, z + dz, 0.12f + f * 0.42f, Dim(Steel, 0.32f * (1 - f) * Mathf.Clamp01(f * 6)), 14);
            }
            for (int k = 0; k < 2; k++) // twin jet cores
            {
                // Two jets per grate lean opposite ways. Each is a six-segment wavy polyline 0.55
                // tall whose base rises to 1.9 over a cycle of about 2.2 s, fading in over the
                // first fifth.
                float f = Mathf.Repeat(t * 0.45f + k * 0.5f + i * 0.37f, 1), rr = f * 1.9f;
                float al = MirrorK * (1 - f) * Mathf.Clamp01(f * 5), sign = k == 0 ? -1 : 1;
                const int N = 6; Vector3 p = Vector3.zero;
                for (int s = 0; s <= N; s++)
                {
                    float sh = (float)s / N, y = rr + sh * 0.55f;
                    float dx = Mathf.Sin(sh * 5 + t * 2.2f + i) * (0.05f + 0.12f * f) + sign * (0.08f + 0.3f * f) * sh;
                    Vector3 q = new Vector3(x + dx, y, z + Mathf.Cos(sh * 4 + t * 1.7f + k) * 0.06f);
                    if (s > 0)
                    {
                        L(p, q, Dim(Steel, al * (1 - 0.5f * sh)));
                    }
                    p = q;
                }
            }
        }
    }

    // ---------------- the logo wall + the mission medallion ----------------

    protected const float LogoDim = 0.08f, LogoHalf = 0.5f;

    // How bright the logo wall aims to be: full with the ship out and a mission
    // set, half with either one, dim with neither.
    protected static float LogoTarget(bool ship, bool mission)
    {
        // Returns only the target level for the caller to move toward: 1 with both, LogoHalf with
        // one, LogoDim with neither.
        if (ship && mission)
        {
            return 1;
        }
        return ship || mission ? LogoHalf : LogoDim;
    }

    // The logo on the back wall, traced in over lt, with the credit line fading
    // in under it once the logo is drawn.
    protected void DrawLogo(float lt, float k = 1)
    {
        // lt is the logo's trace progress in seconds. The credit line starts once the trace
        // duration has passed and fades in over 0.6 s, never dimmer than 0.35 of k.
        if (lt > 0)
        {
            VectorLogo.Draw(_m, new Vector3(0, 4.9f, 39.85f), Vector3.right, Vector3.up, 1.05f, 2.2f,
                            new Color(1, 1, 1, k), lt);
        }
        float a = Mathf.Clamp01((lt - VectorLogo.Duration(1.05f, 2.2f)) / 0.6f);
        if (a <= 0)
        {
            return;
        }

        float tw = VectorFont.Measure("2026 THETA DIVISION", 0.17f, 0.0765f);
        VectorFont.Draw(_m, "2026 THETA DIVISION", -tw * 0.5f, 3.85f, 39.85f, 0.17f, 0.2635f, 0.0765f,
                        Dim(Steel, 0.6f * a * Mathf.Max(k, 0.35f)));
    }

    /// <summary>
    /// Radius and height of the medallion on the back wall.
    /// </summary>
    protected const float MedR = 0.85f, MedY = 2.75f, MedRune = 0.6f;
    // The mission medallion on the back wall, under the logo: rings and ticks
    // turning, and the locked stage's symbol drawn in, then a flare.
    protected void DrawMedallion(float t, StageDef[] stages, int locked, float lk = 1)
    {
        // An out-of-range locked index shows the rings with no symbol. A change of stage restamps
        // _medT0, so the symbol draws in again from the start.
        if (stages == null)
        {
            return;
        }

        int st = locked >= 0 && locked < stages.Length ? locked : -1;
        if (st != _medStage)
        {
            _medStage = st;
            _medT0 = t;
        }
        float age = t - _medT0;
        const float Mz = 39.85f;
        Vector3 o = new Vector3(0, MedY, Mz);
        RingZ(o.x, o.y, Mz, MedR, Dim(Gold, 0.8f * lk), 56);
        RingZ(o.x, o.y, Mz, MedR * 0.93f, Dim(Gold, 0.35f * lk), 56);
        for (int i = 0; i < 24; i++) // tick marks, every third one longer
        {
            // The ticks turn at 0.15 rad/s; every third of the 24, eight in all, is longer.
            float a = i * Mathf.PI * 2 / 24 + t * 0.15f;
            Vector3 d = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            bool big = i % 3 == 0;
            L(o + d * MedR * 1.04f, o + d * MedR * (big ? 1.15f : 1.08f), Dim(Gold, (big ? 0.6f : 0.3f) * lk));
        }
        for (int f = 0; f < 3; f++) // three trails turning round the ring at their own rates
        {
            // The middle trail runs backward. Each trail is six 0.05 rad segments fading along its
            // tail.
            float ph = t * (0.9f + 0.35f * f) * (f == 1 ? -1 : 1) + f * 2.1f;
            for (int k = 0; k < 6; k++)
            {
                float b = ph - k * 0.05f * (f == 1 ? -1 : 1), a = b - 0.05f * (f == 1 ? -1 : 1);
                L(o + new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0) * MedR, o + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * MedR,
                  new Color(1.6f, 1.4f, 1, (1 - k / 6f) * lk));
            }
            float also = 0.06f + 0.05f * Mathf.Abs(Mathf.Sin(t * 9 + f)); // a spark at each trail's head
            Vector3 p = o + new Vector3(Mathf.Cos(ph), Mathf.Sin(ph), 0) * MedR;
            L(p - Vector3.right * also, p + Vector3.right * also, new Color(1.6f, 1.5f, 1.2f, lk));
            L(p - Vector3.up * also, p + Vector3.up * also, new Color(1.6f, 1.5f, 1.2f, lk));
        }
        if (st < 0)
        {
            return;
        }

        List<Vector3> mark = Symbol(stages[st].symbol);
        // Segments are revealed over 0.7 s: a 20-segment symbol shows ceil(20 × 0.5) = 10 at age
        // 0.35. After that, pop falls from 1 to 0 over 0.5 s, lifting alpha up to 1.7 while the
        // flare ring spreads to 1.45 MedR.
        int shown = Mathf.CeilToInt(mark.Count / 2 * Mathf.Clamp01(age / 0.7f));
        float pop = age > 0.7f ? Mathf.Clamp01(1 - (age - 0.7f) / 0.5f) : 0; // a flare once drawn
        Color str = stages[st].trackColor;
        str.a = (0.9f + 0.8f * pop + 0.1f * Mathf.Sin(t * 2.2f)) * lk;
        for (int k = 0; k < shown; k++)
        {
            L(o + mark[2 * k] * 0.6f, o + mark[2 * k + 1] * 0.6f, str);
        }
        if (pop > 0) // the flare ring spreading out
        {
            RingZ(o.x, o.y, Mz, MedR * (1 + (1 - pop) * 0.45f), new Color(1.5f, 1.4f, 1.1f, pop * lk), 48);
        }
    }

    /// <summary>
    /// Outlines are collected at unit size and scaled by callers. The same list is handed out on
    /// every call, so callers must not change it.
    /// </summary>
    protected readonly Dictionary<int, List<Vector3>> _symbols = new Dictionary<int, List<Vector3>>(); // symbol outlines, cached by index
    protected List<Vector3> Symbol(int index)
    {
        if (!_symbols.TryGetValue(index, out List<Vector3> v))
        {
            v = new List<Vector3>();
            VectorSymbols.Collect(index, 1, v);
            _symbols[index] = v;
        }
        return v;
    }
    protected HangarSet()
    {
    }

    /// <summary>
    /// depth and lat are in the CP frame, h is the height before PalScale, and emblem indexes
    /// CrestEmblems.
    /// </summary>
    protected struct CityHouse
    {
        public float depth, lat; public int emblem;
        public float h; public Color col;
        public CityHouse(float d, float l, float hh, Color c, int e) { depth = d; lat = l; h = hh; col = c; emblem = e; }
    }

    /// <summary>
    /// Order matters: WallCrests, BackCrest, the bay door crest and the searchlights all pick
    /// houses by index, and index 4 is the tallest.
    /// </summary>
    protected static readonly CityHouse[] City =
    {
        new CityHouse(165, -63, 64, new Color(1.0f, 0.50f, 0.20f), 1),
        new CityHouse(165, 57, 72, new Color(0.45f, 1.0f, 0.50f), 2),
        new CityHouse(260, -135, 56, new Color(0.68f, 0.50f, 1.0f), 3),
        new CityHouse(245, 123, 52, new Color(1.0f, 0.45f, 1.0f), 4),
        new CityHouse(297, -9, 105, new Color(1.0f, 0.78f, 0.40f), 0),
        new CityHouse(357, -225, 48, new Color(1.0f, 0.32f, 0.30f), 5),
        new CityHouse(350, 217, 45, new Color(0.75f, 1.0f, 0.25f), 6),
    };
    /// <summary>
    /// Lat offsets for the avenues and traffic lanes. They must be whole multiples of Grid, because
    /// BuildCity compares them exactly with i × Grid.
    /// </summary>
    protected static readonly float[] AvenueLat = { -180, 0, 180 };

}
