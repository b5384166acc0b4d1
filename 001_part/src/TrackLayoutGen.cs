/*
 * Builds and edits the procedural layout of a stage lap. It first picks a bake seed whose track
 * passes Validate. It then edits the TrackLayout in place: it trims baked macros and places
 * wormholes, obstacle zones, extra macros and hard banks. Each placement is a start position along
 * the lap plus a length, and all helpers test it against the same forbidden windows (SpanFree, the
 * bend windows, SwallowEvents), so later steps respect what earlier steps placed. Generate and the
 * RegenAll overloads run one order: bake, clear past the finish, enforce bend clearances,
 * wormholes, obstacles, counts, hard banks. RegenSection, ReplaceSection and ProbeSection work on
 * one slice [s0,s1) for the panel, and all randomness comes from System.Random seeded by level,
 * salt or kind, so equal inputs give equal draws.
 */
using System;
using UnityEngine;

/// <summary>
/// Crea TrackLayout per il percorso procedurale: scelta del seme con controlli,
/// wormhole, zone ostacoli, macro di pista per livello.
/// </summary>
public static class TrackLayoutGen
{
    /// <summary>Checkpoint alla finish del giro di stage L: Checkpoints[L].</summary>
    public static readonly int[] Checkpoints = { 10, 15, 20, 25, 35 };

    /// <summary>Nomi dei giri nei toast.</summary>
    public static readonly string[] Names =
        { "VEGA", "SIRIUS", "ALTAIR", "RIGEL", "ANTARES" };

    /// <summary>Lunghezza del giro dello stage per il builder: gate esatti più
    /// 1200 di coda.</summary>
    public static float LengthFor(int level) { return (Checkpoints[level] * CpSpacing) + 1200f; }
    /// <summary>
    /// Spacing between checkpoint gates. LengthFor multiplies it by Checkpoints[level]; level 0
    /// gives 10*600+1200 = 7200. Screw placement also uses it as the width of the offset band
    /// inside a 900 m cell.
    /// </summary>
    public const float CpSpacing = 600f;
    /// <summary>
    /// Length of an obstacle zone. Around a zone z the code clears [z-160, z+ObZoneLen+500] of
    /// events and SpanFree keeps new macros out of [z-310, z+ObZoneLen+650]. A zone is dropped if
    /// its end plus 380 passes the finish.
    /// </summary>
    public const float ObZoneLen = 620f;
    /// <summary>
    /// Length of a wormhole zone from its start w. SwallowEvents clears [w-450, w+WhZoneLen+130],
    /// and SpanFree keeps new macros out of [w-850, w+WhZoneLen+700].
    /// </summary>
    public const float WhZoneLen = 1900f;
    /// <summary>
    /// Clearance after the end of a bend, used only by the respect window that sweeps and esses
    /// must clear. For a 420 m bend at 5000 that window runs from 4800 to 6220.
    /// </summary>
    private const float BendRespectAfter = 800f;
    /// <summary>
    /// Clearance on both sides of a bend body and before the respect window. Plunges, valleys,
    /// ridges and screws only need the body window, which runs from 4800 to 5620 for a 420 m bend
    /// at 5000.
    /// </summary>
    private const float BendRespectBefore = 200f;
    /// <summary>
    /// Track distance the leap covers from leapStart. Reservations pad it by 450 on both sides;
    /// SpanFree pads it by 400 before and 300 after.
    /// </summary>
    private const float LeapSpan = 1970f;
    /// <summary>
    /// Length a screw occupies from its start. Only ReplaceSection reads this constant; the other
    /// methods write the same 300 as a literal, and SwallowEvents treats a screw as 80 long.
    /// </summary>
    private const float ScrewLen = 300f;
    /// <summary>
    /// Cell width for sweeps in AdjustCounts: at most one sweep may start in each cell, and cell 0
    /// is never filled. EnsureHardBanks uses its own local constant of the same value.
    /// </summary>
    private const float SweepCellSize = 2600f;

    /// <summary>Macro modificabili a sezione dal pannello.</summary>
    public enum SectionKind
    {
        /// <summary>
        /// Free removes what lies in the section and places nothing. The numeric values enter the
        /// ReplaceSection seed as (int)kind*17, so renumbering a kind changes what the panel
        /// generates for it.
        /// </summary>
        Free = 0,
        Obstacles = 1,
        Wormhole = 2,
        Sweep = 3,
        HardBank = 4,
        Plunge = 5,
        Valley = 6,
        Screw = 7,
        Leap = 8,
        Ridge = 9,
        Esse = 10,
        Bend = 11,
    }

    /// <summary>Genera layout procedurali: sceglie il seme tra 200 tentativi, poi piazza wormhole, ostacoli e macro secondo i parametri del livello.</summary>
    public static int Generate(TrackLayout layout, int level, float length)
    {
        // ChooseSalt bakes into layout while it searches, so on success the layout already holds
        // the macros of the returned salt. A result of -1 means no salt passed, and Generate stops
        // before any further edit.
        int salt = ChooseSalt(level, layout, length);
        if (salt < 0)
            return -1;
        // Trimming runs before EnforceBendRespect and every placement, so later checks only see
        // macros that end before the finish.
        ClearBeyondFinish(layout, length);
        // Baked bends take priority: any sweep, esse, plunge, valley, ridge or screw inside their
        // clearance windows is dropped before anything new is added.
        EnforceBendRespect(layout);

        // Parametri del livello (caricati dal GenDefaults scriptabile,
        // con le regole di fabbrica se non modificati).
        GenParams p = GenParams.DefaultsFor(level);
        // The checks in this class treat a negative leapStart as no leap, so clearing it here
        // frees that whole stretch for the later placements.
        if (!p.leap)
            layout.leapStart = -1f;
        // force is true, so levels 0 and 1 also get a wormhole when the params ask for one.
        // Otherwise the list is emptied and no wormhole window blocks later placements.
        if (p.wormhole)
            PlaceWormholes(layout, level, length, true);
        else
            layout.wormholes = new float[0];
        // Obstacles come after wormholes because TryPlaceObstacles reserves space around the
        // wormholes already placed; -1 falls back to the factory count. AdjustCounts, which
        // follows, keeps new macros out of these zones and the wormholes through SpanFree, and its
        // seed includes the salt.
        PlaceObstacleZones(layout, level, length, p.obstacleZones);

        // Quantità di macro per livello: esattamente le richieste.
        AdjustCounts(layout, p, level, length, salt);
        // Hard banks are chosen last, from the sweeps that survived the whole pass. With hardBanks
        // 0 every sweep is set non-hard; with -1 levels 0 and 1 are left as they are.
        EnsureHardBanks(layout, level, length, p.hardBanks);

        // The returned salt is what the RegenAll overloads take to bake the same base track again.
        return salt;
    }

    /// <summary>Rigenera TUTTA la pista di lavoro col seme dato: macro del seme,
    /// wormhole, zone ostacoli e hard bank secondo le regole di fabbrica.</summary>
    public static bool RegenAll(TrackLayout layout, int level, int salt, float length)
    {
        // Unlike Generate, this runs no Validate: the given salt is baked as it is, and false only
        // means the bake itself failed.
        if (!TrackPath.BakeInto(layout, salt, length))
            return false;
        ClearBeyondFinish(layout, length);
        EnforceBendRespect(layout);
        // force is false, so levels 0 and 1 end with no wormhole and higher levels get one. The
        // leap and the macro counts stay as baked because AdjustCounts is not run.
        PlaceWormholes(layout, level, length, false);
        // -1 selects the factory count: one obstacle zone, or two from level 2 on.
        PlaceObstacleZones(layout, level, length, -1);
        // -1 leaves levels 0 and 1 untouched and gives 1, 2 or 4 hard banks at levels 2, 3 and 4
        // and above.
        EnsureHardBanks(layout, level, length, -1);
        return true;
    }

    /// <summary>Come sopra ma col pannello “Genera liv.N”: parametri per
    /// livello da GenDefaults.</summary>
    public static bool RegenAll(TrackLayout layout, int level, int salt, float length, GenParams p)
    {
        // Same steps as Generate after its seed search, but the caller supplies p instead of it
        // being loaded from GenDefaults.
        if (!TrackPath.BakeInto(layout, salt, length))
            return false;
        ClearBeyondFinish(layout, length);
        EnforceBendRespect(layout);
        if (!p.leap)
            layout.leapStart = -1f;
        if (p.wormhole)
            PlaceWormholes(layout, level, length, true);
        else
            layout.wormholes = new float[0];
        PlaceObstacleZones(layout, level, length, p.obstacleZones);
        // Unlike the factory overload, this one runs AdjustCounts, so the counts in p replace what
        // the bake produced.
        AdjustCounts(layout, p, level, length, salt);
        EnsureHardBanks(layout, level, length, p.hardBanks);
        return true;
    }

    /// <summary>Parametri di generazione per livello (GenDefaults).
    /// -1 significa “secondo la regola di fabbrica”.</summary>
    [Serializable]
    public class GenParams
    {
        /// <summary>
        /// When false, the GenDefaults slot is ignored and DefaultsFor returns the factory table,
        /// whatever the other fields hold.
        /// </summary>
        [Tooltip("Slot di GenDefaults attivo: se false valgono le regole di fabbrica.")]
        public bool overridden;
        public bool leap = true;
        public bool wormhole = true;
        /// <summary>
        /// For obstacleZones and hardBanks, -1 selects the factory count inside the placing
        /// methods. For sweeps and plunges, -1 tells AdjustCounts to leave that kind as baked.
        /// </summary>
        public int obstacleZones = -1, hardBanks = -1, sweeps = -1, plunges = -1;
        /// <summary>
        /// A negative valleys or screws also means leave as baked. DefaultsFor replaces a negative
        /// ridges, esses or bends with the factory value, so in an overridden slot those three
        /// always end with a count.
        /// </summary>
        public int valleys = -1, screws = -1, ridges = -1, esses = -1, bends = -1;

        /// <summary>
        /// MemberwiseClone is enough here because every field is a bool or an int, so edits to the
        /// copy never reach the loaded asset.
        /// </summary>
        public GenParams Clone() { return (GenParams)MemberwiseClone(); }

        public static GenParams DefaultsFor(int level)
        {
            // The asset is loaded from Resources on every call. A missing asset, a levels array
            // too short for this level, or a null slot all fall through to the factory table.
            GenDefaults gd = Resources.Load<GenDefaults>("Layouts/GenDefaults");
            if (gd != null && gd.levels != null
                && level < gd.levels.Length && gd.levels[level] != null && gd.levels[level].overridden)
            {
                GenParams g = gd.levels[level].Clone();
                // Factory ridges: 0 at level 0, 1 at levels 1-2, 2 from level 3 on.
                if (g.ridges < 0) g.ridges = level >= 1 ? (level >= 3 ? 2 : 1) : 0;
                // Factory esses: 1 at levels 0-1, 2 at levels 2-3, 3 from level 4 on.
                if (g.esses < 0) g.esses = level >= 4 ? 3 : (level >= 2 ? 2 : 1);
                // Factory bends: 0 at levels 0-1, 1 at levels 2-3, 2 from level 4 on.
                if (g.bends < 0) g.bends = level >= 4 ? 2 : (level >= 2 ? 1 : 0);
                return g;
            }
            // Factory table. Level 0: no wormhole, one obstacle zone, no hard bank, ridge or bend,
            // and one esse. Level 4: a wormhole, two zones, four hard banks, two ridges, three
            // esses and two bends. Sweeps, plunges, valleys and screws stay as baked.
            return new GenParams
            {
                leap = true,
                wormhole = level >= 2,
                obstacleZones = level >= 2 ? 2 : 1,
                hardBanks = level == 4 ? 4 : (level == 3 ? 2 : (level == 2 ? 1 : 0)),
                sweeps = -1,
                plunges = -1,
                valleys = -1,
                screws = -1,
                ridges = level >= 1 ? (level >= 3 ? 2 : 1) : 0,
                esses = level >= 4 ? 3 : (level >= 2 ? 2 : 1),
                bends = level >= 4 ? 2 : (level >= 2 ? 1 : 0)
            };
        }
    }

    /// <summary>Rigenera solo la fetta [s0,s1): toglie le macro che vi iniziano,
    /// ne riempie a caso le celle libere e restituisce il riepilogo dei conteggi.</summary>
    public static string RegenSection(TrackLayout l, int level, int salt,
                                      float s0, float s1, float length)
    {
        // The seed mixes only salt and level, so regenerating the same slice of the same layout
        // twice draws the same numbers. The draws below happen in a fixed order, so adding a draw
        // anywhere shifts every later result.
        System.Random rng = new System.Random(salt * 101 + level * 13 + 7);
        // Counts over the whole layout before editing, used for the before->after summary.
        int nP = l.plunges != null ? l.plunges.Length : 0;
        int nV = l.valleys != null ? l.valleys.Length : 0;
        int nS = l.screws != null ? l.screws.Length : 0;
        int nR = l.ridges != null ? l.ridges.Length : 0;
        int nE = l.esses != null ? l.esses.Length : 0;

        // 1) togli dalla sezione: picchiate, gole, avvitamenti, crinali, esse.
        if (l.plunges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
            // Only macros that start inside the slice are removed. One that starts earlier and
            // reaches into the slice stays, and its cell then blocks a new plunge in that shared
            // cell.
            foreach (var q in l.plunges) if (q.start < s0 || q.start >= s1) keep.Add(q);
            l.plunges = keep.ToArray();
        }
        if (l.valleys != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
            foreach (var v in l.valleys) if (v.start < s0 || v.start >= s1) keep.Add(v);
            l.valleys = keep.ToArray();
        }
        if (l.screws != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            foreach (float s in l.screws) if (s < s0 || s >= s1) keep.Add(s);
            l.screws = keep.ToArray();
        }
        if (l.ridges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
            foreach (var r in l.ridges) if (r.start < s0 || r.start >= s1) keep.Add(r);
            l.ridges = keep.ToArray();
        }
        if (l.esses != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.EsseDef>();
            foreach (var e in l.esses) if (e.start < s0 || e.start >= s1) keep.Add(e);
            l.esses = keep.ToArray();
        }
        // Sweeps are neither removed nor moved. Those starting in the slice only get new arc
        // fractions from one shared draw t; t = 0.5 gives arcFrac 0.40 and hardArcFrac 0.615.
        // Their hardRoll and slopeMax are left alone.
        if (l.sweeps != null)
        {
            for (int i = 0; i < l.sweeps.Length; i++)
                if (l.sweeps[i].start >= s0 && l.sweeps[i].start < s1)
                {
                    float t = (float)rng.NextDouble();
                    l.sweeps[i].arcFrac = 0.35f + 0.1f * t;
                    l.sweeps[i].hardArcFrac = 0.55f + 0.13f * t;
                }
        }

        // 2) riempi le celle libere nella fetta
        var P = new System.Collections.Generic.List<TrackLayout.PlungeDef>(
            l.plunges ?? new TrackLayout.PlungeDef[0]);
        // Cells are 1700 wide, and a cell counts as taken if any kept plunge starts in it, inside
        // or outside the slice.
        var doneC = CellSet(P, p => p.start, 1700f);
        // The cell range is inclusive at both ends and can include cells only partly inside the
        // slice. The start test below keeps each new plunge within [max(s0,300), s1).
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 1700f));
             c <= Mathf.FloorToInt(s1 / 1700f); c++)
        {
            // Each free cell gets a plunge with probability 0.67, then up to 4 tries to find a
            // legal shape and position.
            if (doneC.Contains(c) || rng.NextDouble() >= 0.67) continue;  // prob. globale
            for (int t = 0; t < 4; t++)
            {
                // Worked shape: dive 300 with factor 0.85 gives depth 0.85*300/1.875 = 136, rise
                // 952 and span 1252. The start then falls between 10% and 70% of the 448 left over
                // in the cell.
                float dive = 240f + 100f * (float)rng.NextDouble();
                float depth = (0.7f + 0.3f * (float)rng.NextDouble()) * dive / 1.875f;
                float rise = depth * 7f;
                float span = dive + rise;
                if (span > 1700f - 60f) continue;
                float start = c * 1700f + (1700f - span) * (0.1f + 0.6f * (float)rng.NextDouble());
                if (start < Mathf.Max(s0, 300f) || start >= s1) continue;
                // A plunge must clear the finish tail and the leap, wormhole and obstacle windows,
                // keep its dive 60 away from screws, and stay out of bend bodies.
                if (!SpanFree(l, start, span, length)) continue;
                if (OverlapsScrews(l, start, dive)) continue;
                if (InBendBody(l, start, span)) continue;
                // A failed try draws new numbers and goes again; after 4 failures the cell stays
                // empty.
                doneC.Add(c);
                P.Add(new TrackLayout.PlungeDef { start = start, depth = depth, dive = dive, rise = rise });
                break;
            }
        }
        // Layout arrays are kept in start order because KeepDistributed and EnsureHardBanks pick
        // elements by index.
        P.Sort((a, b) => a.start.CompareTo(b.start));
        l.plunges = P.ToArray();

        var V = new System.Collections.Generic.List<TrackLayout.ValleyDef>(
            l.valleys ?? new TrackLayout.ValleyDef[0]);
        // Valleys use 1100 m cells, probability 0.64 and 4 tries. They must also avoid every
        // plunge, including those just written above.
        var doneV = CellSet(V, v => v.start, 1100f);
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 1100f));
             c <= Mathf.FloorToInt(s1 / 1100f); c++)
        {
            if (doneV.Contains(c) || rng.NextDouble() >= 0.64) continue;
            for (int t = 0; t < 4; t++)
            {
                // len is 400-650 and depth is 6-15% of it; len 500 at factor 0.1 gives depth 50.
                // The start sits between 15% and 85% of the room the valley leaves in its cell.
                float len = 400f + 250f * (float)rng.NextDouble();
                float depth = len * (0.06f + 0.09f * (float)rng.NextDouble());
                float start = c * 1100f + (1100f - len) * (0.15f + 0.7f * (float)rng.NextDouble());
                if (start < Mathf.Max(s0, 300f) || start >= s1) continue;
                if (!SpanFree(l, start, len, length)) continue;
                if (OverlapsPlunges(l, start, len)) continue;
                if (InBendBody(l, start, len)) continue;
                doneV.Add(c);
                V.Add(new TrackLayout.ValleyDef { start = start, depth = depth, len = len });
                break;
            }
        }
        V.Sort((a, b) => a.start.CompareTo(b.start));
        l.valleys = V.ToArray();

        // Screws are stored as plain start positions; their cells are 900 wide and each free one
        // is filled with probability 0.48.
        var S = new System.Collections.Generic.List<float>(l.screws ?? new float[0]);
        var doneS = new System.Collections.Generic.HashSet<int>();
        foreach (float s in S) doneS.Add(Mathf.FloorToInt(s / 900f));
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 900f));
             c <= Mathf.FloorToInt(s1 / 900f); c++)
        {
            if (doneS.Contains(c) || rng.NextDouble() >= 0.48) continue;
            for (int t = 0; t < 4; t++)
            {
                // The offset into the cell is 600*(0.15..0.85), i.e. 90 to 510 after the cell
                // start, so the 300 m screw ends inside its cell.
                float start = c * 900f + CpSpacing * (0.15f + 0.7f * (float)rng.NextDouble());
                if (start < Mathf.Max(s0, 300f) || start >= s1) continue;
                if (!SpanFree(l, start, 300f, length)) continue;
                // Screws stay 60 away from the dive of every plunge, including newly placed ones,
                // and out of bend bodies.
                if (OverlapsScrewForbidden(l, start, 300f)) continue;
                if (InBendBody(l, start, 300f)) continue;
                doneS.Add(c);
                S.Add(start);
                break;
            }
        }
        S.Sort();
        l.screws = S.ToArray();

        var R = new System.Collections.Generic.List<TrackLayout.RidgeDef>(
            l.ridges ?? new TrackLayout.RidgeDef[0]);
        // Ridge cells are 2900 wide, but at most one ridge is added per slice: with probability
        // 0.6, up to 8 random positions across the slice are tried.
        var doneR = CellSet(R, r => r.start, 2900f);
        if (rng.NextDouble() < 0.6)
            for (int t = 0; t < 8; t++)
            {
                // Worked shape: up 400 gives a top of 90+48 = 138 and a span of 938; at factor 0.7
                // the height is 0.7*400/1.875 ≈ 149. The down slope mirrors up.
                float up = 320f + 160f * (float)rng.NextDouble();
                float height = (0.55f + 0.3f * (float)rng.NextDouble()) * up / 1.875f;
                float topLen = 90f + 0.12f * up;
                float span = up * 2f + topLen;
                // hi leaves room for the whole span before s1. A slice shorter than the span plus
                // the 300 floor ends the search at once.
                float lo = Mathf.Max(s0, 300f), hi = s1 - span;
                if (hi <= lo) break;
                float start = lo + (float)rng.NextDouble() * (hi - lo);
                int cell = Mathf.FloorToInt(start / 2900f);
                if (doneR.Contains(cell) || !SpanFree(l, start, span, length)) continue;
                // Ridges must not cover plunges or valleys, including those placed earlier in this
                // call.
                if (OverlapsPlunges(l, start, span) || OverlapsValleys(l, start, span)) continue;
                if (InBendBody(l, start, span)) continue;
                doneR.Add(cell);
                R.Add(new TrackLayout.RidgeDef { start = start, up = up, top = topLen, down = up, height = height });
                break;
            }
        R.Sort((a, b) => a.start.CompareTo(b.start));
        l.ridges = R.ToArray();

        var E = new System.Collections.Generic.List<TrackLayout.EsseDef>(
            l.esses ?? new TrackLayout.EsseDef[0]);
        // Esses follow the ridge scheme with 2100 m cells, and also stay 150 clear of every sweep
        // and out of bend respect windows.
        var doneE = CellSet(E, e => e.start, 2100f);
        if (rng.NextDouble() < 0.6)
            for (int t = 0; t < 8; t++)
            {
                float len = 320f + 160f * (float)rng.NextDouble();
                // amp is 16-24% of len with a random side; len 400 at factor 0.2 gives amp ±80.
                float amp = len * (0.16f + 0.08f * (float)rng.NextDouble()) *
                            (rng.NextDouble() < 0.5 ? 1f : -1f);
                float lo = Mathf.Max(s0, 300f), hi = s1 - len;
                if (hi <= lo) break;
                float start = lo + (float)rng.NextDouble() * (hi - lo);
                int cell = Mathf.FloorToInt(start / 2100f);
                bool nearSweep = false;
                if (l.sweeps != null)
                    foreach (var sw in l.sweeps)
                        if (sw.start < start + len + 150f && sw.start + sw.len > start - 150f) nearSweep = true;
                // Bend clearance is folded into the same flag, so a single test rejects the try
                // for either reason.
                if (InBendRespect(l, start, len)) nearSweep = true;
                if (doneE.Contains(cell) || !SpanFree(l, start, len, length) || nearSweep) continue;
                if (OverlapsPlunges(l, start, len)) continue;
                doneE.Add(cell);
                E.Add(new TrackLayout.EsseDef { start = start, len = len, amp = amp });
                break;
            }
        E.Sort((a, b) => a.start.CompareTo(b.start));
        l.esses = E.ToArray();

        // Events inside the cleared windows around wormholes and obstacle zones are removed again,
        // using the same windows as PlaceWormholes and PlaceObstacleZones.
        if (l.wormholes != null)
            foreach (float W in l.wormholes)
                SwallowEvents(l, W - 450f, W + WhZoneLen + 130f);
        if (l.obstacleZones != null)
            foreach (float zStart in l.obstacleZones)
                SwallowEvents(l, zStart - 160f, zStart + ObZoneLen + 500f);
        // Summary of whole-layout counts, shaped like "[4000..8000] picchiate 3->4, gole ...".
        // Sweeps are not listed because this method never adds or removes them.
        return "[" + Mathf.RoundToInt(s0) + ".." + Mathf.RoundToInt(s1) + "] picchiate "
               + nP + "->" + (l.plunges != null ? l.plunges.Length : 0) + ", gole "
               + nV + "->" + (l.valleys != null ? l.valleys.Length : 0) + ", avvitamenti "
               + nS + "->" + (l.screws != null ? l.screws.Length : 0) + ", crinali "
               + nR + "->" + (l.ridges != null ? l.ridges.Length : 0) + ", esse "
               + nE + "->" + (l.esses != null ? l.esses.Length : 0);
    }

    // ------------------------------------------------------------------
    // Pulizia
    // ------------------------------------------------------------------

    /// <summary>Toglie le macro che finiscono dopo il traguardo dalla pista
    /// già baked.</summary>
    public static void ClearBeyondFinish(TrackLayout l, float length)
    {
        // When length comes from LengthFor, end is the last checkpoint gate; on level 0 that is
        // 10*600 = 6000. A macro is kept only if it ends at or before end.
        float end = length - 1200f;
        if (l.plunges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
            foreach (var p in l.plunges)
                if (p.start + p.dive + p.rise <= end) keep.Add(p);
            l.plunges = keep.ToArray();
        }
        if (l.valleys != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
            foreach (var v in l.valleys)
                if (v.start + v.len <= end) keep.Add(v);
            l.valleys = keep.ToArray();
        }
        if (l.screws != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            // Screws are treated as 300 long here.
            foreach (float s in l.screws)
                if (s + 300f <= end) keep.Add(s);
            l.screws = keep.ToArray();
        }
        if (l.sweeps != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.SweepDef>();
            foreach (var s in l.sweeps)
                if (s.start + s.len <= end) keep.Add(s);
            l.sweeps = keep.ToArray();
        }
        if (l.ridges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
            foreach (var r in l.ridges)
                if (r.start + r.up + r.top + r.down <= end) keep.Add(r);
            l.ridges = keep.ToArray();
        }
        if (l.esses != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.EsseDef>();
            foreach (var e in l.esses)
                if (e.start + e.len <= end) keep.Add(e);
            l.esses = keep.ToArray();
        }
        if (l.bends != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.BendDef>();
            foreach (var b in l.bends)
                if (b.start + b.len <= end) keep.Add(b);
            l.bends = keep.ToArray();
        }
        if (l.obstacleZones != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            // An obstacle zone also needs its 380 m lead after the zone before the finish, the
            // same preLen that TryPlaceObstacles uses.
            foreach (float z in l.obstacleZones)
                if (z + ObZoneLen + 380f <= end) keep.Add(z);
            l.obstacleZones = keep.ToArray();
        }
        if (l.wormholes != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            // A wormhole needs its whole zone before the finish. The leap is not checked here.
            foreach (float w in l.wormholes)
                if (w + WhZoneLen <= end) keep.Add(w);
            l.wormholes = keep.ToArray();
        }
    }

    /// <summary>Rigenera una sezione col pennello del pannello: toglie quel
    /// che occupa [s0,s1), mette la macro scelta al primo posto possibile
    /// della sezione e la scrive sul layout.</summary>
    public static string ReplaceSection(TrackLayout l, int level, int salt,
                                        float s0, float s1, float length, SectionKind kind)
    {
        // Labels of everything removed, in removal order and with repeats, for the returned
        // message. Unlike RegenSection, step 1 below removes every macro whose extent overlaps
        // [s0,s1), not only those starting inside it.
        var removed = new System.Collections.Generic.List<string>();

        // 1) via dal percorso quel che tocca la sezione
        if (l.leapStart >= 0f && l.leapStart < s1 && l.leapStart + LeapSpan > s0)
        {
            // The leap counts as LeapSpan long for this overlap test.
            l.leapStart = -1f; removed.Add("leap");
        }
        if (l.wormholes != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            foreach (float w in l.wormholes)
            {
                // For this test a wormhole w counts as starting at w-400 and ending at
                // w+WhZoneLen.
                if (w + WhZoneLen <= s0 || w + 50f - 450f >= s1) keep.Add(w);
                else removed.Add("wormhole");
            }
            l.wormholes = keep.ToArray();
        }
        if (l.obstacleZones != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            foreach (float z in l.obstacleZones)
            {
                if (z + ObZoneLen <= s0 || z >= s1) keep.Add(z);
                else removed.Add("ostacoli");
            }
            l.obstacleZones = keep.ToArray();
        }
        if (l.sweeps != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.SweepDef>();
            foreach (var sw in l.sweeps)
            {
                // The label follows the hardRoll < 0.5 rule that CountHard uses.
                if (sw.start + sw.len <= s0 || sw.start >= s1) keep.Add(sw);
                else removed.Add(sw.hardRoll < 0.5f ? "hard bank" : "curvone");
            }
            l.sweeps = keep.ToArray();
        }
        if (l.plunges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
            foreach (var p in l.plunges)
            {
                if (p.start + p.dive + p.rise <= s0 || p.start >= s1) keep.Add(p);
                else removed.Add("picchiata");
            }
            l.plunges = keep.ToArray();
        }
        if (l.valleys != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
            foreach (var v in l.valleys)
            {
                if (v.start + v.len <= s0 || v.start >= s1) keep.Add(v);
                else removed.Add("gola");
            }
            l.valleys = keep.ToArray();
        }
        if (l.screws != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            foreach (float s in l.screws)
            {
                if (s + ScrewLen <= s0 || s >= s1) keep.Add(s);
                else removed.Add("avvitamento");
            }
            l.screws = keep.ToArray();
        }
        if (l.ridges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
            foreach (var r in l.ridges)
            {
                if (r.start + r.up + r.top + r.down <= s0 || r.start >= s1) keep.Add(r);
                else removed.Add("crinale");
            }
            l.ridges = keep.ToArray();
        }
        if (l.esses != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.EsseDef>();
            foreach (var e in l.esses)
            {
                if (e.start + e.len <= s0 || e.start >= s1) keep.Add(e);
                else removed.Add("esse");
            }
            l.esses = keep.ToArray();
        }
        if (l.bends != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.BendDef>();
            foreach (var b in l.bends)
            {
                if (b.start + b.len <= s0 || b.start >= s1) keep.Add(b);
                else removed.Add("tornante");
            }
            l.bends = keep.ToArray();
        }

        // 2) metti la macro scelta
        var rng = new System.Random(salt * 977 + level * 131 + (int)kind * 17 + 5);
        // The seed includes the kind, so different kinds brushed on the same section draw
        // different numbers, and repeating one kind there repeats its result. New macros start at
        // the section start but never before 300; each case then clamps into the stretch its kind
        // is allowed.
        float at = Mathf.Max(s0, 300f);
        string desc = "tratto libero";
        bool curvoneTouched = false;
        // Free matches no case, so the section is only emptied.
        switch (kind)
        {
            case SectionKind.Obstacles:
            {
                // The upper bound leaves the zone plus 1580 before the lap end, the same margin
                // TryPlaceObstacles uses.
                float z0 = Mathf.Clamp(at, 300f, length - ObZoneLen - 1580f);
                var zs = new System.Collections.Generic.List<float>(l.obstacleZones ?? new float[0]);
                zs.Add(z0); zs.Sort(); l.obstacleZones = zs.ToArray();
                // Clears [z0-160, z0+ObZoneLen+500] of every event, sweeps included.
                SwallowEvents(l, z0 - 160f, z0 + ObZoneLen + 500f);
                desc = "zona ostacoli @" + Mathf.RoundToInt(z0);
                break;
            }
            case SectionKind.Wormhole:
            {
                // Placing w at at+400 puts the cleared lead-in w-450 50 before the section start.
                // A section at 5000 gives w = 5400 and clears 4950 to 7430, unless the clamp moves
                // w.
                float w = Mathf.Clamp(at + 450f - 50f, 700f, length - WhZoneLen - 1500f);
                var ws = new System.Collections.Generic.List<float>(l.wormholes ?? new float[0]);
                ws.Add(w); ws.Sort(); l.wormholes = ws.ToArray();
                SwallowEvents(l, w - 450f, w + WhZoneLen + 130f);
                desc = "wormhole @" + Mathf.RoundToInt(w);
                break;
            }
            case SectionKind.Sweep:
            case SectionKind.HardBank:
            {
                bool hard = kind == SectionKind.HardBank;
                // fasce per livello: hardArcFrac degli hard e |slopeMax| minimo/massimo
                int lvl = Mathf.Clamp(level, 2, 4);
                // Levels below 2 use the level-2 bands and levels above 4 the level-4 bands, as in
                // EnsureHardBanks. These give the hardArcFrac of a hard bank and the |slopeMax|
                // band it is drawn from: 0.42-0.48 at level 2, 0.52-0.58 at level 3, 0.6-0.66 at
                // level 4.
                float minHardL = lvl >= 4 ? 0.7f : (lvl == 3 ? 0.63f : 0.56f);
                float minNot = lvl >= 4 ? 0.6f : (lvl == 3 ? 0.52f : 0.42f);
                float maxNot = lvl >= 4 ? 0.66f : (lvl == 3 ? 0.58f : 0.48f);
                // Hard banks are 950-1100 long at level 4 and 850-1000 otherwise; plain sweeps are
                // 700-1100.
                float len = hard ? (lvl == 4 ? 950f : 850f) + 150f * (float)rng.NextDouble()
                                 : 700f + 400f * (float)rng.NextDouble();
                float start = Mathf.Clamp(at, 300f, length - 1500f - len);
                // One draw t sets both arc fractions of a plain sweep, as in AdjustCounts; t = 0.5
                // gives 0.40 and 0.615.
                float t = (float)rng.NextDouble();
                float side = rng.NextDouble() < 0.5 ? 1f : -1f;
                var sw = new System.Collections.Generic.List<TrackLayout.SweepDef>(
                    l.sweeps ?? new TrackLayout.SweepDef[0]);
                // Nothing is swallowed for a sweep: only what step 1 cleared from [s0,s1) is gone.
                // hardRoll 0 marks the new sweep hard and 1 marks it plain.
                sw.Add(new TrackLayout.SweepDef
                {
                    start = start, len = len, arcFrac = 0.35f + 0.1f * t,
                    slopeMax = side * (hard ? Mathf.Lerp(minNot, maxNot, (float)rng.NextDouble())
                                            : 0.4f + 0.25f * (float)rng.NextDouble()),
                    hardRoll = hard ? 0f : 1f,
                    hardArcFrac = hard ? minHardL : (0.55f + 0.13f * t)
                });
                sw.Sort((a, b) => a.start.CompareTo(b.start));
                l.sweeps = sw.ToArray();
                // This flag adds the message note that, per its own text, the track downstream
                // shifts when sweeps change.
                curvoneTouched = true;
                desc = (hard ? "hard bank" : "curvone") + " @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Plunge:
            {
                float dive = 240f + 100f * (float)rng.NextDouble();
                float depth = (0.7f + 0.3f * (float)rng.NextDouble()) * dive / 1.875f;
                float rise = depth * 7f;
                float span = dive + rise;
                float start = Mathf.Clamp(at, 300f, length - 1500f - span);
                // SwallowLocal clears 60 on each side of the new plunge but keeps every sweep.
                SwallowLocal(l, start - 60, start + span + 60);
                var lst = new System.Collections.Generic.List<TrackLayout.PlungeDef>(
                    l.plunges ?? new TrackLayout.PlungeDef[0]);
                lst.Add(new TrackLayout.PlungeDef { start = start, depth = depth, dive = dive, rise = rise });
                lst.Sort((a, b) => a.start.CompareTo(b.start));
                l.plunges = lst.ToArray();
                desc = "picchiata @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Valley:
            {
                float len = 400f + 250f * (float)rng.NextDouble();
                float depth = len * (0.06f + 0.09f * (float)rng.NextDouble());
                float start = Mathf.Clamp(at, 300f, length - 1500f - len);
                SwallowLocal(l, start - 60, start + len + 60);
                var lst = new System.Collections.Generic.List<TrackLayout.ValleyDef>(
                    l.valleys ?? new TrackLayout.ValleyDef[0]);
                lst.Add(new TrackLayout.ValleyDef { start = start, depth = depth, len = len });
                lst.Sort((a, b) => a.start.CompareTo(b.start));
                l.valleys = lst.ToArray();
                desc = "gola @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Screw:
            {
                // The start is at most length-1800, so the 300 m screw ends by length-1500 like
                // the other kinds.
                float start = Mathf.Clamp(at, 300f, length - 1800f);
                SwallowLocal(l, start - 60, start + ScrewLen + 60);
                var lst = new System.Collections.Generic.List<float>(l.screws ?? new float[0]);
                lst.Add(start); lst.Sort(); l.screws = lst.ToArray();
                desc = "avvitamento @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Ridge:
            {
                float up = 320f + 160f * (float)rng.NextDouble();
                float height = (0.55f + 0.3f * (float)rng.NextDouble()) * up / 1.875f;
                float topLen = 90f + 0.12f * up;
                float span = up * 2f + topLen;
                float start = Mathf.Clamp(at, 300f, length - 1500f - span);
                SwallowLocal(l, start - 60, start + span + 60);
                var lst = new System.Collections.Generic.List<TrackLayout.RidgeDef>(
                    l.ridges ?? new TrackLayout.RidgeDef[0]);
                lst.Add(new TrackLayout.RidgeDef { start = start, up = up, top = topLen, down = up, height = height });
                lst.Sort((a, b) => a.start.CompareTo(b.start));
                l.ridges = lst.ToArray();
                desc = "crinale @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Esse:
            {
                float len = 320f + 160f * (float)rng.NextDouble();
                float amp = len * (0.16f + 0.08f * (float)rng.NextDouble()) * (rng.NextDouble() < 0.5 ? 1f : -1f);
                float start = Mathf.Clamp(at, 300f, length - 1500f - len);
                SwallowLocal(l, start - 60, start + len + 60);
                var lst = new System.Collections.Generic.List<TrackLayout.EsseDef>(
                    l.esses ?? new TrackLayout.EsseDef[0]);
                lst.Add(new TrackLayout.EsseDef { start = start, len = len, amp = amp });
                lst.Sort((a, b) => a.start.CompareTo(b.start));
                l.esses = lst.ToArray();
                desc = "esse @" + Mathf.RoundToInt(start);
                break;
            }
            case SectionKind.Bend:
            {
                float sign = rng.NextDouble() < 0.5 ? 1f : -1f;
                // A half turn of π radians to one side. The description writes DX for a positive
                // sign and SX for a negative one.
                const float ang = 3.14159265f;
                float start = Mathf.Clamp(at, 300f, length - 1500f - 420f);
                // Clears 200 before and after the 420 m body; sweeps are kept.
                SwallowLocal(l, start - BendRespectBefore, start + 420f + BendRespectBefore);
                var lst = new System.Collections.Generic.List<TrackLayout.BendDef>(
                    l.bends ?? new TrackLayout.BendDef[0]);
                lst.Add(new TrackLayout.BendDef { start = start, len = 420f, angle = sign * ang });
                lst.Sort((a, b) => a.start.CompareTo(b.start));
                l.bends = lst.ToArray();
                desc = "tornante @" + Mathf.RoundToInt(start) + (sign >= 0 ? " DX" : " SX");
                break;
            }
            case SectionKind.Leap:
            {
                // Step 1 already cleared any leap that overlapped the section, so this label
                // appears only when the old leap lay elsewhere and is now moved here. The clamp
                // keeps the new start at least 400.
                if (l.leapStart >= 0f) removed.Add("leap (spostato qui)");
                float start = Mathf.Clamp(at, 400f, length - LeapSpan - 1500f);
                // SwallowEvents around a leap does remove sweeps. Comparing the count before and
                // after is how the message learns that a sweep went, and the label is added once
                // however many were removed.
                int sw0 = l.sweeps != null ? l.sweeps.Length : 0;
                SwallowEvents(l, start - 450f, start + LeapSpan + 450f);
                if ((l.sweeps != null ? l.sweeps.Length : 0) != sw0) removed.Add("curvone");
                l.leapStart = start;
                desc = "leap of faith @" + Mathf.RoundToInt(start);
                break;
            }
        }
        // Any sweep added or removed sets the warning, including hard banks dropped in step 1.
        bool msgCurvoneTouched = curvoneTouched || removed.Contains("curvone") || removed.Contains("hard bank");
        return (removed.Count > 0
                   ? "via " + string.Join(", ", removed) + "; "
                   : "") + "nasce " + desc + (msgCurvoneTouched ? " [curvoni toccati: la pista a valle trasla]" : "");
    }

    /// <summary>Sovrapposizione col corpo di un tornante (200 prima e dopo).</summary>
    private static bool InBendBody(TrackLayout l, float start, float len)
    {
        // Body window: the bend plus 200 on each side. The comparisons are strict, so a span that
        // only touches an edge passes.
        if (l.bends != null)
            foreach (var b in l.bends)
                if (start < b.start + b.len + BendRespectBefore
                    && start + len > b.start - BendRespectBefore)
                    return true;
        return false;
    }

    /// <summary>Sovrapposizione col tornante e il suo raccordo (200 prima, 800 dopo).</summary>
    private static bool InBendRespect(TrackLayout l, float start, float len)
    {
        // Respect window: 200 before the bend and 800 after its end, used for curvature macros
        // that need a joining stretch.
        if (l.bends != null)
            foreach (var b in l.bends)
                if (start < b.start + b.len + BendRespectAfter
                    && start + len > b.start - BendRespectBefore)
                    return true;
        return false;
    }

    /// <summary>
    /// Drops baked macros that clash with baked bends: sweeps and esses are tested against the
    /// wider respect window, the others against the body window. Bends themselves are kept, and
    /// without bends nothing changes.
    /// </summary>
    private static void EnforceBendRespect(TrackLayout l)
    {
        if (l.bends == null || l.bends.Length == 0) return;

        // Curvoni: raccordi interi.
        if (l.sweeps != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.SweepDef>();
            foreach (var s in l.sweeps)
                if (!InBendRespect(l, s.start, s.len)) keep.Add(s);
            l.sweeps = keep.ToArray();
        }
        // Esse: raccordi interi.
        if (l.esses != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.EsseDef>();
            foreach (var e in l.esses)
                if (!InBendRespect(l, e.start, e.len)) keep.Add(e);
            l.esses = keep.ToArray();
        }
        // Picchiata: corpo.
        if (l.plunges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
            foreach (var p in l.plunges)
                if (!InBendBody(l, p.start, p.dive + p.rise)) keep.Add(p);
            l.plunges = keep.ToArray();
        }
        // Gola: corpo.
        if (l.valleys != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
            foreach (var v in l.valleys)
                if (!InBendBody(l, v.start, v.len)) keep.Add(v);
            l.valleys = keep.ToArray();
        }
        // Crinale: corpo.
        if (l.ridges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
            foreach (var r in l.ridges)
                if (!InBendBody(l, r.start, r.up + r.top + r.down)) keep.Add(r);
            l.ridges = keep.ToArray();
        }
        // Avvitamento: corpo.
        if (l.screws != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            foreach (float s in l.screws)
                if (!InBendBody(l, s, 300f)) keep.Add(s);
            l.screws = keep.ToArray();
        }
    }

    /// <summary>Come SwallowEvents su [s0, s1], ma i curvoni restano.</summary>
    private static void SwallowLocal(TrackLayout l, float s0, float s1)
    {
        // SwallowEvents replaces l.sweeps with a new array rather than editing it, so restoring
        // the saved reference brings back every original sweep.
        var saveSw = l.sweeps;
        SwallowEvents(l, s0, s1);
        l.sweeps = saveSw;   // i curvoni non si toccano, son pezzi del seme
    }

    // ------------------------------------------------------------------
    // Scelta del seme
    // ------------------------------------------------------------------

    /// <summary>Livello 0: seme 0 se valido; altrimenti il primo dei 200 semi
    /// del livello che passa Validate. Nessuno: -1.</summary>
    public static int ChooseSalt(int level, TrackLayout layout, float length)
    {
        // Level 0 tries only salt 0 and returns -1 instead of searching further.
        if (level == 0)   // invariato: controlla solo che il suo seme stia ancora bene
        {
            bool ok = TrackPath.BakeInto(layout, 0, length) && Validate(layout, length);
            return ok ? 0 : -1;
        }
        for (int a = 0; a < 200; a++)
        {
            // Salts are level*1000 + 1..200, e.g. 2001-2200 at level 2, so levels never share a
            // salt. Each bake overwrites the layout before it is validated.
            int salt = (level * 1000) + a + 1;
            if (TrackPath.BakeInto(layout, salt, length) && Validate(layout, length))
                return salt;
        }
        return -1;
    }

    /// <summary>
    /// Accepts a baked track only if it has a plunge starting before 55% of the lap, at least one
    /// sweep, and a screw outside [leapStart-300, leapStart+2100] that starts before length-400. At
    /// length 7200 the plunge must start before 3960 and the screw before 6800.
    /// </summary>
    public static bool Validate(TrackLayout l, float length)
    {
        // Una picchiata che parte entro il 55% del giro.
        bool hasMid = false;
        if (l.plunges != null)
            foreach (var p in l.plunges)
                if (p.start < length * 0.55f) hasMid = true;
        if (!hasMid) return false;

        // Curvone.
        bool hasSweep = l.sweeps != null && l.sweeps.Length > 0;
        if (!hasSweep) return false;

        // Almeno un avvitamento fuori dal leap e non in coda.
        bool hasScrew = false;
        if (l.screws != null)
            foreach (float s in l.screws)
                if ((l.leapStart < 0 || s <= l.leapStart - 300f || s >= l.leapStart + 2100f)
                    && s < length - 400f)
                    hasScrew = true;
        if (!hasScrew) return false;

        return true;
    }

    // ------------------------------------------------------------------
    // Wormhole / zone ostacoli
    // ------------------------------------------------------------------

    /// <summary>Spazi da non invadere per le zone ostacoli: leap, curvoni e
    /// picchiate del layout baked.</summary>
    private static System.Collections.Generic.List<Vector2> ReservedMacro(TrackLayout l)
    {
        // Each window is (from, to) packed in a Vector2: the leap padded 450 beyond both ends, and
        // sweeps and plunges padded 150.
        var r = new System.Collections.Generic.List<Vector2>();
        if (l.leapStart >= 0) r.Add(new Vector2(l.leapStart - 450f, l.leapStart + LeapSpan + 450f));
        if (l.sweeps != null)
            foreach (var s in l.sweeps)
                r.Add(new Vector2(s.start - 150f, s.start + s.len + 150f));
        if (l.plunges != null)
            foreach (var p in l.plunges)
                r.Add(new Vector2(p.start - 150f, p.start + p.dive + p.rise + 150f));
        return r;
    }

    /// <summary>Porta i curvoni hard al conteggio desiderato per livello,
    /// spalmandoli sui macro-settori da 2,6 km: aggiunge curvoni dove mancano,
    /// poi ne sceglie di distribuiti e ne calibra |slopeMax| e lunghezza.</summary>
    public static void EnsureHardBanks(TrackLayout l, int level, float length, int needOverride = -1)
    {
        // Levels 0 and 1 are left alone unless a count is given explicitly.
        if (level < 2 && needOverride < 0) return;
        // Factory counts: 1 at level 2, 2 at level 3, and 4 at level 4 and above.
        int want = needOverride >= 0 ? needOverride : (level == 3 ? 2 : (level == 2 ? 1 : 4));
        // The existing comment marks 0 as the no-hard-bank preset: every sweep is set non-hard and
        // nothing is added.
        if (want == 0)   // preset "nessuno"
        {
            if (l.sweeps != null)
                for (int i = 0; i < l.sweeps.Length; i++) l.sweeps[i].hardRoll = 1f;
            return;
        }
        // Levels outside 2-4 use the nearest band, so an override on level 0 uses the level-2
        // values.
        int curLevel = Mathf.Clamp(level, 2, 4);
        // fasce per livello: hardArcFrac e |slopeMax| minimo/massimo
        float minHardLow = curLevel == 4 ? 0.7f : (curLevel == 3 ? 0.63f : 0.56f);
        float minNotHardLow = curLevel == 4 ? 0.6f : (curLevel == 3 ? 0.52f : 0.42f);
        float maxNotHardLow = curLevel == 4 ? 0.66f : (curLevel == 3 ? 0.58f : 0.48f);
        // Minimum length of a hard bank; newly added and newly promoted hard sweeps are at least
        // this long.
        float minHard = curLevel == 4 ? 950f : 850f;

        // 1) curvoni mancanti, spalmati sui macro-settori da 2600 m
        const float cell = 2600f;
        var arr = new System.Collections.Generic.List<TrackLayout.SweepDef>(
            l.sweeps ?? new TrackLayout.SweepDef[0]);
        var cells = new System.Collections.Generic.HashSet<int>();
        // Cells already holding a sweep, baked or added, are skipped, so new sweeps land one per
        // 2600 m cell.
        foreach (var s in arr) cells.Add(Mathf.FloorToInt(s.start / cell));
        // Seeded by level only, so the added sweeps vary with the salt only through what the
        // existing layout blocks.
        var rng = new System.Random(level * 7919);
        // Cell 0 is never used; length 13200 gives cells 1 to 4.
        int cellsN = Mathf.FloorToInt((length - 1100f) / cell);
        // Adding stops once the total number of sweeps, plain ones included, reaches want.
        for (int c = 1; c <= cellsN && arr.Count < want; c++)
        {
            if (cells.Contains(c)) continue;   // un curvone per cella
            float len = minHard + 150f * (float)rng.NextDouble();
            // The start lands between 10% and 60% of the room the sweep leaves in its cell.
            float start = c * cell + (cell - len) * (0.1f + 0.5f * (float)rng.NextDouble());
            // niente sovrapposizione con leap, wormhole, ostacoli, coda o tornanti
            bool leapOverlap = l.leapStart >= 0
                && start < l.leapStart + LeapSpan + 300 && start + len > l.leapStart - 400;
            bool forbidHard = false;
            if (l.wormholes != null)
                foreach (float wh in l.wormholes)
                    if (start < wh + WhZoneLen + 700f && start + len > wh - 850f)
                        forbidHard = true;
            if (l.obstacleZones != null)
                foreach (float zz in l.obstacleZones)
                    if (start < zz + ObZoneLen + 650f && start + len > zz - 310f)
                        forbidHard = true;
            // These checks mirror SpanFree and InBendRespect but do not look at plunges, valleys,
            // ridges, esses or screws.
            bool noHard2 = leapOverlap || forbidHard || start + len > length - 1500f
                || InBendRespect(l, start, len);
            if (noHard2) continue;
            cells.Add(c);
            // New sweeps alternate sides by the list count at the moment they are added, and start
            // out non-hard.
            arr.Add(new TrackLayout.SweepDef {
                start = start, len = len, arcFrac = 0.4f,
                slopeMax = (arr.Count % 2 == 0 ? 1f : -1f) * minNotHardLow,
                hardRoll = 1f, hardArcFrac = minHardLow
            });
        }
        arr.Sort((a, b) => a.start.CompareTo(b.start));
        // After this reset, sweeps the bake marked hard lose that status unless they are picked
        // below.
        for (int i = 0; i < arr.Count; i++)   // tutti non-hard prima della scelta
        {
            var sw = arr[i]; sw.hardRoll = 1f; arr[i] = sw;
        }
        int take = Mathf.Min(want, arr.Count);
        for (int k = 0; k < take; k++)
        {
            // Picks are spread evenly by index: with take 2 and 5 sweeps, k=0 gives round(0.75) =
            // 1 and k=1 gives round(3.25) = 3.
            int i = Mathf.Clamp(Mathf.RoundToInt((k + 0.5f) / take * arr.Count - 0.5f), 0, arr.Count - 1);
            while (i < arr.Count && arr[i].hardRoll < 0.5f) i++;
            // The scan above moves past any sweep already promoted in this loop; if it runs off
            // the end, promotion stops early.
            if (i >= arr.Count) break;
            var sw = arr[i];
            sw.hardRoll = 0f; sw.hardArcFrac = minHardLow;
            // A zero slopeMax takes the positive side. The magnitude is then clamped into the
            // level band, so 0.3 becomes 0.42 at level 2.
            float sgn = Mathf.Sign(sw.slopeMax == 0 ? 1f : sw.slopeMax);
            sw.slopeMax = sgn * Mathf.Clamp(Mathf.Abs(sw.slopeMax), minNotHardLow, maxNotHardLow);
            // Lengthening keeps the start, so the sweep grows forward.
            if (sw.len < minHard) sw.len = minHard;   // spazio su cui piazzare i 950
            arr[i] = sw;
        }
        l.sweeps = arr.ToArray();
    }

    /// <summary>Quanti dei curvoni del layout sono “hard” (hardRoll &lt; 0.5).</summary>
    public static int CountHard(TrackLayout l)
    {
        int n = 0;
        if (l.sweeps != null)
            foreach (var s in l.sweeps) if (s.hardRoll < 0.5f) n++;
        return n;
    }

    public static void PlaceWormholes(TrackLayout l, int level, float length, bool force = false)
    {
        // The list always starts empty, so at most one wormhole results.
        l.wormholes = new float[0];
        // Without force, levels 0 and 1 end with no wormhole.
        if (level < 2 && !force) return;   // seme base L0/L1 intoccato

        // Only the leap and bends are reserved; other macros inside the portal window are
        // swallowed instead.
        var reserved = new System.Collections.Generic.List<Vector2>();
        if (l.leapStart >= 0) reserved.Add(new Vector2(l.leapStart - 450f, l.leapStart + LeapSpan + 450f));
        if (l.bends != null) foreach (var b in l.bends) reserved.Add(new Vector2(b.start - 150f, b.start + b.len + 150f));

        // Seeded by level only, so every salt replays the same candidate sequence and only the
        // reservations change the pick.
        var rng = new System.Random(level * 6089 + 3);
        for (int a = 0; a < 400; a++)
        {
            // Candidates span [1200, length-WhZoneLen-1500], e.g. 1200 to 9800 at length 13200.
            float s = 1200f + (float)rng.NextDouble() * (length - 1200f - WhZoneLen - 1500f);
            if (!WormholeFits(s, reserved)) continue;
            l.wormholes = new[] { s };
            SwallowEvents(l, s - 450f, s + WhZoneLen + 130f);
            return;
        }
        // Piano B: primo spazio libero, a passi di 100 m.
        for (float s = 1200f; s <= length - WhZoneLen - 1500f; s += 100f)
        {
            // The fallback scan starts at 1200 and moves in 100 m steps, taking the first start
            // that fits.
            if (!WormholeFits(s, reserved)) continue;
            l.wormholes = new[] { s };
            SwallowEvents(l, s - 450f, s + WhZoneLen + 130f);
            return;
        }
        // With no fit the layout keeps no wormhole and only a warning is logged.
        Debug.LogWarning("  " + Names[level] + ": nessuno spazio per il wormhole!");
    }

    private static bool WormholeFits(float start, System.Collections.Generic.List<Vector2> reserved)
    {
        // The fit window runs from 700 before the start to WhZoneLen+550 after it, e.g. 4300 to
        // 7450 for a start of 5000.
        float s0 = start - 700f;
        float s1 = start + WhZoneLen + 550f;
        foreach (var r in reserved)
            if (s0 < r.y && s1 > r.x) return false;
        return true;
    }

    /// <summary>Porta ogni macro al conteggio richiesto da GenParams (-1 = invariato):
    /// prima scarta gli eccessi tenendo i più distanziati, poi riempie le celle
    /// libere e legali; avvisa se non ne trova abbastanza.</summary>
    private static void AdjustCounts(TrackLayout l, GenParams p, int level, float length, int salt)
    {
        // One generator serves every kind, in the fixed order below, and each kind checks against
        // what earlier kinds left. Reordering the blocks therefore changes both the draws and
        // which later placements are legal.
        var rng = new System.Random(salt * 31 + level * 7919 + 13);
        // --- curvoni
        if (p.sweeps >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.SweepDef>(
                l.sweeps ?? new TrackLayout.SweepDef[0]);
            // Trimming first frees cells; only then are the free cells counted and filled.
            KeepDistributed(arr, p.sweeps);   // no stipati: tiene i più distanziati
            var cells = CellSet(arr, s => s.start, SweepCellSize);   // un curvone per cella
            // Cell 0 is never filled; length 13200 gives sweep cells 1 to 4.
            int cellsN = Mathf.FloorToInt((length - 1100f) / SweepCellSize);
            for (int c = 1; c <= cellsN && arr.Count < p.sweeps; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 6; t++)
                {
                    float len = 700f + 400f * (float)rng.NextDouble();
                    // The start falls between 8% and 70% of the room the sweep leaves in its cell.
                    float start = c * SweepCellSize + (SweepCellSize - len) * (0.08f + 0.62f * (float)rng.NextDouble());
                    if (!SpanFree(l, start, len, length)) continue;
                    if (InBendRespect(l, start, len)) continue;
                    // The shared t2 ties arcFrac (0.35-0.45) to hardArcFrac (0.55-0.68).
                    float t2 = (float)rng.NextDouble();
                    cells.Add(c);
                    arr.Add(new TrackLayout.SweepDef
                    {
                        start = start, len = len,
                        arcFrac = 0.35f + 0.1f * t2,
                        slopeMax = (arr.Count % 2 == 0 ? 1f : -1f) * (0.4f + 0.25f * (float)rng.NextDouble()),
                        hardRoll = 1f,
                        hardArcFrac = 0.55f + 0.13f * t2
                    });
                    break;
                }
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.sweeps = arr.ToArray();
            // A shortfall only logs a warning; the layout keeps whatever fit.
            if (arr.Count < p.sweeps)
                Debug.LogWarning("AdjustCounts: curvoni " + arr.Count + "/" + p.sweeps + " (niente celle legali per gli altri)");
        }
        // --- picchiate
        if (p.plunges >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.PlungeDef>(
                l.plunges ?? new TrackLayout.PlungeDef[0]);
            KeepDistributed(arr, p.plunges);
            const float spacing = 1700f;
            var cells = CellSet(arr, q => q.start, spacing);   // una per 1,7 km
            // Plunge cells for length 13200 are 1 to 7.
            int cellsN = Mathf.FloorToInt((length - 500f) / spacing);
            for (int c = 1; c <= cellsN && arr.Count < p.plunges; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 6; t++)
                {
                    float dive = 240f + 100f * (float)rng.NextDouble();
                    float depth = (0.7f + 0.3f * (float)rng.NextDouble()) * dive / 1.875f;
                    float rise = depth * 7f;
                    float span = dive + rise;
                    if (span > spacing - 60f) continue;
                    float start = c * spacing + (spacing - span) * (0.1f + 0.6f * (float)rng.NextDouble());
                    if (!SpanFree(l, start, span, length)) continue;
                    // Unlike in RegenSection, plunges here must also avoid existing valleys.
                    if (OverlapsValleys(l, start, span)) continue;
                    if (OverlapsScrews(l, start, dive)) continue;
                    if (InBendBody(l, start, span)) continue;
                    cells.Add(c);
                    arr.Add(new TrackLayout.PlungeDef { start = start, depth = depth, dive = dive, rise = rise });
                    break;
                }
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.plunges = arr.ToArray();
            if (arr.Count < p.plunges)
                Debug.LogWarning("AdjustCounts: picchiate " + arr.Count + "/" + p.plunges + " (niente celle legali per le altre)");
        }
        // --- gole
        if (p.valleys >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.ValleyDef>(
                l.valleys ?? new TrackLayout.ValleyDef[0]);
            KeepDistributed(arr, p.valleys);
            const float spacing = 1100f;
            var cells = CellSet(arr, v => v.start, spacing);
            int cellsN = Mathf.FloorToInt((length - 500f) / spacing);
            for (int c = 1; c <= cellsN && arr.Count < p.valleys; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 6; t++)
                {
                    float len = 400f + 250f * (float)rng.NextDouble();
                    float depth = len * (0.06f + 0.09f * (float)rng.NextDouble());
                    float start = c * spacing + (spacing - len) * (0.15f + 0.7f * (float)rng.NextDouble());
                    if (!SpanFree(l, start, len, length)) continue;
                    if (OverlapsPlunges(l, start, len)) continue;
                    if (InBendBody(l, start, len)) continue;
                    cells.Add(c);
                    arr.Add(new TrackLayout.ValleyDef { start = start, depth = depth, len = len });
                    break;
                }
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.valleys = arr.ToArray();
            if (arr.Count < p.valleys)
                Debug.LogWarning("AdjustCounts: gole " + arr.Count + "/" + p.valleys + " (niente celle legali per le altre)");
        }
        // --- crinali
        if (p.ridges >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.RidgeDef>(
                l.ridges ?? new TrackLayout.RidgeDef[0]);
            KeepDistributed(arr, p.ridges);
            const float spacing = 2900f;
            var cells = CellSet(arr, r => r.start, spacing);
            int cellsN = Mathf.FloorToInt((length - 500f) / spacing);
            for (int c = 1; c <= cellsN && arr.Count < p.ridges; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 12; t++)
                {
                    // From the ninth try on, a ridge may sit over valleys, and those valleys are
                    // deleted before the ridge is added.
                    bool vUnderscoot = t >= 8;   // ultimi tentativi: il crinale può coprire una gola
                    float up = 320f + 160f * (float)rng.NextDouble();
                    float height = (0.55f + 0.3f * (float)rng.NextDouble()) * up / 1.875f;
                    float topLen = 90f + 0.12f * up;
                    float span = up * 2f + topLen;
                    float start = c * spacing + (spacing - span) * (0.12f + 0.6f * (float)rng.NextDouble());
                    if (!SpanFree(l, start, span, length)) continue;
                    if (OverlapsPlunges(l, start, span)) continue;
                    if (!vUnderscoot && OverlapsValleys(l, start, span)) continue;
                    if (InBendBody(l, start, span)) continue;
                    if (vUnderscoot && l.valleys != null)   // via le gole coperte dal crinale
                    {
                        var lst = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
                        // A valley is kept only if it lies fully before or fully after the ridge
                        // span, so one that only meets an endpoint stays.
                        foreach (var v in l.valleys)
                            if (v.start + v.len <= start || v.start >= start + span) lst.Add(v);
                        l.valleys = lst.ToArray();
                    }
                    cells.Add(c);
                    arr.Add(new TrackLayout.RidgeDef { start = start, up = up, top = topLen, down = up, height = height });
                    break;
                }
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.ridges = arr.ToArray();
            if (arr.Count < p.ridges)
                Debug.LogWarning("AdjustCounts: crinali " + arr.Count + "/" + p.ridges + " (niente celle legali per gli altri)");
        }

        // --- esse
        if (p.esses >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.EsseDef>(
                l.esses ?? new TrackLayout.EsseDef[0]);
            KeepDistributed(arr, p.esses);
            const float spacing = 2100f;
            var cells = CellSet(arr, e => e.start, spacing);
            int cellsN = Mathf.FloorToInt((length - 500f) / spacing);
            for (int c = 1; c <= cellsN && arr.Count < p.esses; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 6; t++)
                {
                    float len = 320f + 160f * (float)rng.NextDouble();
                    float amp = len * (0.16f + 0.08f * (float)rng.NextDouble()) * (rng.NextDouble() < 0.5 ? 1f : -1f);
                    float start = c * spacing + (spacing - len) * (0.15f + 0.65f * (float)rng.NextDouble());
                    bool nearSweep = false;
                    if (l.sweeps != null)
                        foreach (var s in l.sweeps)
                            if (s.start < start + len + 150f && s.start + s.len > start - 150f) nearSweep = true;
                    if (InBendRespect(l, start, len)) nearSweep = true;
                    if (!SpanFree(l, start, len, length) || nearSweep) continue;
                    if (OverlapsPlunges(l, start, len)) continue;
                    cells.Add(c);
                    arr.Add(new TrackLayout.EsseDef { start = start, len = len, amp = amp });
                    break;
                }
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.esses = arr.ToArray();
            if (arr.Count < p.esses)
                Debug.LogWarning("AdjustCounts: esse " + arr.Count + "/" + p.esses + " (niente celle legali per le altre)");
        }

        // --- tornanti: posizioni casuali, lontani tra loro e dalle altre macro.
        if (p.bends >= 0)
        {
            var arr = new System.Collections.Generic.List<TrackLayout.BendDef>(
                l.bends ?? new TrackLayout.BendDef[0]);
            KeepDistributed(arr, p.bends);
            // Up to 200 random tries in total, not per bend.
            for (int t = 0; t < 200 && arr.Count < p.bends; t++)
            {
                // Candidates run from 1500 to length-1920, leaving 1500 after the 420 m bend.
                float bs = 1500f + (float)rng.NextDouble() * (length - 3000f - 420f);
                bool bad = !SpanFree(l, bs, 420f, length);
                // Bends stay at least 2600 apart by start, baked bends included.
                foreach (var ex in arr)
                    if (Mathf.Abs(ex.start - bs) < 2600f) bad = true;
                // Sweeps and esses must clear 200 before and 800 after the bend, the same rule as
                // InBendRespect seen from the bend's side.
                if (l.sweeps != null) foreach (var s in l.sweeps)
                        if (s.start < bs + 420f + BendRespectAfter && s.start + s.len > bs - BendRespectBefore) bad = true;
                if (l.esses != null) foreach (var e in l.esses)
                        if (e.start < bs + 420f + BendRespectAfter && e.start + e.len > bs - BendRespectBefore) bad = true;
                // Plunges, valleys and ridges must clear the body window of 200 on each side.
                if (OverlapsPlunges(l, bs - BendRespectBefore, 420f + BendRespectBefore + BendRespectBefore)
                    || OverlapsValleys(l, bs - BendRespectBefore, 420f + BendRespectBefore + BendRespectBefore)) bad = true;
                if (l.ridges != null) foreach (var r in l.ridges)
                        if (r.start < bs + 420f + BendRespectBefore
                            && r.start + r.up + r.top + r.down > bs - BendRespectBefore) bad = true;
                if (!bad)
                    arr.Add(new TrackLayout.BendDef { start = bs, len = 420f,
                        angle = (rng.NextDouble() < 0.5 ? 1f : -1f) * 3.14159265f });
            }
            arr.Sort((a, b) => a.start.CompareTo(b.start));
            l.bends = arr.ToArray();
            if (arr.Count < p.bends)
                Debug.LogWarning("AdjustCounts: tornanti " + arr.Count + "/" + p.bends + " (niente spazio libero per gli altri)");
        }

        // --- avvitamenti
        if (p.screws >= 0)
        {
            var arr = new System.Collections.Generic.List<float>(l.screws ?? new float[0]);
            // Screws are plain floats, so the float overload trims them. Cells are 900 wide, as in
            // RegenSection.
            KeepDistributedF(arr, p.screws);
            var cells = new System.Collections.Generic.HashSet<int>();
            foreach (float s in arr) cells.Add(Mathf.FloorToInt(s / 900f));
            int cellsN = Mathf.FloorToInt((length - 500f) / 900f);
            for (int c = 1; c <= cellsN && arr.Count < p.screws; c++)
            {
                if (cells.Contains(c)) continue;
                for (int t = 0; t < 6; t++)
                {
                    // The same 90-510 offset into the cell as RegenSection.
                    float start = c * 900f + CpSpacing * (0.15f + 0.7f * (float)rng.NextDouble());
                    if (!SpanFree(l, start, 300f, length)) continue;
                    if (OverlapsScrewForbidden(l, start, 300f)) continue;
                    if (InBendBody(l, start, 300f)) continue;
                    cells.Add(c);
                    arr.Add(start);
                    break;
                }
            }
            arr.Sort();
            l.screws = arr.ToArray();
            if (arr.Count < p.screws)
                Debug.LogWarning("AdjustCounts: avvitamenti " + arr.Count + "/" + p.screws + " (niente celle legali per gli altri)");
        }

    }

    /// <summary>Conta, per ogni macro, le celle della fetta [s0,s1) che
    /// potrebbero riceverne una se la sezione fosse svuotata. Il layout non
    /// viene toccato.</summary>
    public static void ProbeSection(TrackLayout l, float s0, float s1, float length,
                                    out int pluFree, out int valFree, out int scrFree,
                                    out int ridFree, out int essFree)
    {
        // The counts start at 0 and only grow; the layout is only read.
        pluFree = valFree = scrFree = ridFree = essFree = 0;

        // Macros starting inside the slice are left out of these lists, just as RegenSection would
        // remove them.
        var P = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
        if (l.plunges != null)
            foreach (var q in l.plunges) if (q.start < s0 || q.start >= s1) P.Add(q);
        var V = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
        if (l.valleys != null)
            foreach (var v in l.valleys) if (v.start < s0 || v.start >= s1) V.Add(v);
        var S = new System.Collections.Generic.List<float>();
        if (l.screws != null)
            foreach (float s in l.screws) if (s < s0 || s >= s1) S.Add(s);

        // picchiate
        var cellsP = CellSet(P, q => q.start, 1700f);
        // Each free cell gets eight evenly spaced positions with no random draws; the cell counts
        // once if any position fits.
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 1700f)); c <= Mathf.FloorToInt(s1 / 1700f); c++)
        {
            if (cellsP.Contains(c)) continue;
            for (int t = 0; t < 8; t++)
            {
                // The plunge test uses fixed sizes: offsets 80 to 640 into the cell, a 900 span
                // for SpanFree, and a 260 dive padded 60 against screws.
                float start = c * 1700f + 800f * (0.1f + 0.7f * t / 7f);
                bool blocked = false;
                foreach (float s in S)
                    if (s < start + 260f + 60f && s + 300f > start - 60f) blocked = true;
                if (start >= Mathf.Max(s0, 300f) && start < s1 && SpanFree(l, start, 900f, length) && !blocked)
                {
                    pluFree++;
                    break;
                }
            }
        }

        // gole
        var cellsV = CellSet(V, v => v.start, 1100f);
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 1100f)); c <= Mathf.FloorToInt(s1 / 1100f); c++)
        {
            if (cellsV.Contains(c)) continue;
            for (int t = 0; t < 8; t++)
            {
                // Valley positions run 90 to 510 into the cell, with a nominal length of 500.
                float start = c * 1100f + 600f * (0.15f + 0.7f * t / 7f);
                bool blocked = false;
                foreach (var q in P)
                    if (start < q.start + q.dive + q.rise && start + 500f > q.start) blocked = true;
                if (start >= Mathf.Max(s0, 300f) && start < s1 && SpanFree(l, start, 500f, length) && !blocked)
                {
                    valFree++;
                    break;
                }
            }
        }

        // crinali
        var R = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
        if (l.ridges != null)
            foreach (var r in l.ridges) if (r.start < s0 || r.start >= s1) R.Add(r);
        var cellsR = CellSet(R, r => r.start, 2900f);
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 2900f)); c <= Mathf.FloorToInt(s1 / 2900f); c++)
        {
            if (cellsR.Contains(c)) continue;
            for (int t = 0; t < 8; t++)
            {
                // 938 is the ridge span for up = 400 (2*400 + 138). Offsets run about 235 to 1413
                // into the cell.
                float start = c * 2900f + (2900f - 938f) * (0.12f + 0.6f * t / 7f);
                bool blocked = false;
                foreach (var q in P)
                    if (start < q.start + q.dive + q.rise && start + 938f > q.start) blocked = true;
                foreach (var v in V)
                    if (start < v.start + v.len && start + 938f > v.start) blocked = true;
                if (start >= Mathf.Max(s0, 300f) && start < s1 && SpanFree(l, start, 938f, length) && !blocked)
                {
                    ridFree++;
                    break;
                }
            }
        }

        // esse
        var E = new System.Collections.Generic.List<TrackLayout.EsseDef>();
        if (l.esses != null)
            foreach (var e in l.esses) if (e.start < s0 || e.start >= s1) E.Add(e);
        var cellsE = CellSet(E, e => e.start, 2100f);
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 2100f)); c <= Mathf.FloorToInt(s1 / 2100f); c++)
        {
            if (cellsE.Contains(c)) continue;
            for (int t = 0; t < 8; t++)
            {
                // Esse positions run 255 to 1360 into the cell, with a nominal length of 400, kept
                // 150 clear of sweeps.
                float start = c * 2100f + 1700f * (0.15f + 0.65f * t / 7f);
                bool blocked = false;
                if (l.sweeps != null)
                    foreach (var sw in l.sweeps)
                        if (sw.start < start + 400f + 150f && sw.start + sw.len > start - 150f) blocked = true;
                foreach (var q in P)
                    if (start < q.start + q.dive + q.rise && start + 400f > q.start) blocked = true;
                if (start >= Mathf.Max(s0, 300f) && start < s1 && SpanFree(l, start, 400f, length) && !blocked)
                {
                    essFree++;
                    break;
                }
            }
        }

        // avvitamenti
        var cellsS = new System.Collections.Generic.HashSet<int>();
        foreach (float s in S) cellsS.Add(Mathf.FloorToInt(s / 900f));
        for (int c = Mathf.Max(0, Mathf.FloorToInt(s0 / 900f)); c <= Mathf.FloorToInt(s1 / 900f); c++)
        {
            if (cellsS.Contains(c)) continue;
            for (int t = 0; t < 8; t++)
            {
                // Screw positions run 90 to 510 into the cell and are blocked within 60 of a
                // plunge dive.
                float start = c * 900f + CpSpacing * (0.15f + 0.7f * t / 7f);
                bool blocked = false;
                foreach (var q in P)
                    if (start < q.start + q.dive + 60f && start + 300f > q.start - 60f) blocked = true;
                if (start >= Mathf.Max(s0, 300f) && start < s1 && SpanFree(l, start, 300f, length) && !blocked)
                {
                    scrFree++;
                    break;
                }
            }
        }
    }

    /// <summary>Scarta spaziando: tiene gli n più distanziati possibili ed
    /// elimina gli eccessi serrati, così la generazione successiva ha le
    /// celle libere da riempire uniformemente.</summary>
    private static void KeepDistributed<T>(System.Collections.Generic.List<T> list, int n)
    {
        // Nothing is dropped when the list already fits.
        if (list.Count <= n) return;
        var kept = new System.Collections.Generic.List<T>();
        int last = -1;
        for (int t = 0; t < n; t++)
        {
            // Picks are spread by index with the same formula as EnsureHardBanks; keeping 3 of 5
            // keeps indices 0, 2 and 4. The last+1 floor keeps picks strictly increasing, and the
            // picks follow track order only when the list is sorted by start.
            int i = Mathf.Clamp(Mathf.RoundToInt((t + 0.5f) / n * list.Count - 0.5f), last + 1, list.Count - 1);
            kept.Add(list[i]);
            last = i;
        }
        list.Clear();
        list.AddRange(kept);
    }

    private static void KeepDistributedF(System.Collections.Generic.List<float> list, int n)
    {
        if (list.Count <= n) return;
        var tmp = new System.Collections.Generic.List<float>(list);   // ordinati per costruzione
        KeepDistributed(tmp, n);
        list.Clear();
        list.AddRange(tmp);
    }

    /// <summary>Insieme delle celle (per start divisi per cella) già occupate.</summary>
    private static System.Collections.Generic.HashSet<int> CellSet<T>(
        System.Collections.Generic.List<T> list, Func<T, float> start, float cell)
    {
        var s = new System.Collections.Generic.HashSet<int>();
        // The cell index is floor(start/cell), so with 1700 m cells a start of 3500 falls in cell
        // 2.
        foreach (var o in list) s.Add(Mathf.FloorToInt(start(o) / cell));
        return s;
    }

    private static bool SpanFree(TrackLayout l, float start, float len, float length)
    {
        // Spans must end by length-1500; with length 7200 that is 5700, 300 before the last gate
        // at 6000.
        if (start + len > length - 1500f) return false;
        // Leap window: from 400 before the leap start to 300 after its span.
        if (l.leapStart >= 0 && start < l.leapStart + LeapSpan + 300f && start + len > l.leapStart - 400f)
            return false;
        // Wormhole window: 850 before the start to WhZoneLen+700 after it. Obstacle window: 310
        // before to ObZoneLen+650 after.
        if (l.wormholes != null)
            foreach (float wh in l.wormholes)
                if (start < wh + WhZoneLen + 700f && start + len > wh - 850f) return false;
        if (l.obstacleZones != null)
            foreach (float z in l.obstacleZones)
                if (start < z + ObZoneLen + 650f && start + len > z - 310f) return false;
        return true;
    }

    private static bool OverlapsPlunges(TrackLayout l, float start, float len)
    {
        // A plunge extends over dive plus rise; touching ends do not count as overlap.
        if (l.plunges != null)
            foreach (var p in l.plunges)
                if (start < p.start + p.dive + p.rise && start + len > p.start) return true;
        return false;
    }

    private static bool OverlapsValleys(TrackLayout l, float start, float len)
    {
        if (l.valleys != null)
            foreach (var v in l.valleys)
                if (start < v.start + v.len && start + len > v.start) return true;
        return false;
    }

    private static bool OverlapsScrews(TrackLayout l, float plungeStart, float dive)
    {
        // Only the dive of a plunge, padded 60, conflicts with the 300 m screw.
        if (l.screws != null)
            foreach (float s in l.screws)
                if (s < plungeStart + dive + 60f && s + 300f > plungeStart - 60f) return true;
        return false;
    }

    /// <summary>Avvitamenti esclusi sulla discesa delle picchiate (60 di margine).</summary>
    private static bool OverlapsScrewForbidden(TrackLayout l, float start, float len)
    {
        if (l.plunges != null)
            foreach (var p in l.plunges)
                if (start < p.start + p.dive + 60f && start + len > p.start - 60f) return true;
        return false;
    }

    /// <summary>Toglie gli eventi che stanno dentro [s0, s1] (zone ostacoli, portale wormhole).</summary>
    private static void SwallowEvents(TrackLayout l, float s0, float s1)
    {
        // Overlap is strict, so a macro that ends exactly at s0 or starts at s1 survives.
        // Wormholes, obstacle zones and the leap are never removed here.
        if (l.valleys != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.ValleyDef>();
            foreach (var v in l.valleys)
                if (v.start + v.len <= s0 || v.start >= s1) keep.Add(v);
            l.valleys = keep.ToArray();
        }
        if (l.plunges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.PlungeDef>();
            foreach (var p in l.plunges)
                if (p.start + p.dive + p.rise <= s0 || p.start >= s1) keep.Add(p);
            l.plunges = keep.ToArray();
        }
        if (l.screws != null)
        {
            var keep = new System.Collections.Generic.List<float>();
            // Screws count as only 80 long here, so a screw starting up to 80 before s0 is still
            // removed.
            foreach (float s in l.screws)
                if (s + 80f <= s0 || s >= s1) keep.Add(s);
            l.screws = keep.ToArray();
        }
        if (l.sweeps != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.SweepDef>();
            foreach (var s in l.sweeps)
                if (s.start + s.len <= s0 || s.start >= s1) keep.Add(s);
            l.sweeps = keep.ToArray();
        }
        if (l.ridges != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.RidgeDef>();
            foreach (var r in l.ridges)
                if (r.start + r.up + r.top + r.down <= s0 || r.start >= s1) keep.Add(r);
            l.ridges = keep.ToArray();
        }
        if (l.esses != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.EsseDef>();
            foreach (var e in l.esses)
                if (e.start + e.len <= s0 || e.start >= s1) keep.Add(e);
            l.esses = keep.ToArray();
        }
        if (l.bends != null)
        {
            var keep = new System.Collections.Generic.List<TrackLayout.BendDef>();
            foreach (var b in l.bends)
                if (b.start + b.len <= s0 || b.start >= s1) keep.Add(b);
            l.bends = keep.ToArray();
        }
    }

    /// <summary>Piazza le zone ostacoli: default 1, 2 dal livello 2 in su
    /// (o quante richieste), pulendo gli eventi intorno.</summary>
    public static void PlaceObstacleZones(TrackLayout l, int level, float length, int wantOverride = -1)
    {
        // Factory count: one zone, or two from level 2 on.
        int want = wantOverride >= 0 ? wantOverride : (level >= 2 ? 2 : 1);
        // A count of 0 empties the list and skips both placement and swallowing.
        if (want == 0) { l.obstacleZones = new float[0]; return; }

        var zones = new System.Collections.Generic.List<float>();
        // educati: tengono distanza dalle macro di pista; di seconda passata
        // solo da leap e wormhole.
        TryPlaceObstacles(l, zones, want, length, level, polite: true);
        // The second pass runs only for the missing zones and keeps the ones the first pass
        // placed.
        if (zones.Count < want)
            TryPlaceObstacles(l, zones, want, length, level, polite: false);
        // Sorting happens after both passes, since the second pass may add zones before the first
        // pass's zones.
        zones.Sort();

        l.obstacleZones = zones.ToArray();
        // Every macro in [z-160, z+ObZoneLen+500] is removed, sweeps included, so a zone from the
        // second pass displaces any sweep or plunge it landed on.
        foreach (float z in zones)
            SwallowEvents(l, z - 160f, z + ObZoneLen + 500f);   // zona pulita intorno
        if (zones.Count < want)
            Debug.LogWarning("  " + Names[level] + ": solo " + zones.Count + " zone ostacoli su "
                             + want + " volute (pista affollata).");
    }

    private static void TryPlaceObstacles(TrackLayout l, System.Collections.Generic.List<float> zones,
                                          int want, float length, int level, bool polite)
    {
        // The polite pass reserves the leap, sweeps and plunges; the other pass reserves only the
        // leap. Both then add the wormholes.
        var res = polite ? ReservedMacro(l) : new System.Collections.Generic.List<Vector2>();
        if (!polite && l.leapStart >= 0)
            res.Add(new Vector2(l.leapStart - 450f, l.leapStart + LeapSpan + 450f));
        // Wormholes are padded 900 before and WhZoneLen+750 after.
        if (l.wormholes != null)
            foreach (float wh in l.wormholes)
                res.Add(new Vector2(wh - 900f, wh + WhZoneLen + 750f));

        // Each pass has its own fixed seed per level, independent of the salt.
        var rng = new System.Random(level * 4441 + (polite ? 7 : 19));
        const float zoneLen = ObZoneLen;
        const float preLen = 380f;
        for (int a = 0; a < 400 && zones.Count < want; a++)
        {
            // Candidates run from 1400 to length-1580-ObZoneLen, e.g. 1400 to 11000 at length
            // 13200.
            float start = 1400f + (float)rng.NextDouble() * (length - 1400f - zoneLen - 1580f);
            float s0 = start - 160f;
            // The zone's own window runs from 160 before its start to ObZoneLen+380 after it.
            float s1 = start + zoneLen + preLen;
            bool clash = false;
            foreach (var v in res)
                if (s0 < v.y && s1 > v.x) { clash = true; break; }
            if (clash) continue;
            // Zone starts must be at least 2200 apart, counting zones placed by the first pass.
            foreach (float other in zones)
                if (Mathf.Abs(other - start) < 2200f) { clash = true; break; }
            if (!clash) zones.Add(start);
        }
    }
}
