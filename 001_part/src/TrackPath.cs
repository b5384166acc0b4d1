using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The track as a function of the distance s along it (metres of plan arc length).
///
/// The plan is integrated from the heading: bends add their turn, every other piece (shape keys,
/// sweeps, esses, screws) is a lateral slope that comes back to zero, so it only shifts the track
/// downstream. The height is integrated from the vertical slope of the shape keys and the macros
/// (valleys, plunges, ridges, screws) plus the leap profile. Leap, wormhole, obstacle zones and
/// the final straight flatten the pieces around them. Samples are cached every metre from s = 0;
/// Frame interpolates them (Hermite for the point, linear for heading, slope and roll).
///
/// The pieces come from the installed TrackLayout, or with no layout from a procedural seed
/// (GenSalt) hashed cell by cell, endless. BakeInto writes that seed's pieces into a layout.
/// Micro-events (wall gaps, coin rows, width noise) are hashed from the layout seed.
/// World positions are shifted back by OriginS along Z (floating origin).
/// </summary>
public static class TrackPath
{
    // ------------------------------------------------------------------
    // Constants
    // ------------------------------------------------------------------

    /// <summary>Vertical slope at the floor end of a leap: launch speed = slope × speed.</summary>
    public const float LeapLaunchSlope = 0.12f;

    /// <summary>Score of each 150 m landing zone of a leap, from the strip start on.</summary>
    public static readonly int[] LeapZoneScores = { 100, 200, 300, 500, 750, 1000 };

    const float Step = 1f;                  // cache sample spacing
    const float MaxS = 400000f;             // farthest s the cache will build
    const float StartClear = 300f;          // no pieces before this

    // Leap: run-up, gap with no floor, six 150 m landing zones, blend back.
    const float LeapRun = 600f;
    const float LeapKick = 120f;            // last metres of the run rise to the launch slope
    const float LeapGap = 350f;
    const float LeapStrip = 900f;
    const float LeapBlend = 120f;
    const float LeapSpan = LeapRun + LeapGap + LeapStrip + LeapBlend;   // 1970, as the generator
    const float LeapV = 160f;               // run speed the landing strips are drawn for
    const float LeapFloorG = 8f;            // strip parabola: flatter than the flight (gravity 12)
    const float LeapDrop = 50f;             // the strips lie this far under the launch parabola

    // Wormhole: the road curls into a tube and spins along it.
    const float WhLen = 1900f;
    const float CurlIn = 100f;
    const float CurlOut = 160f;
    const float WhTurns = 3f;
    const float ObLen = 620f;

    // Screw (avvitamento): fixed length, lateral swing, dip and one full twist.
    const float ScrewLen = 300f;
    const float ScrewAmp = 16f;
    const float ScrewDepth = 12f;

    // Width and banking.
    const float BaseHalf = 9f;
    const float HalfNoise = 0.8f;
    const float NaturalBankMax = 0.6f;      // rad
    const float BankK = 147f;               // v^2/g at the banking design speed (38 m/s)
    const float HardRoll = 1.35f;           // rad, roll of a hard bank at full envelope
    const float WallSinkTime = 1.2f;

    const float GapCell = 150f;
    const float CoinCell = 420f;
    const float EsseSlopeCap = 0.5f;

    // Hash streams.
    const uint KSweep = 1, KPlunge = 2, KValley = 3, KScrew = 4, KRidge = 5, KEsse = 6, KKey = 7,
        KLeap = 8, KGap = 9, KCoin = 10, KWidth = 11, KScrewSign = 12;

    // ------------------------------------------------------------------
    // Run-time state
    // ------------------------------------------------------------------

    /// <summary>Raised by ShiftOrigin: world content moves by -dz along Z.</summary>
    public static event Action<float> OnOriginShift;

    /// <summary>Accumulated floating-origin offset (world Z = track Z - OriginS).</summary>
    public static float OriginS { get; set; }

    /// <summary>End of the world (final gate + 60 m); +Infinity in endless.</summary>
    public static float WorldEndS { get; set; } = float.PositiveInfinity;

    /// <summary>Current OBSTACLES AHEAD run (set by ObstacleRun); +Infinity / -Infinity = none.</summary>
    public static float ObstacleStartS { get; set; } = float.PositiveInfinity;
    public static float ObstacleEndS { get; set; } = float.NegativeInfinity;

    /// <summary>Active wormhole zone (set by WormholeRun); mouth at start + 50 m.</summary>
    public static float WormholeStartS { get; set; } = float.PositiveInfinity;
    public static float WormholeEndS { get; set; } = float.NegativeInfinity;

    /// <summary>Multiplier on the banking roll (the screw twist is kept whole).</summary>
    public static float RollScale { get; set; } = 1f;

    /// <summary>Chance (0..0.7) of a wall gap per 150 m cell.</summary>
    public static float GapChance { get; set; } = 0.3f;

    /// <summary>Installed layout; null = procedural track.</summary>
    public static TrackLayout Layout { get; private set; }

    /// <summary>The layout gives gaps, coins and pads only from its explicit lists.</summary>
    public static bool ExplicitMicro => Layout != null && Layout.explicitMicro;

    /// <summary>Procedural seed used with no layout.</summary>
    public static uint GenSalt
    {
        get { return _genSalt; }
        set { if (value == _genSalt) return; _genSalt = value; Reset(); }
    }

    /// <summary>Stage curve multiplier: scales shape, esse and screw curves; above 1.05 hard banks exist.</summary>
    public static float CurveScale
    {
        get { return _curveScale; }
        set { if (value == _curveScale) return; _curveScale = value; _n = 0; }
    }

    /// <summary>Maelstrom: a leap keeps coming after the first.</summary>
    public static bool EndlessLeaps
    {
        get { return _endlessLeaps; }
        set { if (value == _endlessLeaps) return; _endlessLeaps = value; Reset(); }
    }

    /// <summary>Start of the final straight; the track straightens past it. +Infinity = none.</summary>
    public static float OutroStraightS
    {
        get { return _outroS; }
        set { float old = _outroS; _outroS = value; if (old != value) InvalidateFrom(Mathf.Min(old, value)); }
    }

    /// <summary>Start of the bend armed by ArmDebugBend; +Infinity = none.</summary>
    public static float BendStartS
    {
        get { return _bendS; }
        set { float old = _bendS; _bendS = value; if (old != value) InvalidateFrom(Mathf.Min(old, value)); }
    }

    /// <summary>Debug leap start; -1 = off.</summary>
    public static float DebugLeapStart
    {
        get { return _debugLeap; }
        set
        {
            float old = _debugLeap;
            _debugLeap = value;
            if (old == value) return;
            // The debug leap flattens from 120 m before its start.
            float a = old >= 0f ? old : float.PositiveInfinity, b = value >= 0f ? value : float.PositiveInfinity;
            InvalidateFrom(Mathf.Min(a, b) - 120f);
        }
    }

    /// <summary>Debug screw start; -1 = off.</summary>
    public static float DebugScrewStart
    {
        get { return _debugScrew; }
        set
        {
            float old = _debugScrew;
            _debugScrew = value;
            if (old == value) return;
            float a = old >= 0f ? old : float.PositiveInfinity, b = value >= 0f ? value : float.PositiveInfinity;
            InvalidateFrom(Mathf.Min(a, b));
        }
    }

    static uint _genSalt;
    static float _curveScale = 1f;
    static bool _endlessLeaps;
    static float _outroS = float.PositiveInfinity;
    static float _bendS = float.PositiveInfinity;
    static float _debugLeap = -1f;
    static float _debugScrew = -1f;
    static bool _hasDebugSweep;
    static TrackLayout.SweepDef _debugSweep;
    static bool _debugSweepHard;
    static float _wallAnim;

    static Plan _plan;

    // ------------------------------------------------------------------
    // Layout, origin, debug arming
    // ------------------------------------------------------------------

    /// <summary>Installs the layout for the race; null = procedural track.</summary>
    public static void SetLayout(TrackLayout layout)
    {
        Layout = layout;
        _wallAnim = 0f;
        Reset();
    }

    /// <summary>Moves the world origin by dz along the track (OriginS += dz) and tells the world.</summary>
    public static void ShiftOrigin(float dz)
    {
        OriginS += dz;
        OnOriginShift?.Invoke(dz);
    }

    /// <summary>Injects a bend (half turn, 420 m) at s.</summary>
    public static void ArmDebugBend(float s) { BendStartS = s; }

    /// <summary>Injects a sweep at s; hard = HARD BANK whatever the stage.</summary>
    public static void ArmDebugSweep(float s, bool hard)
    {
        float from = _hasDebugSweep ? Mathf.Min(_debugSweep.start, s) : s;
        _hasDebugSweep = true;
        _debugSweepHard = hard;
        _debugSweep = new TrackLayout.SweepDef
        {
            start = s, len = hard ? 950f : 800f, arcFrac = 0.4f, hardArcFrac = 0.62f,
            slopeMax = 0.55f, hardRoll = hard ? 0f : 1f
        };
        InvalidateFrom(from);
    }

    /// <summary>Removes the sweep armed by ArmDebugSweep.</summary>
    public static void ClearDebugSweep()
    {
        if (!_hasDebugSweep) return;
        _hasDebugSweep = false;
        InvalidateFrom(_debugSweep.start);
    }

    /// <summary>Per-frame: hard-bank walls sink while the ship is on or near a hard bank.</summary>
    public static void UpdateHardBankWallAnim(float s, float dt)
    {
        float target = HardBank01(s) > 0f || HardBank01(s + 120f) > 0f ? 1f : 0f;
        _wallAnim = Mathf.MoveTowards(_wallAnim, target, dt / WallSinkTime);
    }

    // ------------------------------------------------------------------
    // Frame queries
    // ------------------------------------------------------------------

    /// <summary>Orthonormal frame at s: centreline point, forward, right and up.</summary>
    public static void Frame(float s, out Vector3 pos, out Vector3 fwd, out Vector3 right, out Vector3 up)
    {
        int i = Locate(ref s, out float t);
        pos = Point(i, t, s);
        float th = Lerp(_th, i, t), sg = Lerp(_sg, i, t);
        float roll = RollScale * Lerp(_bank, i, t) + Lerp(_tw, i, t);
        float sn = Mathf.Sin(th), cs = Mathf.Cos(th);
        float inv = 1f / Mathf.Sqrt(1f + sg * sg);
        fwd = new Vector3(sn * inv, sg * inv, cs * inv);
        Vector3 r0 = new Vector3(cs, 0f, -sn);
        Vector3 u0 = Vector3.Cross(fwd, r0);
        float cr = Mathf.Cos(roll), sr = Mathf.Sin(roll);
        right = r0 * cr - u0 * sr;
        up = u0 * cr + r0 * sr;
    }

    /// <summary>Centreline point at s.</summary>
    public static Vector3 Center(float s)
    {
        int i = Locate(ref s, out float t);
        return Point(i, t, s);
    }

    /// <summary>Unit forward direction at s.</summary>
    public static Vector3 Tangent(float s)
    {
        int i = Locate(ref s, out float t);
        float th = Lerp(_th, i, t), sg = Lerp(_sg, i, t);
        float inv = 1f / Mathf.Sqrt(1f + sg * sg);
        return new Vector3(Mathf.Sin(th) * inv, sg * inv, Mathf.Cos(th) * inv);
    }

    /// <summary>Roll of the road in radians (+ = right side low), wrapped to -π..π.</summary>
    public static float Roll(float s)
    {
        int i = Locate(ref s, out float t);
        float r = RollScale * Lerp(_bank, i, t) + Lerp(_tw, i, t);
        return r - 2f * Mathf.PI * Mathf.Floor((r + Mathf.PI) / (2f * Mathf.PI));
    }

    /// <summary>Floor slope dy/ds.</summary>
    public static float SlopeY(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_sg, i, t);
    }

    /// <summary>Signed heading curvature in rad/m (+ = turning right).</summary>
    public static float HorizontalCurvature(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_kp, i, t);
    }

    /// <summary>d²y/ds²: negative on crests.</summary>
    public static float VerticalCurvature(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_vc, i, t);
    }

    /// <summary>Half road width at s (m).</summary>
    public static float HalfWidth(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_hw, i, t);
    }

    /// <summary>Multiplier on the berm width at s.</summary>
    public static float BermScale(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_bm, i, t);
    }

    /// <summary>0..1 HARD BANK envelope at s.</summary>
    public static float HardBank01(float s)
    {
        int i = Locate(ref s, out float t);
        return Lerp(_hb, i, t);
    }

    /// <summary>0..1 sinking of the walls on a hard bank (envelope × wall animation).</summary>
    public static float HardBankWall01(float s) { return _wallAnim <= 0f ? 0f : HardBank01(s) * _wallAnim; }

    /// <summary>0..1 crest zone where a fast ship takes off (never in a leap).</summary>
    public static float LaunchZone01(float s)
    {
        if (InLeapZone(s) || !HasFloor(s)) return 0f;
        return Mathf.Clamp01((-VerticalCurvature(s) - 0.003f) / 0.003f);
    }

    // ------------------------------------------------------------------
    // Walls, gaps and floor
    // ------------------------------------------------------------------

    /// <summary>True where the wall on side (-1 left, +1 right) is open: a gap, or a sunk hard-bank wall.</summary>
    public static bool EdgeOpen(float s, int side)
    {
        if (HardBankWall01(s) >= 0.6f) return true;
        if (ExplicitMicro)
        {
            var g = P().gaps;
            for (int i = UpperBound(g, x => x.start, s) - 1; i >= 0 && g[i].start >= s - P().gapsMax; i--)
                if (g[i].side == side && s <= g[i].end) return true;
            return false;
        }
        if (!HashGap(Mathf.FloorToInt(s / GapCell), out float a, out float b, out int gs)) return false;
        if (s < a || s > b || (gs != 0 && gs != side)) return false;
        return !MicroBlocked(a) && !MicroBlocked(b);
    }

    /// <summary>False where there is no ground: the leap gap, or an explicit centre gap.</summary>
    public static bool HasFloor(float s)
    {
        if (LeapAt(s, out float L) && s >= L + LeapRun && s < L + LeapRun + LeapGap) return false;
        if (ExplicitMicro)
        {
            var g = P().gaps;
            for (int i = UpperBound(g, x => x.start, s) - 1; i >= 0 && g[i].start >= s - P().gapsMax; i--)
                if (g[i].side == 0 && s <= g[i].end) return false;
        }
        return true;
    }

    // ------------------------------------------------------------------
    // Leap of faith
    // ------------------------------------------------------------------

    /// <summary>Inside a leap: run-up, flight, landing strips.</summary>
    public static bool InLeapZone(float s) { return LeapAt(s, out float L) && s >= L && s < L + LeapSpan; }

    /// <summary>In the run-up before the take-off.</summary>
    public static bool InLeapRun(float s) { return LeapAt(s, out float L) && s >= L && s < L + LeapRun; }

    /// <summary>Metres left to the take-off of the leap at or after s.</summary>
    public static float LeapRunLeft(float s)
    {
        var p = P(s + LeapSpan);
        for (int i = Math.Max(0, UpperBound(p.leaps, s) - 1); i < p.leaps.Count; i++)
            if (p.leaps[i] + LeapRun >= s) return Mathf.Min(p.leaps[i] + LeapRun - s, DebugLeftOr(s));
        return DebugLeftOr(s);
    }

    /// <summary>On the landing strips of a leap.</summary>
    public static bool OnLandingStrip(float s)
    {
        return LeapAt(s, out float L) && s >= L + LeapRun + LeapGap && s < L + LeapSpan;
    }

    /// <summary>True near a leap (from 400 m before it to its end); stripStart = start of its landing zones.</summary>
    public static bool LeapStripAt(float s, out float stripStart)
    {
        stripStart = 0f;
        if (!LeapAt(s, out float L) || s < L - 400f || s >= L + LeapSpan) return false;
        stripStart = L + LeapRun + LeapGap;
        return true;
    }

    /// <summary>0..1 flattening of the track around a leap.</summary>
    public static float LeapFlatten01(float s)
    {
        float f = 0f;
        var p = P(s + 400f);
        for (int i = UpperBound(p.leaps, s + 300f) - 1; i >= 0 && p.leaps[i] > s - LeapSpan - 300f; i--)
            f = Mathf.Max(f, LeapFlat(s, p.leaps[i], 300f, 60f));
        if (_debugLeap >= 0f) f = Mathf.Max(f, LeapFlat(s, _debugLeap, 120f, 0f));
        return f;
    }

    /// <summary>A distance inside a leap moves to the end of the leap.</summary>
    public static float PushOutOfLeap(float s)
    {
        return LeapAt(s, out float L) && s >= L && s < L + LeapSpan ? L + LeapSpan : s;
    }

    // ------------------------------------------------------------------
    // Wormhole
    // ------------------------------------------------------------------

    /// <summary>Inside a wormhole zone (layout or current run).</summary>
    public static bool InWormholeZone(float s) { return WormholeZone(s, 0f, 0f, out _, out _); }

    /// <summary>0..1 flattening before and after a wormhole zone.</summary>
    public static float WormholeFlatten01(float s)
    {
        float f = 0f;
        if (WormholeActive(out float a, out float b)) f = WhFlat(s, a, b);
        var w = P().wormholes;
        for (int i = UpperBound(w, s + 450f) - 1; i >= 0 && w[i] > s - WhLen - 130f; i--)
            f = Mathf.Max(f, WhFlat(s, w[i], w[i] + WhLen));
        return f;
    }

    /// <summary>0..1 curl of the road into the wormhole tube (0 = flat).</summary>
    public static float WormholeCurl01(float s)
    {
        return WormholeZone(s, 0f, 0f, out float a, out float b) ? Curl(s, a, b) : 0f;
    }

    /// <summary>Maps a point of the flat road (frame at s) onto the curled, spinning tube.</summary>
    public static Vector3 WormholeWarpPoint(float s, Vector3 p, Vector3 center, Vector3 fwd, Vector3 right, Vector3 up)
    {
        if (!WarpAt(s, out double k, out double psi)) return p;
        Vector3 d = p - center;
        double x = Vector3.Dot(d, right), h = Vector3.Dot(d, up), f = Vector3.Dot(d, fwd);
        double phi = k * x + psi, r = 1.0 / k;
        double side = (r - h) * Math.Sin(phi), lift = r - (r - h) * Math.Cos(phi);
        return center + fwd * (float)f + right * (float)side + up * (float)lift;
    }

    /// <summary>Up axis of the tube at point p (towards the tube axis).</summary>
    public static Vector3 WormholeWarpUp(float s, Vector3 p, Vector3 center, Vector3 right, Vector3 up)
    {
        if (!WarpAt(s, out double k, out double psi)) return up;
        float phi = (float)(k * Vector3.Dot(p - center, right) + psi);
        return up * Mathf.Cos(phi) - right * Mathf.Sin(phi);
    }

    /// <summary>Twist (rad) about forward for a body at lateral in the tube; applied as AngleAxis(-twist, fwd).</summary>
    public static float WormholeWarpAngle(float s, float lateral)
    {
        if (!WarpAt(s, out double k, out double psi)) return 0f;
        return -(float)(k * lateral + psi);
    }

    // ------------------------------------------------------------------
    // Obstacles, sweeps, hard banks, screws, bends
    // ------------------------------------------------------------------

    /// <summary>0..1 flattening around obstacle zones (layout zones and the current run).</summary>
    public static float ObstacleFlatten01(float s)
    {
        float f = 0f;
        if (ObstacleStartS < float.PositiveInfinity && ObstacleEndS > ObstacleStartS)
            f = ObFlat(s, ObstacleStartS, ObstacleEndS);
        return Mathf.Max(f, ObFlatLayout(s));
    }

    /// <summary>&gt;0 inside a sweep (curvone), hard or not.</summary>
    public static float SweepBlend01(float s)
    {
        float f = 0f;
        var p = P(s);
        var l = p.sweeps;
        for (int i = UpperBound(l, x => x.start, s) - 1; i >= 0 && l[i].start > s - p.sweepsMax; i--)
            f = Mathf.Max(f, Bump01(s, l[i].start, l[i].len));
        if (_hasDebugSweep) f = Mathf.Max(f, Bump01(s, _debugSweep.start, _debugSweep.len));
        return f;
    }

    /// <summary>&gt;0 inside a screw (avvitamento).</summary>
    public static float ScrewBlend01(float s)
    {
        float f = 0f;
        var l = P(s).screws;
        for (int i = UpperBound(l, s) - 1; i >= 0 && l[i] > s - ScrewLen; i--)
            f = Mathf.Max(f, Bump01(s, l[i], ScrewLen));
        if (_debugScrew >= 0f) f = Mathf.Max(f, Bump01(s, _debugScrew, ScrewLen));
        return f;
    }

    /// <summary>A hard bank within lookAhead m after s? bankEnd = end of its banked arc.</summary>
    public static bool NextHardBank(float s, float lookAhead, out float bankEnd)
    {
        bankEnd = 0f;
        var p = P(s + lookAhead);
        float best = float.PositiveInfinity;
        var l = p.sweeps;
        for (int i = UpperBound(l, x => x.start, s + lookAhead) - 1; i >= 0 && l[i].start > s - p.sweepsMax; i--)
            if (IsHard(l[i], false)) Nearer(l[i], s, lookAhead, ref best, ref bankEnd);
        if (_hasDebugSweep && IsHard(_debugSweep, _debugSweepHard)) Nearer(_debugSweep, s, lookAhead, ref best, ref bankEnd);
        return best < float.PositiveInfinity;
    }

    /// <summary>0..1 near and inside a bend: distant messages fade.</summary>
    public static float BendFar01(float s)
    {
        float f = 0f;
        var p = P(s + 250f);
        var l = p.bends;
        for (int i = UpperBound(l, x => x.start, s + 250f) - 1; i >= 0 && l[i].start > s - p.bendsMax - 250f; i--)
            f = Mathf.Max(f, Window(s, l[i].start - 250f, l[i].start, l[i].start + l[i].len, l[i].start + l[i].len + 250f));
        if (_bendS < float.PositiveInfinity)
            f = Mathf.Max(f, Window(s, _bendS - 250f, _bendS, _bendS + 420f, _bendS + 670f));
        return f;
    }

    /// <summary>Look-ahead draw distance that shows the track past an upcoming bend (0 = none).</summary>
    public static float BendAheadExtra(float s)
    {
        float e = 0f;
        var p = P(s + 500f);
        var l = p.bends;
        for (int i = UpperBound(l, x => x.start, s + 500f) - 1; i >= 0 && l[i].start > s - p.bendsMax - 200f; i--)
            e = Mathf.Max(e, BendExtra(s, l[i].start, l[i].len));
        if (_bendS < float.PositiveInfinity) e = Mathf.Max(e, BendExtra(s, _bendS, 420f));
        return e;
    }

    // ------------------------------------------------------------------
    // Coins
    // ------------------------------------------------------------------

    /// <summary>Coin row in the 420 m cell: its s, lateral as a fraction of HalfWidth, and coin count.</summary>
    public static bool CoinRowInCell(int cell, out float rowS, out float rowLatFrac, out int count)
    {
        rowS = 0f; rowLatFrac = 0f; count = 0;
        if (ExplicitMicro)
        {
            var c = P().coins;
            float a = cell * CoinCell, b = a + CoinCell;
            int i = UpperBound(c, x => x.s, a - 0.001f);
            for (int j = i; j < c.Count && c[j].s < b; j++)
            {
                if (count == 0) { rowS = c[j].s; rowLatFrac = c[j].latFrac; }
                count++;
            }
            return count > 0;
        }
        if (cell < 1) return false;
        uint h = Hash(MicroSeed, KCoin, cell);
        if (U(h, 0) >= 0.6f) return false;
        rowS = (cell + 0.15f + 0.6f * U(h, 1)) * CoinCell;
        rowLatFrac = (U(h, 2) * 2f - 1f) * 0.7f;
        count = 5 + (int)(U(h, 3) * 4f);
        for (float z = rowS; z <= rowS + 60f; z += 20f)
            if (MicroBlocked(z) || !HasFloor(z)) return false;
        return true;
    }

    // ------------------------------------------------------------------
    // Baking
    // ------------------------------------------------------------------

    /// <summary>Overwrites the layout's pieces with those of seed salt over length m (bends are kept).</summary>
    public static bool BakeInto(TrackLayout layout, int salt, float length)
    {
        if (layout == null || !(length > 0f)) return false;
        var p = Plan.Procedural((uint)salt, false);
        p.Extend(length);
        layout.shape = Before(p.keys, k => k.start, length);
        layout.valleys = Before(p.valleys, v => v.start, length);
        layout.plunges = Before(p.plunges, q => q.start, length);
        layout.screws = Before(p.screws, x => x, length);
        layout.sweeps = Before(p.sweeps, w => w.start, length);
        layout.ridges = Before(p.ridges, r => r.start, length);
        layout.esses = Before(p.esses, e => e.start, length);
        layout.wormholes = new float[0];
        layout.obstacleZones = new float[0];
        float L = p.leaps.Count > 0 ? p.leaps[0] : -1f;
        layout.leapStart = L >= 0f && L + LeapSpan <= length - 1200f ? L : -1f;
        layout.lengthS = length;
        layout.seed = salt;
        return true;
    }

    static T[] Before<T>(List<T> list, Func<T, float> start, float length)
    {
        var r = new List<T>();
        foreach (var x in list) if (start(x) < length) r.Add(x);
        return r.ToArray();
    }

    // ------------------------------------------------------------------
    // Cache
    // ------------------------------------------------------------------

    static int _n;          // valid samples
    static double[] _px = new double[0], _py = new double[0], _pz = new double[0];
    static float[] _dx = new float[0], _dz = new float[0], _th = new float[0], _sg = new float[0],
        _kp = new float[0], _vc = new float[0], _bank = new float[0], _tw = new float[0],
        _hw = new float[0], _bm = new float[0], _hb = new float[0];

    static void Reset()
    {
        _plan = null;
        _n = 0;
    }

    static void InvalidateFrom(float s)
    {
        if (float.IsPositiveInfinity(s)) return;
        int k = float.IsNegativeInfinity(s) ? 0 : Mathf.FloorToInt(Mathf.Clamp(s, -1f, MaxS) / Step) - 1;
        if (k < _n) _n = Math.Max(0, k);
    }

    static Plan P()
    {
        if (_plan == null)
            _plan = Layout != null ? Plan.FromLayout(Layout, _endlessLeaps) : Plan.Procedural(_genSalt, _endlessLeaps);
        return _plan;
    }

    static Plan P(float upTo)
    {
        var p = P();
        p.Extend(Mathf.Min(upTo, MaxS) + 2500f);
        return p;
    }

    /// <summary>Sample index and fraction for s; builds the cache as far as needed.</summary>
    static int Locate(ref float s, out float t)
    {
        if (float.IsNaN(s)) s = 0f;
        else if (s > MaxS) s = MaxS;
        if (s <= 0f)
        {
            t = 0f;
            if (_n < 2) Build(1);
            return 0;
        }
        float f = s / Step;
        int i = (int)f;
        t = f - i;
        if (_n < i + 2) Build(i + 1);
        return i;
    }

    static float Lerp(float[] a, int i, float t) { return t <= 0f ? a[i] : a[i] + (a[i + 1] - a[i]) * t; }

    static Vector3 Point(int i, float t, float s)
    {
        double x, y, z;
        if (s <= 0f)
        {
            // Before the start the track runs straight back along its first direction.
            x = _px[0] + _dx[0] * s;
            y = _py[0] + _sg[0] * s;
            z = _pz[0] + _dz[0] * s;
        }
        else
        {
            // Cubic Hermite between samples: the point and its direction are continuous.
            double t2 = t * t, t3 = t2 * t;
            double h00 = 2 * t3 - 3 * t2 + 1, h10 = (t3 - 2 * t2 + t) * Step, h01 = -2 * t3 + 3 * t2, h11 = (t3 - t2) * Step;
            x = h00 * _px[i] + h10 * _dx[i] + h01 * _px[i + 1] + h11 * _dx[i + 1];
            y = h00 * _py[i] + h10 * _sg[i] + h01 * _py[i + 1] + h11 * _sg[i + 1];
            z = h00 * _pz[i] + h10 * _dz[i] + h01 * _pz[i + 1] + h11 * _dz[i + 1];
        }
        return new Vector3((float)x, (float)y, (float)(z - OriginS));
    }

    static void Build(int last)
    {
        int target = Math.Max(last + 1, _n + 256);
        if (target > _px.Length) Grow(Math.Max(target, _px.Length * 2));
        var p = P(target * Step);
        int i = _n;
        double s0 = i * Step;
        Dir(p, s0 - 0.5 * Step, out double thPrev, out double sgPrev, out _, out _);
        for (; i < target; i++)
        {
            double s = i * Step;
            if (i == 0) { _px[0] = 0; _py[0] = 0; _pz[0] = 0; }
            else
            {
                _px[i] = _px[i - 1] + Step * Math.Sin(thPrev);
                _py[i] = _py[i - 1] + Step * sgPrev;
                _pz[i] = _pz[i - 1] + Step * Math.Cos(thPrev);
            }
            Dir(p, s + 0.5 * Step, out double thNext, out double sgNext, out _, out _);
            Dir(p, s, out double th, out double sg, out float hb, out float hbSign);
            float kp = (float)((thNext - thPrev) / Step);
            _th[i] = (float)th;
            _sg[i] = (float)sg;
            _dx[i] = (float)Math.Sin(th);
            _dz[i] = (float)Math.Cos(th);
            _kp[i] = kp;
            _vc[i] = (float)((sgNext - sgPrev) / Step);
            float natural = Mathf.Clamp(Mathf.Atan2(kp * BankK, 1f), -NaturalBankMax, NaturalBankMax);
            _bank[i] = Mathf.Lerp(natural, hbSign * HardRoll, hb);
            _tw[i] = Twist(p, (float)s);
            _hb[i] = hb;
            float strip = StripEnv(p, (float)s), screw = ScrewBlend01((float)s);
            _hw[i] = BaseHalf + HalfNoise * WidthNoise((float)s) + 1.5f * hb + 4f * strip;
            _bm[i] = 1f - 0.45f * screw - 0.35f * strip;
            thPrev = thNext;
            sgPrev = sgNext;
        }
        _n = target;
    }

    static void Grow(int size)
    {
        Array.Resize(ref _px, size); Array.Resize(ref _py, size); Array.Resize(ref _pz, size);
        Array.Resize(ref _dx, size); Array.Resize(ref _dz, size); Array.Resize(ref _th, size);
        Array.Resize(ref _sg, size); Array.Resize(ref _kp, size); Array.Resize(ref _vc, size);
        Array.Resize(ref _bank, size); Array.Resize(ref _tw, size); Array.Resize(ref _hw, size);
        Array.Resize(ref _bm, size); Array.Resize(ref _hb, size);
    }

    // ------------------------------------------------------------------
    // The track at s: heading and slope from the pieces
    // ------------------------------------------------------------------

    /// <summary>Heading (rad, + = right), vertical slope, and the hard-bank envelope and side at s.</summary>
    static void Dir(Plan p, double sd, out double th, out double sg, out float hb, out float hbSign)
    {
        float s = (float)sd;
        float flat = GeomFlatten(s);
        double q = 0, v = 0, bend = 0;
        hb = 0f; hbSign = 1f;

        var sw = p.sweeps;
        for (int i = UpperBound(sw, x => x.start, s) - 1; i >= 0 && sw[i].start > s - p.sweepsMax; i--)
            q += SweepSlope(sw[i], IsHard(sw[i], false), s, ref hb, ref hbSign);
        if (_hasDebugSweep) q += SweepSlope(_debugSweep, IsHard(_debugSweep, _debugSweepHard), s, ref hb, ref hbSign);

        double curve = 0;
        float hill = Layout != null ? Layout.hillScale : 1f;
        var ks = p.keys;
        for (int i = UpperBound(ks, x => x.start, s) - 1; i >= 0 && ks[i].start > s - p.keysMax; i--)
        {
            var k = ks[i];
            if (s >= k.start + k.len || k.len <= 0f) continue;
            double t = (s - k.start) / k.len;
            double d = (k.bump ? BumpD(t) : S5d(t)) / k.len;
            curve += k.dx * d;
            v += hill * k.dy * d;
        }
        var es = p.esses;
        for (int i = UpperBound(es, x => x.start, s) - 1; i >= 0 && es[i].start > s - p.essesMax; i--)
        {
            var e = es[i];
            if (s >= e.start + e.len || e.len <= 0f) continue;
            double t = (s - e.start) / e.len;
            // Serpentine: +amp then -amp; the slope is capped.
            double qe = Math.Max(-EsseSlopeCap * 0.5, Math.Min(EsseSlopeCap * 0.5, e.amp / (0.2067 * e.len)));
            curve += qe * (Math.Cos(2 * Math.PI * t) - Math.Cos(4 * Math.PI * t));
        }
        var sc = p.screws;
        for (int i = UpperBound(sc, s) - 1; i >= 0 && sc[i] > s - ScrewLen; i--)
            ScrewSlope(sc[i], s, ref curve, ref v);
        if (_debugScrew >= 0f) ScrewSlope(_debugScrew, s, ref curve, ref v);
        q += _curveScale * curve;

        var vs = p.valleys;
        for (int i = UpperBound(vs, x => x.start, s) - 1; i >= 0 && vs[i].start > s - p.valleysMax; i--)
        {
            var a = vs[i];
            if (s >= a.start + a.len || a.len <= 0f) continue;
            v -= a.depth * BumpD((s - a.start) / a.len) / a.len;
        }
        var ps = p.plunges;
        for (int i = UpperBound(ps, x => x.start, s) - 1; i >= 0 && ps[i].start > s - p.plungesMax; i--)
        {
            var a = ps[i];
            double u = s - a.start;
            if (u < a.dive) v -= a.depth * S5d(u / a.dive) / a.dive;
            else if (u < a.dive + a.rise) v += a.depth * S5d((u - a.dive) / a.rise) / a.rise;
        }
        var rs = p.ridges;
        for (int i = UpperBound(rs, x => x.start, s) - 1; i >= 0 && rs[i].start > s - p.ridgesMax; i--)
        {
            var a = rs[i];
            double u = s - a.start;
            if (u < a.up) v += a.height * S5d(u / a.up) / a.up;
            else if (u >= a.up + a.top && u < a.up + a.top + a.down)
                v -= a.height * S5d((u - a.up - a.top) / a.down) / a.down;
        }

        var bs = p.bends;
        for (int i = UpperBound(bs, x => x.start, s) - 1; i >= 0; i--)
            bend += bs[i].angle * (bs[i].len > 0f ? S5((s - bs[i].start) / bs[i].len) : 1.0);
        if (_bendS < float.PositiveInfinity) bend += Mathf.PI * S5((s - _bendS) / 420.0);

        q *= 1 - flat;
        hb *= 1f - flat;
        th = bend + Math.Atan(q);
        sg = (1 - flat) * v + LeapSlope(p, s);
    }

    static double SweepSlope(TrackLayout.SweepDef w, bool hard, float s, ref float hb, ref float hbSign)
    {
        if (s >= w.start + w.len || w.len <= 0f) return 0;
        double t = (s - w.start) / w.len;
        double a = Mathf.Clamp(hard ? w.hardArcFrac : w.arcFrac, 0.05f, 0.95f);
        // The slope swings out over the arc and back over the rest: the track downstream is
        // only shifted.
        double h = t < a ? S5(t / a) : 1 - S5((t - a) / (1 - a));
        if (hard && t < a)
        {
            float e = Mathf.Clamp01((float)(Math.Min(t, a - t) / (0.2 * a)));
            e = e * e * (3f - 2f * e);
            if (e > hb) { hb = e; hbSign = w.slopeMax >= 0f ? 1f : -1f; }
        }
        return w.slopeMax * h;
    }

    static void ScrewSlope(float start, float s, ref double q, ref double v)
    {
        double t = (s - start) / ScrewLen;
        if (t < 0 || t >= 1) return;
        double d = BumpD(t) / ScrewLen;
        q += ScrewSign(start) * ScrewAmp * d;
        v -= ScrewDepth * d;
    }

    /// <summary>Accumulated screw twist at s (a full turn per screw).</summary>
    static float Twist(Plan p, float s)
    {
        double tw = 0;
        var sc = p.screws;
        for (int i = UpperBound(sc, s) - 1; i >= 0; i--)
        {
            if (sc[i] + ScrewLen <= s) { tw += p.screwTurns[i]; break; }
            tw += ScrewSign(sc[i]) * 2 * Math.PI * S5((s - sc[i]) / ScrewLen);
        }
        if (_debugScrew >= 0f && s > _debugScrew) tw += ScrewSign(_debugScrew) * 2 * Math.PI * S5((s - _debugScrew) / ScrewLen);
        return (float)tw;
    }

    /// <summary>Vertical slope of the leap profile: kicker, launch parabola, strips, blend back.</summary>
    static double LeapSlope(Plan p, float s)
    {
        double v = 0;
        for (int i = UpperBound(p.leaps, s) - 1; i >= 0 && p.leaps[i] > s - LeapSpan; i--)
            v += LeapSlopeAt(s - p.leaps[i]);
        if (_debugLeap >= 0f) v += LeapSlopeAt(s - _debugLeap);
        return v;
    }

    static double LeapSlopeAt(double u)
    {
        if (u < LeapRun - LeapKick || u >= LeapSpan) return 0;
        if (u < LeapRun) return LeapLaunchSlope * S5((u - (LeapRun - LeapKick)) / LeapKick);
        double x = u - LeapRun;
        double launch = LeapLaunchSlope - LeapFloorG * x / (LeapV * LeapV);
        if (x < LeapGap) return launch - LeapDrop * S5d(x / LeapGap) / LeapGap;
        if (x < LeapGap + LeapStrip) return launch;
        double end = LeapLaunchSlope - LeapFloorG * (LeapGap + LeapStrip) / (LeapV * LeapV);
        return end * (1 - S5((x - LeapGap - LeapStrip) / LeapBlend));
    }

    /// <summary>Flattening of the geometry: leaps, layout wormholes and obstacle zones, final straight.</summary>
    static float GeomFlatten(float s)
    {
        float f = LeapFlatten01(s);
        var w = P().wormholes;
        for (int i = UpperBound(w, s + 450f) - 1; i >= 0 && w[i] > s - WhLen - 130f; i--)
            f = Mathf.Max(f, WhFlat(s, w[i], w[i] + WhLen));
        f = Mathf.Max(f, ObFlatLayout(s));
        if (s > _outroS) f = Mathf.Max(f, Ramp((s - _outroS) / 150f));
        return f;
    }

    // ------------------------------------------------------------------
    // Zone helpers
    // ------------------------------------------------------------------

    static bool IsHard(TrackLayout.SweepDef w, bool forced)
    {
        if (forced) return true;
        // hardRoll is the sweep's dice roll; the stage's curve scale decides how many come up hard.
        float chance = Mathf.Clamp01((_curveScale - 1.05f) * 2f);
        if (_curveScale > 1.05f || (Layout != null && Layout.hardBanksAnyStage)) chance = Mathf.Max(chance, 0.5f);
        return w.hardRoll < chance;
    }

    static void Nearer(TrackLayout.SweepDef w, float s, float look, ref float best, ref float end)
    {
        float a = Mathf.Clamp(w.hardArcFrac, 0.05f, 0.95f);
        float e = w.start + a * w.len;
        if (e > s && w.start <= s + look && w.start < best) { best = w.start; end = e; }
    }

    /// <summary>The leap whose span holds s, else the next one within 400 m, else the last one behind.</summary>
    static bool LeapAt(float s, out float L)
    {
        var p = P(s + 400f);
        int i = UpperBound(p.leaps, s + 400f) - 1;
        float inside = float.NegativeInfinity, ahead = float.PositiveInfinity, behind = float.NegativeInfinity;
        for (int k = 0; k < 3; k++)
        {
            // The two nearest leaps of the list, and the debug leap.
            float c = k < 2 ? (i - k >= 0 ? p.leaps[i - k] : float.NaN) : (_debugLeap >= 0f ? _debugLeap : float.NaN);
            if (float.IsNaN(c) || c > s + 400f) continue;
            if (c > s) ahead = Mathf.Min(ahead, c);
            else if (s < c + LeapSpan) inside = Mathf.Max(inside, c);
            else behind = Mathf.Max(behind, c);
        }
        L = inside > float.NegativeInfinity ? inside : (ahead < float.PositiveInfinity ? ahead : behind);
        return L > float.NegativeInfinity;
    }

    static float DebugLeftOr(float s)
    {
        return _debugLeap >= 0f && _debugLeap + LeapRun >= s ? _debugLeap + LeapRun - s : float.PositiveInfinity;
    }

    static float LeapFlat(float s, float L, float lead, float hold)
    {
        return Window(s, L - lead, L - hold, L + LeapSpan, L + LeapSpan + 300f);
    }

    static float StripEnv(Plan p, float s)
    {
        float f = 0f;
        for (int i = UpperBound(p.leaps, s) - 1; i >= 0 && p.leaps[i] > s - LeapSpan - 150f; i--)
            f = Mathf.Max(f, StripWin(s, p.leaps[i]));
        if (_debugLeap >= 0f) f = Mathf.Max(f, StripWin(s, _debugLeap));
        return f;
    }

    static float StripWin(float s, float L)
    {
        float a = L + LeapRun + LeapGap;
        return Window(s, a - 120f, a, L + LeapSpan, L + LeapSpan + 150f);
    }

    static bool WormholeActive(out float a, out float b)
    {
        a = WormholeStartS;
        b = WormholeEndS > a ? WormholeEndS : a + WhLen;
        return a < float.PositiveInfinity && a > float.NegativeInfinity;
    }

    /// <summary>The wormhole zone [a, b] holding s (widened by the margins).</summary>
    static bool WormholeZone(float s, float before, float after, out float a, out float b)
    {
        if (WormholeActive(out a, out b) && s >= a - before && s <= b + after) return true;
        var w = P().wormholes;
        int i = UpperBound(w, s + before) - 1;
        if (i >= 0 && s <= w[i] + WhLen + after)
        {
            a = w[i]; b = w[i] + WhLen;
            return true;
        }
        return false;
    }

    static float WhFlat(float s, float a, float b) { return Window(s, a - 450f, a - 200f, b + 20f, b + 130f); }

    static float Curl(float s, float a, float b)
    {
        return Mathf.Min(Ramp((s - a) / CurlIn), Ramp((b - s) / CurlOut));
    }

    /// <summary>Cross-section curvature and spin of the tube at s; false where the road is flat.</summary>
    static bool WarpAt(float s, out double k, out double psi)
    {
        k = 0; psi = 0;
        if (!WormholeZone(s, 0f, 0f, out float a, out float b)) return false;
        float c = Curl(s, a, b);
        // At full curl the road plus 3.5 m a side closes into a ring.
        k = c * Math.PI / (HalfWidth(s) + 3.5);
        if (k < 1e-7) return false;
        // The spin follows the curl's integral, so it is whole turns where the curl fades.
        double total = 0.5 * CurlIn + (b - a - CurlIn - CurlOut) + 0.5 * CurlOut;
        psi = 2 * Math.PI * WhTurns * CurlIntegral(s - a, b - a) / total;
        return true;
    }

    static double CurlIntegral(double x, double len)
    {
        if (x <= 0) return 0;
        if (x < CurlIn) { double t = x / CurlIn; return CurlIn * (t * t * t - 0.5 * t * t * t * t); }
        double full = 0.5 * CurlIn;
        double outAt = len - CurlOut;
        if (x < outAt) return full + (x - CurlIn);
        full += outAt - CurlIn;
        double u = Math.Min(1, (x - outAt) / CurlOut);
        // Integral of 1 - smoothstep(u).
        return full + CurlOut * (u - (u * u * u - 0.5 * u * u * u * u));
    }

    static float ObFlat(float s, float z, float end) { return Window(s, z - 160f, z, end + 260f, end + 380f); }

    static float ObFlatLayout(float s)
    {
        float f = 0f;
        var o = P().obstacles;
        for (int i = UpperBound(o, s + 160f) - 1; i >= 0 && o[i] > s - ObLen - 380f; i--)
            f = Mathf.Max(f, ObFlat(s, o[i], o[i] + ObLen));
        return f;
    }

    /// <summary>Spots kept free of gaps and coins.</summary>
    static bool MicroBlocked(float s)
    {
        return s < StartClear + 50f || s >= _outroS || InLeapZone(s) || LeapFlatten01(s) > 0f
            || WormholeZone(s, 450f, 130f, out _, out _) || ObstacleFlatten01(s) > 0f
            || ScrewBlend01(s) > 0f || HardBank01(s) > 0f;
    }

    static bool HashGap(int cell, out float a, out float b, out int side)
    {
        a = b = 0f; side = 0;
        if (cell < 2) return false;
        uint h = Hash(MicroSeed, KGap, cell);
        if (U(h, 0) >= GapChance) return false;
        float len = 20f + 35f * U(h, 1);
        a = cell * GapCell + (GapCell - len) * U(h, 2);
        b = a + len;
        // Mostly one side; now and then both.
        float u = U(h, 3);
        side = u < 0.06f ? 0 : (u < 0.53f ? -1 : 1);
        return true;
    }

    static float BendExtra(float s, float start, float len)
    {
        float end = start + len;
        if (s < start - 500f || s > end + 200f) return 0f;
        float k = s <= end ? Ramp((s - (start - 500f)) / 250f) : 1f - Ramp((s - end) / 200f);
        return k * (end + 350f - s);
    }

    static float WidthNoise(float s)
    {
        float f = s / 260f;
        int c = Mathf.FloorToInt(f);
        float t = f - c;
        float a = U(Hash(MicroSeed, KWidth, c), 0) * 2f - 1f, b = U(Hash(MicroSeed, KWidth, c + 1), 0) * 2f - 1f;
        return a + (b - a) * t * t * (3f - 2f * t);
    }

    static uint MicroSeed => Layout != null ? (uint)Layout.seed : _genSalt;

    static float ScrewSign(float start) { return (Hash(0u, KScrewSign, Mathf.FloorToInt(start * 4f)) & 1u) == 0u ? 1f : -1f; }

    // ------------------------------------------------------------------
    // Shapes and hashing
    // ------------------------------------------------------------------

    static float Ramp(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

    /// <summary>Up over [a, b], 1 to c, down over [c, d].</summary>
    static float Window(float s, float a, float b, float c, float d)
    {
        if (s <= a || s >= d) return 0f;
        if (s < b) return Ramp((s - a) / Mathf.Max(b - a, 1e-3f));
        if (s <= c) return 1f;
        return 1f - Ramp((s - c) / Mathf.Max(d - c, 1e-3f));
    }

    static float Bump01(float s, float start, float len)
    {
        if (s <= start || s >= start + len || len <= 0f) return 0f;
        return Mathf.Sin(Mathf.PI * (s - start) / len);
    }

    static double S5(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        return t * t * t * (t * (t * 6 - 15) + 10);
    }

    /// <summary>Derivative of S5: 30 t²(1-t)², peak 1.875.</summary>
    static double S5d(double t) { return t <= 0 || t >= 1 ? 0 : 30 * t * t * (1 - t) * (1 - t); }

    /// <summary>Derivative of the bump S5(2t) up, S5(2-2t) down.</summary>
    static double BumpD(double t) { return t < 0.5 ? 2 * S5d(2 * t) : -2 * S5d(2 - 2 * t); }

    static uint Mix(uint h)
    {
        h ^= h >> 16; h *= 0x7FEB352Du;
        h ^= h >> 15; h *= 0x846CA68Bu;
        h ^= h >> 16;
        return h;
    }

    static uint Hash(uint seed, uint kind, int cell)
    {
        return Mix(seed * 0x9E3779B1u ^ Mix(kind * 0x85EBCA6Bu + (uint)cell * 0xC2B2AE35u));
    }

    static float U(uint h, int k) { return (Mix(h + (uint)k * 0x27D4EB2Fu) >> 8) * (1f / 16777216f); }

    static int UpperBound(List<float> list, float s)
    {
        int lo = 0, hi = list.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (list[mid] <= s) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>Count of items starting at or before s (lists are sorted by start).</summary>
    static int UpperBound<T>(List<T> list, Func<T, float> start, float s)
    {
        int lo = 0, hi = list.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (start(list[mid]) <= s) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    // ------------------------------------------------------------------
    // Pieces of the track: from a layout, or from a seed cell by cell
    // ------------------------------------------------------------------

    sealed class Plan
    {
        public readonly List<TrackLayout.ShapeKey> keys = new List<TrackLayout.ShapeKey>();
        public readonly List<TrackLayout.SweepDef> sweeps = new List<TrackLayout.SweepDef>();
        public readonly List<TrackLayout.PlungeDef> plunges = new List<TrackLayout.PlungeDef>();
        public readonly List<TrackLayout.ValleyDef> valleys = new List<TrackLayout.ValleyDef>();
        public readonly List<TrackLayout.RidgeDef> ridges = new List<TrackLayout.RidgeDef>();
        public readonly List<TrackLayout.EsseDef> esses = new List<TrackLayout.EsseDef>();
        public readonly List<TrackLayout.BendDef> bends = new List<TrackLayout.BendDef>();
        public readonly List<float> screws = new List<float>();
        /// <summary>Twist of all screws up to and including each one.</summary>
        public readonly List<float> screwTurns = new List<float>();
        public readonly List<float> leaps = new List<float>();
        public readonly List<float> wormholes = new List<float>();
        public readonly List<float> obstacles = new List<float>();
        public readonly List<TrackLayout.GapDef> gaps = new List<TrackLayout.GapDef>();
        public readonly List<TrackLayout.CoinDef> coins = new List<TrackLayout.CoinDef>();
        public float keysMax, sweepsMax, plungesMax, valleysMax, ridgesMax, essesMax, bendsMax, gapsMax;

        uint _salt;
        bool _procedural, _endless;
        double _front = double.NegativeInfinity;
        int _cKey = 1, _cSweep, _cPlunge, _cValley, _cScrew, _cRidge, _cEsse;
        readonly List<float> _allLeaps = new List<float>();

        public static Plan Procedural(uint salt, bool endless)
        {
            var p = new Plan { _salt = salt, _procedural = true, _endless = endless };
            p.keysMax = 400f; p.sweepsMax = 1100f; p.plungesMax = 1700f; p.valleysMax = 650f;
            p.ridgesMax = 1400f; p.essesMax = 480f;
            return p;
        }

        public static Plan FromLayout(TrackLayout l, bool endless)
        {
            var p = new Plan { _salt = (uint)l.seed, _endless = endless };
            Fill(p.keys, l.shape, k => k.start, k => k.len, ref p.keysMax);
            Fill(p.sweeps, l.sweeps, w => w.start, w => w.len, ref p.sweepsMax);
            Fill(p.plunges, l.plunges, q => q.start, q => q.dive + q.rise, ref p.plungesMax);
            Fill(p.valleys, l.valleys, v => v.start, v => v.len, ref p.valleysMax);
            Fill(p.ridges, l.ridges, r => r.start, r => r.up + r.top + r.down, ref p.ridgesMax);
            Fill(p.esses, l.esses, e => e.start, e => e.len, ref p.essesMax);
            Fill(p.bends, l.bends, b => b.start, b => b.len, ref p.bendsMax);
            Fill(p.gaps, l.gaps, g => g.start, g => g.end - g.start, ref p.gapsMax);
            float none = 0f;
            Fill(p.coins, l.coins, c => c.s, c => 0f, ref none);
            Fill(p.wormholes, l.wormholes, x => x, x => 0f, ref none);
            Fill(p.obstacles, l.obstacleZones, x => x, x => 0f, ref none);
            if (l.screws != null)
                foreach (float x in l.screws) p.screws.Add(x);
            p.screws.Sort();
            p.TurnsFrom(0);
            if (l.leapStart >= 0f) p.leaps.Add(l.leapStart);
            return p;
        }

        static void Fill<T>(List<T> dst, T[] src, Func<T, float> start, Func<T, float> len, ref float max)
        {
            if (src == null) return;
            dst.AddRange(src);
            dst.Sort((a, b) => start(a).CompareTo(start(b)));
            foreach (var x in src) max = Mathf.Max(max, len(x));
        }

        void TurnsFrom(int i)
        {
            for (; i < screws.Count; i++)
                screwTurns.Add((i > 0 ? screwTurns[i - 1] : 0f) + ScrewSign(screws[i]) * 2f * Mathf.PI);
        }

        /// <summary>Generates every piece starting at or before upTo.</summary>
        public void Extend(double upTo)
        {
            if (upTo <= _front) return;
            _front = upTo + 2000.0;
            double to = _front;
            if (_endless)
            {
                // Leaps keep coming after the first (the layout's, or the seed's).
                while (leaps.Count == 0 || leaps[leaps.Count - 1] < to) leaps.Add(NextLeap(leaps));
            }
            else if (_procedural && leaps.Count == 0) leaps.Add(NextLeap(leaps));
            if (!_procedural) return;
            int n = screws.Count;
            for (; _cKey * 300.0 <= to; _cKey++) if (KeyAt(_cKey, out var k)) keys.Add(k);
            for (; _cSweep * 2600.0 <= to; _cSweep++) if (SweepAt(_cSweep, out var w)) sweeps.Add(w);
            for (; _cPlunge * 1700.0 <= to; _cPlunge++) if (PlungeAt(_cPlunge, out var q)) plunges.Add(q);
            for (; _cValley * 1100.0 <= to; _cValley++) if (ValleyAt(_cValley, out var v)) valleys.Add(v);
            for (; _cScrew * 900.0 <= to; _cScrew++) if (ScrewAt(_cScrew, out float x)) screws.Add(x);
            for (; _cRidge * 2900.0 <= to; _cRidge++) if (RidgeAt(_cRidge, out var r)) ridges.Add(r);
            for (; _cEsse * 2100.0 <= to; _cEsse++) if (EsseAt(_cEsse, out var e)) esses.Add(e);
            TurnsFrom(n);
        }

        float NextLeap(List<float> list)
        {
            int k = list.Count;
            if (k == 0) return 3000f + 1000f * U(Hash(_salt, KLeap, 0), 0);
            return list[k - 1] + LeapSpan + 4500f + 3500f * U(Hash(_salt, KLeap, k), 0);
        }

        // Every piece is a pure function of the seed and its cell, checked only against pieces
        // of the kinds placed before it, so the result does not depend on how far it was built.

        bool NearLeap(float start, float len)
        {
            while (_allLeaps.Count == 0 || _allLeaps[_allLeaps.Count - 1] < start + len + 500f)
                _allLeaps.Add(NextLeap(_allLeaps));
            foreach (float L in _allLeaps)
                if (start < L + LeapSpan + 300f && start + len > L - 400f) return true;
            return false;
        }

        bool KeyAt(int c, out TrackLayout.ShapeKey k)
        {
            uint h = Hash(_salt, KKey, c);
            float dx = U(h, 0) < 0.75f ? (U(h, 1) < 0.5f ? -1f : 1f) * (5f + 20f * U(h, 2)) : 0f;
            bool bump = U(h, 3) < 0.5f;
            float dy = (U(h, 4) < 0.5f ? -1f : 1f) * (1.5f + 5f * U(h, 5));
            k = new TrackLayout.ShapeKey
            {
                start = c * 300f + 40f * U(h, 6), len = 240f + 160f * U(h, 7),
                dx = bump ? dx * 0.5f : dx, dy = dy, bump = bump
            };
            return true;
        }

        bool SweepAt(int c, out TrackLayout.SweepDef w)
        {
            uint h = Hash(_salt, KSweep, c);
            float len = 700f + 400f * U(h, 1), t = U(h, 3);
            w = new TrackLayout.SweepDef
            {
                start = c * 2600f + (2600f - len) * (0.08f + 0.62f * U(h, 2)), len = len,
                arcFrac = 0.35f + 0.1f * t, hardArcFrac = 0.55f + 0.13f * t,
                slopeMax = (U(h, 4) < 0.5f ? 1f : -1f) * (0.4f + 0.25f * U(h, 5)), hardRoll = U(h, 6)
            };
            return U(h, 0) < 0.8f && w.start >= StartClear && !NearLeap(w.start, len);
        }

        bool PlungeAt(int c, out TrackLayout.PlungeDef q)
        {
            uint h = Hash(_salt, KPlunge, c);
            float dive = 240f + 100f * U(h, 1);
            float depth = (0.7f + 0.3f * U(h, 2)) * dive / 1.875f;
            float span = dive + depth * 7f;
            q = new TrackLayout.PlungeDef
            {
                start = c * 1700f + (1700f - span) * (0.1f + 0.6f * U(h, 3)), depth = depth, dive = dive, rise = depth * 7f
            };
            return U(h, 0) < 0.67f && span <= 1640f && q.start >= StartClear && !NearLeap(q.start, span);
        }

        bool PlungeOverlap(float start, float len, float margin, bool diveOnly)
        {
            for (int c = Mathf.FloorToInt((start - 1700f) / 1700f); c <= Mathf.FloorToInt((start + len) / 1700f); c++)
                if (c >= 0 && PlungeAt(c, out var q))
                {
                    float end = q.start + q.dive + (diveOnly ? 0f : q.rise);
                    if (start < end + margin && start + len > q.start - margin) return true;
                }
            return false;
        }

        bool ValleyAt(int c, out TrackLayout.ValleyDef v)
        {
            uint h = Hash(_salt, KValley, c);
            float len = 400f + 250f * U(h, 1);
            v = new TrackLayout.ValleyDef
            {
                start = c * 1100f + (1100f - len) * (0.15f + 0.7f * U(h, 3)), len = len,
                depth = len * (0.06f + 0.09f * U(h, 2))
            };
            return U(h, 0) < 0.64f && v.start >= StartClear && !NearLeap(v.start, len)
                && !PlungeOverlap(v.start, len, 0f, false);
        }

        bool ScrewAt(int c, out float start)
        {
            uint h = Hash(_salt, KScrew, c);
            start = c * 900f + 600f * (0.15f + 0.7f * U(h, 1));
            return U(h, 0) < 0.48f && start >= StartClear && !NearLeap(start, ScrewLen)
                && !PlungeOverlap(start, ScrewLen, 60f, true);
        }

        bool RidgeAt(int c, out TrackLayout.RidgeDef r)
        {
            uint h = Hash(_salt, KRidge, c);
            float up = 320f + 160f * U(h, 1);
            float top = 90f + 0.12f * up, span = up * 2f + top;
            r = new TrackLayout.RidgeDef
            {
                start = c * 2900f + (2900f - span) * (0.12f + 0.6f * U(h, 3)), up = up, top = top, down = up,
                height = (0.55f + 0.3f * U(h, 2)) * up / 1.875f
            };
            if (U(h, 0) >= 0.6f || r.start < StartClear || NearLeap(r.start, span)
                || PlungeOverlap(r.start, span, 0f, false)) return false;
            for (int k = Mathf.FloorToInt((r.start - 1100f) / 1100f); k <= Mathf.FloorToInt((r.start + span) / 1100f); k++)
                if (k >= 0 && ValleyAt(k, out var v) && r.start < v.start + v.len && r.start + span > v.start) return false;
            return true;
        }

        bool EsseAt(int c, out TrackLayout.EsseDef e)
        {
            uint h = Hash(_salt, KEsse, c);
            float len = 320f + 160f * U(h, 1);
            e = new TrackLayout.EsseDef
            {
                start = c * 2100f + (2100f - len) * (0.15f + 0.65f * U(h, 3)), len = len,
                amp = len * (0.16f + 0.08f * U(h, 2)) * (U(h, 4) < 0.5f ? 1f : -1f)
            };
            if (U(h, 0) >= 0.6f || e.start < StartClear || NearLeap(e.start, len)
                || PlungeOverlap(e.start, len, 0f, false)) return false;
            for (int k = Mathf.FloorToInt((e.start - 1250f) / 2600f); k <= Mathf.FloorToInt((e.start + len + 150f) / 2600f); k++)
                if (k >= 0 && SweepAt(k, out var w) && w.start < e.start + len + 150f && w.start + w.len > e.start - 150f)
                    return false;
            return true;
        }
    }
}
