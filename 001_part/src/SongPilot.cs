using UnityEngine;

/// <summary>Pilota dello stage musicale: segue il copione (SongPlan) per passo,
/// laterale, salti e assetto; al VIA fa un breve drag d'ingresso.</summary>
public static class SongPilot
{
    /// <summary>Pilota armato: c'e' un copione in pista (SongStage) e la corsa e' partita.</summary>
    public static bool Armed;

    /// <summary>Copione in vigore.</summary>
    public static bool Engaged;

    public const float ShieldFloor = 0.25f;

    public static float YawLimit = 0.4f;

    private static SongPlan P
    {
        get { return SongStage.Plan; }
    }

    /// <summary>Comando di velocita': insegue il passo del copione correggendo lo
    /// scarto di distanza (al massimo 30 m/s in piu' o in meno).</summary>
    public static float CommandSpeed(float s, float speed, float dt)
    {
        SongPlan pl = P;
        if (pl == null) return speed;
        float t = SongClock.Time;
        // A positive d means the ship is behind the plan.
        float d = pl.S(t) - s;
        if (InDragLaunch(t))
        {
            // Drag del via: se indietro non rallenta mai, e accelera fino a 70 m/s^2.
            float want = d >= 0f
                ? Mathf.Max(speed + 1f, pl.V(t) + Mathf.Clamp(d * 0.9f, 0f, 30f))
                : Mathf.Max(0f, pl.V(t) + Mathf.Clamp(d * 0.9f, -30f, 0f));
            return Mathf.MoveTowards(speed, want, 70f * dt);
        }
        // Passo del piano con correzione dello scarto entro +-30 m/s.
        float PlanV = Mathf.Max(0f, pl.V(t) + Mathf.Clamp(d * 0.9f, -30f, 30f));
        // Outside the drag the ship accelerates and brakes at up to 45 m/s^2 toward the plan
        // speed. The result is never negative.
        return Mathf.MoveTowards(speed, PlanV, 45f * dt);
    }

    // DRAG: le prime due battute dopo il VIA.
    private static bool InDragLaunch(float t)
    {
        // The drag window uses SongStage.GoAt rather than the plan's goTime.
        return P != null && t >= SongStage.GoAt && t < SongStage.GoAt + 2f * P.barSec;
    }

    const float DragBars = 2f;
    static float _dragLat;
    static bool _dragLatSet;
    /// <summary>Nuova partenza (ShipController.ResetToStart): riparte il drag d'ingresso.</summary>
    public static void ResetRace()
    {
        _dragLatSet = false;
        _hopDone = -1;
        _lastLogBar = -1;
        YawLimit = 0.4f;
    }

    /// <summary>Laterale obiettivo: durante il drag resta sulla corsia di partenza,
    /// poi sfuma verso quella del piano.</summary>
    public static float TargetLat(float s, float lat, float speed, float dodge)
    {
        float t = SongClock.Time;
        // VIA annullato (x / ritorno dal menu): riparte il drag.
        if (P != null && t < SongStage.GoAt) _dragLatSet = false;
        // u is 0 during the two drag bars and reaches 1 one bar later. That extra bar is the blend
        // toward the plan.
        float u = P != null ? Mathf.Clamp01((t - SongStage.GoAt - DragBars * P.barSec) / P.barSec) : 1f;
        if (P != null && t >= SongStage.GoAt && u < 1f)
        {
            if (!_dragLatSet)
            {
                // Parte dalla posizione attuale.
                _dragLat = lat;
                _dragLatSet = true;
            }
            YawLimit = 0.2f;
            // During the drag the target stays on the starting lane the ship held at go.
            if (u <= 0f) return _dragLat;
            float dst = TargetLatPlan(s, lat, speed, dodge);
            return Mathf.Lerp(_dragLat, dst, u * u * (3f - 2f * u));
        }
        return TargetLatPlan(s, lat, speed, dodge);
    }

    private static float TargetLatPlan(float s, float lat, float speed, float dodge)
    {
        // YawLimit is set here on every call; the mistake cases below can lower it further.
        YawLimit = ObstacleRun.Active ? 0.4f : 0.2f;
        if (P == null) { return dodge; }
        float t = SongClock.Time;
        // The lateral is looked ahead by 0.12 s of travel. During an obstacle run the dodge input
        // replaces the plan.
        float dst = ObstacleRun.Active ? dodge : P.LatAt(s + speed * 0.12f);
        // Rivali vicini davanti: si scarta di lato restando in carreggiata; esclusi i
        // rivali in urto da copione e i tratti esatti.
        OpponentManager opp = OpponentManager.Instance;
        if (opp != null && opp.Active && !ObstacleRun.Active && !P.InExactSpan(s))
        {
            // At least 1 m of half-width is always kept. This keeps the clamp valid on very narrow
            // track.
            float hw = Mathf.Max(1f, TrackPath.HalfWidth(s) - 1.5f);
            for (int i = 0; i < opp.All.Count; i++)
            {
                OpponentManager.Opponent o = opp.All[i];
                if (o.deadT > 0f || o.dieAnimT > 0f) continue;
                if (P.RivalBumpActive(i, t)) continue;
                float dso = o.s - s;
                if (dso < -3f || dso > 28f) continue;                    // fuori finestra d'avvicinamento
                if (Mathf.Abs(o.lat - dst) > 2.6f) continue;             // non ci finiremmo dentro
                float sd = dst >= o.lat ? 1f : -1f;
                float evadeLat = o.lat + sd * 2.8f;
                // If stepping past the rival would leave the track, the ship goes to the rival's
                // other side.
                if (Mathf.Abs(evadeLat) > hw) evadeLat = o.lat - sd * 2.8f;
                dst = Mathf.Clamp(evadeLat, -hw, hw);
            }
        }
        foreach (var m in P.mistakes)
        {
            // Mistake windows include t0 and exclude t1. Later mistakes override the targets set
            // by earlier ones.
            if (t < m.t0 || t >= m.t1) continue;
            switch (m.kind)
            {
                case SongPlan.MistakeKind.Scrape: dst = m.side * (TrackPath.HalfWidth(s) + 1.2f); YawLimit = 0.05f; break;
                case SongPlan.MistakeKind.HitObstacle:
                    // When no row prediction exists, continue skips this mistake and keeps the
                    // current target.
                    if (ObstacleRun.Instance == null || !ObstacleRun.Instance.PredictRowLat(m.row, s, speed, out float lr)) continue;
                    dst = lr; break;
                case SongPlan.MistakeKind.Wobble: dst += m.amp * Mathf.Sin((t - m.t0) / m.period * Mathf.PI * 2f); break;
            }
        }
        return dst;
    }

    static int _hopDone = -1;
    static int _lastLogBar = -1;

    public static bool ConsumeHop(out float tLeft, out float sLand)
    {
        tLeft = 0f; sLand = 0f;
        if (P == null) return false;
        float t = SongClock.Time;
        for (int i = 0; i < P.hops.Count; i++)
        {
            var h = P.hops[i];
            // Each hop fires at most once and in order, because the index must pass _hopDone.
            // Within 0.5 s of landing the hop is no longer started.
            if (i > _hopDone && t >= h.t0 && t <= h.t1 - 0.5f)
            {
                _hopDone = i; tLeft = h.t1 - t; sLand = P.S(h.t1); return true;
            }
        }
        return false;
    }

    /// <summary>Porta del WORMHOLE mancata dal copione; -1 senza copione in vigore.</summary>
    public static int WormholeGateMiss { get { return Engaged && P != null ? P.wormholeGateMiss : -1;  } }

    public static bool TakeoffWindow
    {
        get
        {
            if (!Engaged || P == null) return false;
            float t = SongClock.Time;
            for (int i = 0; i < P.takeoffs.Count; i++)
                if (t >= P.takeoffs[i].t0 && t <= P.takeoffs[i].t1) return true;
            return false;
        }
    }

    public static float Trim(float s, float speed, float kappa, bool airborne)
    {
        // No trim is applied while airborne or in leap zones.
        if (P == null || airborne || TrackPath.LeapFlatten01(s) > 0f || TrackPath.InLeapZone(s)) return 0f;
        float t = SongClock.Time;
        // Trim is held at zero from 0.6 s before each hop until 0.3 s after it.
        foreach (var hp in P.hops) if (t > hp.t0 - .6f && t < hp.t1 + .3f) return 0f;
        if (TakeoffWindow) return -0.6f;
        // The needed lean grows with curvature times speed. The trim moves from +0.55 to -0.85 as
        // that value goes from 0.2 to 0.75.
        float req = Mathf.Abs(kappa) * speed / 1.92f;
        float trim = Mathf.Lerp(0.55f, -0.85f, Mathf.InverseLerp(0.2f, 0.75f, req));
        if (TrackPath.HardBank01(s) > .2f) trim = Mathf.Min(trim, -0.7f);
        float bar = (t - P.firstBeatTime) / P.barSec + 3f; int bi = Mathf.FloorToInt(bar);
        // For the first 12% of every odd bar the nose is pulled up to at least 0.95, on the beat.
        if (bi % 2 == 1 && bar - bi < .12f) trim = Mathf.Max(trim, 0.95f);   // cassa dritta
        return trim;
    }
}
