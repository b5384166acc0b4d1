using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rivals of an Arcade race. Each one runs in track coordinates (distance s, lateral lat,
/// height h) and is placed in the world from TrackPath.Frame every frame. Their pace follows the
/// player's own top-speed law, their ship's stats, the stage and a rubber band to the player;
/// they hold and change lines, overtake, draft, rub and ram the player, take weapon damage and
/// leave the race destroyed or warped out. On a choreographed song stage the plan's gap table
/// and rival cues place and retire them instead. Rivals are drawn as wire-frame ships of their
/// vehicle in their own colour, and heard through RivalEngines.
/// </summary>
public class OpponentManager : MonoBehaviour
{
    /// <summary>One rival.</summary>
    public class Opponent
    {
        /// <summary>Distance along the track (m).</summary>
        public float s;
        /// <summary>Lateral offset from the centreline (m, + = right).</summary>
        public float lat;
        /// <summary>Height above the track (m); weapon hits toss the rival up.</summary>
        public float h;
        /// <summary>Speed along the track (m/s).</summary>
        public float speed;
        public Transform tf;
        public Color col;
        public int shieldCharges;
        public WeaponType weapon;
        public float fireCd;
        /// <summary>Hit flash 1..0, brightens hull and cage.</summary>
        public float hitFlash;
        /// <summary>EMP jam time left (s).</summary>
        public float jamT;
        /// <summary>Death animation time left (s); deadT stays 0 until it has played.</summary>
        public float dieAnimT;
        /// <summary>Seconds since the rival left the race; 0 while it races or dies.</summary>
        public float deadT;

        internal int index;
        internal string name;
        internal int vehicle;
        internal float health = 1f;
        internal float pace;
        internal float top;
        internal float latVel, kick, vertVel, spinT, roll;
        internal float laneLat, laneT, contactCd;
        internal bool finished;
        internal int order, outOrder;
        internal string outCause;
        internal bool launched;
        internal Vector3 launchDir;
    }

    /// <summary>A line of the final standings.</summary>
    public class BoardRow
    {
        public string name;
        public Color col;
        public bool player;
        /// <summary>Null for a finisher, else why the racer did not finish.</summary>
        public string dnfCause;
    }

    public static OpponentManager Instance { get; private set; }

    public ShipController ship;
    public SfxSound sfx;
    public Material beamMaterial;
    /// <summary>Chase camera transform: the rival engines are heard from here (from the ship when null).</summary>
    public Transform viewT;
    /// <summary>Track build front of the countdown: rivals beyond it stay hidden.</summary>
    [NonSerialized] public float buildFrontS = float.PositiveInfinity;
    /// <summary>Fade-in of the rivals during the countdown, 0..1.</summary>
    [NonSerialized] public float fade01 = 1f;

    const string Destroyed = "DESTROYED";
    const string WarpedOut = "WARPED OUT";
    /// <summary>Rivals in a normal race ("FOUR RIVALS").</summary>
    const int RivalCount = 4;
    /// <summary>Extra top speed of a rival 250 m or more behind the player (fraction).</summary>
    const float CatchUp = 0.16f;
    /// <summary>Top speed given up by a rival 400 m or more ahead of the player (fraction).</summary>
    const float EaseOff = 0.1f;
    /// <summary>Slipstream range behind a rival (m).</summary>
    const float DraftRange = 22f;
    /// <summary>Shield lost and speed lost (m/s) per second rubbing side by side with a rival.</summary>
    const float ScrapeDamage = 0.06f;
    const float ScrapeDrag = 5f;
    /// <summary>Rivals of a choreographed song stage: one per rival column of SongPlan's gap table.</summary>
    const int ChoreoRivals = 8;
    const float Hover = 0.4f;
    const float EdgeMargin = 1.3f;
    const float EdgeRamp = 3.5f;
    const float PassGap = 2.8f;
    const float BlowTime = 1.4f;
    const float FallTime = 1.2f;
    const float TossGravity = 22f;
    const float TossSpeed = 6f;
    /// <summary>The world ends 60 m past the final gate (CheckpointManager.RefreshWorldEnd).</summary>
    const float FinishMargin = 60f;
    const float GridFront = 12f;
    const float GridRow = 9f;

    static readonly Color[] Colors =
    {
        new Color(1f, 0.35f, 0.3f), new Color(0.45f, 1f, 0.45f), new Color(1f, 0.4f, 1f),
        new Color(1f, 0.88f, 0.3f), new Color(0.5f, 0.6f, 1f), new Color(1f, 0.58f, 0.25f),
        new Color(0.4f, 1f, 0.9f), new Color(0.85f, 0.7f, 1f),
    };
    // Pace of the four rival personalities (index mod 4, as in WeaponManager).
    static readonly float[] Pace = { 1f, 0.965f, 0.94f, 0.985f };
    // Choreographed lines as a fraction of the usable half width.
    static readonly float[] ChoreoLanes = { -0.55f, 0.5f, -0.15f, 0.2f, 0.7f, -0.7f, 0.35f, -0.35f };
    static readonly Color Flame = new Color(1f, 0.7f, 0.35f, 0.7f);

    readonly List<Opponent> _all = new List<Opponent>();
    readonly List<BoardRow> _board = new List<BoardRow>();
    BeamMesh _beams;
    RivalEngines _engines;
    bool _started;
    float _stagePace = 1f;
    int _cueIdx;
    int _finishCount;
    int _outCount;

    public IReadOnlyList<Opponent> All => _all;
    public IReadOnlyList<BoardRow> Board => _board;
    /// <summary>Rivals take part in this race (Arcade mode).</summary>
    public bool Active { get; private set; }
    /// <summary>From the green light to FinishRace.</summary>
    public bool Running { get; private set; }
    /// <summary>Player's position, 1 = first.</summary>
    public int PlayerRank { get; private set; } = 1;
    /// <summary>"NAME DESTROYED" / "NAME WARPED OUT" when a rival leaves the race.</summary>
    public event Action<string> OnRivalOut;

    void Awake() { Instance = this; }

    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }
    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // The beam mesh is detached from this object, so it goes by hand.
        if (_beams != null) Destroy(_beams.gameObject);
    }

    void Start()
    {
        _beams = BeamMesh.Create("RivalBeams", transform, beamMaterial);
        // World coordinates: detached at the origin.
        _beams.transform.SetParent(null);
        _beams.transform.position = Vector3.zero;
        _beams.transform.rotation = Quaternion.identity;
        _beams.transform.localScale = Vector3.one;
        _beams.gameObject.layer = gameObject.layer;
        gameObject.AddComponent<AudioSource>();
        _engines = gameObject.AddComponent<RivalEngines>();
    }

    /// <summary>Only launched rivals live in world space; the others are placed from s every frame.</summary>
    void HandleOriginShift(float dz)
    {
        foreach (Opponent o in _all)
            if (o.launched && o.tf != null) o.tf.position -= new Vector3(0f, 0f, dz);
    }

    // ---------------- race control ----------------

    /// <summary>New race: rivals on the grid ahead of the player (Arcade only).</summary>
    public void Setup(bool arcade)
    {
        Clear();
        _board.Clear();
        Active = arcade;
        fade01 = 0f;
        if (!arcade || ship == null) return;
        // Stage 0..4 sets the base pace from 0.92 to 1.02.
        _stagePace = Mathf.Lerp(0.92f, 1.02f, Mathf.Clamp01(VectorRaceGame.CurrentStageStyle / 4f));
        SongPlan plan = SongStage.Choreo ? SongStage.Plan : null;
        int n = Mathf.Min(plan != null ? ChoreoRivals : RivalCount, RivalEngines.Voices);
        float ps = ship.DistanceS;
        for (int i = 0; i < n; i++)
        {
            var go = new GameObject("Rival" + i) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var o = new Opponent
            {
                index = i,
                tf = go.transform,
                vehicle = Vehicles.ForRival(i),
                // The pilot goes with the roster slot even when the ship falls back to the Bullet.
                name = Vehicles.Pilots[Mathf.Clamp(i + 1, 1, Vehicles.Count - 1)],
                col = Colors[i % Colors.Length],
                pace = Pace[i % 4] * (1f - 0.01f * (i / 4)),
            };
            if (plan != null)
            {
                float gap = plan.RivalGap(i, SongStage.GoAt);
                o.s = plan.S(SongStage.GoAt) + (gap < 99f ? gap : 0f);
                o.lat = ChoreoLanes[i % ChoreoLanes.Length] * Mathf.Max(0.5f, TrackPath.HalfWidth(o.s) - EdgeMargin);
                if (gap >= 99f) KnockOut(o, WarpedOut, false);
            }
            else
            {
                // Two columns, the player starts behind the grid.
                o.s = ps + GridFront + (i / 2) * GridRow;
                o.lat = (i % 2 == 0 ? -1f : 1f) * TrackPath.HalfWidth(o.s) * 0.45f;
            }
            o.laneLat = o.lat;
            _all.Add(o);
            Place(o, 0f);
        }
        UpdateRank();
    }

    /// <summary>GO: rivals start, at launchSpeed when the race begins from a song skip.</summary>
    public void GreenLight(float launchSpeed)
    {
        if (!Active) return;
        Running = true;
        _started = true;
        foreach (Opponent o in _all)
        {
            if (o.outCause != null) continue;
            o.speed = launchSpeed;
            o.laneT = UnityEngine.Random.Range(0.5f, 2f);
        }
    }

    /// <summary>A song skip: rival cues before t are applied silently.</summary>
    public void SkipCuesTo(float t)
    {
        SongPlan plan = SongStage.Plan;
        if (plan == null) return;
        while (_cueIdx < plan.rivals.Count && plan.rivals[_cueIdx].t < t) ApplyCue(plan.rivals[_cueIdx++], false);
    }

    /// <summary>The player finished: standings are frozen into Board and PlayerRank.</summary>
    public void FinishRace()
    {
        Running = false;
        if (ship != null) ship.draftBoost = 0f;
        float ps = ship != null ? ship.DistanceS : 0f;
        var ahead = new List<Opponent>();
        var behind = new List<Opponent>();
        var outs = new List<Opponent>();
        foreach (Opponent o in _all)
        {
            if (o.outCause != null) outs.Add(o);
            else if (o.finished || o.s > ps) ahead.Add(o);
            else behind.Add(o);
        }
        // Rivals past the line in crossing order, then any still ahead by distance.
        ahead.Sort((a, b) => a.finished && b.finished ? a.order.CompareTo(b.order)
            : a.finished != b.finished ? (a.finished ? -1 : 1) : b.s.CompareTo(a.s));
        behind.Sort((a, b) => b.s.CompareTo(a.s));
        outs.Sort((a, b) => a.outOrder.CompareTo(b.outOrder));
        _board.Clear();
        foreach (Opponent o in ahead) _board.Add(Row(o));
        _board.Add(new BoardRow { name = "YOU", col = Color.white, player = true });
        foreach (Opponent o in behind) _board.Add(Row(o));
        foreach (Opponent o in outs) _board.Add(Row(o));
        PlayerRank = ahead.Count + 1;
    }

    static BoardRow Row(Opponent o) => new BoardRow { name = o.name, col = o.col, dnfCause = o.outCause };

    /// <summary>Finish cinematic: the rivals still in the race fly off along dir.</summary>
    public void Launch(Vector3 dir)
    {
        int n = _all.Count;
        for (int i = 0; i < n; i++)
        {
            Opponent o = _all[i];
            if (o.outCause != null || o.tf == null || !o.tf.gameObject.activeSelf) continue;
            o.launched = true;
            // A fan of 2.5 degrees between neighbours.
            o.launchDir = Quaternion.AngleAxis((i - (n - 1) * 0.5f) * 2.5f, Vector3.up) * dir;
            o.speed = Mathf.Max(o.speed, 60f);
        }
    }

    /// <summary>Back to the hangar: the rivals are removed.</summary>
    public void HideAll()
    {
        Clear();
        Active = false;
        if (_beams != null) { _beams.Clear(); _beams.Apply(); }
    }

    void Clear()
    {
        foreach (Opponent o in _all) if (o.tf != null) Destroy(o.tf.gameObject);
        _all.Clear();
        Running = false;
        _started = false;
        _cueIdx = 0;
        _finishCount = 0;
        _outCount = 0;
        PlayerRank = 1;
        if (_engines != null) _engines.Silence();
        if (ship != null) ship.draftBoost = 0f;
    }

    // ---------------- weapons ----------------

    /// <summary>
    /// A weapon hit: damage (health 1), speed multiplied by speedFactor, a lateral kick (m/s)
    /// and a toss, which throws the rival up and spins it out for that many seconds. A shield
    /// charge absorbs the whole hit. Returns true when the hit destroys the rival.
    /// </summary>
    public bool DamageRival(Opponent o, float damage, float speedFactor, float lateralKick, float toss)
    {
        if (o == null || o.outCause != null) return false;
        o.hitFlash = 1f;
        if (o.shieldCharges > 0) { o.shieldCharges--; return false; }
        o.health -= damage;
        o.speed *= speedFactor;
        o.kick += lateralKick;
        if (toss > 0f)
        {
            o.vertVel = Mathf.Max(o.vertVel, toss * TossSpeed);
            o.spinT = Mathf.Max(o.spinT, toss);
        }
        // In a choreographed race only the plan's doomed rival can die.
        SongPlan plan = SongStage.Choreo ? SongStage.Plan : null;
        if (plan != null && o.index != plan.killIndex) o.health = Mathf.Max(o.health, 0.05f);
        if (o.health > 0f) return false;
        KnockOut(o, Destroyed, true);
        return true;
    }

    /// <summary>EMP: the rival's controls are jammed for duration seconds.</summary>
    public void JamRival(Opponent o, float duration)
    {
        if (o == null || o.outCause != null) return;
        o.jamT = Mathf.Max(o.jamT, duration);
    }

    void KnockOut(Opponent o, string cause, bool announce)
    {
        if (o.outCause != null) return;
        o.outCause = cause;
        o.outOrder = _outCount++;
        o.weapon = WeaponType.None;
        o.shieldCharges = 0;
        o.jamT = 0f;
        if (!announce)
        {
            // Out before the race is shown: no animation.
            o.dieAnimT = 0f;
            o.deadT = 0.0001f;
            return;
        }
        o.dieAnimT = cause == WarpedOut ? FallTime : BlowTime;
        if (cause == WarpedOut) o.latVel = (o.lat >= 0f ? 1f : -1f) * Mathf.Max(4f, Mathf.Abs(o.latVel));
        if (sfx != null)
        {
            if (cause == Destroyed) sfx.Phaser(1400f, 90f, 0.9f, 1.8f, sfx.weaponVolume, 24f);
            else sfx.Beep(1200f, 150f, 1f, 1.6f, sfx.weaponVolume * 0.7f);
        }
        OnRivalOut?.Invoke(o.name + " " + cause);
    }

    void ApplyCue(SongPlan.RivalCue c, bool announce)
    {
        if (c.index < 0 || c.index >= _all.Count) return;
        KnockOut(_all[c.index], c.destroyed ? Destroyed : WarpedOut, announce);
    }

    // ---------------- loop ----------------

    void LateUpdate()
    {
        if (ship == null || !Active || _all.Count == 0) return;
        float dt = Time.deltaTime;
        SongPlan plan = SongStage.Choreo ? SongStage.Plan : null;
        if (Running && plan != null && SongClock.Running)
            while (_cueIdx < plan.rivals.Count && SongClock.Time >= plan.rivals[_cueIdx].t) ApplyCue(plan.rivals[_cueIdx++], true);

        foreach (Opponent o in _all) Step(o, plan, dt);
        Separate(plan != null);
        if (Running) { Contacts(dt); UpdateRank(); }
        foreach (Opponent o in _all) Place(o, dt);
        Draw();
        Engines();
    }

    static bool Racing(Opponent o) => o.outCause == null && !o.launched && o.tf != null && o.tf.gameObject.activeSelf;

    void Step(Opponent o, SongPlan plan, float dt)
    {
        o.hitFlash = Mathf.Max(0f, o.hitFlash - 3f * dt);
        o.contactCd -= dt;
        if (o.launched)
        {
            // Same climb-out as the ship's finish cinematic.
            o.speed = Mathf.MoveTowards(o.speed, 280f, 80f * dt);
            return;
        }
        if (o.outCause != null)
        {
            if (o.deadT > 0f) { o.deadT += dt; return; }
            o.dieAnimT = Mathf.Max(0f, o.dieAnimT - dt);
            o.speed = Mathf.MoveTowards(o.speed, 0f, 30f * dt);
            o.s += o.speed * dt;
            if (o.outCause == WarpedOut)
            {
                // Off the edge: drifting outward, dropping and rolling away.
                o.lat += o.latVel * dt;
                o.vertVel -= TossGravity * dt;
                o.h += o.vertVel * dt;
                o.roll += (o.lat >= 0f ? -1f : 1f) * 240f * dt;
            }
            if (o.dieAnimT <= 0f) o.deadT = Mathf.Max(dt, 0.0001f);
            return;
        }
        if (!_started)
        {
            if (plan != null) StepScripted(o, plan, 0f);
            return;
        }
        o.jamT = Mathf.Max(0f, o.jamT - dt);
        if (plan != null) StepScripted(o, plan, dt);
        else StepRace(o, dt);
        if (o.outCause != null) return;

        o.vertVel -= TossGravity * dt;
        o.h += o.vertVel * dt;
        if (o.h <= 0f) { o.h = 0f; o.vertVel = Mathf.Max(0f, o.vertVel); }
        o.spinT = Mathf.Max(0f, o.spinT - dt);
        if (Running && !o.finished && o.s >= TrackPath.WorldEndS - FinishMargin)
        {
            o.finished = true;
            o.order = _finishCount++;
        }
    }

    void StepRace(Opponent o, float dt)
    {
        float ps = ship.DistanceS;
        float gap = o.s - ps;
        // The player's own top-speed law, scaled by the rival's ship, personality and stage,
        // with a rubber band that keeps the pack near the player.
        float top = Mathf.Min(ship.maxSpeed + o.s * ship.maxSpeedGain, ship.maxSpeedCap)
            * Vehicles.TopMul(o.vehicle) * o.pace * _stagePace;
        top *= gap < 0f ? 1f + CatchUp * Mathf.Clamp01(-gap / 250f) : 1f - EaseOff * Mathf.Clamp01(gap / 400f);
        // Rivals lift off for hard banks.
        if (TrackPath.HardBank01(o.s) > 0.15f || TrackPath.HardBank01(o.s + 40f) > 0.15f) top *= 0.85f;
        o.top = top;
        // The leap run-up is the ship's (160 m/s), so the rival clears the gap too.
        if (TrackPath.InLeapRun(o.s)) o.speed = Mathf.MoveTowards(o.speed, 160f, 50f * dt);
        else if (o.speed < top) o.speed = Mathf.Min(top, o.speed + ship.accel * Vehicles.AccelMul(o.vehicle) * dt);
        else o.speed = Mathf.MoveTowards(o.speed, top, 30f * dt);
        if (o.jamT > 0f) o.speed = Mathf.Max(0f, o.speed - 9f * dt);

        float limit = Mathf.Max(0.5f, TrackPath.HalfWidth(o.s) - EdgeMargin);
        o.laneT -= dt;
        if (o.laneT <= 0f)
        {
            o.laneT = UnityEngine.Random.Range(2.5f, 6f);
            o.laneLat = UnityEngine.Random.Range(-0.75f, 0.75f) * limit;
        }
        float want = Mathf.Clamp(o.laneLat, -limit, limit);
        // A gap in the wall ahead moves the line toward the middle.
        float look = o.s + 20f + o.speed * 0.5f;
        if (TrackPath.EdgeOpen(look, want >= 0f ? 1 : -1)) want *= 0.2f;
        if (FindBlocker(o, out float bLat, out float bSpeed))
        {
            if (o.speed > bSpeed - 1f)
            {
                // Overtake on the side the rival is already on, else on the other one; with no
                // room on either side it waits behind.
                float side = o.lat >= bLat ? 1f : -1f;
                float pass = bLat + side * PassGap;
                if (Mathf.Abs(pass) > limit) pass = bLat - side * PassGap;
                if (Mathf.Abs(pass) > limit) o.speed = Mathf.Min(o.speed, bSpeed);
                else want = pass;
            }
        }
        Steer(o, want, dt);
        o.s += o.speed * dt;
        Edges(o, false);
    }

    void StepScripted(Opponent o, SongPlan plan, float dt)
    {
        float t = _started ? SongClock.Time : SongStage.GoAt;
        float gap = plan.RivalGap(o.index, t);
        if (gap >= 99f)
        {
            if (!_started) return;
            if (o.index == plan.killIndex)
            {
                // The doomed rival waits for its scripted kill, two bars at most.
                o.s += o.speed * dt;
                if (t > plan.KillTime + 2f * plan.barSec) KnockOut(o, Destroyed, true);
            }
            else KnockOut(o, WarpedOut, true);
            return;
        }
        float ns = plan.S(t) + gap;
        if (dt > 0f) o.speed = Mathf.Lerp(o.speed, Mathf.Max(0f, (ns - o.s) / dt), 1f - Mathf.Exp(-8f * dt));
        o.s = ns;
        o.top = Mathf.Max(ship.MaxSpeedUnboosted, 1f);
        float limit = Mathf.Max(0.5f, TrackPath.HalfWidth(o.s) - EdgeMargin);
        float want = ChoreoLanes[o.index % ChoreoLanes.Length] * limit + 0.8f * Mathf.Sin(t * 0.7f + o.index * 1.9f);
        float pl = ship.Lateral;
        if (plan.RivalBumpActive(o.index, t))
        {
            // Scripted bump: alongside the player, close enough to rub.
            float hx = Vehicles.HalfSize(o.vehicle).x + Vehicles.HalfSize(Vehicles.Racing).x;
            want = pl + (o.lat >= pl ? 1f : -1f) * (hx - 0.25f);
        }
        else if (Mathf.Abs(o.s - ship.DistanceS) < 12f && Mathf.Abs(want - pl) < PassGap)
        {
            want = pl + (want >= pl ? 1f : -1f) * PassGap;
            if (Mathf.Abs(want) > limit) want = pl - (want >= pl ? 1f : -1f) * PassGap;
        }
        Steer(o, Mathf.Clamp(want, -limit, limit), dt);
        Edges(o, true);
    }

    void Steer(Opponent o, float want, float dt)
    {
        float rate = 4.5f * Vehicles.SteerMul(o.vehicle);
        float desired = Mathf.Clamp((want - o.lat) * 1.5f, -rate, rate);
        o.latVel = Mathf.MoveTowards(o.latVel, desired, 10f * dt);
        o.kick *= Mathf.Exp(-2.5f * dt);
        float wobble = o.jamT > 0f ? Mathf.Sin(Time.time * 23f + o.index) * 3f : 0f;
        o.lat += (o.latVel + o.kick + wobble) * dt;
    }

    /// <summary>Walls stop a rival; past the recovery ramp of an open edge it falls out.</summary>
    void Edges(Opponent o, bool scripted)
    {
        float half = TrackPath.HalfWidth(o.s);
        float limit = Mathf.Max(0.5f, half - EdgeMargin);
        if (Mathf.Abs(o.lat) <= limit) return;
        float side = o.lat >= 0f ? 1f : -1f;
        if (!scripted && TrackPath.EdgeOpen(o.s, (int)side) && TrackPath.WormholeCurl01(o.s) <= 0f)
        {
            if (Mathf.Abs(o.lat) > half + EdgeRamp) KnockOut(o, WarpedOut, true);
            return;
        }
        o.lat = side * limit;
        if (o.kick * side > 0f) o.kick = 0f;
        if (o.latVel * side > 0f) o.latVel = 0f;
    }

    /// <summary>Nearest racer 2..28 m ahead on the rival's line.</summary>
    bool FindBlocker(Opponent o, out float lat, out float speed)
    {
        lat = speed = 0f;
        float best = 28f;
        bool found = false;
        if (!ship.IsDead && !ship.IsFalling)
        {
            float d = ship.DistanceS - o.s;
            if (d > 2f && d < best && Mathf.Abs(ship.Lateral - o.lat) < PassGap)
            { best = d; lat = ship.Lateral; speed = ship.Speed; found = true; }
        }
        foreach (Opponent b in _all)
        {
            if (b == o || !Racing(b)) continue;
            float d = b.s - o.s;
            if (d > 2f && d < best && Mathf.Abs(b.lat - o.lat) < PassGap)
            { best = d; lat = b.lat; speed = b.speed; found = true; }
        }
        return found;
    }

    /// <summary>Rivals do not drive through each other.</summary>
    void Separate(bool scripted)
    {
        for (int i = 0; i < _all.Count; i++)
            for (int j = i + 1; j < _all.Count; j++)
            {
                Opponent a = _all[i], b = _all[j];
                if (!Racing(a) || !Racing(b)) continue;
                Vector2 ha = Vehicles.HalfSize(a.vehicle), hb = Vehicles.HalfSize(b.vehicle);
                float hx = ha.x + hb.x, hz = ha.y + hb.y;
                float ds = b.s - a.s, dlat = b.lat - a.lat;
                if (Mathf.Abs(ds) >= hz || Mathf.Abs(dlat) >= hx) continue;
                float side = dlat >= 0f ? 1f : -1f;
                float push = (hx - Mathf.Abs(dlat)) * 0.5f;
                a.lat -= side * push;
                b.lat += side * push;
                if (scripted) continue;
                Opponent back = ds >= 0f ? a : b, front = ds >= 0f ? b : a;
                back.speed = Mathf.Min(back.speed, front.speed);
            }
    }

    /// <summary>Contact with the player: slipstream, rams and side rubs.</summary>
    void Contacts(float dt)
    {
        float draft = 0f;
        bool touch = !ship.IsDead && !ship.IsFalling && !ship.warp && !ship.cinematic && !ship.victoryLap
            && !ship.IsAirborne && ship.inputEnabled;
        Vector2 me = Vehicles.HalfSize(Vehicles.Racing);
        float ps = ship.DistanceS;
        foreach (Opponent o in _all)
        {
            if (!Racing(o)) continue;
            Vector2 hs = Vehicles.HalfSize(o.vehicle);
            float hx = hs.x + me.x, hz = hs.y + me.y;
            float ds = o.s - ps, dlat = o.lat - ship.Lateral;
            // Right behind a rival the ship rides its slipstream.
            if (ds > hz && ds < DraftRange && Mathf.Abs(dlat) < hx) draft = Mathf.Max(draft, 1f - ds / DraftRange);
            if (!touch || o.h > 1f || Mathf.Abs(ds) >= hz || Mathf.Abs(dlat) >= hx) continue;
            // Side of the rival, seen from the ship.
            float side = dlat >= 0f ? 1f : -1f;
            if (hz - Mathf.Abs(ds) < hx - Mathf.Abs(dlat))
            {
                // Nose to tail: the faster one rams the slower and they trade speed.
                bool shipBehind = ds > 0f;
                float closing = shipBehind ? ship.Speed - o.speed : o.speed - ship.Speed;
                if (closing > 1f && o.contactCd <= 0f)
                {
                    o.contactCd = 0.35f;
                    float damage = 0.02f + 0.004f * closing;
                    if (shipBehind) { ship.RivalImpact(damage, -closing * 0.6f, -side * 0.3f, side); o.speed += closing * 0.5f; }
                    else { ship.RivalImpact(damage, closing * 0.4f, -side * 0.3f, side); o.speed = Mathf.Max(0f, o.speed - closing * 0.6f); }
                    o.kick += side * 1.5f;
                }
                o.s = ps + (shipBehind ? hz : -hz);
            }
            else
            {
                // Side by side: a grinding rub, and the rival is shoved out of the overlap.
                ship.ScrapeRival(ScrapeDamage * dt, ScrapeDrag * dt, side);
                o.lat = ship.Lateral + side * hx;
                o.kick = side * Mathf.Max(side * o.kick, 1.5f);
            }
        }
        ship.draftBoost = Mathf.MoveTowards(ship.draftBoost, draft, 3f * dt);
    }

    void UpdateRank()
    {
        float ps = ship.DistanceS;
        int ahead = 0;
        foreach (Opponent o in _all)
            if (o.outCause == null && (o.finished || o.s > ps)) ahead++;
        PlayerRank = ahead + 1;
    }

    // ---------------- pose, drawing, sound ----------------

    void Place(Opponent o, float dt)
    {
        if (o.tf == null) return;
        bool show = o.deadT <= 0f && (o.launched || (o.s <= buildFrontS && o.s <= TrackPath.WorldEndS));
        if (o.tf.gameObject.activeSelf != show) o.tf.gameObject.SetActive(show);
        if (!show) return;
        if (o.launched)
        {
            o.tf.position += o.launchDir * (o.speed * dt);
            o.tf.rotation = Quaternion.Slerp(o.tf.rotation, Quaternion.LookRotation(o.launchDir, Vector3.up), 1f - Mathf.Exp(-1.5f * dt));
            return;
        }
        TrackPath.Frame(o.s, out Vector3 pos, out Vector3 fwd, out Vector3 right, out Vector3 up);
        Vector3 p = pos + right * o.lat + up * (Hover + o.h);
        float latV = o.latVel + o.kick;
        float yaw = Mathf.Atan2(latV, Mathf.Max(o.speed, 8f)) * Mathf.Rad2Deg;
        // A tossed rival spins out, fading with the toss time.
        if (o.spinT > 0f) yaw += Mathf.Sin(o.spinT * 18f) * 25f * Mathf.Clamp01(o.spinT);
        float bank = Mathf.Clamp(-latV * 5f, -35f, 35f) + o.roll;
        Quaternion rot = Quaternion.LookRotation(fwd, up) * Quaternion.Euler(0f, yaw, bank);
        if (TrackPath.WormholeCurl01(o.s) > 0f)
        {
            p = TrackPath.WormholeWarpPoint(o.s, p, pos, fwd, right, up);
            rot = Quaternion.AngleAxis(-TrackPath.WormholeWarpAngle(o.s, o.lat) * Mathf.Rad2Deg, fwd) * rot;
        }
        o.tf.SetPositionAndRotation(p, rot);
    }

    void Draw()
    {
        if (_beams == null) return;
        _beams.Clear();
        float fade = Mathf.Clamp01(fade01);
        foreach (Opponent o in _all)
        {
            if (o.tf == null || !o.tf.gameObject.activeSelf) continue;
            Color c = o.col * (1f + 1.5f * o.hitFlash);
            c.a = fade;
            Vector3[] e = Vehicles.Edges(o.vehicle);
            if (o.outCause == Destroyed)
            {
                DrawBlast(o, e, c);
                continue;
            }
            if (o.outCause == WarpedOut) c.a *= o.dieAnimT / FallTime;
            for (int k = 0; k + 1 < e.Length; k += 2)
                _beams.AddSegment(o.tf.TransformPoint(e[k]), o.tf.TransformPoint(e[k + 1]), c);
            if (o.outCause != null) continue;
            // Exhaust flames grow with speed.
            float len = 0.4f + 1.4f * Mathf.Clamp01(o.speed / Mathf.Max(o.top, 1f));
            Color f = Flame;
            f.a *= fade;
            foreach (Vector3 n in Vehicles.Nozzles(o.vehicle))
                _beams.AddSegment(o.tf.TransformPoint(n), o.tf.TransformPoint(n + Vector3.back * len), f);
        }
        _beams.Apply();
    }

    /// <summary>Destroyed: each hull edge flies off its centre, spinning, white-hot then fading.</summary>
    void DrawBlast(Opponent o, Vector3[] e, Color c)
    {
        float k = 1f - o.dieAnimT / BlowTime;
        Color col = Color.Lerp(Color.white, c, k);
        col.a = c.a * (1f - k) * (1f - k);
        for (int j = 0; j + 1 < e.Length; j += 2)
        {
            Vector3 mid = (e[j] + e[j + 1]) * 0.5f;
            Vector3 half = (e[j + 1] - e[j]) * 0.5f;
            Vector3 dir = mid + Vector3.up * 0.6f;
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.up;
            Vector3 m = mid + dir * (k * 7f) + Vector3.up * (k * 2.5f);
            Vector3 axis = new Vector3(Mathf.Sin(j * 1.7f), Mathf.Cos(j * 2.3f), Mathf.Sin(j * 0.9f + 1f));
            Quaternion q = Quaternion.AngleAxis(k * (300f + j * 23f), axis);
            _beams.AddSegment(o.tf.TransformPoint(m - q * half), o.tf.TransformPoint(m + q * half), col);
        }
    }

    void Engines()
    {
        if (_engines == null) return;
        Transform lt = viewT != null ? viewT : ship.transform;
        for (int i = 0; i < RivalEngines.Voices; i++)
        {
            Opponent o = i < _all.Count ? _all[i] : null;
            if (o == null || o.launched || o.outCause != null || o.tf == null || !o.tf.gameObject.activeSelf)
            {
                _engines.SetVoice(i, 0f, float.MaxValue, 0f);
                continue;
            }
            Vector3 rel = o.tf.position - lt.position;
            float dist = rel.magnitude;
            float pan = dist > 0.01f ? Vector3.Dot(rel / dist, lt.right) : 0f;
            _engines.SetVoice(i, o.speed / Mathf.Max(o.top, 1f), dist, pan, Mathf.Clamp01(fade01));
        }
    }
}
