/*
 * Holds the script of a music stage as plain data: distance and speed arrays sampled in time from
 * t0 with step dt, a lateral array sampled in distance with step latStep, and public lists of
 * timed events. S, V and Sample interpolate linearly between samples and hold the end values,
 * while TimeAtS inverts the distance array by binary search. BarAt turns a time into a bar number
 * that counts from firstBeatTime with an offset of 3. The rival gap lookup uses that bar to pick
 * rows of a static table, blends between rows, and pulls the gap in toward scripted bumps.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Copione di uno stage musicale: passo (s, v) campionato nel tempo,
/// laterale per distanza e gli eventi del brano.</summary>
public class SongPlan
{
    public float bpm;
    public float barSec;
    public float beatSec;
    public float goTime;
    public float firstBeatTime;
    public float finishTime;
    public float lipTime;
    public float landTime;
    public float releaseTime;
    /// <summary>
    /// Sample i of s and v belongs to time t0 + i * dt, so dt must be non-zero.
    /// </summary>
    public float t0;
    public float dt;
    /// <summary>
    /// TimeAtS searches this array by bisection, so it needs these values to be non-decreasing.
    /// </summary>
    public float[] s;
    public float[] v;
    /// <summary>
    /// lat[i] is the lateral at distance i * latStep, so latStep must be non-zero.
    /// </summary>
    public float latStep;
    public float[] lat;

    /// <summary>
    /// Each span holds a start distance in x and an end distance in y; InExactSpan widens the start
    /// by 30 m.
    /// </summary>
    public readonly List<Vector2> exactSpans = new List<Vector2>();
    public readonly List<int> gateBars = new List<int>();
    public readonly List<ViewCue> views = new List<ViewCue>();
    public readonly List<CosmeticCue> cosmetics = new List<CosmeticCue>();
    public readonly List<float> speedStrips = new List<float>();
    public readonly List<TrackFxCue> trackFx = new List<TrackFxCue>();
    /// <summary>
    /// A value of -1 marks a cue time that is not set.
    /// </summary>
    public float bossEnterT = -1f;
    public float bossLeaveT = -1f;
    public float uplinkT = -1f;
    public int uplinkLen = 4;
    public float turretT0 = -1f;
    public float turretT1 = -1f;
    public readonly List<BossCue> bossCues = new List<BossCue>();
    public readonly List<Mistake> mistakes = new List<Mistake>();
    public readonly List<Hop> hops = new List<Hop>();
    public readonly List<Hop> takeoffs = new List<Hop>();
    public readonly List<Fx> fx = new List<Fx>();
    public readonly List<RivalCue> rivals = new List<RivalCue>();
    public int wormholeGateMiss = -1;
    /// <summary>
    /// Only the rival at killIndex is affected, and only while killBar is greater than 0.
    /// </summary>
    public int killIndex = -1;
    public float killBar = -1f;
    public readonly List<Bump> bumps = new List<Bump>();
    public readonly List<WeaponCue> weaponCues = new List<WeaponCue>();

    // Distacchi dei rivali: colonna 0 = battuta da cui vale la riga, poi un distacco
    // per rivale (99 = fuori gara).
    private static readonly float[,] RivalGaps =
    {
        { 6f, 22f, 38f, 14f, 46f, 30f, 62f, 54f, 70f },
        { 19f, 14f, -8f, 30f, 44f, 22f, 52f, 37f, -18f },
        { 22f, -9f, -24f, 30f, 44f, 22f, 52f, 37f, -80f },
        { 27f, -10f, 20f, 8f, 32f, 26f, 40f, 48f, -22f },
        { 35f, 10f, -6f, 18f, 26f, 34f, 2f, 44f, -16f },
        { 51f, 28f, 12f, -9f, 20f, 4f, 36f, 44f, -20f },
        { 59f, 6f, 26f, 16f, -10f, 34f, 42f, -20f, 52f },
        { 67f, -12f, 30f, 14f, -22f, 40f, 49f, -32f, 58f },
        { 71.25f, -12f, 30f, 99f, -22f, 40f, 49f, -32f, 58f },
        { 75f, -10f, 26f, 99f, -20f, 36f, 45f, -30f, 54f },
        { 81f, -8f, 22f, 99f, -18f, 32f, 41f, -28f, 50f },
        { 87f, 28f, 12f, 99f, 18f, 36f, 46f, 4f, -16f },
        { 95f, 8f, -9f, 99f, 20f, 30f, 14f, -20f, 40f },
        { 101f, -5f, 8f, 99f, 2f, 14f, 20f, -14f, 26f },
        { 104f, -24f, -16f, 99f, -20f, -28f, -12f, -32f, -36f },
    };

    /// <summary>
    /// Returns true if ds falls from 30 m before the start of any span up to its end, with both
    /// ends included; with no spans it returns false.
    /// </summary>
    public bool InExactSpan(float ds)
    {
        foreach (Vector2 span in exactSpans)
            if (ds >= span.x - 30f && ds <= span.y) return true;
        return false;
    }

    public float KillTime
    {
        // This inverts BarAt: with killBar 10 the result is firstBeatTime + 7 * barSec, the time
        // at which BarAt returns 10.
        get { return killBar > 0f ? firstBeatTime + (killBar - 3f) * barSec : -1f; }
    }

    public float FinalSprintTime
    {
        // BarAt gives 103.5 at this time.
        get { return firstBeatTime + 100.5f * barSec; }
    }

    public bool RivalBumpActive(int i, float t)
    {
        // Both ends of the bump window are included.
        foreach (Bump bump in bumps)
            if (bump.index == i && t >= bump.t0 && t <= bump.t1) return true;
        return false;
    }

    /// <summary>Distacco del rivale i al tempo t; durante un urto da copione si
    /// stringe fino a mezzo metro.</summary>
    public float RivalGap(int i, float t)
    {
        float gap = RivalGapTable(i, t);
        // A gap of 99 or more marks a rival out of the race, so no bump pulls it back in.
        if (gap >= 99f) return gap;
        foreach (Bump bump in bumps)
        {
            if (bump.index != i) continue;
            // fadeIn rises from 0 two bars before bump.t0 to 1 at t0, and fadeOut falls from 1 at
            // t1 to 0 one bar later. The smaller of the two is smoothstepped. With barSec 2 and t0
            // 10, at t = 9 w is 0.5, so the gap lands halfway to 0.5 m. Bumps for the same rival
            // are applied one after another.
            float fadeIn = Mathf.Clamp01((t - (bump.t0 - 2f * barSec)) / (2f * barSec));
            float fadeOut = Mathf.Clamp01((bump.t1 + barSec - t) / barSec);
            float w = Mathf.Min(fadeIn, fadeOut);
            w = w * w * (3f - 2f * w);
            if (w > 0f) gap = Mathf.Lerp(gap, 0.5f, w);
        }
        return gap;
    }

    // Per il rivale condannato le righe "fuori gara" ripescano l'ultimo distacco valido.
    private static float GapAt(int row, int col, bool doomed)
    {
        float gap = RivalGaps[row, col];
        // For the doomed rival this walks up the column until it finds a gap below 99. It stops at
        // row 0 even if that row also holds 99.
        while (doomed && gap >= 99f && row > 0)
        {
            row--;
            gap = RivalGaps[row, col];
        }
        return gap;
    }

    public float BarAt(float t)
    {
        // The first beat falls on bar 3: t = firstBeatTime gives 3.
        return (t - firstBeatTime) / barSec + 3f;
    }

    private float RivalGapTable(int i, float t)
    {
        float bar = BarAt(t);
        bool doomed = i == killIndex && killBar > 0f;
        // After its kill bar the doomed rival is out before any table row is read.
        if (doomed && bar >= killBar) return 99f;
        int rows = RivalGaps.GetLength(0);
        int row = 0;
        while (row + 1 < rows && bar >= RivalGaps[row + 1, 0]) row++;
        // Column 0 holds the start bars. Indices past the last rival reuse the last column, and
        // negative indices use the first.
        int col = Mathf.Clamp(i, 0, RivalGaps.GetLength(1) - 2) + 1;
        float gap = GapAt(row, col, doomed);
        if (row == 0) return gap;
        float prev = GapAt(row - 1, col, doomed);
        // The blend lasts 1.5 bars after the row starts and is smoothstepped. For rival 0 at bar
        // 20: k = 1/1.5 = 0.667, which smooths to 0.741, and the gap is 22 + (14 - 22) * 0.741,
        // about 16.1.
        float k = Mathf.Clamp01((bar - RivalGaps[row, 0]) / 1.5f);
        k = k * k * (3f - 2f * k);
        // If either row is out of the race, the new value is used without blending.
        if (gap >= 99f || prev >= 99f) return gap;
        return Mathf.Lerp(prev, gap, k);
    }

    private float Sample(float[] arr, float t)
    {
        // A null or empty array gives 0. Before t0 the first sample is used, and from the last
        // sample on the last one.
        if (arr == null || arr.Length == 0) return 0f;
        float x = (t - t0) / dt;
        if (x <= 0f) return arr[0];
        int i = Mathf.FloorToInt(x);
        if (i >= arr.Length - 1) return arr[arr.Length - 1];
        return Mathf.Lerp(arr[i], arr[i + 1], x - i);
    }

    /// <summary>Distanza prevista dal copione al tempo t (0 prima del VIA).</summary>
    public float S(float t)
    {
        // Before the start the distance is 0.
        if (t <= goTime) return 0f;
        if (s == null || s.Length == 0) return 0f;
        float x = (t - t0) / dt;
        if (x <= 0f)
            return Mathf.Lerp(0f, s[0], Mathf.Clamp01((t - goTime) / Mathf.Max(t0 - goTime, 0.0001f)));
        int i = Mathf.FloorToInt(x);
        if (i >= s.Length - 1)
            return s[s.Length - 1] + v[v.Length - 1] * (t - (t0 + (s.Length - 1) * dt));
        return Mathf.Lerp(s[i], s[i + 1], x - i);
    }

    /// <summary>Velocita' prevista dal copione al tempo t (0 prima del VIA).</summary>
    public float V(float t)
    {
        return t <= goTime ? 0f : Sample(v, t);
    }

    /// <summary>Tempo in cui il copione raggiunge la distanza ds.</summary>
    public float TimeAtS(float ds)
    {
        // With no data, or with ds at or below 0, the result is goTime. At or beyond the last
        // distance it is the time of the last sample, with no extrapolation.
        if (s == null || s.Length == 0 || ds <= 0f) return goTime;
        int lo = 0;
        int hi = s.Length - 1;
        if (ds >= s[hi]) return t0 + hi * dt;
        // The loop keeps s[hi] >= ds and stops when lo and hi are adjacent. With s = [0, 10, 30],
        // t0 1, dt 0.5 and ds 20, it ends with lo 1 and hi 2, and returns 1 + (1 + 0.5) * 0.5 =
        // 1.75.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (s[mid] < ds) lo = mid;
            else hi = mid;
        }
        return t0 + (lo + Mathf.InverseLerp(s[lo], s[hi], ds)) * dt;
    }

    /// <summary>Laterale del copione alla distanza ds (0 oltre la fine).</summary>
    public float LatAt(float ds)
    {
        // No data gives 0. Before distance 0 the first value is used. From the last sample on the
        // result is 0, even exactly at that sample.
        if (lat == null || lat.Length == 0) return 0f;
        float x = ds / latStep;
        if (x <= 0f) return lat[0];
        int i = Mathf.FloorToInt(x);
        if (i >= lat.Length - 1) return 0f;
        return Mathf.Lerp(lat[i], lat[i + 1], x - i);
    }

    public struct BossCue
    {
        public float t;
        public int attack;
        public bool hit;
    }

    /// <summary>
    /// index is the rival index; the window from t0 to t1 includes both ends.
    /// </summary>
    public struct Bump
    {
        public float t0;
        public float t1;
        public int index;
    }

    public struct CosmeticCue
    {
        public float t;
        public CosmeticEvents.Kind kind;
        public float release;
    }

    public struct Fx
    {
        public FxKind kind;
        public float t;
        public float dur;
        public int dir;
    }

    public enum FxKind
    {
        Storm,
        Flyback,
    }

    /// <summary>
    /// SongPilot uses the window from t0 to t1 for jumps and takeoff windows.
    /// </summary>
    public struct Hop
    {
        public float t0;
        public float t1;
    }

    /// <summary>
    /// SongPilot.TargetLatPlan reads side for Scrape, row for HitObstacle, and amp and period for
    /// Wobble.
    /// </summary>
    public struct Mistake
    {
        public MistakeKind kind;
        public float t0;
        public float t1;
        public float side;
        public int row;
        public float amp;
        public float period;
    }

    public enum MistakeKind
    {
        Scrape,
        HitObstacle,
        Wobble,
    }

    public struct RivalCue
    {
        public float t;
        public int index;
        public bool destroyed;
    }

    public struct TrackFxCue
    {
        public float s0;
        public float s1;
        public int kind;
    }

    public struct ViewCue
    {
        public float t;
        public ViewKind kind;
        public int subject;
        public int shot;
        public float end;
        public ChaseCamera.CineSpec[] script;
    }

    public enum ViewKind
    {
        External,
        Cockpit,
        Cinematic,
        RivalCockpit,
    }

    public struct WeaponCue
    {
        public float t;
        public int shooter;
        public WeaponType weapon;
        public int target;
        public bool hit;
        public float dur;
        public float impactT;
    }
}
