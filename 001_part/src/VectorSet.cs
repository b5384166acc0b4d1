/*
 * Builds static vector scenery by appending coloured line segments to BeamMesh instances. Small
 * primitives (L, the rect, box, ring and arc helpers) feed larger builders: the hangar shell and
 * its animated layer, docks, a growing palace, and a ship pedestal with a hologram and data card.
 * World-space lines go into _m, and overlay lines go into _ov at depth Plane, with panel occluders
 * in _ovOcc. SetColors must run before Dock and SetCam before a ShipDisplay card, because those
 * read _a, _b, _d and _vr. Palace strokes pass through Seg and W, which read the dock fields, _ps
 * and _palRot. A static camera pin, shared by every instance, holds one camera at the origin until
 * that camera's next post-render callback.
 */
using UnityEngine;

/// <summary>Base for static vector scenery: hangar shells, docks, palaces and
/// ship pedestals, all drawn as coloured line segments into a BeamMesh.</summary>
public abstract class VectorSet : MonoBehaviour
{
    protected BeamMesh _static;
    protected BeamMesh _dyn;
    /// <summary>
    /// Overlay target for TextOv and RectOv; every segment written here sits at z = Plane.
    /// </summary>
    protected BeamMesh _ov;
    /// <summary>
    /// Target of both L overloads, Seg, Text3D and every VectorFont call in this class. It has to
    /// be assigned before any drawing helper runs.
    /// </summary>
    protected BeamMesh _m;
    /// <summary>
    /// Gets one rectangle per PanelOv call, at the same Plane depth as the outline drawn into _ov.
    /// </summary>
    protected OccluderPanels _ovOcc;
    protected Vector3 _vp;
    protected float _hh, _hw;
    /// <summary>
    /// Written only by SetColors. Dock draws its footprint and ceiling cable in _d, its mast and
    /// plate in _a, and its crown ring in _b.
    /// </summary>
    protected Color _a, _b, _c, _d;
    protected const float Plane = 2f;
    /// <summary>
    /// NoblePalace overwrites _pcx and _pcz on every call that draws. _pcy keeps whatever value it
    /// was last given.
    /// </summary>
    protected float _pcx, _pcy, _pcz;          // palace dock position
    /// <summary>
    /// PalK also multiplies dock-local heights in emblem and ring strokes, and it sets the spacing
    /// of the great hall's horizontal wall lines.
    /// </summary>
    protected const float PalK = 1.8f;        // dock-local stretch factor
    /// <summary>
    /// When set, W swaps the horizontal axes: local +z maps to world +x and local +x maps to world
    /// -z.
    /// </summary>
    protected bool _palRot;                   // dock frame turned a quarter turn

    /// <summary>
    /// Built by SetCam. ShipDisplay takes its card's right and up axes from it, so the card's text
    /// lines up with that view.
    /// </summary>
    protected Quaternion _vr = Quaternion.identity;
    /// <summary>
    /// Uniform scale that W applies to all three dock-local axes, on top of PalK for the horizontal
    /// ones.
    /// </summary>
    protected float _ps = 1f;

    // Shared palette for the hangar sets.
    protected static readonly Color Red = new Color(1f, 0.42f, 0.35f, 1f);
    protected static readonly Color Gold = new Color(1f, 0.78f, 0.4f);
    protected static readonly Color Crimson = new Color(1f, 0.42f, 0.3f);
    protected static readonly Color Holo = new Color(0.56f, 0.91f, 1f, 1f);
    protected static readonly Color Night = new Color(0.5f, 0.66f, 0.85f, 0.4f);
    protected static readonly Color Magenta = new Color(1f, 0.3f, 0.8f);
    protected static readonly Color Amber = new Color(1f, 0.7f, 0.28f);
    protected static readonly Color Steel = new Color(0.36f, 0.9f, 1f);
    protected static readonly Color Pedestal = new Color(1f, 0.72f, 0.3f, 1f);
    // Read-out hue for the ship data card's text, bars and frame.
    protected static readonly Color DataUx = new Color(0.95f, 0.97f, 1f, 1f);

    // One hue per vehicle, indexed like Vehicles.Names.
    protected static readonly Color[] HoloCols = {
        new Color(1f, 0.35f, 0.7f, 1f),
        new Color(1f, 0.3f, 0.25f, 1f),
        new Color(0.7f, 0.45f, 1f, 1f),
        new Color(0.75f, 0.95f, 1f, 1f),
        new Color(1f, 0.5f, 0.2f, 1f),
        new Color(0.7f, 1f, 0.3f, 1f),
        new Color(0.95f, 0.3f, 1f, 1f),
        new Color(0.35f, 0.55f, 1f, 1f),
        new Color(1f, 1f, 1f, 1f),
    };

    /// <summary>Shield outline behind a palace emblem: x, y pairs in -1..1, y-up.</summary>
    protected static readonly float[] CrestShield = {-0.8f, 0.95f, 0.8f, 0.95f, 0.8f, 0.1f,
        0.673f, -0.031f, 0.55f, -0.163f, 0.434f, -0.294f, 0.325f, -0.425f, 0.224f, -0.556f,
        0.132f, -0.688f, 0.054f, -0.819f, 0f, -0.95f, -0.054f, -0.819f, -0.132f, -0.688f,
        -0.224f, -0.556f, -0.325f, -0.425f, -0.434f, -0.294f, -0.55f, -0.163f, -0.673f, -0.031f,
        -0.8f, 0.1f, -0.8f, 0.95f};
    // Emblem strokes per house: each stroke a polyline of x, y pairs.
    protected static readonly float[][][] CrestEmblems = {
        new[] {
            new[] {0f, .664f, .085f, .55f, .048f, .436f, 0f, .474f, -.048f, .436f, -.085f, .55f, 0f, .664f},
            new[] {-.057f, .379f, -.285f, .55f, -.589f, .664f, -.494f, .436f, -.57f, .36f, -.437f, .189f,
                -.475f, .094f, -.19f, .094f, -.076f, -.02f},
            new[] {-.285f, .55f, -.342f, .284f},
            new[] {-.076f, -.02f, -.152f, -.324f, 0f, -.229f},
            new[] {.057f, .379f, .285f, .55f, .589f, .664f, .494f, .436f, .57f, .36f, .437f, .189f,
                .475f, .094f, .19f, .094f, .076f, -.02f},
            new[] {.285f, .55f, .342f, .284f},
            new[] {.076f, -.02f, .152f, -.324f, 0f, -.229f},
            new[] {0f, .436f, 0f, -.229f},
        },
        new[] {
            new[] {-.213f, .123f, -.281f, .274f, -.213f, .425f, -.089f, .494f, -.076f, .59f, -.144f, .652f,
                -.227f, .617f, -.309f, .583f},
            new[] {-.295f, .123f, -.213f, -.028f, .062f, -.069f, .281f, .013f, .391f, .205f, .24f, .123f,
                .062f, .15f, -.295f, .123f},
            new[] {-.076f, .137f, .021f, .411f, .24f, .562f, .199f, .356f, .309f, .26f, .076f, .164f},
            new[] {.034f, .37f, .172f, .274f},
            new[] {-.391f, -.152f, .378f, -.152f},
        },
        new[] {
            new[] {0f, .719f, -.036f, .287f, -.189f, .389f, -.087f, .236f, -.519f, .2f, -.087f, .164f,
                -.189f, .011f, -.036f, .113f, -0f, -.319f, .036f, .113f, .189f, .011f, .087f, .164f,
                .519f, .2f, .087f, .236f, .189f, .389f, .036f, .287f, 0f, .719f},
            new[] {.039f, .2f, .027f, .227f, 0f, .239f, -.027f, .227f, -.039f, .2f, -.027f, .173f,
                -0f, .161f, .027f, .173f, .039f, .2f},
        },
        new[] {
            new[] {-.215f, -.254f, -.261f, .053f, -.215f, .361f, -.077f, .591f, -.015f, .714f, .031f, .606f,
                .138f, .591f, .338f, .361f, .369f, .253f, .261f, .207f, .138f, .268f, .061f, .13f,
                .169f, -.254f, -.215f, -.254f},
            new[] {.169f, .453f, .215f, .437f}, new[] {-.108f, .53f, -.246f, .437f},
            new[] {-.138f, .376f, -.277f, .284f}, new[] {-.169f, .222f, -.307f, .13f},
            new[] {-.2f, .069f, -.338f, -.023f}, new[] {-.23f, -.085f, -.369f, -.177f},
        },
        new[] {
            new[] {-.038f, -.556f, -.038f, .352f, .076f, .352f, .076f, -.556f, -.038f, -.556f},
            new[] {-.416f, .352f, .454f, .352f, .454f, .636f, -.416f, .636f, -.416f, .352f},
            new[] {.454f, .494f, .605f, .494f}, new[] {-.416f, .409f, -.605f, .494f, -.416f, .579f},
            new[] {-.095f, -.215f, .132f, -.215f}, new[] {-.095f, -.329f, .132f, -.329f},
        },
        new[] {
            new[] {-.366f, .168f, -.164f, .351f, .204f, .351f, .406f, .168f, .204f, -.016f, -.164f, -.016f,
                -.366f, .168f},
            new[] {.14f, .168f, .13f, .214f, .105f, .252f, .066f, .278f, .02f, .287f, -.026f, .278f,
                -.064f, .252f, -.09f, .214f, -.099f, .168f, -.09f, .122f, -.064f, .083f, -.026f, .057f,
                .02f, .048f, .066f, .057f, .105f, .083f, .13f, .122f, .14f, .168f},
            new[] {.02f, .131f, .02f, .204f},
            new[] {.315f, .317f, .334f, .362f, .402f, .31f, .397f, .4f, .449f, .377f, .49f, .379f, .492f, .457f},
            new[] {.242f, .414f, .244f, .462f, .324f, .438f, .289f, .52f, .346f, .518f, .383f, .533f, .357f, .607f},
            new[] {.139f, .476f, .123f, .522f, .208f, .529f, .144f, .592f, .199f, .611f, .228f, .639f,
                .176f, .698f},
            new[] {.02f, .498f, -.011f, .535f, .066f, .572f, -.017f, .609f, .028f, .645f, .045f, .682f, -.024f, .719f},
            new[] {-.098f, .476f, -.141f, .499f, -.082f, .562f, -.172f, .566f, -.143f, .617f, -.142f, .656f,
                -.219f, .667f},
            new[] {-.201f, .414f, -.249f, .42f, -.216f, .498f, -.302f, .471f, -.293f, .528f, -.306f, .566f, -.381f, .548f},
            new[] {-.275f, .317f, -.322f, .307f, -.319f, .392f, -.39f, .336f, -.402f, .392f, -.427f, .423f, -.492f, .378f},
            new[] {-.255f, -.255f, .02f, -.439f, .296f, -.255f},
        },
        new[] {
            new[] {-.29f, -.16f, .29f, .73f},
            new[] {.165f, .657f, .29f, .73f, .273f, .586f},
            new[] {-.376f, -.182f, -.279f, -.143f, -.275f, -.247f},
            new[] {-.335f, -.119f, -.238f, -.08f, -.234f, -.184f},
            new[] {.29f, -.16f, -.29f, .73f},
            new[] {-.273f, .586f, -.29f, .73f, -.165f, .657f},
            new[] {.275f, -.247f, .279f, -.143f, .376f, -.182f},
            new[] {.234f, -.184f, .238f, -.08f, .335f, -.119f},
        },
    };

    /// <summary>
    /// Keeps each hue but fixes alpha: _a at 0.90, _b and _c opaque, and _d as a 0.35 copy of a.
    /// When c is omitted it falls back to b, so SetColors(x, y) leaves _c equal to _b.
    /// </summary>
    protected void SetColors(Color a, Color b, Color? c = null)
    {
        _a = new Color(a.r, a.g, a.b, 0.90f);
        _b = new Color(b.r, b.g, b.b, 1.0f);
        var cc = c ?? b;
        _c = new Color(cc.r, cc.g, cc.b, 1.0f);
        _d = new Color(a.r, a.g, a.b, 0.35f);
    }

    protected void SetCam(float x, float y, float z, float yaw, float pitch)
    {
        _vp = new Vector3(x, y, z);
        // Yaw and pitch are taken in radians. Pitch is negated because a positive Euler x rotation
        // tips Unity's forward axis downward, so positive pitch here looks up.
        _vr = Quaternion.Euler(-pitch * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg, 0f);
    }

    /// <summary>Smoothstep ease-in-out shared by the hangar animations.</summary>
    protected static float Ez(float x) => x <= 0f ? 0f : x >= 1f ? 1f : x * x * (3f - 2f * x);

    /// <summary>
    /// Replaces alpha instead of scaling it. Mask gets a relative fade by passing c.a * 0.55.
    /// </summary>
    protected Color Dim(Color c, float a) => new Color(c.r, c.g, c.b, a);

    /// <summary>Circular arc about +y from angle a0 to a1 at height y.</summary>
    protected void ArcH(float x, float y, float z, float r, float a0, float a1, Color c, int n)
    {
        // Draws n chords from a0 to a1, with angles in radians measured from +x toward +z. With n
        // = 0 nothing is drawn. For example, a0 = 0, a1 = π, n = 4 gives four chords of π/4 each.
        var p0 = new Vector3(x + r * Mathf.Cos(a0), y, z + r * Mathf.Sin(a0));
        for (int i = 1; i <= n; i++)
        {
            float a = Mathf.Lerp(a0, a1, (float)i / n);
            var p1 = new Vector3(x + r * Mathf.Cos(a), y, z + r * Mathf.Sin(a));
            L(p0, p1, c);
            p0 = p1;
        }
    }

    /// <summary>The winged "V" crest, centred at o, x along `right`
    /// (s = half-width), up along world up.</summary>
    protected void Crest(Vector3 o, Vector3 right, float s, Color c)
    {
        // Up is fixed to world +y, so the figure stays upright whatever `right` is. The six
        // strokes, in units of s, are two shoulders climbing from (±1, 0) to a peak at (0, 0.9), a
        // stem down to -0.9, and a foot bar 0.6 wide.
        var up = Vector3.up;
        Vector3 P(float u, float v) => o + right * (u * s) + up * (v * s);
        L(P(-1f, 0f), P(-.4f, .5f), c);
        L(P(-.4f, .5f), P(0f, .9f), c);
        L(P(0f, .9f), P(.4f, .5f), c);
        L(P(.4f, .5f), P(1f, 0f), c);
        L(P(0f, .9f), P(0f, -.9f), c);
        L(P(-.3f, -.9f), P(.3f, -.9f), c);
    }

    protected void Hangar(float zFrom, float zTo, bool crest = true,
                          float openZ0 = 0f, float openZ1 = 0f)
    {
        // Floor grid, ceiling rails and walls. openZ0/openZ1 leave a doorway
        // open in the +x wall.
        var w = Dim(Steel, 0.40f);
        var f = Dim(Steel, 0.12f);
        // The floor grid spans x -12..12 in 4 m steps and starts 4 m before zFrom. For example,
        // zFrom = 0 and zTo = 40 give 7 lengthwise lines from z = -4 to 40 and 12 crosswise lines
        // at z = -4, 0, …, 40.
        for (int x = -12; x <= 12; x += 4) L(x, 0f, zFrom - 4f, x, 0f, zTo, f);
        for (float z = zFrom - 4f; z <= zTo; z += 4f) L(-12f, 0f, z, 12f, 0f, z, f);
        L(-12f, 10f, zFrom - 4f, -12f, 10f, zTo, w);
        L(12f, 10f, zFrom - 4f, 12f, 10f, zTo, w);
        // Outline of the far wall, drawn in the faint floor tone.
        RectZ(-12f, 0f, 12f, 10f, zTo, f);
        for (int side = -1; side <= 1; side += 2)
        {
            float x = side * 11.9f;
            // A doorway is cut only on the +x side, and only when openZ1 > openZ0. The default (0,
            // 0) keeps both walls closed.
            bool open = side > 0 && openZ1 > openZ0;
            foreach (float y in new[] { 6.5f, 7f, 1.2f })
            {
                // Only the 6.5 m rail uses the brighter wall tone; the 7 m and 1.2 m rails use the
                // floor tone. The exact float comparison holds because y comes from the same
                // literal.
                var col = y == 6.5f ? w : f;
                if (open)
                {
                    // rails stop at the doorway
                    L(x, y, zFrom - 4f, x, y, openZ0, col);
                    L(x, y, openZ1, x, y, zTo, col);
                }
                else L(x, y, zFrom - 4f, x, y, zTo, col);
            }
            // Wall posts stand every 4 m. A post strictly inside the doorway is dropped, while
            // posts exactly at openZ0 or openZ1 are kept and frame the opening.
            for (float z = zFrom - 4f; z <= zTo; z += 4f)
                if (!open || z <= openZ0 || z >= openZ1)
                    L(x, 0f, z, x, 10f, z, f);
        }
        // overhead trusses every 8 m, with sagging cable lanes between them
        // (the middle one magenta).
        for (float z = zFrom; z <= zTo - 2f; z += 8f)
        {
            // Each truss has a top chord at 9.2 m and a bottom chord at 8.4 m, joined by twelve
            // parallel diagonals that each climb 2 m in x.
            L(-12f, 9.2f, z, 12f, 9.2f, z, w);
            L(-12f, 8.4f, z, 12f, 8.4f, z, f);
            for (float x = -12f; x < 12f; x += 2f)
                L(x, 8.4f, z, x + 2f, 9.2f, z, f);
            // Lanes are laid only where a next truss exists, so every lane ends on a truss. With
            // zFrom = 0 and zTo = 40, trusses stand at 0, 8, …, 32, and lanes start at 0, 8, 16
            // and 24.
            if (z + 8f > zTo - 2f) continue; // no lanes past the last truss
            float[] bx = { -6f, 1f, 7f };
            for (int b = 0; b < bx.Length; b++)
            {
                var prev = new Vector3(bx[b], 8.4f, z);
                for (int i = 1; i <= 6; i++)
                {
                    float t = (float)i / 6f;
                    var p = new Vector3(bx[b],
                        8.4f - Mathf.Sin(t * Mathf.PI) * (1f + b * 0.3f), z + t * 8f);
                    L(prev, p, b == 1 ? Dim(Magenta, 0.35f) : f);
                    prev = p;
                }
            }
        }
        // the crest on the far wall
        if (!crest) return;
        // Set 0.1 in front of the far-wall rectangle, centred at height 6, with a 24-segment ring
        // of radius 3.3 around it.
        Crest(new Vector3(0f, 6.0f, zTo - 0.1f), Vector3.right, 2.5f, Dim(Magenta, 0.90f));
        RingZ(0f, 6.0f, zTo - 0.1f, 3.30f, Dim(Magenta, 0.40f), 24);
    }

    /// <summary>A dock with its own crown, a cable run down from the ceiling
    /// and amber floor markings in front of it.</summary>
    protected void HangarDock(float x, float z, bool occ)
    {
        // Uses ceiling 8.4, the height of the truss bottom chords in Hangar.
        Dock(x, z, occ, 8.4f, true);
        // The cable kinks back toward x = 0 as it descends. Mathf.Sign returns 1 for x = 0, so a
        // dock on the centre line bends toward -x.
        float sx = Mathf.Sign(x);
        L(x, 8.4f, z - 1.5f, x - sx * 0.6f, 5.6f, z - 1.2f, Dim(Steel, 0.45f));
        L(x - sx * 0.6f, 5.6f, z - 1.2f, x - sx * 0.2f, 3.4f, z - 0.95f, Dim(Steel, 0.45f));
        L(x - sx * 0.2f, 3.4f, z - 0.95f, x - sx * 0.05f, 3.1f, z - 0.95f, Dim(Amber, 0.6f));
        // Five dashes 0.4 apart, each slanting +0.2 in x over 0.3 in z. They sit at y = 0.01, just
        // above the y = 0 floor grid.
        for (int i = 0; i < 5; i++)
            L(x - 0.9f + i * 0.4f, 0.01f, z + 1.0f, x - 0.7f + i * 0.4f, 0.01f, z + 1.3f, Dim(Amber, 0.45f));
    }

    /// <summary>The hangar's animated layer: three steam vents, the flickering
    /// "NEURAL DOCKS" sign on the -x wall, and a data panel with a scanning
    /// line on the +x wall.</summary>
    protected void HangarFx(float t, float signZ, bool steam = true,
                            float signY = 5.3f, float panelZ = float.NaN)
    {
        // Vent positions are fixed at (-6, 12), (6, 20) and (-3, 30), independent of the hangar's
        // z range.
        int[] Vx = { -6, 6, -3 };
        int[] Vz = { 12, 20, 30 };
        if (steam) for (int v = 0; v < 3; v++)
        {
            for (int i = 0; i < 4; i++)
            {
                // Each vent has four puffs a quarter cycle apart, and each vent is offset by a
                // further 0.13. The phase s rises from 0 to 1, lifting the puff to 2.2 m while its
                // alpha falls from 0.3 to 0. For example, t = 1, i = 0, v = 1 gives s = 0.83, h ≈
                // 1.83 and alpha ≈ 0.051.
                float s = Mathf.Repeat(t * 0.7f + i * 0.25f + v * 0.13f, 1f);
                float h = s * 2.2f;
                float drift = Mathf.Sin(t * 2f + i) * 0.15f;
                L(Vx[v] + drift, h, Vz[v], Vx[v] + drift + 0.05f, h + 0.35f, Vz[v], Dim(Steel, 0.30f * (1f - s)));
            }
        }
        // Two-state flicker: Perlin noise sampled at 6 per unit of t, with full alpha above 0.25
        // and 0.2 otherwise.
        float glow = Mathf.PerlinNoise(t * 6f, 0.3f) > 0.25f ? 1f : 0.2f;
        // Measure gets the same size and spacing values as the draw call. Starting the text half
        // that measure before signZ along +z therefore centres the sign on signZ.
        float hw = VectorFont.Measure("NEURAL DOCKS", 0.42f, 0.19f);
        VectorFont.DrawOriented(_m, "NEURAL DOCKS",
            new Vector3(-11.8f, signY, signZ - hw * 0.5f), Vector3.forward, Vector3.up,
            0.42f, 0.70f, 0.19f, Dim(Magenta, glow));
        // A NaN panelZ means "3 m past the sign". The panel frame spans z from wz - 5 to wz and y
        // from 3.4 to 5.6.
        float wz = float.IsNaN(panelZ) ? signZ + 3f : panelZ;
        // data panel on the +x wall
        var panel = Holo;
        L(11.8f, 3.4f, wz, 11.8f, 3.4f, wz - 5f, Dim(panel, 0.8f));
        L(11.8f, 3.4f, wz - 5f, 11.8f, 5.6f, wz - 5f, Dim(panel, 0.8f));
        L(11.8f, 5.6f, wz - 5f, 11.8f, 5.6f, wz, Dim(panel, 0.8f));
        L(11.8f, 5.6f, wz, 11.8f, 3.4f, wz, Dim(panel, 0.8f));
        // The read-outs run along -z at x = 11.79, a hair inward from the frame at 11.8.
        VectorFont.DrawOriented(_m, "LINK STABLE", new Vector3(11.79f, 4.8f, wz - 0.4f),
            -Vector3.forward, Vector3.up, 0.25f, 0.40f, 0.11f, Dim(panel, 0.8f));
        VectorFont.DrawOriented(_m, "99.7%", new Vector3(11.79f, 3.8f, wz - 0.4f),
            -Vector3.forward, Vector3.up, 0.32f, 0.50f, 0.14f, Dim(Magenta, 0.9f));
        // Cycles every 1.25 units of t, sweeping the frame's full 3.4 to 5.6 height.
        float s2 = Mathf.Repeat(t * 0.8f, 1f); // scanning line rising through the panel
        float y = 3.4f + s2 * 2.2f;
        L(11.79f, y, wz, 11.79f, y, wz - 5f, Dim(panel, 0.35f));
    }

    /// <summary>
    /// Both overloads append to _m in world space; nothing in this class transforms them except the
    /// palace path through Seg.
    /// </summary>
    protected void L(float ax, float ay, float az, float bx, float by, float bz, Color c)
        => _m.AddSegment(new Vector3(ax, ay, az), new Vector3(bx, by, bz), c);

    protected void L(Vector3 a, Vector3 b, Color c) => _m.AddSegment(a, b, c);

    /// <summary>
    /// Closed loop in the plane of constant z. RectX and RectH do the same in constant x and
    /// constant y.
    /// </summary>
    protected void RectZ(float x0, float y0, float x1, float y1, float z, Color c)
    {
        L(x0, y0, z, x1, y0, z, c); L(x1, y0, z, x1, y1, z, c);
        L(x1, y1, z, x0, y1, z, c); L(x0, y1, z, x0, y0, z, c);
    }

    protected void RectX(float x, float y0, float y1, float z0, float z1, Color c)
    {
        L(x, y0, z0, x, y0, z1, c); L(x, y0, z1, x, y1, z1, c);
        L(x, y1, z1, x, y1, z0, c); L(x, y1, z0, x, y0, z0, c);
    }

    protected void RectH(float x0, float x1, float y, float z0, float z1, Color c)
    {
        L(x0, y, z0, x1, y, z0, c); L(x1, y, z0, x1, y, z1, c);
        L(x1, y, z1, x0, y, z1, c); L(x0, y, z1, x0, y, z0, c);
    }

    /// <summary>
    /// Twelve edges: the two z faces plus four z-parallel connectors. The corners may be given in
    /// any order.
    /// </summary>
    protected void Box(float x0, float y0, float z0, float x1, float y1, float z1, Color c)
    {
        RectZ(x0, y0, x1, y1, z0, c); RectZ(x0, y0, x1, y1, z1, c);
        L(x0, y0, z0, x0, y0, z1, c); L(x1, y0, z0, x1, y0, z1, c);
        L(x0, y1, z0, x0, y1, z1, c); L(x1, y1, z0, x1, y1, z1, c);
    }

    /// <summary>
    /// A closed loop of n chords in the horizontal plane, starting at +x. The last angle is exactly
    /// 2π, which brings it back to the start. With n = 0 nothing is drawn.
    /// </summary>
    protected void RingH(float x, float y, float z, float r, Color c, int n = 8)
    {
        var p0 = new Vector3(x + r, y, z);
        for (int i = 1; i <= n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            var p1 = new Vector3(x + r * Mathf.Cos(a), y, z + r * Mathf.Sin(a));
            L(p0, p1, c); p0 = p1;
        }
    }

    /// <summary>
    /// Same as RingH but in the vertical plane of constant z, sweeping from +x toward +y.
    /// </summary>
    protected void RingZ(float x, float y, float z, float r, Color c, int n = 8)
    {
        var p0 = new Vector3(x + r, y, z);
        for (int i = 1; i <= n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            var p1 = new Vector3(x + r * Mathf.Cos(a), y + r * Mathf.Sin(a), z);
            L(p0, p1, c); p0 = p1;
        }
    }

    /// <summary>
    /// The mast leans back from z - 0.5 at its foot (0.35 up) to z - 0.95 at 1.35 up, where the
    /// interface plate spans 1.35..1.6.
    /// </summary>
    protected void Dock(float x, float z, bool occ, float ceil = 8f, bool crown = true)
    {
        // footprint
        Box(x - 0.40f, 0f, z - 0.6f, x + 0.40f, 0.35f, z + 0.6f, _d);
        // mast leaning back, with the interface plate on top
        const float mastX = 0.35f;
        L(x - mastX, 0.35f, z - 0.50f, x - mastX, 1.35f, z - 0.95f, _a);
        L(x + mastX, 0.35f, z - 0.50f, x + mastX, 1.35f, z - 0.95f, _a);
        L(x - mastX, 1.35f, z - 0.95f, x + mastX, 1.35f, z - 0.95f, _a);
        RectZ(x - 0.18f, 1.35f, x + 0.18f, 1.6f, z - 0.97f, _a);
        // crown ring and a line up to the ceiling
        if (crown)
        {
            RingH(x, 1.78f, z - 0.90f, 0.24f, _b, 8);
            // The ceiling cable kinks 40% of the way from the crown (1.85) to the ceiling, offset
            // 0.12 sideways. For example, ceil = 8.4 gives a kink at 1.85 + 6.55 × 0.4 ≈ 4.47.
            float top = 1.85f + (ceil - 1.85f) * 0.4f;
            L(x, 1.85f, z - 0.90f, x + 0.12f, top, z - 0.70f, _d);
            L(x + 0.12f, top, z - 0.70f, x, ceil, z - 0.90f, _d);
        }
        // Adds a small vertical ring of radius 0.13 in front of the interface plate.
        if (occ) RingZ(x, 1.47f, z - 0.85f, 0.13f, _a, 8);
    }

    protected void Text3D(string s, Vector3 center, Vector3 right, Vector3 up, float cw, float ch, Color c)
    {
        // Centres the text on center in both directions: back half the measured length along right
        // and down half ch along up. Letter spacing is fixed at 0.45 × cw.
        float w = VectorFont.Measure(s, cw, cw * 0.45f);
        VectorFont.DrawOriented(_m, s, center - right * (w * 0.5f) - up * (ch * 0.5f), right, up, cw, ch, cw * 0.45f, c);
    }

    // Overlay text on the flat overlay plane (no tilt)
    protected void TextOv(string s, float x, float y, float cw, Color c)
        => VectorFont.Draw(_ov, s, x, y, Plane, cw, cw * 1.55f, cw * 0.45f, c);

    /// <summary>
    /// The occluder rectangle is registered first, then the outline is drawn, both at Plane.
    /// </summary>
    protected void PanelOv(float x0, float y0, float x1, float y1, Color c)
    {
        _ovOcc.AddRect(x0, y0, x1, y1, Plane);
        RectOv(x0, y0, x1, y1, c);
    }

    protected void RectOv(float x0, float y0, float x1, float y1, Color c)
    {
        _ov.AddSegment(new Vector3(x0, y0, Plane), new Vector3(x1, y0, Plane), c);
        _ov.AddSegment(new Vector3(x1, y0, Plane), new Vector3(x1, y1, Plane), c);
        _ov.AddSegment(new Vector3(x1, y1, Plane), new Vector3(x0, y1, Plane), c);
        _ov.AddSegment(new Vector3(x0, y1, Plane), new Vector3(x0, y0, Plane), c);
    }

    protected void Mask(Vector3 o, Vector3 right, Vector3 up, float s, Color c, Color eyes)
    {
        // Same u, v scaling as Crest, but with `up` as a parameter, so the mask can lie in any
        // plane.
        Vector3 P(float u, float v) => o + right * (u * s) + up * (v * s);
        void Seg(float u0, float v0, float u1, float v1, Color m) => L(P(u0, v0), P(u1, v1), m);
        float[] outline = { -0.09f, 0.10f, -0.11f, 0.00f, -0.08f, -0.12f, 0.00f, -0.17f,
                             0.08f, -0.12f, 0.11f, 0.00f, 0.09f, 0.10f, 0.00f, 0.14f, -0.09f, 0.10f };
        // Nine points make eight segments; the last pair repeats the first, so the outline closes.
        for (int i = 2; i + 1 < outline.Length; i += 2) Seg(outline[i - 2], outline[i - 1], outline[i], outline[i + 1], c);
        Seg(-0.08f, 0.04f, 0f, 0.02f, c); Seg(0f, 0.02f, 0.08f, 0.04f, c);
        Seg(-0.075f, 0.012f, -0.025f, 0f, eyes); Seg(0.025f, 0f, 0.075f, 0.012f, eyes);
        Seg(0f, 0.02f, 0f, -0.06f, c); Seg(-0.03f, -0.10f, 0.03f, -0.10f, c);
        // Dim replaces alpha, so passing c.a * 0.55 keeps the wings at 55% of whatever alpha c
        // carries.
        var wing = Dim(c, c.a * 0.55f);
        Seg(-0.07f, -0.04f, -0.05f, -0.09f, wing); Seg(0.07f, -0.04f, 0.05f, -0.09f, wing);
        Seg(0f, 0.14f, 0f, 0.08f, wing);
        Seg(-0.13f, 0.08f, -0.15f, -0.08f, wing); Seg(-0.15f, -0.08f, -0.10f, -0.20f, wing);
        Seg(0.13f, 0.08f, 0.15f, -0.08f, wing); Seg(0.15f, -0.08f, 0.10f, -0.20f, wing);
        // Halo arc of radius 0.16 from 0.7 rad to π - 0.7 rad, drawn as eight chords from the
        // first point.
        var halo = P(Mathf.Cos(0.7f) * 0.16f, Mathf.Sin(0.7f) * 0.16f);
        for (int i = 1; i <= 8; i++)
        {
            float th = Mathf.Lerp(0.7f, Mathf.PI - 0.7f, i / 8f);
            var p = P(Mathf.Cos(th) * 0.16f, Mathf.Sin(th) * 0.16f);
            L(halo, p, c); halo = p;
        }
        for (int i = 0; i < 5; i++)
        {
            // Five rays spread evenly between 0.85 rad and π - 0.85 rad, each starting on the halo
            // radius.
            float a = Mathf.Lerp(0.85f, Mathf.PI - 0.85f, i / 4f);
            float r = i == 2 ? 0.36f : 0.30f; // the middle ray a touch longer
            Seg(Mathf.Cos(a) * 0.16f, Mathf.Sin(a) * 0.16f, Mathf.Cos(a) * r, Mathf.Sin(a) * r, c);
        }
    }

    // ---- palace drawing in dock-local space; Seg() maps into world space.

    /// <summary>World position of a dock-local coordinate: horizontal axes
    /// stretched by PalK, everything scaled by _ps, and the frame turned a
    /// quarter turn when _palRot is set.</summary>
    private Vector3 W(float dx, float y, float dz)
    {
        // Only the horizontal axes get PalK; y gets _ps alone. For example, with _palRot false,
        // _pcx = 10 and _ps = 1, dx = 2 maps to x = 13.6. With _palRot true, the same dx maps to z
        // = _pcz - 3.6.
        return _palRot
            ? new Vector3(_pcx + dz * PalK * _ps, _pcy + y * _ps, _pcz - dx * PalK * _ps)
            : new Vector3(_pcx + dx * PalK * _ps, _pcy + y * _ps, _pcz + dz * PalK * _ps);
    }

    protected void Seg(float ax, float ay, float az, float bx, float by, float bz, Color c)
        => _m.AddSegment(W(ax, ay, az), W(bx, by, bz), c);

    /// <summary>One emblem, drawn twice with a 0.07 offset; with `shield` the
    /// gold shield outline (and a fainter inner copy) is drawn behind it.</summary>
    private void PalaceEmblem(int emblem, float cx, float cy, float z, float cs,
                              Color col, bool shield)
    {
        // Dock-local y is multiplied by PalK here, matching W's horizontal stretch. An emblem in a
        // plane of constant z therefore keeps its aspect ratio. The second pass shifts the whole
        // figure 0.07 up and right.
        for (int k = 0; k < 2; k++)
        {
            float ox = k * 0.07f, oy = k * 0.07f;
            if (shield)
            {
                // The gold alphas scale with col.a, so a dimmed or brightened emblem dims or
                // brightens its shield with it.
                var gold = new Color(Gold.r, Gold.g, Gold.b, 0.95f * col.a);
                var gold2 = new Color(Gold.r, Gold.g, Gold.b, 0.4f * col.a);
                // The 20 shield points give 19 segments; the last point repeats the first. The
                // inner copy uses the same path at 0.88 scale.
                for (int i = 2; i < CrestShield.Length; i += 2)
                {
                    Seg(cx + ox + CrestShield[i - 2] * cs, cy + oy + CrestShield[i - 1] * cs * PalK, z,
                        cx + ox + CrestShield[i] * cs, cy + oy + CrestShield[i + 1] * cs * PalK, z, gold);
                    Seg(cx + ox + CrestShield[i - 2] * cs * .88f, cy + oy + CrestShield[i - 1] * cs * .88f * PalK, z,
                        cx + ox + CrestShield[i] * cs * .88f, cy + oy + CrestShield[i + 1] * cs * .88f * PalK, z, gold2);
                }
            }
            // Each stroke is an open polyline of x, y pairs. Both callers check that emblem is in
            // range before calling.
            foreach (var strs in CrestEmblems[emblem])
                for (int i = 2; i < strs.Length; i += 2)
                    Seg(cx + ox + strs[i - 2] * cs, cy + oy + strs[i - 1] * cs * PalK, z,
                        cx + ox + strs[i] * cs, cy + oy + strs[i + 1] * cs * PalK, z, col);
        }
    }
    /// <summary>
    /// Square of half-width hw centred on the dock origin: four corner posts and the bottom loop,
    /// plus the top loop only when top is set.
    /// </summary>
    protected void BoxP(float hw, float y0, float y1, Color c, bool top)
    {
        float[] cx = { -hw, hw, hw, -hw }, cz = { -hw, -hw, hw, hw };
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            Seg(cx[i], y0, cz[i], cx[i], y1, cz[i], c);
            Seg(cx[i], y0, cz[i], cx[j], y0, cz[j], c);
            if (top) Seg(cx[i], y1, cz[i], cx[j], y1, cz[j], c);
        }
    }
    /// <summary>
    /// Horizontal ring centred on the dock origin. Because it goes through W, it is stretched by
    /// PalK in both horizontal axes.
    /// </summary>
    protected void RingP(float r, float y, Color c, int n)
    {
        for (int i = 0; i < n; i++)
        {
            float a0 = Mathf.PI * 2 * i / n, a1 = Mathf.PI * 2 * (i + 1) / n;
            Seg(r * Mathf.Cos(a0), y, r * Mathf.Sin(a0), r * Mathf.Cos(a1), y, r * Mathf.Sin(a1), c);
        }
    }

    /// <summary>A noble palace: base courses, stepped great hall, house pillars
    /// and a gold dome with spire. grow 0..1 builds it from the ground up (with
    /// scaffolding at the current eave until complete); lit brightens the dome;
    /// flash is the completion pulse radiating out as it decays. emblem picks
    /// the house figure (-1 = none, which draws a plain house ring instead).</summary>
    protected void NoblePalace(float px, float pz, float H, Color houseCol,
        float grow, float lit, float flash, int emblem = -1)
    {
        // Nothing is drawn and the dock position stays unchanged when grow is zero or negative.
        if (grow <= 0f) return;
        _pcx = px; _pcz = pz;
        // Built height so far. For example, H = 20 and grow = 0.5 give h = 10.
        float h = H * grow;
        var steel = new Color(Steel.r, Steel.g, Steel.b, 0.9f);
        var steelDim = new Color(Steel.r, Steel.g, Steel.b, 0.5f);
        var steelWall = new Color(Steel.r, Steel.g, Steel.b, 0.16f);
        var houseCol2 = new Color(houseCol.r, houseCol.g, houseCol.b, 0.95f);
        // (hw, y0, y1): three courses below the great hall
        float[,] courses = { { 9.5f, 0f, 0.6f }, { 8.5f, 0.6f, 1.2f }, { 7.5f, 1.2f, 4f } };
        // Stops at the first course whose base is at or above h, and clips the current course's
        // top to h. For example, h = 1.0 draws course 0 in full, course 1 from 0.6 to 1.0, and
        // skips course 2.
        for (int i = 0; i < 3; i++)
        {
            if (h <= courses[i, 1]) break;
            BoxP(courses[i, 0], courses[i, 1], Mathf.Min(courses[i, 2], h), steelDim, true);
        }
        // support posts around the top course
        if (h > 1.2f)
        {
            float top = Mathf.Min(4.0f, h);
            // Thirteen posts per face, 1.1 apart from -6.6 to 6.6, standing on the ±7.5 faces of
            // the top course.
            for (int g = -6; g <= 6; g++)
            {
                float c = g * 1.1f;
                Seg(c, 1.2f, -7.5f, c, top, -7.5f, steelDim);
                Seg(c, 1.2f, 7.5f, c, top, 7.5f, steelDim);
                Seg(-7.5f, 1.2f, c, -7.5f, top, c, steelDim);
                Seg(7.5f, 1.2f, c, 7.5f, top, c, steelDim);
            }
        }
        // the great hall: three stepped tiers up to the dome
        float[] hy0 = { 4.0f, 0.55f * H, 0.78f * H };
        // Tiers run from 4 to 0.55H, 0.55H to 0.78H, and 0.78H to 0.9H, with half-widths 4.8, 3.6
        // and 2.6. For example, H = 20 gives 4–11, 11–15.6 and 15.6–18.
        float[] hy1 = { 0.55f * H, 0.78f * H, 0.9f * H };
        float[] hi = { 4.8f, 3.6f, 2.6f };
        for (int i = 0; i < 3; i++)
        {
            if (h <= hy0[i]) break;
            float yt = Mathf.Min(hy1[i], h);
            // The top loop appears only once the tier is finished; the 0.01 tolerance absorbs
            // float error in the Min.
            BoxP(hi[i], hy0[i], yt, steel, yt >= hy1[i] - 0.01f);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    float cx = sx * hi[i], cz = sz * hi[i];
                    // Each corner buttress starts one unit out on both axes and leans in to 0.2
                    // out at the current top. A short tie runs back to the tier corner at the
                    // base.
                    Seg(cx + sx, hy0[i], cz + sz, cx + sx * 0.2f, yt, cz + sz * 0.2f, steelDim);
                    Seg(cx + sx, hy0[i], cz + sz, cx, hy0[i], cz, steelDim);
                }
            // faint wall panels
            for (int fz2 = -1; fz2 <= 1; fz2++)
            {
                float c2 = fz2 * hi[i] * .6f;
                Seg(c2, hy0[i], -hi[i], c2, yt, -hi[i], steelWall);
                Seg(c2, hy0[i], hi[i], c2, yt, hi[i], steelWall);
            }
            // Horizontal lines every PalK above the tier base, on the ±z faces only.
            for (float pp = hy0[i] + PalK; pp < yt; pp += PalK)
            {
                Seg(-hi[i], pp, -hi[i], hi[i], pp, -hi[i], steelWall);
                Seg(-hi[i], pp, hi[i], hi[i], pp, hi[i], steelWall);
            }
        }
        // two house-hued pillars at the front, each carrying the emblem once
        // the palace has reached their top
        if (h > H * .30f)
        {
            for (int s = -1; s <= 1; s += 2)
            {
                float sx = s * 2.6f, sz = -4.85f;
                // hTop follows h up to 0.53H, and hBase trails 0.28H below it, never lower than
                // 4.5. For example, H = 20 and h = 8 give hTop = 8 and hBase = 4.5; when complete,
                // 10.6 and 5. The five-segment outline has its point at hBase + 1.
                float hTop = Mathf.Min(h, 0.53f * H), hBase = Mathf.Max(4.5f, hTop - 0.28f * H);
                Seg(sx - 0.9f, hTop, sz, sx + 0.9f, hTop, sz, houseCol2);
                Seg(sx + 0.9f, hTop, sz, sx + 0.9f, hBase, sz, houseCol2);
                Seg(sx + 0.9f, hBase, sz, sx, hBase + 1f, sz, houseCol2);
                Seg(sx, hBase + 1f, sz, sx - 0.9f, hBase, sz, houseCol2);
                Seg(sx - 0.9f, hBase, sz, sx - 0.9f, hTop, sz, houseCol2);
                // The emblem appears only once hTop has reached its 0.53H cap. It sits 30% of the
                // pillar height down from the top, 0.02 in front, without a shield.
                if (emblem >= 0 && emblem < CrestEmblems.Length && h >= 0.53f * H)
                    PalaceEmblem(emblem, sx, hTop - 0.30f * (hTop - hBase), sz - 0.02f, 1.15f, houseCol2, false);
            }
        }
        // still building: a scaffold frame at the current eave with rigging
        // up to where the spire will stand
        if (grow < 1f)
        {
            // Picks the half-width of whatever is being built at h, the top course or one of the
            // three hall tiers, then adds 0.6. For example, H = 20 and h = 12 fall in the middle
            // tier, giving 3.6 + 0.6 = 4.2.
            float eave = h < 4f ? 7.5f : h < 0.55f * H ? 4.8f
                : h < 0.78f * H ? 3.6f : 2.6f;
            eave += 0.6f;
            // The colour channels exceed 1, so the scaffold line is brighter than any palette
            // colour.
            var eye = new Color(1.6f, 1.4f, 1.1f, 1f);
            Seg(-eave, h, -eave, eave, h, -eave, eye);
            Seg(eave, h, -eave, eave, h, eave, eye);
            Seg(eave, h, eave, -eave, h, eave, eye);
            Seg(-eave, h, eave, -eave, h, -eave, eye);
            var rig = new Color(houseCol.r, houseCol.g, houseCol.b, 0.22f);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    Seg(sx * eave, h, sz * eave, sx * 2.6f, 1.05f * H, sz * 2.6f, rig);
            return;
        }
        float domeY = 0.9f * H;
        // the gold dome, brightened by lit and the completion flash
        var domeCol = new Color(Gold.r, Gold.g, Gold.b, 0.35f + 0.65f * lit + 1.4f * flash);
        if (flash > 0f)
        {
            // the completion moment — a ring radiates out, then settles
            float rr = 4.4f + (1f - flash) * 9f;
            RingP(rr, domeY + 2.2f, new Color(1.6f, 1.4f, 1f, flash), 32);
        }
        RingP(3.0f, domeY, domeCol, 28);
        RingP(4.4f, domeY + 2.2f, domeCol, 32);
        // Sixteen ribs flare from radius 3 at domeY out to 5.2 at domeY + 4, crossing the 4.4 ring
        // at about 4.1 on the way.
        for (int i = 0; i < 16; i++)
        {
            float a = Mathf.PI * 2 * i / 16;
            Seg(3f * Mathf.Cos(a), domeY, 3f * Mathf.Sin(a),
                5.2f * Mathf.Cos(a), domeY + 4f, 5.2f * Mathf.Sin(a), domeCol);
        }
        // the spire and its crossbar
        Seg(0f, domeY + 2.2f, 0f, 0f, 1.08f * H, 0f, domeCol);
        // The spire runs from the dome ring up to 1.08H, and this crossbar crosses it at height H.
        Seg(-0.6f, H, 0f, 0.6f, H, 0f, houseCol2);
        // house figure on the front of the dome
        float ch = 0.84f * H; float chz = -2.65f;
        // This alpha is used only by the plain ring and star drawn when there is no emblem.
        var hcol = new Color(houseCol.r, houseCol.g, houseCol.b, 0.4f + 0.6f * lit + flash);
        // An emblem on its shield replaces the plain ring and star; the return skips them.
        if (emblem >= 0 && emblem < CrestEmblems.Length)
        {
            // the house emblem on its gold shield
            PalaceEmblem(emblem, 0f, 0.665f * H, -3.65f, 3.0f,
                new Color(houseCol.r, houseCol.g, houseCol.b, 1.1f + flash), true);
            return;
        }
        // The radius is 1.6 in x and 1.6 × PalK in y. After W stretches x by PalK, the ring reads
        // as round.
        const int hn = 20;
        for (int i = 0; i < hn; i++)
        {
            float a0 = Mathf.PI * 2 * i / hn, a1 = Mathf.PI * 2 * (i + 1) / hn;
            Seg(1.6f * Mathf.Cos(a0), ch + 1.6f * PalK * Mathf.Sin(a0), chz,
                1.6f * Mathf.Cos(a1), ch + 1.6f * PalK * Mathf.Sin(a1), chz, hcol);
        }
        // a four-petal star inside the ring
        float[] sq = { -1.1f, 0f, -0.4f, 0.6f, -0.4f, 0.6f, 0f, 1.1f, 0f, 1.1f,
            0.4f, 0.6f, 0.4f, 0.6f, 1.1f, 0f, 0f, 1.1f, 0f, -1.1f, -0.4f, -1.1f, 0.4f, -1.1f };
        // Every four values form one segment, so the 24 values give six strokes, with heights
        // scaled by PalK as above.
        for (int i = 0; i + 3 < sq.Length; i += 4)
            Seg(sq[i], ch + sq[i + 1] * PalK, chz, sq[i + 2], ch + sq[i + 3] * PalK, chz, hcol);
    }

    /// <summary>Pin the camera at the origin until it has rendered, so
    /// origin-local lines hold still. No-op while a pin is already held.</summary>
    private static Camera _pinCam;
    private static Vector3 _pinPos;
    private static Quaternion _pinRot;
    private static bool _pinHooked;
    protected static void PinCamera(Camera cam)
    {
        // While a camera is pinned, later calls are ignored, so the first saved pose is the one
        // restored.
        if (cam == null || _pinCam != null) return;
        // The post-render handler is attached once and then stays attached for every later pin.
        if (!_pinHooked) { Camera.onPostRender += AfterRender; _pinHooked = true; }
        _pinCam = cam;
        var t = cam.transform;
        // The pose is saved before the camera is moved to the origin with identity rotation.
        _pinPos = t.position; _pinRot = t.rotation;
        t.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
    }

    private static void AfterRender(Camera cam)
    {
        // Fires for every camera that renders; only the pinned camera triggers the restore.
        if (cam == _pinCam) Unpin();
    }

    /// <summary>Release the pin. Safe on repeat calls / when never pinned.</summary>
    protected static void Unpin()
    {
        if (_pinCam == null) return;
        // Puts back the pose saved by PinCamera, then clears the pin so a new one can be taken.
        _pinCam.transform.SetPositionAndRotation(_pinPos, _pinRot);
        _pinCam = null;
    }

    /// <summary>Stepped round pedestal under a ship display.</summary>
    protected void PedestalBase(Vector3 p)
    {
        // Rings at heights 0.02, 0.22, 0.24 and 0.90, each 16 segments, centred on p's x and z.
        // The given p.y is not used.
        RingH(p.x, 0.02f, p.z, 1.05f, Pedestal, 16);
        RingH(p.x, 0.22f, p.z, 0.95f, Pedestal, 16);
        RingH(p.x, 0.24f, p.z, 0.80f, Pedestal, 16);
        RingH(p.x, 0.90f, p.z, 0.55f, Pedestal, 16);
        for (int i = 0; i < 12; i++)
        {
            float a = i * Mathf.PI / 6f;
            float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            // Twelve spokes every 30°. The upper ones are full alpha at every third spoke (0°,
            // 90°, 180°, 270°) and 0.45 otherwise.
            L(p.x + 1.05f * cs, 0.02f, p.z + 1.05f * sn, p.x + 0.95f * cs, 0.22f, p.z + 0.95f * sn, Pedestal);
            L(p.x + 0.80f * cs, 0.24f, p.z + 0.80f * sn, p.x + 0.55f * cs, 0.90f, p.z + 0.55f * sn,
                Dim(Pedestal, i % 3 == 0 ? 1f : 0.45f));
        }
    }

    /// <summary>A spinning ship hologram on its pedestal, rising rings, and a
    /// data card (name, stat bars) that unfolds as cardK goes 0..1.</summary>
    protected void ShipDisplay(Vector3 p, int v, float t, bool locked, float ringK = 1f,
                               float[] stats = null, float cardK = 1f)
    {
        // Multiplies alpha by a clamped amount, unlike Dim, which replaces it.
        Color Fade(Color col, float amt) => new Color(col.r, col.g, col.b, col.a * Mathf.Clamp01(amt));
        // The modulo wraps only the hue table. Vehicles.Names and Vehicles.Stat are indexed with v
        // directly, so v must be a non-negative index that is valid there too.
        var hue = HoloCols[v % HoloCols.Length];
        var hueDim = new Color(hue.r, hue.g, hue.b, 0.3f);
        // Spin in degrees, 50 per unit of t.
        float spin = t * 50f;
        // turntable ring with spinning ticks and spokes
        RingH(p.x, 0.95f, p.z, 0.75f, Pedestal, 20);
        for (int i = 0; i < 8; i++)
        {
            // Eight rim ticks 45° apart; the even ones also carry a spoke rising to 1.3.
            float a = (spin + i * 45f) * Mathf.Deg2Rad;
            float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            L(p.x + 0.62f * cs, 0.95f, p.z + 0.62f * sn, p.x + 0.75f * cs, 0.95f, p.z + 0.75f * sn, Pedestal);
            if (i % 2 == 0)
                L(p.x + 0.5f * cs, 0.95f, p.z + 0.5f * sn, p.x + 0.12f * cs, 1.3f, p.z + 0.12f * sn, Dim(Pedestal, 0.4f));
        }
        // the ship itself, turning and slightly tilted
        var edges = Vehicles.Edges(v);
        // The ship is tilted -12° about x, then spun about y. Its edge pairs are scaled by 0.75
        // about a centre 1.75 up.
        var rot = Quaternion.AngleAxis(spin, Vector3.up) * Quaternion.AngleAxis(-12f, Vector3.right);
        var centre = new Vector3(p.x, 1.75f, p.z);
        for (int i = 0; i + 1 < edges.Length; i += 2)
            L(centre + rot * edges[i] * 0.75f, centre + rot * edges[i + 1] * 0.75f, hue);
        // Two rings rise from 1.1 to 2.4, half a cycle apart, repeating every 2 units of t. ringK
        // scales their alpha.
        for (int k = 0; k < 2; k++)
            RingH(p.x, 1.1f + Mathf.Repeat(t * 0.5f + k / 2f, 1f) * 1.3f, p.z, 1.1f,
                new Color(hue.r, hue.g, hue.b, 0.3f * ringK), 16);
        // At zero or negative cardK, only the turntable, ship and rings are drawn.
        if (cardK <= 0f) return;
        // card timing: leader line, then frame, then text
        float kLine = Mathf.Clamp01(cardK / 0.3f);
        float kBox = Ez(Mathf.Clamp01((cardK - 0.15f) / 0.35f));
        float kText = Mathf.Clamp01((cardK - 0.3f) / 0.25f);
        // The card lies in the plane spanned by the SetCam rotation's right and up axes, so it
        // faces that view whatever the ship's spin.
        var right = _vr * Vector3.right;
        var up = _vr * Vector3.up;
        var title = Fade(DataUx, kText);
        Text3D(Vehicles.Names[v], centre + up * 1.15f, right, up, 0.16f, 0.24f, title);
        // The second pass, shifted 0.008 along right, doubles each stroke of the name.
        Text3D(Vehicles.Names[v], centre + up * 1.15f + right * 0.008f, right, up, 0.16f, 0.24f, title);
        // Blinks with a period of 0.5 in t, visible for 0.35 of each period.
        if (locked && Mathf.Repeat(t * 4f, 2f) < 1.4f)
            Text3D("LOCKED IN", centre - up * 1f, right, up, 0.09f, 0.14f, Fade(hue, kText));
        var card = centre + right * 1.6f + up * 0.5f;
        // Pips start 0.9 along each row and step 0.165, so the fifth one starts at 1.56. That puts
        // the last pip start 0.9 + 5 × 0.165 = 1.725 along the row.
        float barsEnd = 0.9f + 5f * 0.165f;
        var o = card - right * 0.09f + up * 0.18f;
        var far = card + right * (barsEnd + 0.04f) - up * 0.92f;
        // o is the frame's top-left corner; q and r are its width and height vectors, taken by
        // projecting the diagonal onto right and up.
        var q = Vector3.Project(far - o, right);
        var r = Vector3.Project(far - o, up);
        var mid = o + (q + r) * 0.5f;
        // Each corner moves out from the frame centre: at 15% of the way when kBox = 0, and at the
        // full corner when kBox = 1.
        Vector3 Open(Vector3 corner) => Vector3.Lerp(mid, corner, 0.15f + 0.85f * kBox);
        var c00 = Open(o);
        var c10 = Open(o + q);
        var c01 = Open(o + r);
        var c11 = Open(o + q + r);
        // corner brackets
        var tick = Fade(DataUx, kBox * 1.5f);
        L(c00, c00 + right * 0.14f, tick); L(c00, c00 - up * 0.14f, tick);
        L(c10, c10 - right * 0.14f, tick); L(c10, c10 - up * 0.14f, tick);
        L(c01, c01 + right * 0.14f, tick); L(c01, c01 + up * 0.14f, tick);
        L(c11, c11 - right * 0.14f, tick); L(c11, c11 + up * 0.14f, tick);
        var frame = new Color(DataUx.r, DataUx.g, DataUx.b, 0.3f * kBox);
        L(c00, c10, frame); L(c10, c11, frame); L(c11, c01, frame); L(c01, c00, frame);
        // leader line from the ship to the card
        var from = centre + right * 1.25f;
        // The leader grows from beside the ship toward the middle of the frame's left edge as
        // kLine goes 0..1.
        var to = o + r * 0.5f;
        L(from, Vector3.Lerp(from, to, kLine), new Color(DataUx.r, DataUx.g, DataUx.b, 0.45f));
        // five stat rows, each a label and five pips
        for (int s = 0; s < 5; s++)
        {
            // Rows start 0.08 apart in cardK and each fades in over 0.15, so row 0 runs from 0.45
            // to 0.6 and row 4 from 0.77 to 0.92.
            float rowK = Mathf.Clamp01((cardK - 0.45f - s * 0.08f) / 0.15f);
            if (rowK <= 0f) continue;
            var row = card - up * (s * 0.21f);
            var rowCol = Fade(DataUx, rowK);
            VectorFont.DrawOriented(_m, Vehicles.StatNames[s], row, right, up, 0.075f, 0.11f, 0.03f, rowCol);
            VectorFont.DrawOriented(_m, Vehicles.StatNames[s], row + right * 0.006f, right, up, 0.075f, 0.11f, 0.03f, rowCol);
            // When stats is given it needs at least five entries, measured in pips (0..5).
            // Multiplying by rowK fills the bars as the row fades in.
            float val = (stats != null ? stats[s] : Vehicles.Stat(v, s)) * rowK;
            for (int pip = 0; pip < 5; pip++)
            {
                var b0 = row + right * (0.9f + pip * 0.165f);
                // For example, val = 3.4 makes pips 0–2 full, pip 3 at 0.4, and pip 4 empty. A pip
                // counts as lit only above 0.5, so pip 3 stays dim but gets RoundToInt(1.2) = 1
                // hatch line, while a full pip gets three lines at quarter heights.
                float fill = Mathf.Clamp01(val - pip);
                var pc = Fade(fill > 0.5f ? hue : hueDim, rowK);
                L(b0, b0 + right * 0.13f, pc);
                L(b0 + right * 0.13f, b0 + right * 0.13f + up * 0.11f, pc);
                L(b0 + right * 0.13f + up * 0.11f, b0 + up * 0.11f, pc);
                L(b0 + up * 0.11f, b0, pc);
                int hatch = Mathf.RoundToInt(fill * 3f);
                for (int hl = 1; hl <= hatch; hl++)
                    L(b0 + up * (0.11f * hl / 4f), b0 + right * 0.13f + up * (0.11f * hl / 4f), pc);
            }
        }
    }
}
