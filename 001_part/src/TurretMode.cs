/*
 * Runs a rear-facing turret for the player's ship. A charge is granted, and the player can fire
 * only if the track ahead is clear of special sections for the whole run. Each frame, Update takes
 * one of two paths: a scripted path timed by the song clock when choreography is on, or a player
 * path driven by input. Both paths move the turret through Idle, TurnIn, Active, TurnOut and back
 * to Idle. They share _view, the 0..1 camera rotation exposed through View01, and the reticle,
 * which Aim steers toward rivals behind the ship. Fire then sends shots from alternating barrels
 * to WeaponManager.
 */
using UnityEngine;

/// <summary>
/// Fuoco all'indietro: carica, attivazione, mira e fuoco dietro la poppa.
/// </summary>
public class TurretMode : MonoBehaviour
{
    /// <summary>
    /// Phases run in declared order; TurnOut can also be entered early from TurnIn or Active
    /// through TurnBack.
    /// </summary>
    public enum Phase
    {
        Idle = 0,
        TurnIn = 1,
        Active = 2,
        TurnOut = 3,
    }

    /// <summary>
    /// Required: Update does nothing while this is null.
    /// </summary>
    public ShipController ship;
    public SfxSound sfx;

    /// <summary>
    /// Reported by BehindView only while the turret is engaged, including both turning phases.
    /// </summary>
    private const float ViewBehindDistance = 220f;
    /// <summary>
    /// Sampling interval in metres for the lookahead scan in SpecialAhead.
    /// </summary>
    private const float ScanStep = 40f;
    private const float FinishMargin = 60f;
    private const float ActivationMargin = 60f;
    private const float CancelMargin = 40f;
    /// <summary>
    /// Floor on speed for lookahead, so a slow or stopped ship still checks a useful stretch of
    /// track.
    /// </summary>
    private const float MinLookaheadSpeed = 30f;
    private const float AimViewMin = 0.9f;
    private const float ReticleMaxX = 0.92f;
    private const float ReticleMinY = -0.8f;
    private const float ReticleMaxY = 0.75f;
    private const float ReticleStartY = -0.15f;
    private const float RivalAimHeight = 0.4f;
    private const float RivalHitHeight = 0.3f;
    private const float TargetAheadSlack = 4f;
    private const float ArrowAheadSlack = 6f;
    private const float MinViewDepth = 0.5f;
    private const float ScreenSlack = 1.1f;
    private const float BarrelForward = 1.2f;
    private const float BarrelDown = 0.35f;
    private const float BarrelSide = 0.55f;
    private const float MinScriptedFire = 0.5f;
    private const float ScriptedBurstBeats = 2f;
    private const float TriggerPull = 0.5f;

    [Header("Durata"), Tooltip("Durata del fuoco all'indietro (s).")]
    public float duration = 10f;

    [Tooltip("Tempo della rotazione della camera, all'andata e al ritorno (s).")]
    public float turnTime = 0.45f;
    [Tooltip("Preavviso: la torretta si chiude quando una sezione speciale e' a questi secondi.")]
    public float cancelLead = 2.5f;
    [Tooltip("Quanto resta a schermo TURRET OFFLINE (s).")]
    public float offlineShowTime = 2.2f;

    [Header("Cannone"), Tooltip("Colpi al secondo del cannone della torretta.")]
    public float fireRate = 12f;

    [Tooltip("Velocita' del colpo rispetto alla nave (m/s).")]
    public float muzzle = 170f;

    [Tooltip("Punti per ogni colpo a segno.")]
    public float hitScore = 25f;

    [Header("Mira"), Tooltip("Velocita' del mirino (frazioni di schermo al secondo).")]
    public float aimSpeed = 1.6f;

    [Tooltip("Zona morta dello stick per il mirino.")]
    public float aimDeadZone = 0.15f;

    [Tooltip("Raggio d'aggancio attorno al mirino (frazione di schermo).")]
    public float lockRadius = 0.2f;

    [Tooltip("Quanto in fretta il mirino si incolla al bersaglio agganciato (1/s).")]
    public float lockPull = 4f;

    [Tooltip("Senza comandi, quanto in fretta il mirino va verso il rivale piu' vicino (1/s).")]
    public float idleDrift = 1.6f;

    [Tooltip("Copione del video: aggancio e deriva automatici (1/s).")]
    public float scriptedLockPull = 8f;
    [Tooltip("Copione del video: aggancio e deriva automatici (1/s).")]
    public float scriptedDrift = 6f;

    [Tooltip("Distanza massima (m) dei rivali alle spalle che si possono mirare.")]
    public float targetRange = 220f;

    [Tooltip("Distanza massima (m) dei rivali fuori vista segnalati con le frecce.")]
    public float arrowRange = 120f;

    // ================================  Stato  ================================

    private float _view;
    /// <summary>
    /// Seconds elapsed in the current turning or Active phase; reset to zero at each phase change.
    /// </summary>
    private float _t;
    /// <summary>
    /// Length of the Active phase for the current run; also the denominator of TimeLeft01.
    /// </summary>
    private float _dur;
    /// <summary>
    /// Time.time before which Fire will not shoot again.
    /// </summary>
    private float _fireNext;
    /// <summary>
    /// Toggled 0/1 on every shot to alternate the left and right barrels.
    /// </summary>
    private int _barrel;
    /// <summary>
    /// True once the scripted turret window has started or cannot happen this race, so it starts at
    /// most once.
    /// </summary>
    private bool _scriptDone;
    /// <summary>
    /// Found lazily from the ChaseCamera; aiming and firing are skipped while it is null.
    /// </summary>
    private Camera _cam;

    /// <summary>
    /// Set by the most recent Awake and cleared only by that same instance's OnDestroy.
    /// </summary>
    public static TurretMode Instance { get; private set; }

    public static bool Engaged => Instance != null && Instance.State != Phase.Idle;

    /// <summary>Rotazione della camera verso il retro, 0..1.</summary>
    public static float View01 => Instance != null ? Instance._view : 0f;

    public static float BehindView => Engaged ? ViewBehindDistance : 0f;

    public Phase State { get; private set; }
    public bool HasCharge { get; private set; }
    public bool Scripted { get; private set; }
    public float TimeLeft { get; private set; }
    /// <summary>
    /// Returns 0 when _dur is zero, avoiding a division by zero before the first run.
    /// </summary>
    public float TimeLeft01 => _dur > 0f ? Mathf.Clamp01(TimeLeft / _dur) : 0f;
    /// <summary>
    /// In -1..1 screen units with 0 at the centre, clamped to the Reticle constants in Aim.
    /// </summary>
    public Vector2 Reticle { get; private set; }
    public int Hits { get; private set; }
    /// <summary>
    /// Recomputed every player-path frame; always false in scripted mode.
    /// </summary>
    public bool CanActivate { get; private set; }
    public string OfflineReason { get; private set; }
    /// <summary>
    /// Counts down in Update regardless of mode; the offline message shows while it is above zero.
    /// </summary>
    public float OfflineT { get; private set; }

    /// <summary>Indice del rivale agganciato, -1 se nessuno.</summary>
    public int LockTarget { get; private set; } = -1;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        // The check keeps a newer instance from being unregistered by an older one being
        // destroyed.
        if (Instance == this) Instance = null;
    }

    public void ResetRace()
    {
        // Stop runs first, so any turret left engaged from the previous race ends before the
        // charge is cleared.
        Stop();
        HasCharge = false;
        OfflineT = 0f;
        SongPlan plan = SongStage.Plan;
        // Marks the scripted window as used when there is no choreography, no plan, a negative
        // turretT0, or a turretT0 before GoAt; the negated comparison also treats NaN as absent.
        _scriptDone = !SongStage.Choreo || plan == null || !(plan.turretT0 >= 0f) || !(plan.turretT0 >= SongStage.GoAt);
    }

    public void GiveCharge()
    {
        // A pickup while already charged or engaged is ignored, so charges do not stack.
        if (HasCharge || Engaged) return;
        HasCharge = true;
        PlayReady();
        RobotVoice.Say("TURRET READY", true);
    }

    private bool Racing
    {
        get
        {
            // Every condition must hold; losing any one of them in the player path stops an
            // engaged turret.
            return ship != null
                && VectorRaceGame.RacingNow
                && !ship.IsDead
                && !ship.IsFalling
                && !ship.cinematic
                && !ship.victoryLap
                && ship.inputEnabled;
        }
    }

    private static bool InWormhole(float s)
    { return TrackPath.InWormholeZone(s) || TrackPath.WormholeFlatten01(s) > 0f || TrackPath.WormholeCurl01(s) > 0f; }

    private static bool InLeap(float s)
    { return TrackPath.InLeapZone(s) || TrackPath.InLeapRun(s) || TrackPath.LeapFlatten01(s) > 0f; }

    /// <summary>
    /// Example: with WorldEndS 5000, any s from 4940 on counts as the finish, as does anything past
    /// the outro straight.
    /// </summary>
    private static bool AtFinish(float s)
    { return s >= TrackPath.OutroStraightS || s >= TrackPath.WorldEndS - FinishMargin; }

    private static bool SpecialAt(float s)
    {
        return InWormhole(s) || InLeap(s) || TrackPath.ObstacleFlatten01(s) > 0f
            || TrackPath.HardBank01(s) > 0f || AtFinish(s);
    }

    /// <summary>
    /// Sezione speciale in [s0,s1], guardando avanti a passi, piu' un ultimo
    /// campione a fine finestra.
    /// </summary>
    private static string SpecialAhead(float s0, float s1)
    {
        // Samples s0, s0+40, ... up to s1; for s0=1000 and s1=1090 it checks 1000, 1040 and 1080,
        // and the line after adds 1090.
        for (float s = s0; s <= s1; s += ScanStep)
            if (SpecialAt(s)) return ZoneName(s);
        return SpecialAt(s1) ? ZoneName(s1) : null;
    }

    private static string ZoneName(float s)
    {
        // Checks run in priority order; the finish is the fallback because SpecialAt only returns
        // true when one of these holds.
        if (InWormhole(s)) return $"WORMHOLE AHEAD";
        if (TrackPath.ObstacleFlatten01(s) > 0f) return $"OBSTACLES AHEAD";
        if (InLeap(s)) return $"LEAP AHEAD";
        if (TrackPath.HardBank01(s) > 0f) return $"HARD BANK AHEAD";
        return $"FINISH AHEAD";
    }

    /// <summary>
    /// La sezione speciale gia' in corso (ostacoli, wormhole, tempesta,
    /// Medusa), o null se non ce n'e'.
    /// </summary>
    private string SpecialNow()
    {
        // Covers sections already running, which the distance scan may no longer see; Medusa also
        // counts while its prelude pad lies ahead of the ship.
        if (ObstacleRun.Active) return "OBSTACLES AHEAD";
        if (WormholeRun.Active || ship.warp) return "WORMHOLE AHEAD";
        if (CosmicStorm.WarningShown || CosmicStorm.Raging) return "COSMIC STORM";
        MedusaBoss medusa = MedusaBoss.Instance;
        if (medusa != null && (medusa.Busy || medusa.PreludePadS > ship.DistanceS))
            return "MEDUSA";
        return null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (ship == null || dt <= 0f) return;

        // Decays even when the ship is not racing, so the offline notice always expires.
        OfflineT = Mathf.Max(0f, OfflineT - dt);

        // Searched again each frame until a ChaseCamera with a Camera is found.
        if (_cam == null)
        {
            ChaseCamera chase = FindFirstObjectByType<ChaseCamera>();
            if (chase != null) _cam = chase.GetComponent<Camera>();
        }

        // Choreography replaces the player path completely: no charge, no input and no Racing
        // check.
        if (SongStage.Choreo)
        {
            UpdateScripted();
            return;
        }

        if (!Racing)
        {
            if (Engaged) Stop();
            CanActivate = false;
            return;
        }

        // Development shortcut that grants a charge on key G.
        if (DevKeys.Down(KeyCode.G)) GiveCharge();

        float s = ship.DistanceS;
        float speed = Mathf.Max(ship.Speed, MinLookaheadSpeed);
        string now = SpecialNow();
        // Distance the whole run covers plus margin. Example: speed 100, duration 10, turnTime
        // 0.45 gives 100 * 10.9 + 60 = 1150 m that must be clear.
        float need = speed * (duration + turnTime * 2f) + ActivationMargin;
        CanActivate = HasCharge && State == Phase.Idle && now == null && SpecialAhead(s, s + need) == null;

        switch (State)
        {
            case Phase.Idle:
                if (HasCharge && GameInput.TurretDown())
                {
                    // A refused press keeps the charge; only Begin consumes it.
                    if (CanActivate) Begin(false, duration);
                    else PlayRefuse();
                }
                break;

            case Phase.TurnIn:
            case Phase.Active:
                // Cancel lookahead is shorter than the activation check: at speed 100 with
                // cancelLead 2.5 it scans 290 m ahead.
                string zone = now ?? SpecialAhead(s, s + speed * cancelLead + CancelMargin);
                if (zone != null)
                {
                    Offline(zone);
                }
                else if (GameInput.TurretDown())
                {
                    // A second press turns the turret back early; the charge is already spent.
                    TurnBack();
                    if (sfx) sfx.Phaser(1200f, 300f, 0.3f, 1.3f, sfx.weaponVolume, 9f);
                }
                else
                {
                    // Stepped before aiming, so a TurnIn that completes this frame can fire in the
                    // same frame.
                    StepTurn(dt);
                    // Steering and aim inputs are summed, then clamped, so either control can move
                    // the reticle.
                    float ax = Mathf.Clamp(GameInput.Steer() + GameInput.AimX(), -1f, 1f);
                    float ay = Mathf.Clamp(GameInput.MenuVertical() + GameInput.LookY(), -1f, 1f);
                    Aim(dt, ax, ay, false);
                    bool firing = GameInput.FireHeld() || GameInput.PadAccelerate() > TriggerPull;
                    // Nothing fires during TurnIn or TurnOut, even with the trigger held.
                    if (State == Phase.Active && firing) Fire(false);
                }
                break;

            case Phase.TurnOut:
                StepTurn(dt);
                break;
        }

        // Tells the ship the turret is engaged, including during the turning phases.
        ship.turretPilot = Engaged;
    }

    /// <summary>
    /// Copione del video: la torretta segue l'orologio della canzone e spara
    /// a raffiche sul battito, senza tasto e senza carica.
    /// </summary>
    private void UpdateScripted()
    {
        // Phases here come from the song time rather than accumulated dt, so the turret stays in
        // sync with the music.
        SongPlan plan = SongStage.Plan;
        CanActivate = false;
        ship.turretPilot = false;
        if (plan == null || !SongClock.Running || !VectorRaceGame.RacingNow || ship.IsDead)
        {
            if (Engaged) Stop();
            return;
        }

        float t = SongClock.Time;
        // Starts only once, on the first frame at or after turretT0.
        if (!_scriptDone && plan.turretT0 >= 0f && t >= plan.turretT0)
        {
            _scriptDone = true;
            // Example: turretT0 60 and turretT1 72 with turnTime 0.45 give 11.1 s of firing; a
            // shorter window is floored at 0.5 s.
            float fireTime = plan.turretT1 - plan.turretT0 - turnTime * 2f;
            Begin(true, Mathf.Max(MinScriptedFire, fireTime));
        }

        if (!Engaged) return;

        float since = t - plan.turretT0;
        float outAt = plan.turretT1 - turnTime;
        if (since < turnTime)
        {
            State = Phase.TurnIn;
            // Rotation follows elapsed time since turretT0, so it eases in over exactly turnTime.
            _view = Smooth(since / turnTime);
        }
        else if (t < outAt)
        {
            State = Phase.Active;
            _view = 1f;
            TimeLeft = outAt - t;
        }
        else if (t < plan.turretT1)
        {
            State = Phase.TurnOut;
            TimeLeft = 0f;
            // Rotation eases back down to 0 as t reaches turretT1.
            _view = Smooth((plan.turretT1 - t) / turnTime);
        }
        else
        {
            Stop();
            return;
        }

        Aim(Time.deltaTime, 0f, 0f, true);
        // Fires during the first beat of every two. Example: with beatSec 0.5 it fires from 0 to
        // 0.5 s, rests until 1 s, and repeats. beatSec is floored at 0.1.
        bool burst = Mathf.Repeat(since / Mathf.Max(plan.beatSec, 0.1f), ScriptedBurstBeats) < 1f;
        if (State == Phase.Active && burst) Fire(true);
    }

    private static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        // Smoothstep 3x² − 2x³, clamped to 0..1: 0.25 gives 0.15625 and 0.5 gives 0.5.
        return x * x * (3f - 2f * x);
    }

    private void Begin(bool scripted, float fireTime)
    {
        Scripted = scripted;
        // Only player runs use up the charge; scripted runs need none.
        if (!scripted) HasCharge = false;
        _dur = fireTime;
        TimeLeft = fireTime;
        _t = 0f;
        _view = 0f;
        Hits = 0;
        LockTarget = -1;
        // Reticle starts slightly below centre, with no lock.
        Reticle = new Vector2(0f, ReticleStartY);
        _fireNext = 0f;
        State = Phase.TurnIn;
        ship.turretPilot = !scripted;
        // Player activation aborts any running CodeChallenge.
        if (!scripted && CodeChallenge.Instance != null) CodeChallenge.Instance.Abort();
        RobotVoice.Say("TURRET ONLINE", false);
        PlayOnline();
    }

    private void StepTurn(float dt)
    {
        _t += dt;
        switch (State)
        {
            case Phase.TurnIn:
                // The camera eases from 0 to 1 over turnTime, then Active begins with _t reset for
                // the firing countdown.
                _view = Smooth(_t / turnTime);
                if (_t >= turnTime)
                {
                    State = Phase.Active;
                    _t = 0f;
                }
                break;

            case Phase.Active:
                _view = 1f;
                // Active lasts _dur seconds of accumulated dt, then hands over to TurnOut.
                TimeLeft = Mathf.Max(0f, _dur - _t);
                if (TimeLeft <= 0f)
                {
                    State = Phase.TurnOut;
                    _t = 0f;
                }
                break;

            case Phase.TurnOut:
                // Mirror of TurnIn; Stop returns to Idle once turnTime has passed.
                _view = Smooth(1f - _t / turnTime);
                if (_t >= turnTime) Stop();
                break;
        }
    }

    private void Offline(string why)
    {
        OfflineReason = why;
        OfflineT = offlineShowTime;
        RobotVoice.Say("TURRET OFFLINE", false);
        PlayOffline();
        TurnBack();
    }

    /// <summary>
    /// Avvia il ritorno della camera dal punto in cui si trova.
    /// </summary>
    private void TurnBack()
    {
        // From Active, _view is 1, so _t starts at 0 and the return takes the full turnTime; a
        // cancel partway through TurnIn starts later and returns sooner.
        State = Phase.TurnOut;
        TimeLeft = 0f;
        _t = (1f - _view) * turnTime;
    }

    private void Stop()
    {
        State = Phase.Idle;
        TimeLeft = 0f;
        LockTarget = -1;
        _view = 0f;
        if (ship != null) ship.turretPilot = false;
    }

    // ─────────────────────────── Mira ───────────────────────────

    private void Aim(float dt, float ax, float ay, bool auto)
    {
        // Moves the reticle by input, picks rival targets, then pulls the reticle toward a locked
        // rival or the closest rival. Target search runs only while _view exceeds 0.9.
        OpponentManager om = OpponentManager.Instance;
        Vector2 reticle = Reticle;
        Vector2 input = new Vector2(ax, ay);
        // The dead zone applies to the combined magnitude: (0.1, 0.1) has length 0.141 and is
        // zeroed.
        if (input.magnitude < aimDeadZone) input = Vector2.zero;
        reticle += input * (aimSpeed * dt);

        int nearest = -1;
        int closest = -1;
        float nearestDist = float.MaxValue;
        float closestDepth = float.MaxValue;
        Vector2 nearestPos = Vector2.zero;
        Vector2 closestPos = Vector2.zero;
        if (_cam != null && om != null && _view > AimViewMin)
        {
            // Only the first eight rivals are considered. nearest is the rival nearest the reticle
            // on screen; closest is the one nearest the camera.
            for (int i = 0; i < om.All.Count && i < 8; i++)
            {
                if (!ScreenPos(om, i, out Vector2 sp, out float depth)) continue;
                float dist = ScreenDistance(sp, reticle);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = i;
                    nearestPos = sp;
                }
                if (depth < closestDepth)
                {
                    closestDepth = depth;
                    closest = i;
                    closestPos = sp;
                }
            }
        }

        int previous = LockTarget;
        // Lock holds only while a rival is within lockRadius of the reticle, measured in
        // aspect-corrected units.
        LockTarget = nearest >= 0 && nearestDist < lockRadius ? nearest : -1;
        if (LockTarget >= 0)
        {
            reticle = Vector2.Lerp(reticle, nearestPos, Ease(auto ? scriptedLockPull : lockPull, dt));
        }
        else if ((auto || input == Vector2.zero) && closest >= 0)
        {
            reticle = Vector2.Lerp(reticle, closestPos, Ease(auto ? scriptedDrift : idleDrift, dt));
        }

        reticle.x = Mathf.Clamp(reticle.x, -ReticleMaxX, ReticleMaxX);
        reticle.y = Mathf.Clamp(reticle.y, ReticleMinY, ReticleMaxY);
        Reticle = reticle;

        // The lock sound plays only when the locked rival changes, and only in player mode.
        if (LockTarget >= 0 && LockTarget != previous && !auto) PlayLock();
    }

    private static float Ease(float rate, float dt)
    {
        // Frame-rate independent blend factor. Example: rate 4 at dt 1/60 gives about 0.0645 per
        // frame.
        return 1f - Mathf.Exp(-rate * dt);
    }

    private float ScreenDistance(Vector2 a, Vector2 b)
    {
        // x is scaled by the aspect ratio so distances use the same unit both ways: at 16/9, an x
        // gap of 0.2 counts as 0.356.
        return Vector2.Distance(new Vector2(a.x * _cam.aspect, a.y), new Vector2(b.x * _cam.aspect, b.y));
    }

    private static bool RivalOnTrack(OpponentManager.Opponent o)
    {
        // Rivals that are inactive, dead or playing their death animation are excluded.
        return o.tf != null && o.tf.gameObject.activeInHierarchy && o.deadT <= 0f && o.dieAnimT <= 0f;
    }

    private bool ScreenPos(OpponentManager om, int i, out Vector2 sp, out float depth)
    {
        sp = Vector2.zero;
        depth = 0f;
        OpponentManager.Opponent o = om.All[i];
        if (!RivalOnTrack(o)) return false;
        // A positive gap means the rival is behind; up to 4 m ahead is still allowed.
        float gap = ship.DistanceS - o.s;
        if (gap < -TargetAheadSlack || gap > targetRange) return false;
        Vector3 v = _cam.WorldToViewportPoint(o.tf.position + o.tf.up * RivalAimHeight);
        if (v.z <= MinViewDepth) return false;
        // Maps viewport 0..1 to the reticle's -1..1 range; the next check allows a 10% margin off
        // screen.
        sp = new Vector2(v.x * 2f - 1f, v.y * 2f - 1f);
        if (Mathf.Abs(sp.x) > ScreenSlack || Mathf.Abs(sp.y) > ScreenSlack) return false;
        depth = v.z;
        return true;
    }

    public int OffscreenSide(int i)
    {
        OpponentManager om = OpponentManager.Instance;
        // Returns 0 for no arrow, 1 for a rival on the ship's left and -1 for one on its right.
        if (!_cam || om == null || i >= om.All.Count) return 0;
        OpponentManager.Opponent o = om.All[i];
        if (!RivalOnTrack(o)) return 0;
        float gap = ship.DistanceS - o.s;
        if (gap < -ArrowAheadSlack || gap > arrowRange) return 0;
        // Dentro la finestra ma FUORI dallo schermo: e' il caso della freccia.
        Vector3 v = _cam.WorldToViewportPoint(o.tf.position);
        // Only depth and the horizontal viewport range decide visibility here, with a 5% margin on
        // each side.
        if (v.z > MinViewDepth && v.x > -0.05f && v.x < 1.05f) return 0;
        return ship.transform.InverseTransformPoint(o.tf.position).x < 0f ? 1 : -1;
    }

    // ─────────────────────────── Cannone ───────────────────────────

    private void Fire(bool cosmetic)
    {
        // Rate-limits shots: at fireRate 12, shots are at least 0.083 s apart. _fireNext advances
        // even if WeaponManager is missing.
        float now = Time.time;
        if (now < _fireNext || _cam == null) return;
        _fireNext = now + 1f / fireRate;

        WeaponManager weapons = WeaponManager.Instance;
        if (weapons == null) return;

        Transform ct = _cam.transform;
        _barrel ^= 1;
        float side = _barrel == 0 ? -BarrelSide : BarrelSide;
        Vector3 origin = ct.position + ct.forward * BarrelForward - ct.up * BarrelDown + ct.right * side;
        // Ship velocity is passed to WeaponManager along with the muzzle speed of 170.
        Vector3 shipVel = ship.CameraForward * ship.Speed;

        OpponentManager om = OpponentManager.Instance;
        // A valid lock aims at a predicted intercept; otherwise the shot goes through the reticle.
        Vector3 dir = LockTarget >= 0 && om != null && LockTarget < om.All.Count && om.All[LockTarget].tf != null
            ? InterceptDir(om.All[LockTarget], origin, shipVel)
            : ReticleDir(ct);
        weapons.FireTurret(origin, dir, shipVel, muzzle, cosmetic);
    }

    private Vector3 InterceptDir(OpponentManager.Opponent o, Vector3 origin, Vector3 shipVel)
    {
        // Two fixed-point passes estimate flight time as distance over muzzle speed. Example: a
        // target 170 m away gives about 1 s, so the aim shifts by one second of relative velocity.
        Vector3 toTarget = o.tf.position + o.tf.up * RivalHitHeight - origin;
        Vector3 relVel = o.tf.forward * o.speed - shipVel;
        Vector3 aim = toTarget;
        for (int i = 0; i < 2; i++)
            aim = toTarget + relVel * (aim.magnitude / muzzle);
        return aim.normalized;
    }

    private Vector3 ReticleDir(Transform ct)
    {
        // Uses Unity's vertical field of view; reticle (1, 0) maps to the right screen edge, since
        // x is also scaled by aspect.
        float tan = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3 local = new Vector3(Reticle.x * tan * _cam.aspect, Reticle.y * tan, 1f);
        return ct.TransformDirection(local).normalized;
    }

    /// <summary>
    /// Counts hits in both modes, but adds hitScore to the ship's score only in player mode.
    /// </summary>
    public void RegisterHit()
    {
        Hits++;
        if (!Scripted && ship != null) ship.AddScore(hitScore);
    }

    // ─────────────────────────── Suoni ───────────────────────────

    private void PlayReady()
    {
        // Rising two-tone beep marking that a charge is ready.
        if (sfx) sfx.Beep(660f, 1320f, 0.14f, 1.3f, sfx.weaponVolume);
    }

    private void PlayRefuse()
    {
        if (sfx) sfx.Beep(300f, 220f, 0.12f, 1.2f, sfx.uiVolume * 0.7f);
    }

    private void PlayOnline()
    {
        if (sfx) sfx.Phaser(300f, 1200f, 0.35f, 1.4f, sfx.weaponVolume, 9f);
    }

    private void PlayOffline()
    {
        if (sfx) sfx.Beep(520f, 140f, 0.4f, 1.8f, sfx.uiVolume);
    }

    private void PlayLock()
    {
        if (sfx) sfx.Beep(1700f, 1900f, 0.05f, 1.2f, sfx.weaponVolume * 0.7f);
    }
}
