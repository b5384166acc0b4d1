/*
 * Places weapon pads along the track, hands weapons to the player and up to eight rivals, fires
 * and simulates every shot, applies damage, and redraws it all each frame. LateUpdate drives it in
 * order: pad pickups, then song cues or rival AI, player input, machine-gun bursts, projectile
 * steps and the incoming-missile warning, and finally the draw pass into one detached BeamMesh.
 * Pad positions are hashed per track cell from the layout seed, and _playerTaken records what the
 * player already used. Missiles, mines and EMPs move in track coordinates (distance s, lateral
 * offset, height), while bullets and sparks move in world space. Targets are ints: -1 the player,
 * -2 none, BossTarget the boss, otherwise an index into OpponentManager.All.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Weapon pads and effects for the player and every rival. Dev keys:
/// 1-5 give the player a weapon, 0 drops it, 6 arms every live rival.
///
/// Missiles chase their target and hit at track-distance contact.
/// </summary>
public partial class WeaponManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, and cleared in OnDestroy only if it still points at this instance.
    /// </summary>
    public static WeaponManager Instance { get; private set; }

    // ---- tuning ----
    [Header("Pad (piste classiche)")]
    public float padCell = 250f;             // classic pads: lunghezza della cella (m)
    /// <summary>
    /// Compared with the low hash byte divided by 255, so 0.65 lets byte values 0 to 165 through,
    /// about 65% of cells.
    /// </summary>
    [Range(0f, 1f)] public float padChance = 0.65f; // probabilita' per cella
    [Tooltip("Raggio dell'esagono del pad (m): anche l'area di raccolta.")]
    public float padRadius = 3.0f;
    [Tooltip("Pad della TORRETTA: lunghezza della cella (m) e probabilita' per cella.")]
    public float turretCell = 1100f;
    /// <summary>
    /// Same test as padChance, applied to turret cells.
    /// </summary>
    [Range(0f, 1f)] public float turretChance = 0.55f;
    [Header("Armi")]
    [Tooltip("Punti per ogni rivale distrutto da un colpo del player (mitragliatrice, missile, mina, torretta).")]
    public int rivalKillScore = 2000;
    public int mgRounds = 40;                // round per raccolta
    public float mgRate = 10f;               // round/s
    public int shieldCharges = 3;            // scudo: assorbe colpi
    /// <summary>
    /// Radius an EMP reaches 0.6 s after firing; only distance along the track is compared with it.
    /// </summary>
    public float empRadius = 38f;
    /// <summary>
    /// Required: LateUpdate does nothing without it.
    /// </summary>
    public ShipController ship;
    public Camera vectorCamera;
    public Material beamMaterial;
    public SfxSound sfx;

    /// <summary>
    /// Seconds the same target must stay selected before the lock counts.
    /// </summary>
    const float LockTime = 0.5f;
    /// <summary>
    /// An unshielded rival takes 1/12 damage per machine-gun bullet.
    /// </summary>
    const float MgHitPerTacca = 12f;
    /// <summary>
    /// Bullets a shield absorbs before it costs a rival one charge, or triggers a zero-damage
    /// WeaponHit on the player.
    /// </summary>
    const float ShieldChipShots = 6f;
    /// <summary>
    /// Along-track pickup reach is padRadius + 1.4, which is 4.4 m with the default radius.
    /// </summary>
    const float PadPickupReach = 1.4f;
    /// <summary>
    /// Lateral pickup reach is padRadius + 0.1 for the player and padRadius + 0.4 for rivals.
    /// </summary>
    const float PadPickupSide = 0.1f;
    const float RivalPickupSide = 0.4f;
    /// <summary>
    /// Space kept between a pad's rim and the track edge when its lateral offset is chosen.
    /// </summary>
    const float PadWallGap = 0.9f;
    /// <summary>
    /// Any flattening, bank or obstacle blend above this share rejects a pad position.
    /// </summary>
    const float PadZoneEdge = 0.05f;
    /// <summary>
    /// Draw window around the ship: 30 m behind to 260 m ahead.
    /// </summary>
    const float PadDrawBehind = 30f;
    const float PadDrawAhead = 260f;
    const float PadLift = 0.06f;
    const float PadIconLift = 0.4f;
    const float PadIconSpin = 90f;
    const float PadTakenGlow = 0.25f;
    /// <summary>
    /// Added to a turret cell index to form its pad id in _playerTaken, apart from the ids of
    /// classic, prelude, fight and aid pads.
    /// </summary>
    const int TurretPadId = 2000000000;
    /// <summary>
    /// A turret pad lands between 30% and 70% of the way into its cell.
    /// </summary>
    const float TurretPadCellMin = 0.3f;
    const float TurretPadCellSpan = 0.4f;
    /// <summary>
    /// No turret pad lies within 300 m of the world end.
    /// </summary>
    const float TurretPadEndGap = 300f;
    const float TurretPadScale = 1.15f;
    const float TurretPadPulse = 6f;
    /// <summary>
    /// Lifetime of turret bullets in seconds; other bullets live 0.8 s.
    /// </summary>
    const float TurretShotLife = 0.9f;
    const float TurretHitSlack = 0.3f;
    /// <summary>
    /// Speed factor passed to DamageRival for a turret hit; machine-gun hits pass 0.985.
    /// </summary>
    const float TurretSlowdown = 0.975f;
    const float TurretDamageMult = 1.2f;
    /// <summary>
    /// Seconds a lost shield ring takes to blow out; also the cage fade time.
    /// </summary>
    const float BlowDur = 0.7f;

    /// <summary>
    /// Created in Start and detached at the world origin, so every segment is given in world
    /// coordinates.
    /// </summary>
    BeamMesh _w;
    /// <summary>
    /// Size of every per-rival array; each loop over rivals also stops at 8.
    /// </summary>
    const int MaxRivals = 8;
    public const int BossTarget = 99;

    /// <summary>
    /// Bullets absorbed by the player's shield since the last chip.
    /// </summary>
    float _playerChip;
    float _mgNext;
    float _plBurstNext;
    /// <summary>
    /// Negative means no scripted player burst.
    /// </summary>
    float _plBurstEnd = -1f;
    /// <summary>
    /// Aim target of the scripted player burst; -2 fires straight.
    /// </summary>
    int _plBurstTarget = -2;
    static Color Amber = new Color(1f, 0.70f, 0.25f);
    static Color Cyan = new Color(0.49f, 0.98f, 1f);
    static Color Red = new Color(1f, 0.30f, 0.30f);
    static Color White = new Color(0.92f, 0.96f, 1f);
    static Color TurretGreen = new Color(0.49f, 1f, 0.69f);
    int _lockTarget = -1;            // -1 none, BossTarget for the boss, else rival
    int _manualTarget = -1;          // cycled lock choice that sticks
    /// <summary>
    /// Seconds the current lock target has been held.
    /// </summary>
    float _lockT;
    float _lockSoundT;
    /// <summary>
    /// Cage flash strength: set to 1 on shield events and decaying at 3 per second.
    /// </summary>
    float _shieldFlash;
    float _incomingBeepT;
    /// <summary>
    /// Local clock advanced in LateUpdate; Now uses the song clock instead during songs.
    /// </summary>
    float _time;
    /// <summary>
    /// Live projectiles; Proj is a class, so step methods change the entries in place.
    /// </summary>
    readonly List<Proj> _proj = new List<Proj>();
    /// <summary>
    /// Pad ids the player already used; cleared on respawn, on race reset, and when the ship's
    /// track distance jumps back by more than 50 m.
    /// </summary>
    readonly HashSet<int> _playerTaken = new HashSet<int>();
    /// <summary>
    /// The one pad each rival took last, so a rival cannot take the same pad twice in a row; set to
    /// int.MinValue on reset.
    /// </summary>
    readonly int[] _rivalLastPad = new int[MaxRivals];
    /// <summary>
    /// Burst end time per rival on the Now clock; negative when idle.
    /// </summary>
    readonly float[] _rivalBurstEnd = new float[MaxRivals];
    readonly float[] _rivalBurstNext = new float[MaxRivals];
    /// <summary>
    /// 1 when the burst aims at the player, 0 when it fires along the rival's heading.
    /// </summary>
    readonly int[] _rivalBurstAim = new int[MaxRivals];
    readonly float[] _rivalChip = new float[MaxRivals];
    readonly List<Spark> _sparks = new List<Spark>();
    /// <summary>
    /// Boss-fight aid pads, kept across frames and merged into _pads by CollectPads.
    /// </summary>
    readonly List<(int id, float s, float lat, WeaponType weapon)> _aidPads =
        new List<(int id, float s, float lat, WeaponType weapon)>();
    /// <summary>
    /// Rebuilt by every CollectPads call: UpdatePads and Draw each overwrite it with their own
    /// window.
    /// </summary>
    readonly List<(int id, float s, float lat, WeaponType weapon)> _pads =
        new List<(int id, float s, float lat, WeaponType weapon)>();

    /// <summary>
    /// Index of the next song cue not yet played.
    /// </summary>
    int _cueIdx;
    float _prevShipS;
    /// <summary>
    /// Grows with each aid pad, so each one gets a new id.
    /// </summary>
    int _aidCount;
    /// <summary>
    /// Seconds left before the global glitch shader value set by a rival EMP is cleared.
    /// </summary>
    float _glitchT;
    VectorHUD _hud;
    /// <summary>
    /// Reused lock candidate list: rival indices and possibly BossTarget.
    /// </summary>
    List<int> _cand = new List<int>();
    /// <summary>
    /// State of Rand; every Rand call advances it, so the order of calls decides the results.
    /// </summary>
    uint _rng = 0xC0FFEEu;

    // ---- HUD ----
    public WeaponType PlayerWeapon { get; private set; }
    public int MgRoundsLeft { get; private set; }
    /// <summary>
    /// Returns 0 when mgRounds is not positive, avoiding a division by zero.
    /// </summary>
    public float MgAmmo01 {
        get { return mgRounds <= 0 ? 0f : (float)MgRoundsLeft / mgRounds; }
    }
    public bool Locked { get { return _lockTarget >= 0 && _lockT >= LockTime; } }
    public float IncomingSide { get; private set; } // -1 left, +1 right, 0 none
    /// <summary>
    /// 999 means no incoming missile.
    /// </summary>
    public float IncomingDist { get; private set; } = 999f;

    /// <summary>
    /// Null whenever the boss is missing or not targetable.
    /// </summary>
    static MedusaBoss Boss {
        get { return MedusaBoss.Instance != null && MedusaBoss.Instance.Targetable ? MedusaBoss.Instance : null; }
    }

    void Awake() { Instance = this; }

    /// <summary>
    /// Origin shifts move the world-space weapon state; see HandleOriginShift.
    /// </summary>
    void OnEnable() { TrackPath.OnOriginShift += HandleOriginShift; }
    void OnDisable() { TrackPath.OnOriginShift -= HandleOriginShift; }
    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // The beam object was detached from this transform, so it is destroyed explicitly.
        if (_w != null) Destroy(_w.gameObject);
    }

    void Start()
    {
        _w = BeamMesh.Create("WeaponBeams", transform, beamMaterial);
        // Detaching and resetting the transform keeps segment coordinates equal to world
        // coordinates when this object moves.
        _w.transform.SetParent(null);
        _w.transform.position = Vector3.zero;
        _w.transform.rotation = Quaternion.identity;
        _w.transform.localScale = Vector3.one;
        // The beam mesh takes the ship's layer, or this object's layer without a ship.
        _w.gameObject.layer = ship != null ? ship.gameObject.layer : gameObject.layer;
        _w.Tint = Color.white;
        if (ship != null)
        {
            ship.OnRespawned += HandleRespawn;
            ship.OnWeaponShieldHit += HandleShieldHit;
        }
    }

    /// <summary>
    /// Only bullets and sparks store world positions; missiles, mines and EMPs are stored as track
    /// coordinates and are left as they are. Both the current and previous bullet positions shift,
    /// so the next hit segment does not span the shift.
    /// </summary>
    void HandleOriginShift(float dz)
    {
        Vector3 off = new Vector3(0f, 0f, dz);
        foreach (Proj p in _proj)
        {
            if (p.kind == WeaponManager.PKind.Bullet) { p.wp -= off; p.wpPrev -= off; }
        }
        for (int i = 0; i < _sparks.Count; i++)
        {
            Spark s = _sparks[i];
            s.p -= off;
            _sparks[i] = s;
        }
    }

    /// <summary>
    /// A respawn forgets taken pads and every shot in flight.
    /// </summary>
    void HandleRespawn()
    {
        _playerTaken.Clear();
        ClearAll();
    }

    void HandleShieldHit()
    {
        _shieldFlash = 1f;
        if (sfx != null) sfx.Beep(1600f, 900f, 0.08f, 1.4f, sfx.weaponVolume);
        // A second phaser sound marks the last charge gone.
        if (ship != null && ship.WeaponShield <= 0 && sfx != null)
            sfx.Phaser(1400f, 200f, 0.3f, 1.3f, sfx.weaponVolume, 14f); // shield gone
    }

    // ---- named entrypoints for race restarts ----
    public void ResetRace()
    {
        // ClearAll leaves _playerTaken alone, so it is cleared here as well.
        ClearAll();
        _playerTaken.Clear();
        // int.MinValue matches no pad id, so every pad is available to each rival again.
        for (int i = 0; i < MaxRivals; i++) _rivalLastPad[i] = int.MinValue;
        _cueIdx = 0;
        _aidPads.Clear();
        if (SongStage.Choreo && SongStage.Plan != null)
        { // never fire shots the song already played
            // Cues timed before the song's start are skipped: with GoAt at 4 s, every cue with t <
            // 4 stays unplayed.
            IReadOnlyList<SongPlan.WeaponCue> cues = SongStage.Plan.weaponCues;
            while (_cueIdx < cues.Count && cues[_cueIdx].t < SongStage.GoAt) _cueIdx++;
        }
    }

    /// <summary>
    /// Drops all projectiles, sparks and weapons, and resets lock, chip and burst state plus the
    /// player's weapon shield; taken pads and the cue index are not touched.
    /// </summary>
    void ClearAll()
    {
        _proj.Clear();
        _sparks.Clear();
        PlayerWeapon = WeaponType.None; MgRoundsLeft = 0;
        _plBurstEnd = -1f;
        _lockTarget = -1; _manualTarget = -1; _lockT = 0f;
        _playerChip = 0f;
        for (int i = 0; i < MaxRivals; i++)
        {
            _rivalBurstEnd[i] = -1f;
            _rivalChip[i] = 0f;
        }
        IncomingSide = 0f; IncomingDist = 999f;
        if (ship != null) ship.WeaponShield = 0;
    }

    /// <summary>
    /// Linear congruential step; bits 8 to 23 are divided by 65535, so the result lies in 0..1 with
    /// 1 included. It drives pad rolls, reaction delays, bullet spread and sparks.
    /// </summary>
    float Rand() { _rng = _rng * 1664525u + 1013904223u; return ((_rng >> 8) & 0xFFFF) / 65535f; }
    /// <summary>
    /// Bursts and scripted missile impacts are timed on the song clock while a song runs.
    /// </summary>
    float Now { get { return SongStage.Active && SongClock.Running ? SongClock.Time : _time; } }
    OpponentManager Om { get { return OpponentManager.Instance; } }
    /// <summary>
    /// A rival counts as alive only with an active transform and neither deadT nor dieAnimT
    /// running; o is filled for any valid index even when the result is false.
    /// </summary>
    bool RivalAlive(int i, out OpponentManager.Opponent o)
    {
        o = null; OpponentManager om = Om;
        if (om == null || i < 0 || i >= om.All.Count) return false;
        o = om.All[i];
        return o.tf != null && o.tf.gameObject.activeInHierarchy && o.deadT <= 0f && o.dieAnimT <= 0f;
    }
    /// <summary>
    /// Pads are not placed in these zones, firing is blocked there, and bullets and missiles end
    /// there.
    /// </summary>
    static bool NoWeaponZone(float s)
    {
        return TrackPath.WormholeCurl01(s) > 0f || TrackPath.InWormholeZone(s) ||
               TrackPath.InLeapZone(s) || TrackPath.InLeapRun(s);
    }

    // ---------------- LOOP ----------------

    void LateUpdate()
    {
        if (ship == null || _w == null) return;
        float dt = Time.deltaTime;
        _time += dt;

        OpponentManager om = Om;
        // ranks enables drawing; live also needs a running race and a ship that is alive, outside
        // a cinematic and not on the victory lap.
        bool ranks = om != null && om.Active;
        bool live = ranks && om.Running && !ship.cinematic && !ship.victoryLap &&
                    !ship.IsDead;
        // A backward jump of more than 50 m makes every pad available to the player again.
        if (ship.DistanceS < _prevShipS - 50f) { _playerTaken.Clear(); }
        _prevShipS = ship.DistanceS;

        if (live)
        {
            DebugKeys();
            // Pickups run before firing, so a weapon picked up this frame can fire in the same
            // frame.
            UpdatePads(om);
            // A choreographed song scripts every shot; otherwise the rivals
            // fire on their own.
            if (SongStage.Choreo && SongStage.Plan != null)
            { RunCues(om); }
            else { RivalAI(om, dt); }
            UpdatePlayer(om, dt);
            UpdateBursts(om);
        }
        // Outside live play, or while falling, the lock is dropped.
        if (!live || ship.IsFalling)
        { _lockTarget = -1; _lockT = 0f; }
        // Projectiles and the warning keep running when play is not live, so shots in flight still
        // finish.
        UpdateProjectiles(om, dt);
        UpdateIncoming(dt);
        _shieldFlash = Mathf.Max(0f, _shieldFlash - 3f * dt);

        // The mesh is rebuilt from scratch each frame; with ranks false it is applied empty.
        _w.Clear();
        if (ranks) Draw(om, dt);
        _w.Apply();
    }

    // ---------------- pads ----------------

    bool PadInCell(int k, out float s, out float lat)
    {
        // Cells 0 and 1 never hold a pad, keeping the first 2 * padCell metres (500 m by default)
        // clear.
        s = 0f; lat = 0f;
        if (k < 2) return false;
        uint seed = (uint)(TrackPath.Layout != null ? TrackPath.Layout.seed : 0);
        // The cell index and layout seed are mixed into one hash: its low byte decides presence,
        // the next byte the position in the cell, and the third the lateral offset.
        uint h = ((uint)k ^ seed * 2654435769u) * 2246822519u ^ 1540483477u;
        h ^= h >> 15;
        h *= 2654435761u;
        h ^= h >> 13;
        if ((h & 255u) / 255f >= padChance) return false;
        // The position falls between 25% and 75% into the cell: a second byte of 128 in cell 4
        // gives (4 + 0.25 + 0.5 * 0.502) * 250 ≈ 1125 m.
        s = (k + 0.25f + 0.5f * (((h >> 8) & 255u) / 255f)) * padCell;
        // Rejected past the outro straight, in no-weapon zones, where any blend exceeds
        // PadZoneEdge, or without a floor.
        if (s >= TrackPath.OutroStraightS || NoWeaponZone(s) ||
            TrackPath.WormholeFlatten01(s) > PadZoneEdge || TrackPath.ObstacleFlatten01(s) > PadZoneEdge ||
            TrackPath.HardBank01(s) > PadZoneEdge || TrackPath.LeapFlatten01(s) > PadZoneEdge ||
            !TrackPath.HasFloor(s))
            return false;
        float half = TrackPath.HalfWidth(s);
        // The lateral offset spans the half width minus the pad radius and wall gap: a half width
        // of 10 allows at most ±(10 - 3 - 0.9) = ±6.1 m.
        lat = (((h >> 16) & 255u) / 255f * 2f - 1f) * Mathf.Max(0f, half - padRadius - PadWallGap);
        return true;
    }

    // During the boss fight an empty-handed player gets a machine-gun pad
    // placed right ahead on their line.
    void UpdateAidPads()
    {
        float ps = ship.DistanceS;
        MedusaBoss boss = MedusaBoss.Instance;
        // No aid pads during choreographed songs.
        bool fight = boss != null && boss.Fighting && !SongStage.Choreo;
        // Aid pads 60 m behind expire, and all of them go when the fight ends.
        _aidPads.RemoveAll(p => p.s < ps - 60f || !fight);
        if (!fight || PlayerWeapon != WeaponType.None || ship.IsDead) return;
        // Only one aid pad ahead of the player at a time.
        foreach (var p in _aidPads)
            if (p.s > ps) return;
        // Spawn distance grows with speed: at 100 m/s it is 160 m ahead, and never less than 90 m.
        float s = ps + Mathf.Max(90f, ship.Speed * 1.6f);
        if (NoWeaponZone(s) || !TrackPath.HasFloor(s)) return;
        float maxLat = Mathf.Max(0f, TrackPath.HalfWidth(s) - padRadius - PadWallGap);
        // Placed on the player's current lateral line, clamped inside the walls, with ids from
        // 1000000300 upward.
        _aidPads.Add((1000000300 + _aidCount++, s, Mathf.Clamp(ship.Lateral, -maxLat, maxLat), WeaponType.MachineGun));
    }

    /// <summary>
    /// Fills _pads with every pad whose track distance lies in s0..s1, taken either from the
    /// layout's explicit list or from hashed cells plus the boss prelude, aid and fight pads.
    /// </summary>
    void CollectPads(float s0, float s1)
    {
        _pads.Clear();
        // An explicit layout replaces all generated pads, the boss and aid pads included.
        if (TrackPath.ExplicitMicro)
        {
            TrackLayout.WeaponPadDef[] defs = TrackPath.Layout.weaponPads;
            if (defs == null) return;
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].s >= s0 && defs[i].s <= s1)
                    _pads.Add((-(i + 1), defs[i].s, defs[i].lat, (WeaponType)defs[i].weapon));
            }
            return;
        }
        // Walks every cell that overlaps the window; hashed pads carry WeaponType.None, so their
        // weapon is rolled at pickup.
        int k0 = Mathf.FloorToInt(s0 / padCell);
        int k1 = Mathf.FloorToInt(s1 / padCell);
        for (int k = k0; k <= k1; k++)
        {
            float s, lat;
            if (PadInCell(k, out s, out lat) && s >= s0 && s <= s1)
                _pads.Add((k, s, lat, WeaponType.None));
        }
        MedusaBoss boss = MedusaBoss.Instance;
        if (boss != null && boss.PreludePadS > 0f && boss.PreludePadS >= s0 && boss.PreludePadS <= s1 &&
            !NoWeaponZone(boss.PreludePadS))
        {
            float ps = boss.PreludePadS;
            float half = TrackPath.HalfWidth(ps);
            // Three machine-gun prelude pads across the track at -0.6, 0 and +0.6 of the half
            // width, with ids 1000000100 to 1000000102.
            for (int j = -1; j <= 1; j++)
                _pads.Add((1000000100 + j + 1, ps, j * 0.6f * half, WeaponType.MachineGun));
        }
        foreach (var p in _aidPads)
        {
            if (p.s >= s0 && p.s <= s1) _pads.Add(p);
        }
        if (boss != null && boss.Fighting)
        {
            // Fight pads every 300 m starting 150 m after the fight start, up to 40, alternating
            // 35% of the half width left and right; the loop stops once past s1.
            for (int m = 0; m < 40; m++)
            {
                float s = boss.FightStartS + 150f + m * 300f;
                if (s > s1) break;
                if (s >= s0 && !NoWeaponZone(s))
                {
                    float lat = (m % 2 == 0 ? -0.35f : 0.35f) * TrackPath.HalfWidth(s);
                    _pads.Add((1000000000 + m, s, lat, WeaponType.MachineGun));
                }
            }
        }
    }

    bool TurretPadInCell(int k, out float s, out float lat)
    {
        s = 0f; lat = 0f;
        // Cell 0 is skipped, and choreographed songs have no turret pads.
        if (k < 1 || SongStage.Choreo) return false;
        uint seed = (uint)(TrackPath.Layout != null ? TrackPath.Layout.seed : 0);
        // Mixes the cell and seed with other constants than PadInCell, so turret pads are placed
        // independently of classic pads.
        uint h = ((uint)k * 2246822507u ^ seed * 3266489909u) + 668265263u;
        h ^= h >> 16;
        h *= 2246822519u;
        h ^= h >> 13;
        if ((h & 255u) / 255f >= turretChance) return false;
        s = (k + TurretPadCellMin + TurretPadCellSpan * (((h >> 8) & 255u) / 255f)) * turretCell;
        // Same rejections as classic pads, plus a TurretPadEndGap margin before the world end.
        if (s >= TrackPath.OutroStraightS || s >= TrackPath.WorldEndS - TurretPadEndGap || NoWeaponZone(s) ||
            TrackPath.WormholeFlatten01(s) > PadZoneEdge || TrackPath.ObstacleFlatten01(s) > PadZoneEdge ||
            TrackPath.HardBank01(s) > PadZoneEdge || TrackPath.LeapFlatten01(s) > PadZoneEdge ||
            !TrackPath.HasFloor(s))
            return false;
        float half = TrackPath.HalfWidth(s);
        lat = (((h >> 16) & 255u) / 255f * 2f - 1f) * Mathf.Max(0f, half - padRadius - PadWallGap);
        return true;
    }

    void UpdateTurretPads()
    {
        TurretMode turret = TurretMode.Instance;
        // A pad is taken only while the turret can accept a charge and the player controls the
        // ship.
        if (turret == null || turret.HasCharge || TurretMode.Engaged || ship.IsFalling || !ship.inputEnabled) return;
        float ps = ship.DistanceS;
        float reach = padRadius + PadPickupReach;
        // Checks only the cells within pickup reach of the ship.
        int k0 = Mathf.FloorToInt((ps - reach) / turretCell);
        int k1 = Mathf.FloorToInt((ps + reach) / turretCell);
        for (int k = k0; k <= k1; k++)
        {
            float s, lat;
            if (TurretPadInCell(k, out s, out lat) && !_playerTaken.Contains(TurretPadId + k) &&
                Mathf.Abs(ps - s) < padRadius + PadPickupReach &&
                Mathf.Abs(ship.Lateral - lat) < padRadius + PadPickupSide)
            {
                // Marking the id keeps one pad from charging the turret twice.
                _playerTaken.Add(TurretPadId + k);
                turret.GiveCharge();
            }
        }
    }

    void UpdatePads(OpponentManager om)
    {
        float ps = ship.DistanceS;
        UpdateAidPads();
        UpdateTurretPads();
        // The window runs 400 m behind to 320 m ahead, wider than the draw window.
        CollectPads(ps - 400f, ps + 320f);
        foreach (var p in _pads)
        {
            // The player picks up only when empty-handed, so once a pickup arms the player, later
            // pads in the loop are passed over.
            if (PlayerWeapon == WeaponType.None && !_playerTaken.Contains(p.id) && !ship.IsFalling &&
                ship.inputEnabled && Mathf.Abs(ps - p.s) < padRadius + PadPickupReach &&
                Mathf.Abs(ship.Lateral - p.lat) < padRadius + PadPickupSide)
            {
                _playerTaken.Add(p.id);
                int n = om.All.Count;
                // rank01 is the share of rivals ahead of the player: rank 3 with 7 rivals gives
                // 2/7 ≈ 0.29.
                float rank01 = n > 0 ? (float)(om.PlayerRank - 1) / n : 0f;
                GivePlayer(p.weapon != WeaponType.None ? p.weapon : Weapons.Roll(rank01, Rand()));
            }
            // In choreographed songs, rivals get weapons only from cues.
            if (SongStage.Choreo) continue;
            for (int i = 0; i < om.All.Count && i < 8; i++)
            {
                OpponentManager.Opponent o;
                // A rival must be alive, empty-handed, within reach, and not on the pad it took
                // last.
                if (RivalAlive(i, out o) && o.weapon == WeaponType.None && _rivalLastPad[i] != p.id &&
                    Mathf.Abs(o.s - p.s) < padRadius + PadPickupReach &&
                    Mathf.Abs(o.lat - p.lat) < padRadius + RivalPickupSide)
                {
                    _rivalLastPad[i] = p.id;
                    WeaponType w = p.weapon != WeaponType.None ? p.weapon : Weapons.Roll(RivalRank01(om, i), Rand());
                    // Rivals with index % 4 == 3 swap a missile for a mine half the time.
                    if (i % 4 == 3 && w == WeaponType.Missile && Rand() < 0.5f) w = WeaponType.Mine;
                    o.weapon = w;
                    // The fire cooldown starts at the rival's reaction delay.
                    o.fireCd = RivalDelay(i);
                }
            }
        }
    }

    // Share of racers ahead of rival i (the player included).
    float RivalRank01(OpponentManager om, int i)
    {
        float s = om.All[i].s;
        // The player counts as ahead when further along the track.
        int ahead = ship.DistanceS > s ? 1 : 0;
        foreach (OpponentManager.Opponent o in om.All)
        {
            if (!ReferenceEquals(o, om.All[i]) && o.s > s) ahead++;
        }
        // Example: 4 rivals, with the player and one rival ahead, give 2 / 4 = 0.5.
        if (om.All.Count <= 0) return 0f;
        return (float)ahead / om.All.Count;
    }

    // Reaction time after a pickup, per rival personality.
    float RivalDelay(int i)
    {
        // Ranges by i % 4: 0.5 to 1 s, 1 to 2 s, 3.5 to 5.5 s, and 1.5 to 2.5 s.
        switch (i % 4)
        {
            case 0: return 0.5f + Rand() * 0.5f;
            case 1: return 1f + Rand();
            case 2: return 3.5f + Rand() * 2f;
            default: return 1.5f + Rand();
        }
    }

    // ---------------- inputs ----------------

    void DebugKeys()
    {
        for (int k = 1; k <= 5; k++)
        {
            // Key k gives the WeaponType with value k.
            if (DevKeys.Down(KeyCode.Alpha0 + k)) GivePlayer((WeaponType)k);
        }
        if (DevKeys.Down(KeyCode.Alpha0)) { PlayerWeapon = WeaponType.None; MgRoundsLeft = 0; }
        if (DevKeys.Down(KeyCode.Alpha6) && Om != null)
        {
            for (int i = 0; i < Om.All.Count && i < 8; i++)
            {
                OpponentManager.Opponent o;
                if (RivalAlive(i, out o))
                {
                    // The 0.999 factor keeps the result in 1..5 even when Rand returns exactly 1:
                    // 1 + (int)(5 * 0.999) = 5.
                    o.weapon = (WeaponType)(1 + (int)(Rand() * 5f * 0.999f));
                    o.fireCd = 0.3f;
                }
            }
        }
    }

    // ---------------- player weapon ----------------

    void GivePlayer(WeaponType w)
    {
        PlayerWeapon = w;
        // Only the machine gun uses rounds.
        MgRoundsLeft = w == WeaponType.MachineGun ? mgRounds : 0;
        // A new weapon drops any lock.
        _lockTarget = -1; _manualTarget = -1; _lockT = 0f;
        if (sfx != null) sfx.Beep(520f, 1040f, 0.12f, 1.3f, sfx.weaponVolume);
        RobotVoice.Say(Weapons.Name(w), true);
    }

    void UpdatePlayer(OpponentManager om, float dt)
    {
        // While the turret is engaged, the main weapon neither locks nor fires.
        if (TurretMode.Engaged) { _lockTarget = -1; _lockT = 0f; return; }
        bool scripted = SongPilot.Engaged;
        // Locking runs before the zone check, so a target stays tracked inside a no-weapon zone
        // while firing waits.
        if (PlayerWeapon == WeaponType.Missile) UpdateLock(om, dt, scripted);
        if (NoWeaponZone(ship.DistanceS) || PlayerWeapon == WeaponType.None) return;
        switch (PlayerWeapon)
        {
            case WeaponType.MachineGun:
                // Held fire repeats every 1 / mgRate seconds (0.1 s at 10 rounds/s); shots aim at
                // the boss when it is in sight, otherwise straight ahead.
                if (GameInput.FireHeld() && _time >= _mgNext)
                {
                    _mgNext = _time + 1f / mgRate;
                    FireBullet(-1, ship.transform.position, ship.CameraForward, ship.Speed, Amber, 0f,
                        BossInSight() ? BossTarget : -2);
                    MgRoundsLeft--;
                    if (MgRoundsLeft <= 0) PlayerWeapon = WeaponType.None;
                }
                break;
            case WeaponType.Missile:
                if (GameInput.FireDown())
                {
                    LaunchMissile(-1, ship.DistanceS + 2.5f, ship.Lateral, ship.Speed,
                        Locked ? _lockTarget : -2, Amber, 13f);
                    PlayerWeapon = WeaponType.None;
                }
                break;
            case WeaponType.Shield:
                if (GameInput.FireDown()) PlayerShieldUp();
                break;
            case WeaponType.Emp:
                if (GameInput.FireDown())
                {
                    FireEmp(-1, ship.DistanceS, ship.Lateral, Cyan);
                    PlayerWeapon = WeaponType.None;
                }
                break;
            case WeaponType.Mine:
                if (GameInput.FireDown())
                {
                    // The mine drops 4 m behind the ship.
                    DropMine(-1, ship.DistanceS - 4f, ship.Lateral, Amber);
                    PlayerWeapon = WeaponType.None;
                }
                break;
        }
    }

    // ---------------- boss reward ----------------

    bool BossInSight()
    {
        MedusaBoss boss = Boss;
        if (boss == null) return false;
        float d = boss.S - ship.DistanceS;
        // The boss must be 10 to 200 m ahead and inside a cone whose lateral half-width is 45% of
        // the distance: at 100 m ahead, within 45 m sideways.
        return d > 10f && d < 200f && Mathf.Abs(boss.Lat - ship.Lateral) < d * 0.45f;
    }

    public void GiveBossReward()
    {
        if (PlayerWeapon == WeaponType.None) GivePlayer(WeaponType.Missile);
    }

    void PlayerShieldUp()
    {
        // The shield gets full charges, replacing whatever remained.
        ship.WeaponShield = shieldCharges;
        PlayerWeapon = WeaponType.None;
        _shieldFlash = 1f;
        if (sfx != null) sfx.Beep(380f, 1250f, 0.3f, 1.4f, sfx.weaponVolume);
    }

    // ---------------- lock-on ----------------
    // Candidates: rivals 6..240 m ahead on track length, plus the boss
    // when in sight. Order: by bearing, left to right.

    void UpdateLock(OpponentManager om, float dt, bool scripted)
    {
        float ps = ship.DistanceS;
        _cand.Clear();
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            if (!RivalAlive(i, out o)) continue;
            float d = o.s - ps;
            // Rivals 6 to 240 m ahead and outside no-weapon zones are candidates.
            if (d > 6f && d < 240f && !NoWeaponZone(o.s)) _cand.Add(i);
        }
        if (BossInSight()) _cand.Add(BossTarget);
        // With no candidate, the lock is cleared.
        if (_cand.Count == 0) { _lockTarget = -1; _lockT = 0f; return; }
        // Sorted by bearing from left to right, which the cycling order relies on.
        _cand.Sort((a, b) => Bearing(om, a).CompareTo(Bearing(om, b)));

        // The scripted pilot ignores steering and cycling.
        float steer = scripted ? 0f : GameInput.AimX();
        int cycleDir = scripted ? 0 : GameInput.AimCycleDown();
        int scripted0 = scripted ? ScriptedLockTarget() : -1;
        int target;
        // Priority: scripted cue target, then steering, then cycling, then the sticky manual
        // choice, then the nearest.
        if (scripted0 >= 0 && _cand.Contains(scripted0))
            target = scripted0;
        else if (Mathf.Abs(steer) > 0.3f)
        {
            // left/right: pick the candidate nearest to the aim direction.
            _manualTarget = -1;
            target = _cand[0];
            float bestAim = float.MaxValue;
            foreach (int i in _cand)
            {
                // Steering picks the bearing closest to steer * 0.35: full right (1) prefers a
                // bearing near 0.35.
                float diff = Mathf.Abs(Bearing(om, i) - steer * 0.35f);
                if (diff < bestAim) { bestAim = diff; target = i; }
            }
        }
        else if (cycleDir != 0)
        {
            int cur = _cand.IndexOf(_lockTarget);
            // Cycling wraps: with 3 candidates, current index 2 and direction +1, (2 + 1 + 3) % 3
            // = 0; with no current lock it starts at index 0.
            int n = cur < 0 ? 0 : (cur + cycleDir + _cand.Count) % _cand.Count;
            target = _manualTarget = _cand[n];
        }
        else if (_manualTarget >= 0 && _cand.Contains(_manualTarget))
            target = _manualTarget;
        else
        {
            // default: the nearest one ahead (the boss first).
            target = _cand[0];
            float best = float.MaxValue;
            foreach (int i in _cand)
            {
                // The boss scores -1, so it wins over any rival ahead.
                float d = i == BossTarget ? -1f : om.All[i].s - ps;
                if (d < best) { best = d; target = i; }
            }
        }

        // A new target restarts the lock time; the same target accumulates it, with a beep at the
        // moment Locked turns true.
        if (target != _lockTarget) { _lockTarget = target; _lockT = 0f; if (sfx != null && !scripted) sfx.Click(sfx.weaponVolume * 0.8f, 1.5f); }
        else
        {
            bool was = Locked;
            _lockT += dt;
            if (!was && Locked && sfx != null && !scripted) sfx.Beep(1900f, 1900f, 0.06f, 1.2f, sfx.weaponVolume);
        }
    }

    // The scripted pilot locks the target of the next player missile cue
    // due within 4 s.
    int ScriptedLockTarget()
    {
        SongPlan p = SongStage.Plan; if (p == null) return -1;
        float t = SongClock.Time;
        IReadOnlyList<SongPlan.WeaponCue> cues = p.weaponCues;
        // Scans from the next unplayed cue up to 4 s ahead; the first player missile cue with a
        // non-negative target wins.
        for (int j = _cueIdx; j < cues.Count && cues[j].t < t + 4f; j++)
        {
            if (cues[j].shooter < 0 && cues[j].weapon == WeaponType.Missile && cues[j].target >= 0)
                return cues[j].target;
        }
        return -1;
    }

    // Left/right in screen space, normalised by the target's distance.
    float Bearing(OpponentManager om, int i)
    {
        if (i == BossTarget)
        {
            MedusaBoss b = MedusaBoss.Instance;
            // Lateral offset divided by the distance ahead, floored at 15 m: 6 m aside and 30 m
            // ahead gives 0.2; 6 m aside and 5 m ahead gives 0.4.
            return b == null ? 0f : (b.Lat - ship.Lateral) / Mathf.Max(b.S - ship.DistanceS, 15f);
        }
        OpponentManager.Opponent o = om.All[i];
        return (o.lat - ship.Lateral) / Mathf.Max(o.s - ship.DistanceS, 15f);
    }

    // ---------------- rival behavior ----------------
    // Rivals fire their picked-up weapon once the player is in its range.

    void RivalAI(OpponentManager om, float dt)
    {
        float ps = ship.DistanceS;
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            if (!RivalAlive(i, out o)) continue;
            // Only armed rivals outside no-weapon zones count down.
            if (o.weapon == WeaponType.None || NoWeaponZone(o.s)) continue;
            o.fireCd -= dt;
            if (o.fireCd > 0f) continue;

            float ds = ps - o.s; // positive when the rival is behind the player
            float dlat = Mathf.Abs(ship.Lateral - o.lat);
            bool fired = false;
            switch (o.weapon)
            {
                case WeaponType.Missile:
                    // Fires when the rival is 12 to 170 m behind the player, homing on the player
                    // (-1); personality 1 turns at 7 m/s, the others at 10.
                    if (ds > 12f && ds < 170f)
                    { LaunchMissile(i, o.s + 2.5f, o.lat, o.speed, -1, o.col, i % 4 == 1 ? 7f : 10f); fired = true; }
                    break;
                case WeaponType.MachineGun:
                    // Bursts start when the rival is 3 to 60 m behind and within 2.5 m sideways;
                    // they last 1.4 s and fire along the rival's heading.
                    if (ds > 3f && ds < 60f && dlat < 2.5f)
                    { StartRivalBurst(i, Now + 1.4f, false); fired = true; }
                    break;
                case WeaponType.Mine:
                    // Mines drop when the rival is 5 to 60 m ahead of the player.
                    if (ds < -5f && ds > -60f) { DropMine(i, o.s - 4f, o.lat, o.col); fired = true; }
                    break;
                case WeaponType.Emp:
                    // EMP fires within 22 m either way.
                    if (Mathf.Abs(ds) < 22f) { FireEmp(i, o.s, o.lat, o.col); fired = true; }
                    break;
                case WeaponType.Shield:
                    o.shieldCharges = shieldCharges; fired = true;
                    break;
            }
            // A used weapon is gone; an unused one retries after 0.25 s.
            if (fired) o.weapon = WeaponType.None;
            else o.fireCd = 0.25f;
        }
    }

    // Rival index of the nearest one behind the player (-2 if nobody), for
    // scripted player mines.
    int NearestRivalBehind(OpponentManager om)
    {
        int best = -2; float bestDs = float.MaxValue; float ps = ship.DistanceS;
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            if (!RivalAlive(i, out o)) continue;
            float ds = ps - o.s;
            // Rivals 6 to 160 m behind count, nearest first.
            if (ds > 6f && ds < 160f && ds < bestDs) { bestDs = ds; best = i; }
        }
        return best;
    }

    // Rival index of the nearest one ahead on track length (-2 if nobody),
    // for scripted player missiles.
    int NearestRivalAhead(OpponentManager om)
    {
        int best = -2; float bestDs = float.MaxValue; float ps = ship.DistanceS;
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            if (!RivalAlive(i, out o)) continue;
            float dd = o.s - ps;
            // Rivals 12 to 260 m ahead count, nearest first.
            if (dd > 12f && dd < 260f && dd < bestDs) { bestDs = dd; best = i; }
        }
        return best;
    }

    void StartRivalBurst(int i, float end, bool aimed)
    {
        // The first bullet fires on the next UpdateBursts.
        _rivalBurstEnd[i] = end; _rivalBurstNext[i] = Now;
        _rivalBurstAim[i] = aimed ? 1 : 0;
    }

    void UpdateBursts(OpponentManager om)
    {
        float now = Now;
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            if (_rivalBurstEnd[i] < 0f) continue;
            OpponentManager.Opponent o;
            // A burst ends when its time passes or its rival dies.
            if (now > _rivalBurstEnd[i] || !RivalAlive(i, out o)) { _rivalBurstEnd[i] = -1f; continue; }
            // The loop catches up: a 0.25 s frame at 10 rounds/s fires two or three bullets at
            // once.
            while (_rivalBurstNext[i] <= now)
            {
                _rivalBurstNext[i] += 1f / mgRate;
                // Personality 1 sprays ±3 degrees; the others ±0.75.
                float spread = i % 4 == 1 ? (Rand() - 0.5f) * 6f : (Rand() - 0.5f) * 1.5f;
                // Aimed bursts target the player (-1); others fire straight (-2).
                FireBullet(i, o.tf.position, o.tf.forward, o.speed, o.col, spread,
                    _rivalBurstAim[i] == 1 ? -1 : -2);
            }
        }
        if (_plBurstEnd >= 0f)
        {
            // The scripted player burst stops as soon as the scripted pilot disengages.
            if (now > _plBurstEnd || !SongPilot.Engaged) { _plBurstEnd = -1f; return; }
            while (_plBurstNext <= now)
            {
                _plBurstNext += 1f / mgRate;
                FireBullet(-1, ship.transform.position, ship.CameraForward, ship.Speed, Amber, 0f, _plBurstTarget);
            }
        }
    }

    void RunCues(OpponentManager om)
    {
        IReadOnlyList<SongPlan.WeaponCue> cues = SongStage.Plan.weaponCues;
        float t = SongClock.Time;
        // Every cue at or before the song time fires in this frame, in order.
        while (_cueIdx < cues.Count && t >= cues[_cueIdx].t)
        {
            SongPlan.WeaponCue c = cues[_cueIdx++];
            OpponentManager.Opponent o;
            if (c.shooter < 0)
            {
                if (!SongPilot.Engaged) continue; // player shots only under the scripted pilot
                switch (c.weapon)
                {
                    case WeaponType.MachineGun:
                        // The burst ends at cue start plus duration; any pad weapon the player
                        // holds is dropped.
                        _plBurstEnd = c.t + c.dur;
                        _plBurstNext = t;
                        _plBurstTarget = c.target;
                        PlayerWeapon = WeaponType.None;
                        break;
                    case WeaponType.Shield:
                        PlayerShieldUp();
                        break;
                    case WeaponType.Missile:
                    {
                        // Target -3 means the nearest rival ahead at launch.
                        int tgt = c.target == -3 ? NearestRivalAhead(om) : c.target;
                        WeaponManager.Proj m = LaunchMissile(-1, ship.DistanceS + 2.5f, ship.Lateral,
                            ship.Speed, tgt, Amber, 13f);
                        // Scripted missiles arrive exactly at impactT; a miss ends at the ship's
                        // lateral at launch plus 4 m.
                        m.scripted = true; m.hit = c.hit; m.impactT = c.impactT;
                        m.missLat = ship.Lateral + 4f;
                        PlayerWeapon = WeaponType.None;
                        break;
                    }
                    case WeaponType.Emp:
                        FireEmp(-1, ship.DistanceS, ship.Lateral, Cyan);
                        PlayerWeapon = WeaponType.None;
                        break;
                    case WeaponType.Mine:
                    { // target -4: the nearest rival behind; the mine drifts onto it.
                        WeaponManager.Proj m = DropMine(-1, ship.DistanceS - 4f, ship.Lateral, Amber);
                        m.scripted = true;
                        m.target = c.target == -4 ? NearestRivalBehind(om) : c.target;
                        PlayerWeapon = WeaponType.None;
                        break;
                    }
                }
                continue;
            }
            // Rival cues need a living shooter.
            if (!RivalAlive(c.shooter, out o)) continue;
            switch (c.weapon)
            {
                // c.hit makes the burst aim at the player.
                case WeaponType.MachineGun: StartRivalBurst(c.shooter, c.t + c.dur, c.hit); break;
                case WeaponType.Missile:
                {
                    WeaponManager.Proj m = LaunchMissile(c.shooter, o.s + 2.5f, o.lat, o.speed, -1, o.col, 10f);
                    m.scripted = true; m.hit = c.hit; m.impactT = c.impactT;
                    // Misses land 4.2 m off the planned line, toward the centre.
                    float back = SongStage.Plan.S(c.impactT), bl = SongStage.Plan.LatAt(back);
                    m.missLat = bl + (bl > 0f ? -4.2f : 4.2f);
                    break;
                }
                case WeaponType.Mine:
                { // hits sit on the planned line, misses 3.8 m beside it.
                    float ms = o.s - 4f;
                    float bl = SongStage.Plan.LatAt(ms);
                    // With bl -2 a missed mine sits at 1.8.
                    float ml = c.hit ? bl : bl + (bl > 0f ? -3.8f : 3.8f);
                    DropMine(c.shooter, ms, ml, o.col);
                    break;
                }
                case WeaponType.Emp: FireEmp(c.shooter, o.s, o.lat, o.col); break;
                case WeaponType.Shield: o.shieldCharges = shieldCharges; break;
            }
        }
    }

    // ---------------- fire ----------------

    void FireBullet(int owner, Vector3 shooterPos, Vector3 dir, float shooterSpeed, Color col,
                    float spreadDeg, int aimTarget)
    {
        // Bullets travel 150 m/s faster than the shooter.
        float bSpeed = shooterSpeed + 150f;
        // A zero direction falls back to world forward.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
        Vector3 from = shooterPos + dir * 2.5f + Vector3.up * 0.15f;
        Vector3 tp, tv;
        // aimTarget -2 skips aiming; -1 (player), BossTarget and rival indices aim only if the
        // target exists.
        if (aimTarget >= -1 && TargetWorld(aimTarget, out tp, out tv))
        {
            Vector3 aim = tp; // two refinements: lead the target's own motion
            // Two passes of lead, each using the flight time to the current aim point: 150 m at
            // 250 m/s with the target moving 50 m/s leads 30 m on the first pass, then the second
            // pass recomputes from that point. Spread applies only to unaimed shots.
            for (int k = 0; k < 2; k++)
                aim = tp + tv * (Vector3.Distance(from, aim) / bSpeed);
            dir = (aim - from).normalized;
        }
        else if (spreadDeg != 0f)
            dir = Quaternion.AngleAxis(spreadDeg, Vector3.up) * dir;
        // s and lat record the shooter's track position; bullets never update them, so the
        // no-weapon zone check keeps using the launch spot.
        _proj.Add(new Proj
        {
            kind = PKind.Bullet, owner = owner, life = 0.8f, col = col, target = aimTarget,
            wp = from, wpPrev = from, wv = dir * bSpeed,
            s = owner < 0 ? ship.DistanceS : Om.All[owner].s,
            lat = owner < 0 ? ship.Lateral : Om.All[owner].lat
        });

        // Player shots click louder and higher.
        if (sfx != null) sfx.Click(sfx.weaponVolume * (owner < 0 ? 0.55f : 0.35f),
                                   owner < 0 ? 1.9f : 1.6f);
    }

    // Turret gunner fire: a straight bullet from the player's own turret.
    // `muzzle` is world m/s ALONG dir added on top of ship velocity. Tagged
    // with the ship's track s/lat.
    public void FireTurret(Vector3 origin, Vector3 dir, Vector3 shipVel, float muzzle, bool cosmetic)
    {
        // No turret fire inside no-weapon zones.
        if (NoWeaponZone(ship.DistanceS)) return;
        // A zero direction falls back to behind the camera.
        dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : -ship.CameraForward;
        // wv includes the ship's velocity and tdir keeps the barrel direction for drawing;
        // cosmetic shots only flash the rivals they hit.
        _proj.Add(new Proj
        {
            kind = PKind.Bullet, owner = -1, life = TurretShotLife, col = TurretGreen, target = -2,
            wp = origin, wpPrev = origin, wv = shipVel + dir * muzzle,
            s = ship.DistanceS, lat = ship.Lateral, turret = true, cosmetic = cosmetic, tdir = dir
        });
        if (sfx != null) sfx.Click(sfx.weaponVolume * 0.5f, 2.3f);
    }

    Proj LaunchMissile(int owner, float s, float lat, float shooterSpeed, int target, Color col, float turn)
    {
        // Starts 15 m/s faster than its shooter, 0.7 m above the track, and lives 6 s; turn is the
        // lateral steering speed in m/s.
        Proj m = new Proj
        {
            kind = PKind.Missile, owner = owner, s = s, sPrev = s, lat = lat, h = 0.7f,
            v = shooterSpeed + 15f, life = 6f, target = target, col = col, turn = turn
        };
        _proj.Add(m);
        if (sfx != null) sfx.Phaser(260f, 1500f, 0.4f, 1.5f, sfx.weaponVolume, 11f);
        // A rival missile homing on the player triggers the voice warning and resets the beep
        // timer so the first beep is immediate.
        if (target == -1 && owner >= 0)
        { RobotVoice.Say("INCOMING MISSILE", false); _incomingBeepT = 0f; }
        return m;
    }

    Proj DropMine(int owner, float s, float lat, Color col)
    {
        // Mines last 60 s and sit 0.3 m above the track.
        Proj m = new Proj
        {
            kind = PKind.Mine, owner = owner, s = s, sPrev = s, lat = lat, h = 0.3f, life = 60f, col = col
        };
        _proj.Add(m);
        if (sfx != null) sfx.Click(sfx.weaponVolume, 0.7f);
        return m;
    }

    void FireEmp(int owner, float s, float lat, Color col)
    {
        // empHit slots 0 to 7 mark rivals already jammed and slot MaxRivals the player; the blast
        // lasts 1.4 s.
        _proj.Add(new Proj
        {
            kind = PKind.Emp, owner = owner, s = s, lat = lat, h = 0.4f, life = 1.4f, col = col,
            empHit = new bool[MaxRivals + 1]
        });
        if (sfx != null)
        {
            sfx.Phaser(1900f, 110f, 0.55f, 1.6f, sfx.weaponVolume, 18f);
        }
    }

    // ---- targets, projectile sim, damage ----

    // Track state of a target: BossTarget, -1 the player, else a rival.
    bool TargetState(int t, out float s, out float lat, out float speed)
    {
        // Returns false with zeroed outputs when the target is gone; the player stops being a
        // target while dead or warping.
        s = lat = speed = 0f;
        if (t == BossTarget)
        {
            MedusaBoss boss = Boss;
            if (boss == null) return false;
            s = boss.S; lat = boss.Lat; speed = boss.Speed;
            return true;
        }
        if (t == -1)
        {
            if (ship.IsDead || ship.warp) return false;
            s = ship.DistanceS; lat = ship.Lateral; speed = ship.Speed;
            return true;
        }
        OpponentManager.Opponent o;
        if (!RivalAlive(t, out o)) return false;
        s = o.s; lat = o.lat; speed = o.speed;
        return true;
    }

    void UpdateProjectiles(OpponentManager om, float dt)
    {
        float now = Now;
        // Backward loop, so RemoveAt does not skip entries.
        for (int i = _proj.Count - 1; i >= 0; i--)
        {
            Proj p = _proj[i];
            p.age += dt;
            // sPrev is saved before the step so HitScan can cover this frame's travel.
            p.sPrev = p.s;
            switch (p.kind)
            {
                case PKind.Missile: StepMissile(om, p, dt, now); break;
                case PKind.Bullet: StepBullet(om, p, dt); break;
                case PKind.Mine: StepMine(om, p); break;
                case PKind.Emp: StepEmp(om, p, dt); break;
            }
            // Bullets and missiles end in no-weapon zones; mines and EMPs stay.
            if (p.kind != PKind.Emp && p.kind != PKind.Mine && NoWeaponZone(p.s)) p.done = true;
            if (p.age > p.life)
            {
                // A missile that times out explodes as a miss.
                if (p.kind == PKind.Missile) Explode(p, false);
                p.done = true;
            }
            if (p.done) _proj.RemoveAt(i);
        }
    }

    void StepMissile(OpponentManager om, Proj p, float dt, float now)
    {
        p.trT += dt;
        // A trail sample every 0.03 s into the 10-slot ring keeps about 0.3 s of history.
        if (p.trT > 0.03f)
        {
            p.trT = 0f;
            p.trS[p.trW] = p.s;
            p.trL[p.trW] = p.lat;
            p.trW = (p.trW + 1) % p.trS.Length;
            p.trN = Mathf.Min(p.trN + 1, p.trS.Length);
        }
        float ts, tl, tv;
        bool has = TargetState(p.target, out ts, out tl, out tv);
        if (p.scripted)
        {
            // scripted: arrive exactly at impactT, on the target or on missLat
            float left = p.impactT - now;
            // Scripted goal: the target's distance or, without a target, an extrapolation at no
            // less than 60 m/s.
            float goalS = has ? ts : p.s + Mathf.Max(p.v, 60f) * Mathf.Max(left, 0f);
            // Misses and lost targets head for missLat.
            float goalLat = p.hit && has ? tl : p.missLat;
            // At impact time the missile snaps to the goal and explodes, hitting only when the hit
            // was planned and the target exists.
            if (left <= 0f)
            {
                p.s = goalS;
                p.lat = goalLat;
                if (p.hit && has) ApplyHit(p, p.target);
                Explode(p, p.hit && has);
                p.done = true;
                return;
            }
            // Speed is set to cover the remaining gap in the remaining time, at least 5 m/s: 40 m
            // with 0.5 s left gives 80 m/s.
            p.v = Mathf.Max(5f, (goalS - p.s) / left);
            p.s += p.v * dt;
            // Lateral closes the fraction dt / left of its gap, reaching it at impact.
            p.lat += (goalLat - p.lat) * Mathf.Min(1f, dt / left);
            BossClimb(p, dt);
            return;
        }
        // Homing speed aims 48 m/s above the target's speed (150 without a target), never below
        // 60, and changes by at most 90 m/s per second.
        float want = has ? tv + 48f : 150f;
        p.v = Mathf.MoveTowards(p.v, Mathf.Max(want, 60f), 90f * dt);
        // Steers sideways only while the target is no more than 5 m behind the missile, at turn
        // m/s.
        if (has && ts > p.s - 5f) p.lat = Mathf.MoveTowards(p.lat, tl, p.turn * dt);
        p.s += p.v * dt;
        BossClimb(p, dt);
        int victim;
        if (HitScan(om, p, 1.6f, out victim))
        {
            ApplyHit(p, victim);
            Explode(p, true);
            p.done = true;
            return;
        }
        // Leaving the track by more than 0.8 m past the edge explodes it.
        if (Mathf.Abs(p.lat) > TrackPath.HalfWidth(p.s) + 0.8f)
        {
            Explode(p, false);
            p.done = true;
        }
    }

    // Player missiles near the boss rise to its height.
    void BossClimb(Proj p, float dt)
    {
        MedusaBoss boss = Boss;
        // Player missiles aimed at the boss, or under 120 m short of it along the track and within
        // 8 m sideways, climb to the boss height at 14 m/s; all others settle at 0.7 m.
        bool climb = p.owner == -1 && boss != null &&
                     (p.target == BossTarget || (boss.S - p.s < 120f && Mathf.Abs(boss.Lat - p.lat) < 8f));
        p.h = Mathf.MoveTowards(p.h, climb ? boss.H : 0.7f, 14f * dt);
    }

    void StepBullet(OpponentManager om, Proj p, float dt)
    {
        // The previous position is kept so hit tests cover the whole segment travelled this frame.
        p.wpPrev = p.wp;
        p.wp += p.wv * dt;
        // Rival bullets test only the player, within 1.5 m of the segment.
        if (p.owner >= 0)
        {
            if (!ship.IsDead && !ship.warp && SegDist(p.wpPrev, p.wp, ship.transform.position) < 1.5f)
                HitBullet(p, -1, ship.transform.position);
            return;
        }
        if (p.turret)
        {
            for (int i = 0; i < om.All.Count && i < 8; i++)
            {
                OpponentManager.Opponent o;
                if (!RivalAlive(i, out o)) continue;
                // tested in the rival's frame, its own motion this frame taken out
                Vector3 step = o.tf.forward * (o.speed * dt);
                Vector3 from = p.wpPrev - (o.tf.position - step);
                Vector3 to = p.wp - o.tf.position;
                if (SegDist(from, to, Vector3.zero) < 1.8f)
                {
                    HitBullet(p, i, o.tf.position);
                    return;
                }
            }
            // Turret bullets never hit the boss.
            return;
        }
        MedusaBoss boss = Boss;
        Vector3 at;
        // Player bullets test the boss first, then rivals; the first hit ends the bullet.
        if (boss != null && boss.HitSegment(p.wpPrev, p.wp, out at))
        {
            HitBullet(p, BossTarget, at);
            return;
        }
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            if (RivalAlive(i, out o) && SegDist(p.wpPrev, p.wp, o.tf.position) < 1.5f)
            {
                HitBullet(p, i, o.tf.position);
                return;
            }
        }
    }

    void HitBullet(Proj p, int victim, Vector3 at)
    {
        // Turret hits are also counted by TurretMode.
        if (p.turret && TurretMode.Instance != null) TurretMode.Instance.RegisterHit();
        ApplyHit(p, victim);
        AddSparks(at, p.col, 10, 9f);
        p.done = true;
    }

    // Distance of point c from segment a-b.
    static float SegDist(Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ab = b - a;
        // The projection parameter is clamped to 0..1; a zero-length segment measures from a.
        float k = ab.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
        return Vector3.Distance(a + ab * k, c);
    }

    /// <summary>
    /// World-space counterpart of TargetState used for bullet lead; the player's velocity is taken
    /// along the camera forward.
    /// </summary>
    bool TargetWorld(int t, out Vector3 pos, out Vector3 vel)
    {
        pos = vel = Vector3.zero;
        if (t == BossTarget)
        {
            MedusaBoss boss = Boss;
            if (boss == null) return false;
            pos = boss.WorldCenter;
            vel = boss.WorldVel;
            return true;
        }
        if (t == -1)
        {
            if (ship.IsDead || ship.warp) return false;
            pos = ship.transform.position;
            vel = ship.CameraForward * ship.Speed;
            return true;
        }
        OpponentManager.Opponent o;
        if (!RivalAlive(t, out o)) return false;
        pos = o.tf.position;
        vel = o.tf.forward * o.speed;
        return true;
    }

    void StepMine(OpponentManager om, Proj p)
    {
        // Mines 300 m behind the player are removed.
        if (p.s < ship.DistanceS - 300f) { p.done = true; return; }
        OpponentManager.Opponent tgt;
        // Scripted player mines slide sideways onto their target at 9 m/s while it is no more than
        // 2 m past the mine.
        if (p.scripted && p.target >= 0 && RivalAlive(p.target, out tgt) && tgt.s < p.s + 2f)
            p.lat = Mathf.MoveTowards(p.lat, tgt.lat, 9f * Time.deltaTime);
        if (p.age < 0.6f) return; // arming delay
        // The player's own mine spares the player for its first 2 s, while rival mines hit as soon
        // as armed; contact is a 2.4 m by 1.6 m box and needs the ship on the ground.
        if ((p.owner != -1 || p.age > 2f) && !ship.IsDead && !ship.warp &&
            Mathf.Abs(ship.DistanceS - p.s) < 2.4f && Mathf.Abs(ship.Lateral - p.lat) < 1.6f && !ship.IsAirborne)
        {
            ApplyHit(p, -1);
            Explode(p, true);
            p.done = true;
            return;
        }
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            // The owning rival is spared for 2 s.
            if (i == p.owner && p.age < 2f) continue;
            OpponentManager.Opponent o;
            // Rivals must be lower than 1 m.
            if (RivalAlive(i, out o) && Mathf.Abs(o.s - p.s) < 2.4f && Mathf.Abs(o.lat - p.lat) < 1.6f && o.h < 1f)
            {
                ApplyHit(p, i);
                Explode(p, true);
                p.done = true;
                return;
            }
        }
    }

    void StepEmp(OpponentManager om, Proj p, float dt)
    {
        // The blast follows its owner; if the owning rival is gone, it stays where it was.
        if (p.owner == -1)
        {
            p.s = ship.DistanceS;
            p.lat = ship.Lateral;
        }
        else
        {
            OpponentManager.Opponent o;
            if (RivalAlive(p.owner, out o)) { p.s = o.s; p.lat = o.lat; }
        }
        // Radius grows linearly to empRadius over 0.6 s: at 0.3 s it is 19 m with the default 38.
        p.r = empRadius * Mathf.Clamp01(p.age / 0.6f);
        // A rival EMP jams the player once for 1.2 s and sets a global shader glitch value for 0.4
        // s, cleared in UpdateIncoming; only track distance is compared.
        if (p.owner >= 0 && !p.empHit[MaxRivals] && Mathf.Abs(ship.DistanceS - p.s) < p.r && !ship.warp)
        {
            p.empHit[MaxRivals] = true;
            ship.Jam(1.2f);
            Shader.SetGlobalFloat("_VectrexGlitch", 0.35f);
            _glitchT = 0.4f;
        }
        MedusaBoss boss = Boss;
        // A player EMP stuns the boss once.
        if (p.owner == -1 && !p.bossHit && boss != null && Mathf.Abs(boss.S - p.s) < p.r)
        {
            p.bossHit = true;
            boss.Stun(1.5f);
        }
        if (p.owner == -1)
        {
            // A player EMP jams each rival in range once, for 1.5 s.
            for (int i = 0; i < om.All.Count && i < 8; i++)
            {
                OpponentManager.Opponent o;
                if (!p.empHit[i] && RivalAlive(i, out o) && Mathf.Abs(o.s - p.s) < p.r)
                {
                    p.empHit[i] = true;
                    om.JamRival(o, 1.5f);
                }
            }
        }
    }

    // Track-length contact test over this frame's travel.
    bool HitScan(OpponentManager om, Proj p, float latTol, out int victim)
    {
        victim = -2;
        // The window spans this frame's travel plus 2.6 m on each side, so a fast missile cannot
        // pass a target between frames.
        float lo = Mathf.Min(p.sPrev, p.s) - 2.6f;
        float hi = Mathf.Max(p.sPrev, p.s) + 2.6f;
        // Rival missiles test only the player.
        if (p.owner >= 0)
        {
            if (!ship.IsDead && !ship.warp && ship.DistanceS > lo && ship.DistanceS < hi &&
                Mathf.Abs(ship.Lateral - p.lat) < latTol)
            {
                victim = -1;
                return true;
            }
            return false;
        }
        MedusaBoss boss = Boss;
        // The boss needs lateral distance within 1.4 times its size and height within 5 m.
        if (boss != null && boss.S > lo && boss.S < hi && Mathf.Abs(boss.Lat - p.lat) < boss.size * 1.4f &&
            Mathf.Abs(boss.H - p.h) < 5f)
        {
            victim = BossTarget;
            return true;
        }
        for (int i = 0; i < om.All.Count && i < 8; i++)
        {
            OpponentManager.Opponent o;
            // Rivals must be lower than 1.6 m.
            if (RivalAlive(i, out o) && o.s > lo && o.s < hi && Mathf.Abs(o.lat - p.lat) < latTol && o.h < 1.6f)
            {
                victim = i;
                return true;
            }
        }
        return false;
    }

    void ApplyHit(Proj p, int victim)
    {
        OpponentManager om = Om;
        // side is the sign of the impact's lateral offset; the 0.001 makes a dead-centre hit count
        // as +1.
        float side = victim == -1 ? Mathf.Sign(p.lat - ship.Lateral + 0.001f) : 0f;
        if (victim == -1)
        {
            switch (p.kind)
            {
                case PKind.Missile:
                    ship.WeaponHit(0.25f, 0.6f, side, 0.12f);
                    return;
                case PKind.Mine:
                    ship.WeaponHit(0.15f, 0.5f, side, 0.35f);
                    return;
                case PKind.Bullet:
                    // A shielded player flashes on each bullet, and every sixth bullet causes a
                    // zero-damage hit.
                    if (ship.WeaponShield > 0)
                    {
                        _shieldFlash = 1f;
                        _playerChip++;
                        if (_playerChip >= ShieldChipShots)
                        {
                            _playerChip = 0f;
                            ship.WeaponHit(0f, 1f, side, 0f);
                        }
                    }
                    else ship.WeaponHit(0.02f, 0.99f, side, 0.01f);
                    return;
                default:
                    return;
            }
        }
        if (victim == BossTarget)
        {
            MedusaBoss boss = MedusaBoss.Instance;
            // Boss damage is 8 for missiles, 0.5 for bullets and 0 otherwise; the last argument
            // marks scripted missiles.
            if (boss != null)
                boss.Damage(p.kind == PKind.Missile ? 8f : p.kind == PKind.Bullet ? 0.5f : 0f,
                    TrackPoint(p.s, p.lat, p.h), p.kind == PKind.Missile && p.scripted);
            return;
        }
        // Invalid indices end here.
        if (om == null || victim < 0 || victim >= om.All.Count) return;
        OpponentManager.Opponent o = om.All[victim];
        if (p.cosmetic) { o.hitFlash = 1f; return; }
        // The push goes away from the projectile's side.
        float push = p.lat >= o.lat ? -1f : 1f;
        bool killed = false;
        switch (p.kind)
        {
            case PKind.Missile:
                killed = om.DamageRival(o, 2f, 0.55f, push * 6f, 0.6f);
                break;
            case PKind.Mine:
                killed = om.DamageRival(o, 1f, 0.5f, 0f, 1.2f);
                break;
            case PKind.Bullet:
                // On a shielded rival, bullets chip; every six remove one charge.
                if (o.shieldCharges > 0)
                {
                    _rivalChip[victim]++;
                    o.hitFlash = 1f;
                    if (_rivalChip[victim] >= ShieldChipShots)
                    {
                        _rivalChip[victim] = 0f;
                        o.shieldCharges--;
                    }
                }
                else if (p.turret)
                    killed = om.DamageRival(o, 0.1f, TurretSlowdown, push * 0.3f, 0f);
                else
                    killed = om.DamageRival(o, 1f / MgHitPerTacca, 0.985f, push * 0.3f, 0f);
                break;
        }
        if (killed && p.owner == -1 && !SongStage.Choreo) AwardKill();
    }

    void AwardKill()
    {
        ship.AddScore(rivalKillScore);
        // The HUD is looked up lazily, again each time until found.
        if (_hud == null) _hud = FindFirstObjectByType<VectorHUD>();
        if (_hud != null) _hud.ShowPickup("KILL +" + rivalKillScore);
    }

    void Explode(Proj p, bool hit)
    {
        Vector3 at = TrackPoint(p.s, p.lat, p.h);
        // Hits throw 22 white sparks at speed 14, misses 14 sparks in the shot colour at 9; mines
        // add 30 amber ones.
        AddSparks(at, hit ? White : p.col, hit ? 22 : 14, hit ? 14f : 9f);
        if (p.kind == PKind.Mine) AddSparks(at + Vector3.up * 0.5f, Amber, 30, 16f);
        if (sfx != null)
        {
            sfx.Beep(220f, 40f, 0.35f, 2f, sfx.weaponVolume);
            sfx.Stab(62f, sfx.weaponVolume * 0.7f, 0.3f);
        }
    }

    void AddSparks(Vector3 at, Color col, int n, float speed)
    {
        for (int i = 0; i < n; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            // Directions fold into the upper hemisphere and are flattened vertically to 70%.
            dir.y = Mathf.Abs(dir.y) * 0.7f;
            // Life is 0.3 to 0.65 s, and speed 0.4 to 1.2 times the given speed.
            float life = 0.3f + Rand() * 0.35f;
            _sparks.Add(new Spark { p = at, v = dir * speed * (0.4f + Rand() * 0.8f), life = life, max = life, c = col });
        }
    }

    // Warning for rival missiles homing on the player: side, distance, beeps.
    void UpdateIncoming(float dt)
    {
        IncomingSide = 0f;
        IncomingDist = 999f;
        foreach (Proj p in _proj)
        {
            // Only rival missiles homing on the player count.
            if (p.kind != PKind.Missile || p.owner < 0 || p.target != -1) continue;
            float d = ship.DistanceS - p.s;
            // From 5 m ahead of the player to 160 m behind, keeping the nearest.
            if (d < -5f || d > 160f || d >= IncomingDist) continue;
            IncomingDist = Mathf.Max(0f, d);
            IncomingSide = p.lat < ship.Lateral ? -1f : 1f;
        }
        if (IncomingSide != 0f)
        {
            _incomingBeepT -= dt;
            if (_incomingBeepT <= 0f)
            {
                // The beep interval follows distance: 0.08 s at contact, 0.5 s at 160 m, 0.29 s at
                // 80 m.
                _incomingBeepT = Mathf.Lerp(0.08f, 0.5f, IncomingDist / 160f);
                if (sfx != null) sfx.Beep(1250f, 1250f, 0.04f, 1.2f, sfx.weaponVolume * 0.8f);
            }
        }
        if (_glitchT > 0f)
        {
            _glitchT -= dt;
            if (_glitchT <= 0f) Shader.SetGlobalFloat("_VectrexGlitch", 0f);
        }
    }

    // Track lateral/height world position of a weapon sim point.
    static Vector3 TrackPoint(float s, float lat, float h)
    {
        Vector3 pos, tg, right, up;
        TrackPath.Frame(s, out pos, out tg, out right, out up);
        // The point at distance s, offset lat along the track's right and h along its up.
        return pos + right * lat + up * h;
    }

    /// <summary>
    /// One record for every kind: missiles, mines and EMPs use s, lat and h, bullets use wp, wpPrev
    /// and wv. It is a reference type, so launch helpers return it for RunCues to adjust, and step
    /// methods change the stored entry.
    /// </summary>
    class Proj
    {
        public PKind kind;
        /// <summary>
        /// -1 for the player, otherwise a rival index.
        /// </summary>
        public int owner;
        public float s;
        public float lat;
        public float h;
        public float v;
        public float latVel;
        public float sPrev;
        public Vector3 wp;
        public Vector3 wpPrev;
        public Vector3 wv;
        public float age;
        public float life;
        /// <summary>
        /// Follows a cue's timeline instead of homing or simple contact.
        /// </summary>
        public bool scripted;
        public bool hit;
        public bool turret;
        public bool cosmetic;
        public Vector3 tdir;
        public bool bossHit;
        /// <summary>
        /// Time on the Now clock at which a scripted missile lands.
        /// </summary>
        public float impactT;
        public float missLat;
        /// <summary>
        /// Current EMP radius, grown by StepEmp.
        /// </summary>
        public float r;
        public bool[] empHit;
        public Color col;
        /// <summary>
        /// Trail samples stored so far, capped at the ring size; trW is the next write slot.
        /// </summary>
        public int trN;
        public int trW;
        public float trT;
        public bool done;
        /// <summary>
        /// Defaults to -2, no target.
        /// </summary>
        public int target = -2;
        /// <summary>
        /// Lateral steering speed of a homing missile in m/s.
        /// </summary>
        public float turn = 12f;
        /// <summary>
        /// Ring buffer of past track distances, paired slot for slot with trL.
        /// </summary>
        public readonly float[] trS = new float[10];
        public readonly float[] trL = new float[10];
    }

    enum PKind
    {
        Missile,
        Bullet,
        Mine,
        Emp,
    }

    /// <summary>
    /// A struct, so list entries must be copied, changed and written back.
    /// </summary>
    struct Spark
    {
        public Vector3 p;
        public Vector3 v;
        public float life;
        public float max;
        public Color c;
    }
}
