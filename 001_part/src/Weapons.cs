/*
 * Picks and draws weapon pickups. Roll makes a weighted random choice between two five-entry
 * chance tables, blended by race rank. DrawIcon, DrawTurretIcon and Ring add wireframe line
 * segments to a BeamMesh in the plane spanned by the given right and up vectors.
 */
using UnityEngine;

/// <summary>
/// Random weapon pickups: missile, machine gun, shield, EMP, mine.
/// Probabilities blend between the leader's and the last player's table by rank.
/// </summary>
public static class Weapons
{
    public const int Count = 5;

    // Chances in percent by placement.
    static readonly float[] LeaderW = { 5, 35, 15, 15, 30 }; // missile machine-gun shield emp mine
    static readonly float[] LastW = { 40, 10, 25, 20, 5 };

    public static string Name(WeaponType w)
    {
        switch (w)
        {
            case WeaponType.Missile: return "MISSILE";
            case WeaponType.MachineGun: return "MACHINE GUN";
            case WeaponType.Shield: return "SHIELD";
            case WeaponType.Emp: return "EMP";
            case WeaponType.Mine: return "MINE";
        }
        // Any value not matched above gets an empty name.
        return "";
    }

    /// rank01: 0 = leader, 1 = last.
    public static WeaponType Roll(float rank01, float r)
    {
        float total = 0f;
        // The total is the sum of the blended weights. At rank01 = 0.5 the weights are 22.5, 22.5,
        // 20, 17.5 and 17.5, so the total is 100.
        for (int i = 0; i < Count; i++) total += Mathf.Lerp(LeaderW[i], LastW[i], rank01);
        // Scale r into the total weight, then walk the entries until it is used up. With r = 0.3
        // the target is 30: 30 - 22.5 = 7.5, then 7.5 - 22.5 = -15, so index 1 wins.
        float acc = r * total;
        for (int i = 0; i < Count; i++)
        {
            acc -= Mathf.Lerp(LeaderW[i], LastW[i], rank01);
            // Index i maps to enum value i + 1. With r = 0 the first subtraction already drops to
            // zero or below, so index 0 is returned.
            if (acc <= 0f) return (WeaponType)(i + 1);
        }
        // Only reached when r * total is still above zero after every subtraction, for example
        // when r is greater than 1.
        return WeaponType.MachineGun;
    }

    /// Space-invaders style wireframe icon for each weapon.
    public static void DrawIcon(BeamMesh m, WeaponType w, Vector3 c, Vector3 right, Vector3 up, float size, Color col)
    {
        // Icon coordinates are in units of size: x runs along right and y along up, both centred
        // on c.
        Vector3 P(float x, float y) => c + right * (x * size) + up * (y * size);
        void S(float x0, float y0, float x1, float y1) => m.AddSegment(P(x0, y0), P(x1, y1), col);

        switch (w)
        {
            case WeaponType.Missile: // arrow with plumes
                S(-0.8f, 0.15f, 0.5f, 0.15f);
                S(0.5f, 0.15f, 0.9f, 0f);
                S(0.9f, 0f, 0.5f, -0.15f);
                S(0.5f, -0.15f, -0.8f, -0.15f);
                S(-0.8f, -0.15f, -0.8f, 0.15f);
                S(-0.8f, 0.15f, -1f, 0.45f);
                S(-0.8f, -0.15f, -1f, -0.45f);
                break;
            case WeaponType.MachineGun: // rows of short tracer dashes
                S(-0.95f, 0.2f, -0.55f, 0.2f);
                S(-0.25f, 0.2f, 0.15f, 0.2f);
                S(0.45f, 0.2f, 0.85f, 0.2f);
                S(-0.7f, -0.25f, -0.3f, -0.25f);
                S(0f, -0.25f, 0.4f, -0.25f);
                break;
            case WeaponType.Shield: // hexagon
                for (int i = 0; i < 6; i++)
                {
                    // Vertices start at 30° and step by 60°, so one vertex points straight up
                    // along the up vector.
                    float a0 = Mathf.PI / 6f + i * Mathf.PI / 3f;
                    float a1 = a0 + Mathf.PI / 3f;
                    S(Mathf.Cos(a0) * 0.85f, Mathf.Sin(a0) * 0.85f, Mathf.Cos(a1) * 0.85f, Mathf.Sin(a1) * 0.85f);
                }
                S(-0.3f, 0f, 0.3f, 0f);
                break;
            case WeaponType.Emp: // two offset waves plus a core
                // Ring angles are in degrees. Each outer pair of arcs faces right (around 0°) and
                // left (around 180°).
                Ring(m, c, right, up, size * 0.25f, 0, 360, 10, col);
                Ring(m, c, right, up, size * 0.55f, -40, 40, 4, col);
                Ring(m, c, right, up, size * 0.55f, 140, 220, 4, col);
                Ring(m, c, right, up, size * 0.88f, -35, 35, 4, col);
                Ring(m, c, right, up, size * 0.88f, 145, 215, 4, col);
                break;
            case WeaponType.Mine: // diamond
                S(0f, 0.5f, 0.5f, 0f);
                S(0.5f, 0f, 0f, -0.5f);
                S(0f, -0.5f, -0.5f, 0f);
                S(-0.5f, 0f, 0f, 0.5f);
                S(0f, 0.5f, 0f, 0.9f);
                S(0.5f, 0f, 0.9f, 0f);
                S(0f, -0.5f, 0f, -0.9f);
                S(-0.5f, 0f, -0.9f, 0f);
                break;
        }
    }

    /// Turret pod icon: bubble dome with a long barrel.
    public static void DrawTurretIcon(BeamMesh m, Vector3 c, Vector3 right, Vector3 up, float size, Color col)
    {
        Vector3 P(float x, float y) => c + right * (x * size) + up * (y * size);
        // This half ring spans 0° to 180° with radius 0.5. Its ends meet the chord and the slanted
        // base-plate sides at (±0.5, -0.1).
        Ring(m, P(0f, -0.1f), right, up, size * 0.5f, 0, 180, 8, col);
        m.AddSegment(P(-0.5f, -0.1f), P(0.5f, -0.1f), col);
        m.AddSegment(P(0.2f, 0.25f), P(0.95f, 0.6f), col);
        // base plate
        m.AddSegment(P(-0.75f, -0.45f), P(0.75f, -0.45f), col);
        m.AddSegment(P(-0.75f, -0.45f), P(-0.5f, -0.1f), col);
        m.AddSegment(P(0.75f, -0.45f), P(0.5f, -0.1f), col);
    }

    public static void Ring(BeamMesh m, Vector3 c, Vector3 right, Vector3 up, float r, float a0, float a1, int segs, Color col)
    {
        Vector3 prev = Vector3.zero;
        for (int i = 0; i <= segs; i++)
        {
            // There are segs + 1 points evenly spaced from a0 to a1, so exactly segs segments are
            // drawn. The segment at i = 0 is skipped, so the initial prev value is never drawn.
            float a = Mathf.Lerp(a0, a1, i / (float)segs) * Mathf.Deg2Rad;
            Vector3 p = c + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * r;
            if (i > 0) m.AddSegment(prev, p, col);
            prev = p;
        }
    }
}
