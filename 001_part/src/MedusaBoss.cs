/*
 * A single boss enemy for a track racer: it appears a set distance ahead of the player's ship and
 * keeps pace with it, fights, then leaves or explodes. Update advances a phase machine (Off,
 * Enter, Fight, Leave, Dying). While fighting, each attack first charges and then plays out its
 * effect. Bolts and ground cables are kept in lists that live apart from that machine and are
 * stepped every frame. LateUpdate clears one shared line mesh and redraws everything into it each
 * frame, recording the head's segments so a later death can throw them as debris. In choreographed
 * song stages, timed cues from the stage plan replace the random attack picker and the entry
 * checks. A seeded generator (Rand) makes those choices repeat from run to run.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// MEDUSA: HEAD — a boss that appears ahead of the ship and stays ahead of it
/// down the track, built entirely in vector geometry. A giant carved stone head
/// with snake-cables for hair, glowing eyes and a jaw full of teeth:
///   - SPIT    — bolt walls come down the road, each with a GAP that shifts a
///               little from wall to wall. Fly through the gap. A bolt that
///               connects bites the shield.
///   - GAZE    — she locks on a LANE, not on the ship: the lane lights up and
///               blinks (arrows show the way out), then the beam fires there —
///               step out of the lane in time. Caught in the beam means
///               petrified: shield eaten, steering jammed without a shield.
///   - CABLES  — writhing cables land on the road ahead in a line and stay
///               there: steer around them.
///   - SCREAM  — (phase 2) a wall of sound rolls toward you with a single
///               GAP: steer into it. A miss jams the steering.
/// She hovers above the road at a steady distance, sways left and right, and
/// leaves when her time is up or trouble lies ahead. Hits on the face while
/// she charges an attack do extra damage.
/// Below a share of her life she turns red and fights harder: more volleys,
/// shorter pauses, the scream attack.
/// ENTRANCE: a row of weapon pads ahead announces her ("ARM UP"), then she
/// drops in from high and far with a voice warning. In song stages she
/// follows the plan's cues instead.
/// </summary>
public class MedusaBoss : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points here, so other code reaches
    /// the live boss without searching for it.
    /// </summary>
    public static MedusaBoss Instance { get; private set; }

    /// <summary>
    /// Everything the boss does is placed relative to this ship, and Update does nothing while it
    /// is null.
    /// </summary>
    public ShipController ship;
    public Camera vectorCamera;
    public Material beamMaterial;
    public SfxSound sfx;

    [Header("Scontro")]
    public float maxHp = 40f;
    [Tooltip("Secondi di combattimento prima che se ne vada da sola.")]
    public float fightTime = 40f;
    [Tooltip("Durata nelle gare normali (senza regista del video): piu' lunga, c'e' il tempo di armarsi e di vederla tutta.")]
    public float fightTimeFree = 70f;
    [Tooltip("Primo stage in cui compare (0 VEGA, 1 SIRIUS, 2 ALTAIR...).")]
    public int minStageStyle = 2;
    public float distance = 36f;
    [Tooltip("Quota MINIMA del centro del volto (m): il mento e la barra restano sopra la strada.")]
    public float height = 9.5f;
    [Tooltip("Altezza del volto sullo schermo (0 = fondo, 1 = cima): la quota si adatta all'inquadratura.")]
    [Range(0.4f, 0.85f)] public float screenY = 0.6f;
    [Tooltip("Unita' di disegno (m): il volto e' alto circa 2 unita'.")]
    public float size = 5f;
    public int killScore = 5000;
    [Tooltip("Danno moltiplicato sui colpi al volto durante la CARICA.")]
    public float weakSpotMult = 3f;
    [Tooltip("Frazione di vita sotto cui passa alla fase 2 (rossa, piu' veloce, attacca di piu').")]
    [Range(0f, 1f)] public float rageAt = 0.5f;

    [Header("Comparsa (gare normali)")]
    [Tooltip("Fascia della pista (frazioni, dal via) in cui si pesca il punto d'ingresso.")]
    [Range(0f, 1f)] public float triggerFrom = 0.4f;
    [Range(0f, 1f)] public float triggerTo = 0.6f;
    [Tooltip("MBR guidata (senza regista): da questa frazione cerca la zona tranquilla dopo il Leap.")]
    [Range(0f, 1f)] public float songFreeTrigger = 0.72f;
    [Tooltip("Oltre questa frazione della pista rinuncia (piste classiche).")]
    [Range(0f, 1f)] public float giveUpAt = 0.85f;
    [Tooltip("Idem negli stage musicali (la zona tranquilla e' piu' avanti).")]
    [Range(0f, 1f)] public float giveUpAtSong = 0.92f;
    [Tooltip("Strada libera (m) richiesta davanti per entrare: niente wormhole, Leap, ostacoli, traguardo.")]
    public float freeStretch = 1500f;
    [Tooltip("Fila di pad arma prima dell'ingresso: distanza minima (m)...")]
    public float preludeMinDistance = 170f;
    [Tooltip("...o secondi di corsa alla velocita' attuale, se di piu'.")]
    public float preludeSeconds = 2.6f;

    /// <summary>Inizio della fila di pad del prologo (-1 se non c'e').</summary>
    public float PreludePadS { get; private set; } = -1f;

    [Header("Ingresso e uscita")]
    [Tooltip("Da dove arriva (m davanti al player) e a che quota (m).")]
    public float enterDistance = 260f;
    public float enterHeight = 55f;
    [Tooltip("Durata della discesa in posizione (s).")]
    public float enterTime = 3f;
    [Tooltip("Durata della dissolvenza d'ingresso (s).")]
    public float fadeInTime = 1f;
    [Tooltip("Durata dell'uscita (s): si allontana salendo e sfuma.")]
    public float leaveTime = 3f;
    [Tooltip("Durata dell'esplosione (s): i pezzi volano e cadono.")]
    public float dieTime = 2.8f;

    [Header("Ritmo degli attacchi")]
    [Tooltip("Durata della CARICA che annuncia l'attacco (s): fase 1 / fase 2.")]
    public float chargeTime = 0.9f;
    public float chargeTimeRage = 0.6f;
    [Tooltip("Pausa fra un attacco e l'altro (s, + fino a 1 s a caso): fase 1 / fase 2.")]
    public float attackPause = 2.6f;
    public float attackPauseRage = 1.6f;
    [Tooltip("Primo attacco dopo l'ingresso (s).")]
    public float firstAttackDelay = 1.5f;

    [Header("Sputo (muro con varco)")]
    public int spitVolleys = 3;
    public int spitVolleysRage = 4;
    [Tooltip("Secondi fra un muro e l'altro: fase 1 / fase 2.")]
    public float spitInterval = 0.65f;
    public float spitIntervalRage = 0.5f;

    [Header("Sguardo (corsia)")]
    public int gazeShots = 2;
    public int gazeShotsRage = 3;
    [Tooltip("Avviso prima dello sparo sulla corsia (s): fase 1 / fase 2.")]
    public float gazeWarnTime = 0.95f;
    public float gazeWarnTimeRage = 0.7f;
    [Tooltip("Durata dello sparo sulla corsia (s).")]
    public float gazeFireTime = 0.45f;
    [Tooltip("Secondi di sterzo bloccato se pietrificato senza scudo.")]
    public float petrifyJam = 1.1f;

    [Header("Cavi a terra")]
    public int crawlerCount = 3;
    [Tooltip("Dove atterrano: almeno questi metri davanti...")]
    public float crawlerLeadMin = 90f;
    [Tooltip("...o questi secondi di corsa, se di piu'.")]
    public float crawlerLeadSeconds = 1.8f;
    [Tooltip("Distanza fra un cavo e l'altro (m).")]
    public float crawlerSpacing = 22f;

    [Header("Urlo (fase 2)")]
    [Tooltip("Velocita' del fronte dell'onda (m/s): fase 1 / fase 2.")]
    public float screamSpeed = 32f;
    public float screamSpeedRage = 40f;
    [Tooltip("Secondi di sterzo che trema se l'onda prende la nave.")]
    public float screamJam = 1f;

    [Header("Danni al player (senza scudo-arma)")]
    [Tooltip("Scudo tolto (frazione) e velocita' che resta, per ogni colpo.")]
    public float boltDamage = 0.06f;
    [Range(0f, 1f)] public float boltSpeedKeep = 0.90f;
    public float petrifyDamage = 0.05f;
    [Range(0f, 1f)] public float petrifySpeedKeep = 0.75f;
    public float crawlerDamage = 0.10f;
    [Range(0f, 1f)] public float crawlerSpeedKeep = 0.75f;

    [Header("Resa")]
    public float fadeStart = 180f;
    public float fadeEnd = 800f;

    // Costanti di regia
    const float ScanStep = 40f, FinishMargin = 60f, RetryEvery = 2f, PreludePassMargin = 45f, TeleportMinJump = 100f;
    const float SwayDist = 6f, SwayDistFreq = 0.45f, RageSwayDist = 4f, RageSwayDistFreq = 1.1f, DistFollow = 1.5f;
    const float FollowPlayerLat = 0.6f, SwayLat = 4f, RageSwayLat = 7f, SwayLatFreq = 0.7f, LatFollow = 1.2f;
    const float WallMargin = 2f, HeightFollow = 2f, Bob = 1.2f, BobFreq = 1.3f, FramedHeightRange = 25f, EnterLatFollow = 0.5f;
    const float DangerAhead = 300f, NearEndMargin = 200f, NearEndSeconds = 5f;
    const float LeaveSpeed = 60f, LeaveAccel = 80f, LeaveRise = 8f, LeaveRiseAccel = 20f;
    const float HitFlashDecay = 4f, HitGlitch = 0.3f, WeakHitGlitch = 0.5f, StunGlitch = 0.6f, ScriptHpFloor = 0.25f;
    const float DebrisSpeedMin = 6f, DebrisSpeedMax = 22f, DebrisLift = 6f, DebrisInherit = 0.6f, DebrisGravity = 9f;
    const float ScreamChance = 0.2f, SpitUpTo = 0.45f, GazeUpTo = 0.75f;
    const float WallBoltSpeed = 28f, WallGapHalf = 3f, WallGapWallMargin = 0.4f, WallGapShiftMin = 1.5f, WallGapShiftRand = 2f;
    const float WallBoltEdge = 0.6f, WallBoltStep = 2.4f, SpitEndAfter = 2f, MouthHeight = 1.5f;
    const float BoltHitRange = 1.5f, BoltHitSide = 1.3f, BoltEndHeight = 1f;
    const float GazePetrify = 0.4f, LanePetrify = 0.15f, LaneSlack = 0.4f, GazeWarnGlow = 0.45f, GazeWarnRamp = 3f;
    const float StoneRecover = 2f, PetrifyGlitch = 0.3f;
    const float CrawlerSpread = 0.55f, CrawlerAmpMin = 0.1f, CrawlerAmpRand = 0.15f, CrawlerDropTime = 0.6f, CrawlerWiggle = 1.3f;
    const float CrawlerHitLength = 2f, CrawlerHitSide = 1.4f, CrawlerDespawn = 20f, DropEndAfter = 1f;
    const float BoltKick = 0.08f, CrawlerKick = 0.15f;
    const float ScreamGapHalf = 2.8f, ScreamGapMargin = 0.5f, ScreamTail = 40f;
    const float ScriptSpitInterval = 0.3f, ScriptSpitEnd = 1.2f, ScriptScreamSpeed = 90f, ScriptMissOffset = 4.5f;
    const float ScriptGazeOffset = 3.6f, ScriptGazeLookAhead = 14f, ScriptGazeStart = 7f;
    const float GazeTrack = 5f, RageGazeTrack = 7f, GazeBeamHalf = 1.1f, GazeRampUp = 4f, GazeEnd = 2.2f, RageGazeEnd = 2.6f;
    const float BoltSpeed = 42f, ScriptBoltSpread = 0.4f;
    const float RoadLift = 0.06f, PostFoot = 0.05f, HitRadius = 1.4f, MaxTurnToShip = 18f, FaceFollow = 3f;
    const float RageGlitchChance = 0.02f, GhostSplit = 0.12f, GhostJitter = 0.1f, GhostAlpha = 0.35f;
    const int CableCount = 12, CableSegs = 14;
    const float BeamOvershoot = 1.4f, BeamSpread = 0.4f, AimBarHalf = 1.6f, AimBarTick = 0.5f;
    const float LaneFrom = -4f, LaneTo = 90f, LaneStep = 4f, LaneDashSpeed = 30f;
    const float LaneHatchWarn = 3f, LaneHatchFire = 1.5f, LaneGlowWarn = 1.1f, LaneGlowFire = 2.2f, GazeWarnBlink = 18f;
    const float CurtainStep = 6f, CurtainWarn = 1.2f, CurtainFire = 3f;
    const float GazeBeamGlow = 1.8f;
    const int GazeBeamLines = 3;
    const float GazeBeamWidth = 0.12f;
    const float EscapeAhead = 14f, EscapeStart = 1.8f, EscapeStep = 1.4f, EscapeTip = 1.1f, EscapeWing = 1.2f;
    const int StoneCracks = 7;
    const float CrackFrom = 0.4f, CrackLen = 1.4f, CrackJitter = 0.2f;
    const float ScreamRingStart = 6f, ScreamRingGrow = 0.15f, ScreamRingFlat = 0.6f;
    const int ScreamRingSegs = 20;
    const float ScreamWallStep = 0.8f, ScreamWallH = 0.5f, ScreamWallAmp = 0.4f, ScreamWallFreq = 3f, ScreamWallSpeed = 20f, ScreamWallSpike = 0.8f;
    const float GapPostInset = 0.5f, GapPostHeight = 2f, ImpactCross = 0.7f, WallPostInset = 1.3f, WallPostHeight = 1.6f;
    const float BoltTail = 4f, BoltTailRise = 0.4f, BoltSpark = 0.35f;
    const float CrawlerHalfSpan = 2.5f;
    const int CrawlerSegs = 8;
    const float CrawlerArc = 6f, CrawlerRest = 0.3f, CrawlerWave = 0.25f, CrawlerSlither = 0.6f;
    const float LandRingFrom = 3.5f, LandRingTo = 1.4f;
    const int LandRingSegs = 12;
    const float CrawlerLed = 0.4f;
    const float DeathFlashTime = 0.4f;
    const int DeathFlashRays = 12;
    const float DeathFlashFrom = 2f, DeathFlashReach = 4f, DeathFlashGrow = 40f, DeathFlashBoost = 0.3f;

    static readonly Color SafeCol = new Color(0.45f, 1.4f, 0.65f, 1f);
    static readonly Color MG = new Color(1f, 0.24f, 0.78f);
    static readonly Color CY = new Color(0.24f, 0.94f, 1f);
    static readonly Color FC = new Color(0.69f, 0.73f, 0.8f);
    static readonly Color ME = new Color(0.55f, 0.63f, 0.78f);
    static readonly Color DK = new Color(0.43f, 0.45f, 0.55f);
    static readonly Color WH = new Color(0.94f, 0.96f, 1f);
    static readonly Color RageMG = new Color(1f, 0.16f, 0.27f);
    static readonly Color RageCY = new Color(1f, 0.55f, 0.24f);
    static readonly Color Amber = new Color(1f, 0.7f, 0.35f);
    static readonly Color GhostRed = new Color(1f, 0.15f, 0.35f);
    static readonly Color GhostCyan = new Color(0.15f, 0.8f, 1f);

    // stato
    float _triggerS = -1f;
    /// <summary>
    /// Seconds left before the next random attack. EndAttack and Begin set it again, and StepFight
    /// counts it down only while no attack runs.
    /// </summary>
    float _nextAtk = 2f;
    float _chargeDur = 0.9f;
    /// <summary>
    /// Used only by choreographed spit: when false, FireVolley shifts the aim away from the planned
    /// line so the bolt misses on purpose.
    /// </summary>
    bool _atkHit = true;        // the upcoming attack is aimed at the player
    /// <summary>
    /// Starting state of the linear congruential generator behind Rand. ResetRace reseeds it, going
    /// back to this same constant in choreographed stages so their random choices are the same on
    /// every run.
    /// </summary>
    uint _rng = 0xDEC0DEu;

    Phase _phase;
    float _phaseT;
    float _hp;
    float _fightT;
    float _time;
    /// <summary>
    /// Distance in metres ahead of the ship along the track. The boss is stored in track terms
    /// (distance, lateral, height), so it moves with the ship without any world position being
    /// kept.
    /// </summary>
    float _dist;
    float _lat;
    float _h;
    float _alpha;
    /// <summary>
    /// Phase-two flag. Damage sets it once and nothing in this class clears it until Begin. It
    /// switches colours, timings and the scream attack.
    /// </summary>
    bool _rage;
    /// <summary>
    /// Set once the boss has had her chance this race (prelude started, entry skipped, or given
    /// up), so the free-race trigger in Update does not fire twice.
    /// </summary>
    bool _appeared;
    bool _prelude;
    float _retryT;
    float _hitFlash;
    float _glitchT;
    /// <summary>
    /// Seconds of stun left. StepFight returns early while this is positive, freezing attack timing
    /// but not movement.
    /// </summary>
    float _stunT;
    int _cueIdx;
    VectorHUD _hud;

    Atk _atk;
    bool _charging;
    float _atkT;
    int _spitLeft;
    float _spitNext;
    /// <summary>
    /// Lateral centre of the gap in the current spit wall. NaN marks "no wall yet", so FireWall
    /// picks a fresh random gap for the first wall of each spit attack.
    /// </summary>
    float _wallGap;
    float _gazeLat;
    float _gazeOn;
    float _gazeHold;
    bool _gazeDone;
    /// <summary>
    /// Index of the lane the gaze is locked on: 0, 1 or 2, left to right. It maps to a lateral
    /// position through LaneLat.
    /// </summary>
    int _gzLane;
    int _gzLeft;
    float _gzT;
    bool _gzFire;
    /// <summary>
    /// Radius the scream front has travelled from the boss, in metres. A negative value means no
    /// scream is active; EndAttack sets it back to -1.
    /// </summary>
    float _screamR = -1f;
    float _screamGap;
    bool _screamDone;
    float _dieT;

    /// <summary>
    /// Bolts and crawlers live in track coordinates and are stepped in every phase. Update clears
    /// both when a race stops, so hazards already fired outlast a Leave.
    /// </summary>
    readonly List<Bolt> _bolts = new List<Bolt>();
    readonly List<Crawler> _crawlers = new List<Crawler>();
    /// <summary>
    /// Explosion debris in world coordinates. HandleOriginShift moves it, and StepDying applies
    /// gravity to it.
    /// </summary>
    readonly List<Piece> _pieces = new List<Piece>();
    /// <summary>
    /// Segments of the last frame's main head model, refilled in LateUpdate. Die copies them into
    /// _pieces, so the explosion matches what was on screen.
    /// </summary>
    readonly List<Piece> _rec = new List<Piece>();

    BeamMesh _b;
    Material _mat;
    /// <summary>
    /// Per-draw frame of the face: centre, right, up and forward axes, plus a ghost offset.
    /// DrawBoss sets them and P reads them, so P is only valid inside DrawBoss.
    /// </summary>
    Vector3 _C, _R, _U, _F, _off;
    Vector3 _faceF;
    Quaternion _faceRot;
    float _hBase;
    Color _tint;
    float _tintMix;
    float _drawA;
    /// <summary>
    /// Leave snapshots a world start point and track axes, then moves along them. A track that
    /// curves afterwards does not drag the departing head with it.
    /// </summary>
    Vector3 _leaveFrom, _leaveDir, _leaveUp;
    float _leaveRun, _leaveRise;

    public float UpcomingTriggerS
    {
        get
        {
            // Reports the planned entry distance only while the boss is idle, hasn't appeared, has
            // no prelude running, is allowed on this stage and has a valid trigger; otherwise it
            // reports -1.
            if (_phase != Phase.Off || _appeared || _prelude || !Allowed() || _triggerS <= 0f) return -1f;
            return _triggerS;
        }
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (_b != null) Destroy(_b.gameObject);
        if (_mat != null) Destroy(_mat);
    }

    // ------------------------------------------------------------------
    // API pubblica
    // ------------------------------------------------------------------
    /// <summary>Riarmo della gara: prossimo ingresso scelto lungo la pista.</summary>
    public void ResetRace()
    {
        // Called at race start. It clears all hazards and debris, reseeds the generator and picks
        // the distance along the track where the free-race entry check begins.
        _phase = Phase.Off;
        _appeared = false;
        _prelude = false;
        PreludePadS = -1f;
        _bolts.Clear();
        _crawlers.Clear();
        _pieces.Clear();
        // Choreographed stages reuse the fixed seed so the video plays the same each time. Other
        // races draw a non-zero seed from Unity's generator; the int overload of Range never
        // returns its upper bound.
        _rng = SongStage.Choreo ? 0xDEC0DEu : (uint)UnityEngine.Random.Range(1, int.MaxValue);
        float len = TrackPath.Layout != null ? TrackPath.Layout.lengthS : 0f;
        bool songFree = SongStage.Active && !SongStage.Choreo;
        // Example for a normal race: track 10000 m, ship at 0 and Rand 0.5 give Lerp(0.4, 0.6,
        // 0.5) = 0.5, so the trigger is at 5000 m. In a free song stage it is max(ship distance,
        // 0.72 × 10000 = 7200). A track of zero length gives -1, which disables the trigger.
        if (len <= 0f) _triggerS = -1f;
        // free flight in a song stage: from a fixed share of the track, never behind the ship
        else if (songFree) _triggerS = Mathf.Max(Ps, len * songFreeTrigger);
        else _triggerS = Ps + (len - Ps) * Mathf.Lerp(triggerFrom, triggerTo, Rand());
        _retryT = 0f;
        _cueIdx = 0;
        // SONG STAGE: skip the cues that are already behind the start.
        if (SongStage.Choreo && SongStage.Plan != null)
        {
            var cues = SongStage.Plan.bossCues;
            while (_cueIdx < cues.Count && cues[_cueIdx].t < SongStage.GoAt) _cueIdx++;
            if (SongStage.Plan.bossEnterT < SongStage.GoAt) _appeared = true;
        }
    }

    // ------------------------------------------------------------------
    // Interfaccia per colpi e HUD
    // ------------------------------------------------------------------
    public bool Targetable => _phase == Phase.Fight;
    public bool Busy => _phase != Phase.Off;
    /// <summary>Sta entrando o combattendo.</summary>
    public bool Fighting => _phase == Phase.Fight || _phase == Phase.Enter;
    public float FightStartS { get; private set; }

    /// <summary>
    /// Track distance of the face: always _dist metres ahead of the ship, whatever the ship's
    /// speed.
    /// </summary>
    public float S => Ps + _dist;
    public float Lat => _lat;
    public float H => _h;
    public float Speed => ship != null ? ship.Speed : 0f;
    public bool Charging => _charging;
    /// <summary>Centro del volto.</summary>
    public Vector3 WorldCenter
    {
        get
        {
            // While leaving, the centre follows the world-space path that Leave started. In every
            // other phase it is rebuilt from track coordinates through TP.
            if (_phase == Phase.Leave)
                return _leaveFrom + _leaveDir * _leaveRun + _leaveUp * _leaveRise;
            return TP(S, _lat, _h);
        }
    }
    /// <summary>
    /// Moves with the ship along its camera forward, matching S being tied to the ship. Die uses it
    /// so debris starts with part of the ship's motion.
    /// </summary>
    public Vector3 WorldVel =>
        ship != null ? ship.CameraForward * ship.Speed : Vector3.zero;

    float Ps => ship != null ? ship.DistanceS : 0f;

    /// <summary>Test segmento col volto (colpi e scudo-prua). Niente se non combatte.</summary>
    public bool HitSegment(Vector3 a, Vector3 b, out Vector3 at)
    {
        // Finds the point on segment a–b closest to the face centre by clamping the projection to
        // the segment. A hit needs that point within size × 1.4 metres, 7 m at the default size of
        // 5. A segment of near-zero length is tested at its start point a.
        at = WorldCenter;
        if (!Targetable) return false;
        Vector3 d = b - a;
        float t = d.sqrMagnitude > 1e-6f
            ? Mathf.Clamp01(Vector3.Dot(at - a, d) / d.sqrMagnitude) : 0f;
        Vector3 hit = a + d * t;
        if (Vector3.Distance(hit, at) > size * HitRadius) return false;
        at = hit;
        return true;
    }

    /// <summary>Danno da laser/scudo-prua. Durante la carica i colpi valgono weakSpotMult.</summary>
    public void Damage(float dmg, Vector3 at, bool kill = false)
    {
        // Damage counts only in the Fight phase. A hit while charging is multiplied: 2 damage ×
        // weakSpotMult 3 = 6. It also refreshes the hit flash and a longer glitch.
        if (!Targetable) return;
        bool weak = _charging;
        _hp -= dmg * (weak ? weakSpotMult : 1f);
        _hitFlash = 1f;
        _glitchT = weak ? 0.5f : 0.3f;
        PlayHit(weak);
        // REGIA GARA: niente morti brevi per errore di traiettoria.
        if (SongStage.Choreo && SongPilot.Engaged && !kill) _hp = Mathf.Max(_hp, maxHp * 0.25f);
        // With maxHp 40 and rageAt 0.5, rage starts once HP reaches 20 or less. The flag guards
        // the sound so it plays only once.
        if (!_rage && _hp <= maxHp * rageAt)
        {
            _rage = true;
            PlayRage();
        }
        if (kill || _hp <= 0f) Die();
    }

    /// <summary>Stordita: ferma un attimo, l'attacco in corso si interrompe.</summary>
    public void Stun(float t)
    {
        // Stuns only while fighting. Max keeps the longer of two stuns instead of adding them.
        // EndAttack cancels the current attack and restarts the pause before the next one.
        if (!Targetable) return;
        _stunT = Mathf.Max(_stunT, t);
        EndAttack();
        _glitchT = Mathf.Max(_glitchT, 0.6f);
    }

    // ------------------------------------------------------------------
    // Ciclo di vita
    // ------------------------------------------------------------------
    void Awake()
    {
        Instance = this;
    }
    void OnEnable()
    {
        TrackPath.OnOriginShift += HandleOriginShift;
    }
    void OnDisable()
    {
        TrackPath.OnOriginShift -= HandleOriginShift;
    }
    /// <summary>
    /// Pieces and the leave start point are held in world coordinates, so they are moved back by
    /// the shift along z. Everything else is held as track distance and needs no change.
    /// </summary>
    void HandleOriginShift(float dz)
    {
        var d = new Vector3(0f, 0f, dz);
        foreach (var p in _pieces) { p.a -= d; p.b -= d; }
        _leaveFrom -= d;
    }
    void Start()
    {
        // The line mesh is detached and placed at the origin with no rotation, so the world
        // positions passed to AddSegment are drawn exactly where they lie.
        _b = BeamMesh.Create("MedusaBeams", transform, beamMaterial);
        _b.transform.SetParent(null);
        _b.transform.position = Vector3.zero;
        _b.transform.rotation = Quaternion.identity;
        var mr = _b.GetComponent<MeshRenderer>();
        if (mr != null && mr.sharedMaterial != null)
        {
            // The shared material is copied before the fade distances are set, so other users of
            // the same material keep their own values.
            _mat = new Material(mr.sharedMaterial);
            _mat.SetFloat("_FadeStart", fadeStart);
            _mat.SetFloat("_FadeEnd", fadeEnd);
            mr.sharedMaterial = _mat;
        }
    }

    /// <summary>Compare solo in gara normale, con gli avversari attivi, dallo stage minimo in poi.</summary>
    bool Allowed()
    {
        // Free-race entry needs the default game mode, an active opponent manager, a stage that is
        // not choreographed, and a stage style at or above minStageStyle.
        var om = OpponentManager.Instance;
        return VectorRaceGame.Mode == default && om != null && om.Active && !SongStage.Choreo
            && VectorRaceGame.CurrentStageStyle >= minStageStyle;
    }

    /// <summary>Tratti scomodi: wormhole, ostacoli, Leap, rettilineo finale, traguardo.</summary>
    static bool ZoneBad(float s)
    {
        // True if distance s lies in any wormhole or leap section, in a stretch where the track is
        // flattened or curled for those, in the outro straight, or within 60 m of the world end.
        return TrackPath.InWormholeZone(s) || TrackPath.WormholeFlatten01(s) > 0f || TrackPath.WormholeCurl01(s) > 0f
            || TrackPath.ObstacleFlatten01(s) > 0f || TrackPath.InLeapZone(s) || TrackPath.InLeapRun(s)
            || TrackPath.LeapFlatten01(s) > 0f || s >= TrackPath.OutroStraightS || s >= TrackPath.WorldEndS - FinishMargin;
    }

    /// <summary>
    /// Samples ZoneBad every 40 m starting at s0. The last sample can fall short of s1: for 1500 m
    /// of free stretch it is s0 + 1480.
    /// </summary>
    static bool RangeFree(float s0, float s1)
    {
        for (float s = s0; s <= s1; s += ScanStep)
            if (ZoneBad(s)) return false;
        return true;
    }

    /// <summary>Generatore ripetibile (0..1).</summary>
    float Rand()
    {
        // Standard LCG step with wrap-around uint arithmetic. Bits 8 to 23 are kept and divided by
        // 65536, so the result lies in [0, 65535/65536] and never reaches 1.
        _rng = _rng * 1664525u + 1013904223u;
        return ((_rng >> 8) & 0xFFFFu) / 65536f;
    }

    // ------------------------------------------------------------------
    // Ciclo
    // ------------------------------------------------------------------
    void Update()
    {
        // Timers and the trigger are all relative to the ship, so nothing advances without one.
        if (ship == null) return;
        float dt = Time.deltaTime;
        _time += dt;
        bool racing = VectorRaceGame.RacingNow && !ship.cinematic && !ship.victoryLap;
        // Leaving racing (cinematic, victory lap, race over) cancels the boss and its hazards at
        // once, except while she is dying. When timeScale is 0 (paused) the state is kept instead.
        if (_phase != Phase.Off && _phase != Phase.Dying
            && !racing && Time.timeScale > 0f)
        {
            _phase = Phase.Off;
            _bolts.Clear();
            _crawlers.Clear();
        }

        if (racing)
        {
            // prova da tastiera (9): entra ora, da davanti
            if (DevKeys.Down(KeyCode.Alpha9) && _phase == Phase.Off && !_prelude) StartPrelude();
            // prova da tastiera (U): la nave va a teletrasportarsi dove lei puo' entrare
            if (DevKeys.Down(KeyCode.U) && _phase == Phase.Off && !_prelude) TeleportToBoss();
            // fine del prologo: la fila di pad e' passata -> lei entra
            if (_prelude && Ps > PreludePadS + PreludePassMargin) { _prelude = false; Begin(); }
            // Choreographed stages are driven entirely by RunScript. Otherwise the entry check
            // runs only once the ship has passed _triggerS and nothing else has used up this
            // race's appearance.
            if (SongStage.Choreo)
                RunScript();
            else if (_phase == Phase.Off && !_appeared && !_prelude && Allowed()
                     && _triggerS > 0f && Ps >= _triggerS)
        {
            // The retry timer starts at zero, so the first check runs on the first frame past the
            // trigger and then every 2 s.
            _retryT -= dt;
            // oltre questa frazione della pista rinuncia
            float len = TrackPath.Layout != null ? TrackPath.Layout.lengthS : float.MaxValue;
            // Past 85% of the track (92% in song stages) the boss gives up, by marking herself as
            // appeared, and does not come back this race.
            if (Ps > len * (SongStage.Active ? giveUpAtSong : giveUpAt)) _appeared = true;
            else if (_retryT <= 0f)
            {
                _retryT = RetryEvery;
                // non entra durante ostacoli o wormhole in corso
                bool blocked = ObstacleRun.Active || WormholeRun.Active;
                // fuori dagli stage musicali non entra dopo l'avviso della COSMIC STORM
                bool coast = SongStage.Active || !CosmicStorm.WarningShown;
                // The prelude starts only if no obstacle or wormhole run is active, the storm
                // warning has not shown (outside song stages), and the next 1500 m of track are
                // free of bad zones.
                if (!blocked && coast && RangeFree(Ps, Ps + freeStretch)) StartPrelude();
            }
        }
        }

        _phaseT += dt;
        switch (_phase)
        {
            case Phase.Enter: StepEnter(dt); break;
            case Phase.Fight: StepFight(dt); break;
            case Phase.Leave: StepLeave(dt); break;
            case Phase.Dying: StepDying(dt); break;
        }
        StepBolts(dt);
        StepCrawlers(dt);
        _hitFlash = Mathf.Max(0f, _hitFlash - 4f * dt);
        _glitchT = Mathf.Max(0f, _glitchT - dt);
    }

    // prova da tastiera: porta la nave in un tratto libero + subito il prologo
    void TeleportToBoss()
    {
        // Debug jump: refuses with no track or while the ship is dead or falling. It starts 100 m
        // ahead, or at the planned trigger if that is farther.
        float len = TrackPath.Layout != null ? TrackPath.Layout.lengthS : 0f;
        if (len <= 0f || ship.IsDead || ship.IsFalling) return;
        // piu' avanti del minimo e fuori dalle zone scomode
        float target = Mathf.Max(Ps + TeleportMinJump, _triggerS);
        // The forward search, in 40 m steps, stops at the song-stage give-up fraction in every
        // mode. If it finds no free stretch, it only shows a notice.
        float stop = len * giveUpAtSong;
        while (target < stop && !RangeFree(target, target + freeStretch)) target += ScanStep;
        if (target >= stop)
        {
            if (_hud == null) _hud = FindFirstObjectByType<VectorHUD>();
            if (_hud != null) _hud.ShowNotice("NO ROOM FOR MEDUSA");
            return;
        }
        // Speed is read before the ship is moved and set again afterwards, and the checkpoints are
        // synced to the new distance, so the jump does not disturb the race state.
        float spd = Speed;
        ship.DebugPlaceAt(target);
        ship.DebugSetSpeed(spd);
        var cps = FindFirstObjectByType<CheckpointManager>();
        if (cps != null) cps.SyncTo(target);
        StartPrelude();
    }

    // ------------------------------------------------------------------
    // PROLOGO — la fila di pad arma che annuncia la Medusa prima che arrivi
    // ------------------------------------------------------------------
    void StartPrelude()
    {
        // Marks the appearance as used right away, so the trigger cannot start a second prelude
        // before Begin runs.
        _prelude = true;
        _appeared = true;
        // The pad row sits at least 170 m ahead, or 2.6 s of travel if that is farther: at 100 m/s
        // it is 260 m. Update calls Begin once the ship is 45 m past it.
        PreludePadS = Ps + Mathf.Max(preludeMinDistance, Speed * preludeSeconds);
        if (_hud == null) _hud = FindFirstObjectByType<VectorHUD>();
        if (_hud != null) _hud.ShowNotice("ARM UP - WEAPONS AHEAD");
    }

    // ------------------------------------------------------------------
    // Entrata e uscita
    // ------------------------------------------------------------------
    void Begin()
    {
        // Resets the fight: full HP, no rage, far and high start position, fully transparent. The
        // first attack comes after firstAttackDelay instead of a normal pause.
        _phase = Phase.Enter;
        _phaseT = 0f;
        _appeared = true;
        FightStartS = Ps;
        _hp = maxHp;
        _rage = false;
        _fightT = 0f;
        _dist = enterDistance;
        _h = enterHeight;
        _lat = 0f;
        _alpha = 0f;
        EndAttack();
        _nextAtk = firstAttackDelay;
        _faceF = Vector3.zero;          // niente slerp dal nulla: prende la nave
        _hBase = height;
        RobotVoice.Say("WARNING MEDUSA APPROACHING", true);
        PlayEnter();
    }

    /// <summary>
    /// Quota del volto: il volto e' in alto nell'inquadratura (screenY),
    /// mai sotto height e non piu' di 25 m sopra.
    /// </summary>
    float FramedHeight()
    {
        // Without a camera the face sits at the minimum height.
        if (vectorCamera == null) return height;
        // punto sulla strada sotto di lei e camera
        Vector3 p = TP(S, _lat, 0f);
        Vector3 cam = vectorCamera.transform.position;
        Vector3 d = p - cam;
        float horiz = new Vector2(d.x, d.z).magnitude;
        // che quota e' il raggio dello schermo (screenY) alla stessa distanza
        Ray ray = vectorCamera.ViewportPointToRay(new Vector3(0.5f, screenY, 0f));
        // Height along the viewport ray at screenY, taken at the same horizontal distance as the
        // road point: cam.y + slope × distance. Example: camera at 5 m, slope 0.1, 40 m away gives
        // 9 m, clamped up to the 9.5 m minimum. The result is capped 25 m above the minimum.
        Vector3 dir = ray.direction;
        float dh = new Vector2(dir.x, dir.z).magnitude;
        // A ray pointing almost straight up or down has no usable horizontal part, so the minimum
        // height is used.
        if (dh < 0.001f) return height;
        float peakY = cam.y + dir.y / dh * horiz;
        return Mathf.Clamp(peakY - p.y, height, height + FramedHeightRange);
    }

    void Leave()
    {
        if (_phase != Phase.Fight && _phase != Phase.Enter) return;
        // Only a boss that is entering or fighting can leave, so a second call or a call while
        // dying does nothing. The start point is taken before _phase changes, because WorldCenter
        // reads the phase.
        _leaveFrom = WorldCenter;
        TrackPath.Frame(S, out _, out var tr, out _, out var up);
        _leaveDir = tr;
        _leaveUp = up;
        _leaveRun = 0f;
        _leaveRise = 0f;
        _phase = Phase.Leave;
        _phaseT = 0f;
        EndAttack();
        RobotVoice.Say("MEDUSA ESCAPED", false);
    }

    void Die()
    {
        _phase = Phase.Dying;
        _phaseT = 0f;
        _dieT = 0f;
        EndAttack();
        _bolts.Clear();
        // Bolts and old debris are dropped; crawlers already on the road stay. Debris is built
        // from _rec, the main head drawn in the last frame, so a boss never drawn has no debris.
        _pieces.Clear();
        // L'esplosione usa i segmenti dell'ultima testa disegnata, spinti via dal centro.
        Vector3 c = WorldCenter;
        foreach (var r in _rec)
        {
            Vector3 d = (r.a + r.b) * 0.5f - c;
            // A segment whose midpoint is at the centre gets a random direction, avoiding a
            // zero-length normalize.
            d = d.sqrMagnitude > 1e-4f ? d.normalized : Random.onUnitSphere;
            // Debris gets 6 to 22 m/s outward, up to 6 m/s upward and 60% of the ship's velocity,
            // so the burst keeps pace with the camera at first.
            _pieces.Add(new Piece { a = r.a, b = r.b, c = r.c,
                v = d * Random.Range(6f, 22f) + Vector3.up * Random.Range(0f, 6f) + WorldVel * DebrisInherit });
        }
        RobotVoice.Say("MEDUSA DESTROYED", true);
        PlayDeath();
        ship.AddScore(killScore);
        var hud = FindFirstObjectByType<VectorHUD>();
        if (hud != null) hud.ShowPickup("MEDUSA DESTROYED  +" + killScore);
        if (WeaponManager.Instance != null) WeaponManager.Instance.GiveBossReward();
    }

    // ------------------------------------------------------------------
    // Stati
    // ------------------------------------------------------------------
    /// <summary>Discesa in posizione + dissolvenza d'ingresso.</summary>
    void StepEnter(float dt)
    {
        // SmoothStep eases distance and height from the far, high entry point to fighting position
        // over enterTime. The height target is the framed height, recomputed each frame.
        float u = Mathf.SmoothStep(0f, 1f, _phaseT / enterTime);
        _dist = Mathf.Lerp(enterDistance, distance, u);
        // In quota piena l'inquadratura ALTA la mette sopra la strada (vedi FramedHeight).
        _h = Mathf.Lerp(enterHeight, FramedHeight(), u);
        // Lateral eases toward half the ship's lateral with factor 1 − e^(−dt), roughly a
        // one-second time constant.
        _lat = Mathf.Lerp(_lat, ship.Lateral * 0.5f, 1f - Mathf.Exp(-dt));
        _alpha = Mathf.Clamp01(_phaseT / fadeInTime);
        if (_phaseT >= enterTime)
        {
            _phase = Phase.Fight;
            _phaseT = 0f;
            // Fight starts from the height reached, so the framing follow in StepFight continues
            // without a jump.
            _hBase = _h;
        }
    }

    /// <summary>Esce sfumando: accelera via e sale.</summary>
    void StepLeave(float dt)
    {
        // Moves away faster than the ship: ship speed + 60 m/s, plus 80 m/s for each second of
        // leaving. It rises at 8 + 20·t m/s and fades to zero at leaveTime, then turns off.
        _leaveRun += (Speed + 60f + _phaseT * 80f) * dt;
        _leaveRise += (8f + _phaseT * 20f) * dt;
        _alpha = Mathf.Clamp01(1f - _phaseT / leaveTime);
        if (_phaseT >= leaveTime) _phase = Phase.Off;
    }

    /// <summary>Esplosione: i pezzi volano e cadono.</summary>
    void StepDying(float dt)
    {
        // Debris falls at 9 m/s², and each segment moves as a rigid piece because both ends get
        // the same displacement.
        _dieT += dt;
        foreach (var p in _pieces)
        {
            p.v += Vector3.down * (9f * dt);
            var dv = p.v * dt;
            p.a += dv;
            p.b += dv;
        }
        if (_dieT >= dieTime)
        {
            _pieces.Clear();
            _phase = Phase.Off;
        }
    }

    /// <summary>Deriva laterale + ondeggio, sempre alla stessa distanza circa davanti alla nave.</summary>
    void StepFight(float dt)
    {
        // Fight time is counted for the duration limit; alpha is forced to full in case entry
        // ended partly faded.
        _fightT += dt;
        _alpha = 1f;
        float t = _time;
        // Distance sways ±6 m around 36 m, so 30 to 42 m. In rage a faster ±4 m term is added,
        // giving 26 to 46 m. Both use the shared _time, so the sway doesn't restart with each
        // fight.
        float targetDist = distance + 6f * Mathf.Sin(t * 0.45f)
                           + (_rage ? 4f * Mathf.Sin(t * 1.1f) : 0f);
        // Ease(rate, dt) = 1 − e^(−rate·dt) gives smoothing that does not depend on frame rate. At
        // 1.5/s and 60 fps each frame closes about 2.5% of the remaining gap.
        _dist = Mathf.Lerp(_dist, targetDist, Ease(1.5f, dt));
        // ondeggia lateralmente restando entro strada
        float maxLat = Mathf.Max(2f, TrackPath.HalfWidth(S) - 2f);
        // Example: ship at lateral 5 and sway at its +4 peak give a target of 7. On a road of
        // half-width 8, maxLat is 6, so the target is clamped to 6. maxLat never drops below 2,
        // even on narrow road.
        float sway = (_rage ? 7f : 4f) * Mathf.Sin(t * 0.7f);
        // c'entra anche il player (un filo): non e' un bersaglio fisso
        float targetLat = Mathf.Clamp(ship.Lateral * 0.6f + sway, -maxLat, maxLat);
        _lat = Mathf.Lerp(_lat, targetLat, Ease(1.2f, dt));
        // la quota segue l'inquadratura, ma non durante le riprese cinematiche
        if (!ChaseCamera.CinematicNow)
            _hBase = Mathf.Lerp(_hBase, FramedHeight(), Ease(2f, dt));
        // The visible height bobs ±1.2 m on top of the smoothed framed height.
        _h = _hBase + 1.2f * Mathf.Sin(t * 1.3f);

        // finito il tempo, o qualcosa di scomodo davanti -> via
        // (fuori dagli stage musicali anche l'avviso della COSMIC STORM la manda via)
        bool durationDone = !SongStage.Choreo && _fightT >= fightTimeFree;
        // Fine gara vicina.
        bool endSoon = Ps + 200f + Speed * 5f >= TrackPath.WorldEndS - 60f;
        // In free races the boss leaves after fightTimeFree seconds, or when trouble lies 300 m
        // ahead, or when the finish is near. Example at 100 m/s: she leaves within 760 m of the
        // world end. Choreographed fights leave only through RunScript or ship death.
        bool flee = !SongStage.Choreo
            && (ZoneBad(Ps + 300f) || endSoon
                || ObstacleRun.Active || WormholeRun.Active
                || (CosmicStorm.WarningShown && !SongStage.Active));
        if (durationDone || flee || ship.IsDead) { Leave(); return; }

        // Stun runs down before the check, so a stun of t seconds freezes attacks for about t; the
        // movement above keeps running.
        _stunT -= dt;
        if (_stunT > 0f) return;      // stordita: ferma, niente nuovo attacco

        // Free races pick random attacks on a timer. Choreographed ones wait for RunScript's cues,
        // but StepAttack below still advances whatever attack was started.
        if (!SongStage.Choreo && _atk == Atk.None)
        {
            _nextAtk -= dt;
            if (_nextAtk <= 0f) StartAttack(PickAttack(), true);
        }
        StepAttack(dt);
    }

    /// <summary>
    /// Out of rage: 45% spit, 30% gaze, 25% cables. In rage the first 20% becomes scream, leaving
    /// spit 25%, gaze 30%, cables 25%.
    /// </summary>
    Atk PickAttack()
    {
        float r = Rand();
        if (_rage && r < ScreamChance) return Atk.Scream;
        if (r < SpitUpTo) return Atk.Spit;
        if (r < GazeUpTo) return Atk.Gaze;
        return Atk.Drop;
    }

    /// <summary>
    /// Every attack begins with a charge of chargeTime (shorter in rage). During it Damage applies
    /// the weak-spot multiplier and the face animates toward its attack pose.
    /// </summary>
    void StartAttack(Atk a, bool hit)
    {
        _atk = a;
        _atkHit = hit;
        _charging = true;
        _atkT = 0f;
        _chargeDur = _rage ? chargeTimeRage : chargeTime;
        PlayCharge();
    }

    void EndAttack()
    {
        _atk = Atk.None;
        _charging = false;
        _gazeOn = 0f;
        _screamR = -1f;
        // Pause before the next random attack: the base pause plus Rand in [0, 1). Example in
        // phase 1: 2.6 + 0.4 = 3.0 s.
        _nextAtk = (_rage ? attackPauseRage : attackPause) + Rand();
    }

    /// <summary>Avanza l'attacco in corso: carica, poi effetto, poi fine.</summary>
    void StepAttack(float dt)
    {
        // After the charge, _atkT is reset, so every end time below counts from the start of the
        // effect, not of the charge.
        if (_atk == Atk.None) return;
        _atkT += dt;
        if (_charging)
        {
            // fine carica: parte l'attacco vero e proprio
            if (_atkT < _chargeDur) return;
            _charging = false;
            _atkT = 0f;
            switch (_atk)
            {
                // Spit fires its first wall at once (_spitNext 0). A NaN gap makes that wall pick
                // a fresh random opening.
                case Atk.Spit: _spitLeft = _rage ? spitVolleysRage : spitVolleys; _spitNext = 0f; _wallGap = float.NaN;  Notice("SPIT - GO FOR THE GAP"); break;
                // The ±7 m offset gives the choreographed gaze a start point to slide in from. In
                // free races StartGazeLock replaces it at once with the ship's lane.
                case Atk.Gaze: _gazeDone = false; _gazeHold = 0f; _gazeLat = ship.Lateral + (Rand() < 0.5f ? -7f : 7f); PlayGazeOn(); if (!SongStage.Choreo) { _gzLeft = _rage ? gazeShotsRage : gazeShots; StartGazeLock(); Notice("GAZE - CHANGE LANE"); } break;
                case Atk.Drop:
                {
                    // cavi distesi SULLA PISTA, davanti alla nave, in fila
                    float lead = Mathf.Max(crawlerLeadMin, Speed * crawlerLeadSeconds);
                    // Cables land at least 90 m ahead, or 1.8 s of travel: at 80 m/s that is 144
                    // m, with each next cable 22 m farther. Road half-width is sampled once, 90 m
                    // ahead, and used for every cable.
                    float hw0 = TrackPath.HalfWidth(Ps + crawlerLeadMin);
                    // Each cable's rest lateral is within ±55% of that half-width. It wiggles by
                    // 10–25% of the half-width around that rest point, starting at a random phase.
                    for (int i = 0; i < crawlerCount; i++)
                        _crawlers.Add(new Crawler
                        {
                            s = Ps + lead + i * crawlerSpacing,
                            lat = (Rand() * 2f - 1f) * hw0 * 0.55f,
                            ph = Rand() * 6.2831853f,
                            amp = hw0 * (0.1f + Rand() * 0.15f),
                            drop = 0f
                        });
                    Notice("CABLES - STEER AROUND");
                    break;
                }
                case Atk.Scream:
                    _screamR = 0f;
                    _screamDone = false;
                    float arm = TrackPath.HalfWidth(Ps);
                    // The gap centre is kept far enough in that the whole ±2.8 m gap plus a 0.5 m
                    // margin fits on the road. Narrow road clamps the range to zero, giving a
                    // centred gap.
                    _screamGap = (Rand() * 2f - 1f) * Mathf.Max(0f, arm - ScreamGapHalf - 0.5f);
                    Notice("SCREAM - FIND THE GAP");
                    PlayScream();
                    break;
            }
        }
        switch (_atk)
        {
            case Atk.Spit:
            {
                // Example with 3 volleys 0.65 s apart: walls go out at 0, 0.65 and 1.3 s. The
                // attack ends when _atkT passes 2 s (1.2 s when choreographed), with the volleys
                // still counted.
                _spitNext -= dt;
                if (_spitNext <= 0f && _spitLeft > 0)
                {
                    _spitLeft--;
                    _spitNext = SongStage.Choreo ? 0.3f : (_rage ? spitIntervalRage : spitInterval);
                    FireVolley();
                }
                if (_spitLeft <= 0 && _atkT > (SongStage.Choreo ? 1.2f : 2f)) EndAttack();
                break;
            }
            case Atk.Gaze:
            {
                // Free races use the lane lock. The code below is the choreographed gaze, which
                // tracks a point on the plan's planned line offset by 3.6 m.
                if (!SongStage.Choreo) { StepGazeLock(dt); break; }
                _gazeOn = Mathf.Min(1f, _gazeOn + dt * 4f);
                float aimLat = ship.Lateral;
                if (SongStage.Choreo && SongStage.Plan != null)
                    aimLat = SongStage.Plan.LatAt(Ps + ScriptGazeLookAhead) + ScriptGazeOffset;
                // The aim point slides toward its target at 5 m/s (7 in rage), so a ship moving
                // sideways quickly can outrun it.
                _gazeLat = Mathf.MoveTowards(_gazeLat, aimLat, (_rage ? 7f : 5f) * dt);
                // Regia gara: con il pilota automatico lo sguardo non pietrifica.
                bool supportGaze = SongStage.Choreo && SongPilot.Engaged;
                // Petrify needs 0.4 s of accumulated time within 1.1 m of the aim. Time outside
                // drains the hold at twice that rate. _gazeDone limits each gaze attack to one
                // petrify.
                bool frozen = !_gazeDone && !supportGaze
                    && Mathf.Abs(_gazeLat - ship.Lateral) < 1.1f && !ship.IsDead;
                if (!frozen) _gazeHold = Mathf.Max(0f, _gazeHold - dt * 2f);
                else PlayGazeHold(dt);
                if (frozen)
                {
                    _gazeHold += dt;
                    if (_gazeHold > 0.4f) Petrify();
                }
                if (_atkT > (_rage ? RageGazeEnd : GazeEnd)) EndAttack();
                break;
            }
            case Atk.Drop:
                // i cavi sono gia' in pista: l'attacco finisce poco dopo
                if (_atkT > 1f) EndAttack();
                break;
            case Atk.Scream:
                // The front moves at 32 m/s (40 in rage, 90 when choreographed). In the Scream
                // case Time.deltaTime is the same value as dt.
                float sp = SongStage.Choreo ? 90f : (_rage ? screamSpeedRage : screamSpeed);
                _screamR += sp * Time.deltaTime;
                // una sola volta, quando il muro ti passa addosso: il varco
                // scelto e' fermo, sei tu che devi stare in corridoio
                if (!_screamDone && _screamR >= _dist)
                {
                    // The boss sits _dist ahead, so the front reaches the ship when its radius
                    // equals _dist, and the check runs just once. The ship counts as in the gap
                    // when within 2.3 m (2.8 − 0.5) of its centre; otherwise the steering jams.
                    _screamDone = true;
                    bool inGap = !SongStage.Choreo && Mathf.Abs(ship.Lateral - _screamGap) < ScreamGapHalf - ScreamGapMargin;
                    if (!inGap) ship.Jam(screamJam);
                }
                // The attack lasts until the front is 40 m past the ship, which lets DrawScream
                // fade the ring out.
                if (_screamR > _dist + 40f) EndAttack();
                break;
        }
    }

    /// <summary>
    /// The HUD is looked up on first use and cached in _hud, shared with StartPrelude and
    /// TeleportToBoss.
    /// </summary>
    void Notice(string text)
    {
        if (SongStage.Choreo) return; // nessun testo nel video di regia
        if (_hud == null) _hud = FindFirstObjectByType<VectorHUD>();
        if (_hud != null) _hud.ShowNotice(text);
    }

    // ------------------------------------------------------------------
    // Effetti degli attacchi
    // ------------------------------------------------------------------
    /// <summary>Un muro di colpi a terra attraverso la strada, con UN varco.</summary>
    void FireWall()
    {
        // primo muro: varco a caso; poi il varco si sposta di poco
        float hw0 = TrackPath.HalfWidth(Ps + _dist * 0.5f);
        // Road half-width is taken halfway between ship and boss. The gap centre stays far enough
        // in for a 3 m clear half-gap plus 0.4 m. Example: half-width 8 gives a gap centre within
        // ±4.6.
        float maxW = Mathf.Max(0f, hw0 - 3f - 0.4f);
        if (float.IsNaN(_wallGap)) _wallGap = (Rand() * 2f - 1f) * maxW;
        else
        {
            float dir = Rand() < 0.5f ? -1f : 1f;
            // Later walls move the gap 1.5 to 3.5 m to a random side, clamped to the road, so each
            // wall asks for a small steer from the last.
            _wallGap = Mathf.Clamp(_wallGap + dir * (1.5f + Rand() * 2f), -maxW, maxW);
        }
        // un colpo ogni 2.4 m da bordo a bordo, saltando quelli a meno di 3 m dal varco
        bool post = true;
        // Bolt landing points every 2.4 m from 0.6 m inside each edge. With half-width 8 they are
        // −7.4, −5.0, −2.6, −0.2, 2.2, 4.6 and 7.0. A gap at 1.0 drops −0.2 and 2.2, which lie
        // within 3 m, leaving five bolts.
        for (float lat = -hw0 + 0.6f; lat <= hw0 - 0.6f + 0.01f; lat += 2.4f)
            if (Mathf.Abs(lat - _wallGap) >= 3f)
            {
                // Every bolt leaves from the mouth (1.5 m above face centre) and flies toward its
                // own landing lateral at the slower wall speed. Only the first bolt kept carries
                // the post flag, so the gap markers are drawn once per wall.
                _bolts.Add(new Bolt { s = S, lat = _lat, h = _h + 1.5f,
                    lat0 = _lat, h0 = _h + 1.5f, d0 = _dist, aim = lat, mag = Rand() < 0.5f,
                    spd = WallBoltSpeed, wall = true, post = post, gap = _wallGap });
                post = false;
            }
        PlayVolley();
    }

    // ------------------------------------------------------------------
    // Sguardo di corsia: colpisce una delle tre corsie
    // ------------------------------------------------------------------
    float LaneHalf => TrackPath.HalfWidth(Ps) / 3f;
    /// <summary>
    /// Three equal lanes across the road: with half-width 9, LaneHalf is 3, lane centres are −6, 0
    /// and 6, and any lateral below −3 falls in lane 0.
    /// </summary>
    float LaneLat(int lane) => (lane - 1) * 2f * LaneHalf;
    int LaneOf(float lat) => lat < -LaneHalf ? 0 : lat > LaneHalf ? 2 : 1;

    void StartGazeLock()
    {
        // The lane is chosen from the ship's position when the warning starts. The ship then has
        // the warning time to leave it. The per-shot flags are reset so every shot can petrify
        // once.
        _gzLane = LaneOf(ship.Lateral);
        _gzT = 0f;
        _gzFire = false;
        _gazeDone = false;
        _gazeHold = 0f;
        _gazeLat = LaneLat(_gzLane);
    }

    void StepGazeLock(float dt)
    {
        _gzT += dt;
        _gazeLat = LaneLat(_gzLane);
        // The warning lasts 0.95 s (0.7 in rage). Glow builds to 0.45 during it and jumps to full
        // when the shot fires, which also restarts _gzT to time the shot.
        float warn = _rage ? gazeWarnTimeRage : gazeWarnTime;
        if (!_gzFire)
        {
            _gazeOn = Mathf.Min(0.45f, _gazeOn + dt * 3f);
            if (_gzT >= warn)
            {
                _gzFire = true;
                _gzT = 0f;
                PlayGazeFire();
            }
            return;
        }
        _gazeOn = 1f;
        // A ship within LaneHalf + 0.4 m of the lane centre is caught. It is petrified after 0.15
        // s of accumulated exposure, at most once per shot.
        if (Mathf.Abs(ship.Lateral - _gazeLat) < LaneHalf + 0.4f && !ship.IsDead && !_gazeDone)
        {
            _gazeHold += dt;
            if (_gazeHold > 0.15f) Petrify();
        }
        else _gazeHold = Mathf.Max(0f, _gazeHold - dt * 2f);
        if (_gzT >= gazeFireTime)
        {
            // _gzLeft counts shots: after each 0.45 s shot a new lock is taken on the ship's
            // current lane, until the count runs out.
            if (--_gzLeft > 0) StartGazeLock();
            else EndAttack();
        }
    }

    void Petrify()
    {
        _gazeDone = true;
        // The shield count is read before the hit, so steering jams only when the ship had no
        // shield going in, even if the hit uses up the last shield.
        int hadShield = ship.WeaponShield;
        ship.WeaponHit(petrifyDamage, petrifySpeedKeep, 0f, 0f);
        if (hadShield <= 0) ship.Jam(petrifyJam);
        Shader.SetGlobalFloat("_VectrexGlitch", 0.3f);
        PlayPetrify();
    }

    /// <summary>Fronte dell'onda-urlo: muro ondulato che avanza sulla pista, con un VARCO di salvezza.</summary>
    void DrawScreamWall()
    {
        // The wall is drawn at S minus the front radius, so it moves from the boss toward the
        // ship. Once it is more than 10 m behind the ship, nothing is drawn.
        float rw = S - _screamR;          // davanti al player (il fronte avanza verso di lui)
        if (rw < Ps - 10f) return;
        float hwR = TrackPath.HalfWidth(rw);
        Color mg = Mg;
        mg.a = _alpha;
        float g0 = _screamGap - ScreamGapHalf, g1 = _screamGap + ScreamGapHalf;
        // The wall is built from 0.8 m pieces with a height wave that travels across the road. Any
        // piece that touches the gap, even partly, is skipped, so the opening looks slightly wider
        // than ±2.8 m.
        for (float lat = -hwR; lat < hwR; lat += 0.8f)
        {
            float a1 = Mathf.Min(lat + 0.8f, hwR);
            bool inGap = a1 > g0 && lat < g1;
            if (inGap) continue;
            float h1 = 0.5f + 0.4f * Mathf.Sin(lat * 3f + _time * 20f);
            float h2 = 0.5f + 0.4f * Mathf.Sin(a1 * 3f + _time * 20f);
            _b.AddSegment(TP(rw, lat, h1), TP(rw, a1, h2), mg);
            _b.AddSegment(TP(rw, lat, PostFoot), TP(rw, lat, h1 + 0.8f),
                new Color(mg.r, mg.g, mg.b, mg.a * 0.4f));
        }
        // colonne sicure sui bordi del varco
        Color safe = SafeCol;
        safe.a = _alpha;
        // Green posts stand 0.5 m inside each gap edge, matching the margin the scream check in
        // StepAttack uses.
        foreach (float lat in new[] { g0 + 0.5f, g1 - 0.5f })
            _b.AddSegment(TP(rw, lat, PostFoot), TP(rw, lat, 2f), safe);
    }

    /// <summary>Sputo: in gara libera un muro con varco; in regia un solo colpo verso la rotta scritta.</summary>
    void FireVolley()
    {
        float aimLat = ship.Lateral;
        if (SongStage.Choreo && SongStage.Plan != null)
        {
            // Choreographed aim: flight time is distance / 42 m/s, and the bolt is aimed at the
            // plan's line at arrival time. A planned miss shifts the aim 4.5 m toward the road
            // centre.
            float hitAt = SongClock.Time + _dist / BoltSpeed;
            float hitLat = SongStage.Plan.LatAt(SongStage.Plan.S(hitAt));
            aimLat = _atkHit ? hitLat : hitLat + (hitLat > 0f ? -ScriptMissOffset : ScriptMissOffset);
        }
        // Free races fire a whole wall instead. The aim worked out above is used only by the
        // choreographed single bolt below.
        if (!SongStage.Choreo)
        {
            FireWall();
            return;
        }
        for (int i = 0; i < 1; i++)
        {
            _bolts.Add(new Bolt
            {
                s = S, lat = _lat + i * ScriptBoltSpread, h = _h + 1.5f,
                lat0 = _lat + i * ScriptBoltSpread, h0 = _h + 1.5f, d0 = _dist,
                aim = aimLat + i, mag = Rand() < 0.5f
            });
        }
        PlayVolley();
    }

    void StepBolts(float dt)
    {
        float ps = Ps;    // la nave va piu' forte: il colpo le viene incontro
        foreach (var bo in _bolts)
        {
            // The track distance changes by ship speed minus bolt speed, so the gap to the ship
            // closes at spd m/s. Example: from 36 m, a 42 m/s bolt arrives in about 0.86 s, a 28
            // m/s wall bolt in about 1.29 s.
            bo.s += (Speed - bo.spd) * dt;
            // Flight progress runs 0 to 1 as the gap to the ship shrinks from launch distance to
            // zero. The bolt slides sideways to its aim and drops to 1 m along the way.
            float u = Mathf.Clamp01(1f - (bo.s - ps) / Mathf.Max(bo.d0, 1f));
            bo.lat = Mathf.Lerp(bo.lat0, bo.aim, u);
            bo.h = Mathf.Lerp(bo.h0, 1f, u);
            // Each bolt is resolved once, on reaching 1.5 m in front of the ship. It hits only if
            // within 1.3 m laterally while the ship is neither dead nor warping, and pushes the
            // ship away from its own side.
            if (bo.s <= ps + 1.5f)
            {
                bo.done = true;
                if (!ship.IsDead && !ship.warp && Mathf.Abs(bo.lat - ship.Lateral) < 1.3f)
                {
                    ship.WeaponHit(boltDamage, boltSpeedKeep,
                        Mathf.Sign(bo.lat - ship.Lateral + 0.001f), 0.08f);
                    PlayBoltHit();
                }
            }
        }
        // Bolts that have resolved are removed after the loop, so the list is never changed while
        // it is being walked.
        _bolts.RemoveAll(b => b.done);
    }

    void StepCrawlers(float dt)
    {
        float ps = Ps;
        foreach (var c in _crawlers)
        {
            // Landing takes 0.6 s, and a cable can hit only once fully landed. Cables more than 20
            // m behind the ship are dropped.
            c.drop = Mathf.Min(1f, c.drop + dt / 0.6f);
            c.ph += dt * 1.3f;
            // superati dalla nave: spariscono (sono dietro)
            if (c.s < ps - 20f) c.done = true;
            float ofs = c.lat + Mathf.Sin(c.ph) * c.amp;
            // colpisce quando la nave ci passa sopra a terra, entro 2 m lungo la pista
            if (c.drop >= 1f && !c.done && Mathf.Abs(c.s - ps) < 2f
                && Mathf.Abs(ofs - ship.Lateral) < 1.4f && !ship.IsAirborne && !ship.IsDead)
            {
                // A cable hits when the ship is within 2 m along the track and 1.4 m of its
                // wiggling lateral, on the ground and alive. An airborne ship passes over it.
                // After one hit the cable is removed.
                c.done = true;
                ship.WeaponHit(crawlerDamage, crawlerSpeedKeep,
                    Mathf.Sign(ofs - ship.Lateral + 0.001f), 0.15f);
            }
        }
        _crawlers.RemoveAll(c => c.done);
    }

    // ------------------------------------------------------------------
    // Regia di gara: entra nel video, attacca sui cue, se ne va
    // ------------------------------------------------------------------
    void RunScript()
    {
        // Needs a plan with a boss entry time; a negative time means the song has no boss.
        var p = SongStage.Plan;
        if (p == null || p.bossEnterT < 0f) return;
        float now = SongClock.Time;
        // Entry happens only inside the plan's window and only once per race, because Begin sets
        // _appeared.
        if (_phase == Phase.Off && !_appeared && now >= p.bossEnterT && now < p.bossLeaveT)
            Begin();
        // Cues are consumed in order as song time passes them, even when the boss cannot act. A
        // cue that arrives before the fight, during a stun or after leaving is dropped.
        while (_cueIdx < p.bossCues.Count && now >= p.bossCues[_cueIdx].t)
        {
            var c = p.bossCues[_cueIdx++];
            if (_phase == Phase.Fight && _stunT <= 0f)
            {
                EndAttack();
                // Cue type 1 is spit and any other type is gaze. The running attack is ended
                // first, so a cue always restarts with a fresh charge.
                StartAttack(c.attack == 1 ? Atk.Spit : Atk.Gaze, c.hit);
            }
        }
        if (now >= p.bossLeaveT && _phase == Phase.Fight) Leave();
    }

    // ------------------------------------------------------------------
    // Disegno
    // ------------------------------------------------------------------
    // Posizione di un punto della pista (base destra/su).
    static Vector3 TP(float s, float lat, float h)
    {
        // Converts track coordinates to world: the track point at distance s, moved lat along its
        // right axis and h along its up axis.
        TrackPath.Frame(s, out var pos, out _, out var r, out var up);
        return pos + r * lat + up * h;
    }

    void LateUpdate()
    {
        if (_b == null) return;
        _b.Clear();
        _rec.Clear();  // il record e' sempre quello dell'ultimo frame disegnato
        // Hazards are drawn in every phase. The head appears only while entering, fighting or
        // leaving, and debris only while dying.
        if (ship != null && vectorCamera != null)
        {
            if (_phase == Phase.Enter || _phase == Phase.Fight || _phase == Phase.Leave)
                DrawBoss();
            else if (_phase == Phase.Dying)
                DrawPieces();
            DrawBolts();
            DrawCrawlers();
        }
        _b.Apply();
    }

    /// <summary>Orienta il volto verso la nave e disegna testa, sguardo, barra e urlo.</summary>
    void DrawBoss()
    {
        _C = WorldCenter;
        // Il volto guarda indietro lungo la pista, girato verso la nave di al massimo 18 gradi.
        if (_phase != Phase.Leave)
        {
            // The face looks back down the track, turned toward the ship by at most 18° in the
            // road plane. While leaving, the last rotation is kept.
            TrackPath.Frame(S, out _, out var fwd, out _, out var up);
            Vector3 back = -fwd;
            Vector3 toShip = Vector3.ProjectOnPlane(ship.transform.position - _C, up);
            Quaternion target = Quaternion.LookRotation(
                toShip.sqrMagnitude > 1e-3f
                    ? Vector3.RotateTowards(back, toShip.normalized, MaxTurnToShip * Mathf.Deg2Rad, 0f)
                    : back, up);
            // Begin zeroes _faceF, so the first frame snaps to the target; after that the rotation
            // slerps toward it at rate 3/s.
            _faceRot = _faceF.sqrMagnitude < 0.5f
                ? target
                : Quaternion.Slerp(_faceRot, target, Ease(FaceFollow, Time.deltaTime));
        }
        _faceF = _faceRot * Vector3.forward;
        _F = _faceF;
        _U = _faceRot * Vector3.up;
        _R = Vector3.Cross(_F, _U).normalized;
        // A hit brightens the head by up to 60%, fading with _hitFlash.
        _drawA = _alpha * (1f + 0.6f * _hitFlash);
        // Glitch happens after a hit or stun, and in rage on about 2% of frames. At least ±0.3 m
        // of split at size 5 draws red and cyan ghosts on either side.
        bool glitch = _glitchT > 0f || (_rage && Random.value < RageGlitchChance);
        if (glitch)
        {
            float wob = Mathf.Max(0.5f, _glitchT * 2f) * size * 0.12f;
            _recording = false;
            DrawModel(_R * wob, GhostRed, 0.35f);
            DrawModel(-_R * wob, GhostCyan, 0.35f);
        }
        _recording = true;
        // Only the main model is recorded for debris, with a small random sideways jitter while
        // glitching. Gaze, bar and scream are drawn after recording stops.
        DrawModel(glitch ? _R * ((Random.value - 0.5f) * size * 0.1f) : Vector3.zero, default, 1f);
        _recording = false;
        DrawGaze();
        DrawBar();
        DrawScream();
    }

    // Modello della testa; con alphaMul < 1 e' un fantasma tinto (non registrato).
    bool _recording;
    void DrawModel(Vector3 off, Color tint, float alphaMul)
    {
        // A model drawn below full alpha counts as a ghost: every segment takes the tint colour
        // instead of its own.
        _off = off; _tint = tint; _tintMix = alphaMul < 1f ? 1f : 0f;
        float a0 = _drawA;
        _drawA *= alphaMul;
        DrawCables();
        DrawFace();
        _drawA = a0;
    }

    /// <summary>Punto del volto in unita' di disegno (x a destra, y in giu', z fuori dal volto).</summary>
    Vector3 P(float x, float y, float z = 0f)
    {
        // Face-space point in drawing units: x to the right, y downward (so negative y is up) and
        // z out of the face, scaled by size. Example: P(0, 0.98) is the chin, 4.9 m below centre
        // at size 5.
        return _C + _off + (_R * x - _U * y + _F * z) * size;
    }

    /// <summary>
    /// Final alpha is the segment's weight × the head's draw alpha, which already includes fade,
    /// flash and ghost factor. Recorded segments keep this final colour as debris.
    /// </summary>
    void Seg(Vector3 a, Vector3 b, Color c, float al)
    {
        Color col = _tintMix > 0f ? _tint : c;
        col.a = al * _drawA;
        _b.AddSegment(a, b, col);
        if (_recording) _rec.Add(new Piece { a = a, b = b, c = col });
    }

    /// <summary>
    /// Joins the points in order as an open line; repeating the first point at the end closes the
    /// shape.
    /// </summary>
    void Poly(Color c, float al, params Vector3[] pts)
    {
        for (int i = 1; i < pts.Length; i++)
            Seg(pts[i - 1], pts[i], c, al);
    }

    /// <summary>
    /// Colours switch to the red and orange set while raging.
    /// </summary>
    Color Mg => _rage ? RageMG : MG;
    Color Cy => _rage ? RageCY : CY;
    Color Eye => _rage ? new Color(1f, 0.16f, 0.16f) : MG;

    /// <summary>Capelli-serpenti: cavi a nastro che ondeggiano, con testa e mascelle in punta.</summary>
    void DrawCables()
    {
        // The wide-open spit pose applies only after the charge, while the spit is playing out.
        bool spit = _atk == Atk.Spit && !_charging;
        float t = _time;
        var pts = new Vector3[CableSegs + 1];
        var us = new float[CableSegs + 1];
        for (int i = 0; i < CableCount; i++)
        {
            // Twelve cables spread over about 0.96π radians starting just below zero. Since y
            // points down in P, the negative sines fan them over the top of the head.
            float ang = -0.06283186f - i / 11f * Mathf.PI * 0.96f;
            // Per-cable variety without randomness: (i × 37) mod 10 gives an extra length in
            // tenths. Example i = 1: 7 × 0.13 = 0.91, so length 2.91 units.
            float len = 2f + i * 37 % 10 / 10f * 1.3f;
            float phase = i * 1.7f;
            float width = 0.09f + i * 13 % 5 / 120f;
            bool hot = i % 3 == 0;
            float rx = Mathf.Cos(ang) * 0.8f;
            float ry = -0.5f + Mathf.Sin(ang) * 0.7f;
            // Reach shrinks to 65% while charging, stretches to about 1.2 with a pulse while
            // spitting, and is 15% longer in rage.
            float reach = len * (_charging ? 0.65f : spit ? 1.2f + 0.15f * Mathf.Sin(t * 9f + i) : 1f) * (_rage ? 1.15f : 1f);
            float freq = _rage ? 5f : spit ? 3.5f : 2.2f;
            float wave = _rage ? 0.55f : 0.3f;
            // Side says which half of the fan the cable is on, so the curl and bend push outward;
            // a zero cosine is treated as the right side.
            float side = Mathf.Sign(Mathf.Cos(ang));
            if (side == 0f) side = 1f;
            for (int k = 0; k <= CableSegs; k++)
            {
                float u = k / 14f;
                // Two travelling sine waves give the wriggle. The first grows toward the tip
                // (times u), so the root stays fixed to the head.
                float sway = Mathf.Sin(t * freq + phase - u * 5f) * wave * u
                             + Mathf.Sin(t * freq * 0.6f + phase * 2f - u * 3f) * wave * 0.4f;
                float along = reach * u;
                // in carica i cavi si arricciano all'indietro
                float curl = _charging ? -u * u * 0.9f * side : 0f;
                float a = ang + curl + u * 0.35f * side;
                float x = rx + Mathf.Cos(a) * along - Mathf.Sin(a) * sway;
                float y = ry + Mathf.Sin(a) * along + Mathf.Cos(a) * sway;
                // Cables lean out of the face toward the ship as u², more while spitting.
                float z = (spit ? 0.9f : 0.35f) * u * u + 0.15f * Mathf.Sin(t * 1.3f + phase + u * 3f);
                pts[k] = P(x, y, z);
                us[k] = u;
            }
            Color col = hot ? Mg : Cy;
            Vector3 prevL = default, prevR = default;
            for (int k = 0; k <= CableSegs; k++)
            {
                Vector3 next = pts[Mathf.Min(k + 1, CableSegs)];
                Vector3 prev = pts[Mathf.Max(k - 1, 0)];
                // Each point is pushed both ways across the cable, perpendicular to its direction
                // and to the face normal, forming a ribbon. The ribbon narrows by up to 30% toward
                // the tip.
                Vector3 across = Vector3.Cross((next - prev).normalized, _F);
                Vector3 w = across.normalized * (size * width * (1f - us[k] * 0.3f));
                Vector3 l = pts[k] - w, r = pts[k] + w;
                if (k > 0)
                {
                    Seg(prevL, l, ME, 0.7f);
                    Seg(prevR, r, ME, 0.7f);
                    // A rung across the ribbon every third point, in the cable's accent colour,
                    // with dim rungs in between.
                    Seg(l, r, k % 3 == 0 ? col : ME, k % 3 == 0 ? 0.9f : 0.35f);
                }
                prevL = l;
                prevR = r;
            }
            // scintilla che corre lungo il cavo
            int spark = Mathf.FloorToInt(Mathf.Repeat(t * 2.5f + i * 0.3f, 1f) * CableSegs);
            // A white spark runs root to tip 2.5 times a second, offset per cable. When Repeat
            // returns its top value the spark lands on the last point and is skipped.
            if (spark < CableSegs) Seg(pts[spark], pts[spark + 1], WH, 0.9f);
            // testa del serpente
            Vector3 tip = pts[CableSegs];
            // Direction of the tip, from the point two steps back, so the snake head lines up with
            // the end of the cable.
            Vector3 fw = (pts[CableSegs] - pts[CableSegs - 2]).normalized;
            Vector3 sd = Vector3.Cross(fw, _F).normalized;
            float hs = size * 0.2f;
            // Jaws snap wide and fast while spitting or raging, and open slowly and slightly
            // otherwise. Above 0.5 they spit three random white sparks from the mouth.
            float bite = spit || _rage ? 0.7f + 0.3f * Mathf.Sin(t * 12f + i) : 0.2f + 0.1f * Mathf.Sin(t * 3f + i);
            Vector3 b0 = tip + sd * (hs * 0.6f);
            Vector3 b1 = tip - sd * (hs * 0.6f);
            Vector3 j0 = tip + fw * (hs * 1.2f) + sd * (hs * 0.75f);
            Vector3 j1 = tip + fw * (hs * 1.2f) - sd * (hs * 0.75f);
            Poly(ME, 1f, b0, j0, j1, b1, b0);
            // mascelle che si aprono
            Vector3 f0 = j0 + fw * (hs * 0.9f * (0.6f + bite)) + sd * (hs * 0.3f * bite);
            Vector3 f1 = j1 + fw * (hs * 0.9f * (0.6f + bite)) - sd * (hs * 0.3f * bite);
            Seg(j0 - sd * (hs * 0.25f), f0 - sd * (hs * 0.25f), col, 1f);
            Seg(j1 + sd * (hs * 0.25f), f1 + sd * (hs * 0.25f), col, 1f);
            Seg(j0, f0, ME, 0.8f);
            Seg(j1, f1, ME, 0.8f);
            Vector3 eyeAt = tip + fw * (hs * 0.5f);
            Seg(eyeAt - sd * (hs * 0.3f), eyeAt + sd * (hs * 0.3f), Eye, 0.6f + 0.4f * Mathf.Sin(t * 8f + i));
            if (bite > 0.5f)
            {
                Vector3 mouth = (f0 + f1) * 0.5f + fw * (hs * 0.4f);
                for (int k = 0; k < 3; k++)
                {
                    float a = Random.value * 6.28f;
                    Seg(mouth, mouth + (sd * Mathf.Cos(a) + _U * Mathf.Sin(a)) * (hs * 0.5f), WH, 0.8f);
                }
            }
        }
    }

    void DrawFace()
    {
        float t = _time;
        bool spit = _atk == Atk.Spit && !_charging;
        bool gaze = _atk == Atk.Gaze && !_charging;
        // Charge progress 0 to 1 drives a gradual opening of the jaw and eye glow. Open is
        // 0.22–0.42 while spitting or raging, up to 0.12 while charging, 0.22 just after a hit,
        // and 0.05 at rest.
        float chargeT = _charging ? Mathf.Clamp01(_atkT / _chargeDur) : 0f;
        float open = spit || _rage ? 0.32f + 0.10f * Mathf.Sin(t * 10f)
            : _charging ? 0.12f * chargeT
            : _hitFlash > 0.3f ? 0.22f : 0.05f;
        // --- contorno ---
        Poly(FC, 0.95f, P(-0.6f, -0.66f), P(-0.68f, -0.3f), P(-0.64f, 0f), P(-0.58f, 0.25f));
        // The right half of the face is drawn in the darker metal colour and the left in the
        // lighter face colour, giving the head a lit and a shaded side.
        Poly(ME, 1f, P(0.6f, -0.66f), P(0.7f, -0.66f), P(0.74f, -0.3f), P(0.7f, 0f), P(0.62f, 0.28f));
        Poly(ME, 0.6f, P(0.6f, -0.66f), P(0.66f, -0.3f), P(0.62f, 0f), P(0.56f, 0.25f));
        // --- mascella (si apre nello sputo) ---
        Poly(FC, 0.95f, P(-0.58f, 0.25f), P(-0.5f, 0.42f + open * 0.5f), P(-0.34f, 0.70f + open),
            P(-0.14f, 0.92f + open), P(0f, 0.98f + open), P(0.14f, 0.92f + open),
            P(0.34f, 0.70f + open), P(0.5f, 0.42f + open * 0.5f), P(0.62f, 0.28f));
        // sommita' del cranio
        Poly(FC, 0.45f, P(-0.6f, -0.66f), P(-0.4f, -0.88f), P(0f, -0.98f), P(0.4f, -0.88f), P(0.6f, -0.66f));
        Poly(ME, 0.9f, P(0.04f, -0.98f), P(0.02f, -0.6f), P(0.08f, -0.3f), P(0.05f, 0f),
            P(0.12f, 0.3f), P(0.1f, 0.98f + open));
        // --- ciocche ---
        for (int i = 0; i < 5; i++)
        {
            float y = -0.75f + i * 0.3f;
            Poly(Cy, 0.55f, P(0.16f, y), P(0.28f, y), P(0.34f, y + 0.08f), P(0.5f, y + 0.08f));
            Vector3 tip = P(0.52f, y + 0.08f);
            Seg(tip - _R * (size * 0.02f), tip + _R * (size * 0.02f), Cy, 0.7f);
        }
        // crepe
        Poly(DK, 0.7f, P(-0.55f, -0.6f), P(-0.42f, -0.48f), P(-0.46f, -0.36f));
        Poly(DK, 0.7f, P(-0.62f, 0.1f), P(-0.5f, 0.16f), P(-0.54f, 0.3f));
        // --- tacche scolpite ---
        for (int k = 0; k < 7; k++)
        {
            float x = -0.52f + k * 0.03f;
            Seg(P(x, 0.32f), P(x, 0.32f + (k % 3 == 0 ? 0.1f : 0.06f)), FC, 0.5f);
        }
        // --- banda degli occhi: cornice e griglia che si accende ---
        float gMouth = gaze ? 1f : (_charging ? chargeT : (_rage ? 1f : 0.6f));
        // Eye-band glow (gMouth) is full during gaze or rage, follows charge progress while
        // charging, and is 0.6 otherwise. The outer grid lines get half weight.
        Poly(ME, 0.9f, P(-0.62f, -0.27f), P(0.68f, -0.27f), P(0.64f, 0f), P(-0.58f, 0f), P(-0.62f, -0.27f));
        // righe della griglia
        for (int k = 0; k < 4; k++)
        {
            float y = -0.24f + k * 0.065f;
            Seg(P(-0.56f, y), P(0.62f, y), Eye, (0.15f + 0.25f * gMouth) * (k == 1 || k == 2 ? 1f : 0.5f));
        }
        // --- occhi: scorrono a destra e sinistra, piu' veloci nello sguardo ---
        float flick = Mathf.Sin(t * (gaze ? 6f : 2f)) * 0.5f;
        for (int side = -1; side <= 1; side += 2)
        {
            // Both eyes shift together, flicking three times faster during gaze. A strong hit
            // flash squashes them to 40% width.
            float ex = side * 0.3f + flick * 0.12f, ey = -0.135f;
            float ew = 0.13f * (_hitFlash > 0.5f ? 0.4f : 1f);
            Poly(Eye, 0.6f + 0.4f * gMouth,
                P(ex - ew, ey - 0.05f), P(ex + ew, ey - 0.05f),
                P(ex + ew, ey + 0.05f), P(ex - ew, ey + 0.05f), P(ex - ew, ey - 0.05f));
            // pupilla
            Seg(P(ex - ew * 0.6f, ey), P(ex + ew * 0.6f, ey), WH, 0.9f * gMouth);
            // aloni che si allargano e sfumano
            if (gMouth > 0.6f)
                for (int k = 0; k < 3; k++)
                {
                    // Three rings grow outward from each eye and fade, one third of a cycle apart.
                    // They appear only when eye glow is above 0.6.
                    float o = Mathf.Repeat(t * 3f + k / 3f, 1f), sz = ew * (1f + o), oy = 0.05f + o * 0.06f;
                    Poly(Eye, 0.4f * (1f - o) * gMouth,
                        P(ex - sz, ey - oy), P(ex + sz, ey - oy), P(ex + sz, ey + oy),
                        P(ex - sz, ey + oy), P(ex - sz, ey - oy));
                }
        }
        // --- terzo occhio in fronte: si accende nello sguardo ---
        float gNose = gaze || _rage ? 1f : (_charging ? chargeT : 0f);
        // The forehead eye lights with the same triggers as the eye band, except it stays dark at
        // rest. Its rays lengthen with the glow.
        Poly(gNose > 0.05f ? Eye : ME, 0.8f,
            P(-0.06f, -0.62f), P(0.06f, -0.62f), P(0.06f, -0.50f), P(-0.06f, -0.50f), P(-0.06f, -0.62f));
        if (gNose > 0.05f)
        {
            Seg(P(-0.04f, -0.56f), P(0.04f, -0.56f), WH, gNose);
            for (int i = 0; i < 6; i++)
            {
                float ang = i / 6f * 6.28f + t * 3f;
                Seg(P(Mathf.Cos(ang) * 0.1f, -0.56f + Mathf.Sin(ang) * 0.1f),
                    P(Mathf.Cos(ang) * (0.1f + 0.12f * gNose), -0.56f + Mathf.Sin(ang) * (0.1f + 0.12f * gNose)),
                    Eye, 0.5f * gNose);
            }
        }
        // --- spuntoni, zigomi e zanne ---
        for (int side = -1; side <= 1; side += 2)
        {
            Poly(FC, 1f, P(side * 0.66f, -0.5f), P(side * 0.42f, -0.33f), P(side * 0.08f, -0.29f));
            for (int k = 0; k < 4; k++)
            {
                float yy = side * (0.16f + k * 0.1f);
                Seg(P(yy, 0.02f), P(yy + side * 0.03f, 0.14f + k % 2 * 0.08f), DK, 0.7f);
            }
            Poly(FC, 0.85f, P(side * 0.16f, 0.38f), P(side * 0.34f, 0.36f + open * 0.2f), P(side * 0.5f, 0.3f));
            Seg(P(side * 0.3f, 0.7f + open), P(side * 0.34f, 1.5f), FC, 0.45f);
            Seg(P(side * 0.42f, 0.6f + open * 0.8f), P(side * 0.6f, 1.45f), Cy, 0.6f);
            Seg(P(side * 0.46f, 0.3f), P(side * 0.44f, 0.42f + open * 0.5f), ME, 0.9f);
            Seg(P(side * 0.5f, 0.3f), P(side * 0.48f, 0.42f + open * 0.5f), ME, 0.9f);
        }
        // --- naso ---
        Poly(FC, 0.7f, P(-0.05f, 0f), P(-0.09f, 0.14f), P(-0.03f, 0.20f));
        Poly(ME, 0.8f, P(0.05f, 0f), P(0.09f, 0.14f), P(0.03f, 0.20f));
        // --- labbra: superiore fissa, inferiore che scende con l'apertura ---
        float upperY = 0.36f;
        // The lower lip and lower teeth follow the jaw opening; the upper lip is fixed. Teeth also
        // lengthen with opening: factor 0.5 + 1.6 × open, so 0.58 at rest and 1.01 at 0.32.
        float mentoY = 0.42f + open;
        Poly(FC, 1f, P(-0.5f, 0.3f), P(-0.34f, upperY + 0.02f), P(0f, upperY + 0.02f), P(0.34f, upperY + 0.02f), P(0.5f, 0.3f));
        Poly(FC, 0.95f, P(-0.5f, 0.3f), P(-0.34f, mentoY * 0.9f + 0.05f), P(0f, mentoY + 0.01f),
            P(0.34f, mentoY * 0.9f + 0.05f), P(0.5f, 0.3f));
        // denti: si allungano con l'apertura
        for (int i = 0; i < 11; i++)
        {
            float x = -0.42f + i / 10f * 0.84f;
            // Two longer fangs in each row, at indices 2 and 8 on top and 1 and 8 below.
            float d = i == 2 || i == 8 ? 0.17f : 0.07f;
            d *= 0.5f + open * 1.6f;
            Poly(x > 0.05f ? ME : WH, 0.95f, P(x - 0.03f, upperY + 0.02f), P(x, upperY + 0.02f + d), P(x + 0.03f, upperY + 0.02f));
        }
        for (int i = 0; i < 10; i++)
        {
            float x = -0.38f + i / 9f * 0.76f;
            float d = i == 1 || i == 8 ? 0.15f : 0.06f;
            d *= 0.5f + open * 1.6f;
            Poly(x > 0.05f ? ME : WH, 0.85f, P(x - 0.03f, mentoY), P(x, mentoY - d), P(x + 0.03f, mentoY));
        }
        // anello di fiato fra le labbra quando la bocca e' aperta
        if (open > 0.2f)
        {
            // A pulsing ring between the lips appears only when the mouth is open past 0.2, so
            // only while spitting, raging or right after a hit.
            Vector3 c0 = P(0f, (upperY + mentoY) * 0.5f, -0.1f);
            float r = size * 0.08f * (1f + open);
            Vector3 prev = c0 + _R * r;
            for (int i = 1; i <= 10; i++)
            {
                float ang = i / 10f * 6.28f;
                Vector3 p = c0 + (_R * Mathf.Cos(ang) + _U * Mathf.Sin(ang)) * r;
                Seg(prev, p, Mg, 0.4f + 0.4f * Mathf.Sin(t * 20f));
                prev = p;
            }
        }
    }

    /// <summary>Lo sguardo: travi dagli occhi al punto di mira sulla corsia, poi la corsia.</summary>
    void DrawGaze()
    {
        // Beams show only after the charge and while gaze glow is up, so the free-race warning
        // draws at up to 0.45 strength.
        if (_atk != Atk.Gaze || _charging || _gazeOn <= 0f) return;
        float a = _gazeOn * _alpha;
        float s = Ps;
        // The target point is at the ship's own track distance, 1 m above the road at the gaze
        // lateral. Beams from the three eyes land 0.4 m apart and carry on 40% past it.
        Vector3 end = TP(s, _gazeLat, 1f);
        TrackPath.Frame(s, out _, out _, out var right, out _);
        // tre travi: dai due occhi e dal terzo occhio
        Color c = Eye;
        Vector3[] src = { P(-0.3f, -0.135f), P(0.3f, -0.135f), P(0f, -0.56f) };
        // fuori dalla regia le travi sono piu' spesse e luminose
        bool big = !SongStage.Choreo;
        // Free races draw three parallel strands per beam, 0.12 m apart, with alpha × 1.8.
        // Choreographed stages draw one.
        float bm = big ? GazeBeamGlow : 1f;
        int lines = big ? GazeBeamLines : 1;
        for (int i = 0; i < 3; i++)
        {
            Vector3 e = end + right * ((i - 1) * 0.4f);
            Vector3 fut = src[i] + (e - src[i]) * 1.4f;
            for (int wj = 0; wj < lines; wj++)
            {
                Vector3 woff = right * ((wj - (lines - 1) * 0.5f) * 0.12f);
                c.a = 0.85f * a * bm;
                _b.AddSegment(src[i] + woff, e + woff, c);
                c.a = 0.3f * a * bm;
                _b.AddSegment(e + woff, fut + woff, c);
            }
        }
        // mira sul bersaglio: barra + tacche
        c.a = 0.9f * a * bm;
        // An aiming bar 3.2 m wide across the target, with 1 m vertical ticks at each end.
        Vector3 m = end - right * 1.6f, m2 = end + right * 1.6f;
        Vector3 up = Vector3.up * 0.5f;
        _b.AddSegment(m, m2, c);
        _b.AddSegment(m + up, m - up, c);
        _b.AddSegment(m2 + up, m2 - up, c);
        DrawGazeLane(a);
    }

    /// <summary>La corsia dello sguardo: bordi, tratteggio che corre verso la nave,
    /// paletti di guardia, frecce di fuga e crepe di pietrificazione.</summary>
    void DrawGazeLane(float k)
    {
        if (SongStage.Choreo) return;     // in regia niente corsia
        float s = Ps;
        bool fire = _gzFire;
        // During the warning everything blinks between full and 35% strength; once fired it stays
        // steady and twice as bright.
        float blink = fire ? 1f : (Mathf.Sin(_time * GazeWarnBlink) > 0f ? 1f : 0.35f);
        float w = (fire ? 2.2f : 1.1f) * blink * _alpha;
        float half = LaneHalf;
        Color lg = Eye;
        // i bordi della corsia, avanti
        Vector3 prevL = default, prevR = default;
        bool first = true;
        const float aheadS = 90f;
        // Lane edges are drawn from 4 m behind the ship to 90 m ahead in 4 m steps, dimming with
        // distance but never below 40%.
        for (float d = -4f; d <= aheadS; d += 4f)
        {
            TrackPath.Frame(s + d, out var tp, out _, out var right, out var up);
            Vector3 pl = tp + right * (_gazeLat - half) + up * RoadLift;
            Vector3 pr = tp + right * (_gazeLat + half) + up * RoadLift;
            lg.a = w * (0.4f + 0.6f * LaneFade(d));
            if (!first)
            {
                _b.AddSegment(prevL, pl, lg);
                _b.AddSegment(prevR, pr, lg);
            }
            prevL = pl;
            prevR = pr;
            first = false;
        }
        // tratteggio in corsa verso di te (di traverso sulla corsia)
        {
            float spacing = fire ? 1.5f : 3f;
            // Diagonal dashes scroll toward the ship at 30 m/s. Repeat keeps the first dash within
            // one spacing of −4 m, so the pattern moves without jumping.
            float off = -4f + Mathf.Repeat(-_time * 30f, spacing);
            for (float d = off; d <= aheadS; d += spacing)
            {
                Vector3 p0 = TP(s + d, _gazeLat - half, RoadLift);
                Vector3 p1 = TP(s + d + spacing * 0.6f, _gazeLat + half, RoadLift);
                lg.a = w * 0.6f * LaneFade(d);
                _b.AddSegment(p0, p1, lg);
            }
        }
        // guardie verticali ogni 6 m: piu' alte allo sparo
        float guard = fire ? 3f : 1.2f;
        // Guard posts every 6 m on both lane edges, 1.2 m high during the warning and 3 m when
        // fired. They shrink with distance at half the lane fade rate.
        for (float d = 0f; d <= aheadS; d += 6f)
        {
            lg.a = w * 0.8f * LaneFade(d);
            for (int side = -1; side <= 1; side += 2)
            {
                float la = _gazeLat + side * half;
                _b.AddSegment(TP(s + d, la, RoadLift), TP(s + d, la, guard * LaneFade(d * 0.5f)), lg);
            }
        }
        // frecce di fuga: da che parte uscire dalla corsia
        float k2 = ship.Lateral >= _gazeLat ? 1f : -1f;
        // Two arrows, 14 m ahead, point away from the lane centre on whichever side the ship is
        // already on. A ship exactly at the centre is sent right.
        TrackPath.Frame(s + 14f, out var ep, out var fwd, out var rn, out var eu);
        Color ws = new Color(0.9f, 1f, 0.95f, _alpha * (fire ? 1.2f : 0.9f) * blink);
        for (int i = 0; i < 2; i++)
        {
            Vector3 c = ep + rn * (ship.Lateral + k2 * (1.8f + i * 1.4f)) + eu * 0.08f;
            Vector3 tip = c + rn * (k2 * 1.1f);
            _b.AddSegment(tip, c + fwd * 1.2f, ws);
            _b.AddSegment(tip, c - fwd * 1.2f, ws);
        }
        // PIETRIFICAZIONE IN CORSO: crepe che crescono attorno alla nave
        if (_gazeHold > 0f)
        {
            // Cracks around the ship grow with accumulated hold, reaching full length at 0.4 s. In
            // lane mode petrify comes at 0.15 s, so there they reach about 37%.
            float pv = Mathf.Clamp01(_gazeHold / 0.4f);
            Vector3 c = ship.transform.position;
            Color prc = new Color(0.85f, 0.85f, 0.8f, (0.4f + 0.6f * pv) * _alpha);
            const int spokes = 7;
            for (int i = 0; i < spokes; i++)
            {
                // Seven spokes turn slowly around the ship's forward axis, with random jitter at
                // the tips.
                Vector3 dir = Quaternion.AngleAxis((i * 0.9f + _time * 0.5f) * Mathf.Rad2Deg, ship.CameraForward) * Vector3.up;
                Vector3 A = c + dir * 0.4f;
                Vector3 B = c + dir * (0.4f + 1.4f * pv) + Random.insideUnitSphere * 0.2f;
                _b.AddSegment(A, B, prc);
            }
        }
    }

    /// <summary>La corsia sfuma con la distanza, fino a 90 m.</summary>
    static float LaneFade(float d) => Mathf.Clamp01(1f - d / 90f);

    /// <summary>Barra della vita sopra il volto: cornice + riempimento che si svuota.</summary>
    void DrawBar()
    {
        // The bar shows only while entering or fighting, not while leaving or dying.
        if (_phase != Phase.Fight && _phase != Phase.Enter) return;
        _off = Vector3.zero;
        float a = _alpha;
        // The fill runs from x = −0.6 to −0.6 + 1.2 × HP fraction: at half HP it ends at x = 0.
        // Since y grows downward, the bar sits below the chin at 1.62–1.69 units.
        float f = Mathf.Clamp01(_hp / maxHp);
        Color c = Mg;
        c.a = a;
        Vector3 b0 = P(-0.6f, 1.62f), b1 = P(0.6f, 1.62f), b2 = P(-0.6f, 1.69f), b3 = P(0.6f, 1.69f);
        _b.AddSegment(b0, b1, c);
        _b.AddSegment(b2, b3, c);
        _b.AddSegment(b0, b2, c);
        _b.AddSegment(b1, b3, c);
        Color fill = Cy;
        fill.a = a * (0.7f + 0.3f * _hitFlash);
        float x = -0.6f + 1.2f * f;
        for (int r = 1; r <= 2; r++)
        {
            float y = 1.62f + 0.07f * r / 3f;
            _b.AddSegment(P(-0.6f, y), P(x, y), fill);
        }
    }

    /// <summary>Fronte d'urlo: anello che si allarga avanzando in pista verso di te.</summary>
    void DrawScream()
    {
        // A radius of −1 means no scream. In free races the gap wall is drawn at the same front
        // distance as the ring.
        if (_screamR < 0f) return;
        if (!SongStage.Choreo) DrawScreamWall();
        Color c = Mg;
        // The ring fades as it travels, reaching zero at _dist + 40 m, where the attack ends.
        c.a = Mathf.Clamp01(1f - _screamR / (_dist + 40f)) * _alpha;
        TrackPath.Frame(S - _screamR, out var p, out _, out var right, out var up);
        Vector3 cen = p + right * _lat + up * (_h * 0.5f);
        // The ring starts 6 m wide and grows 0.15 m per metre travelled. It is centred at half the
        // boss's height and flattened vertically to 60%.
        float r = 6f + _screamR * 0.15f;
        Vector3 prev = cen + right * r;
        for (int i = 1; i <= 20; i++)
        {
            float ang = i / 20f * 6.28f;
            Vector3 p2 = cen + (right * Mathf.Cos(ang) + up * Mathf.Sin(ang) * 0.6f) * r;
            _b.AddSegment(prev, p2, c);
            prev = p2;
        }
    }

    /// <summary>Colpi: croce d'impatto a terra per i muri (e paletti del varco), poi scia e scintilla.</summary>
    void DrawBolts()
    {
        // First pass: each wall bolt marks its landing spot with a road-level X that travels with
        // the bolt's track distance, so the marks come down the road toward the ship.
        foreach (var bo in _bolts)
        {
            if (bo.wall)
            {
                Color wc = Mg;
                wc.a = 0.75f * _alpha;
                Vector3 wp = TP(bo.s, bo.aim, RoadLift);
                TrackPath.Frame(bo.s, out _, out var wf, out var wr, out _);
                Vector3 open = (wr + wf) * 0.7f;
                Vector3 shut = (wr - wf) * 0.7f;
                _b.AddSegment(wp - open, wp + open, wc);
                _b.AddSegment(wp - shut, wp + shut, wc);
                // paletti ai lati del varco (uno per muro)
                if (bo.post)
                {
                    Color safe = SafeCol;
                    safe.a = _alpha;
                    // The wall's flagged bolt also draws two green posts 1.7 m to each side of the
                    // gap centre, joined at road level.
                    float lat0 = 1.7f;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Vector3 foot = TP(bo.s, bo.gap + side * lat0, PostFoot);
                        _b.AddSegment(foot, TP(bo.s, bo.gap + side * lat0, 1.6f), safe);
                    }
                    _b.AddSegment(TP(bo.s, bo.gap - lat0, PostFoot), TP(bo.s, bo.gap + lat0, PostFoot), safe);
                }
            }
        }
        // Second pass: each bolt, wall or not, gets a 4 m streak to a point farther down the track
        // and slightly higher, plus a white vertical tick at the head.
        foreach (var bo in _bolts)
        {
            Color c = bo.mag ? Mg : Cy;
            Vector3 head = TP(bo.s, bo.lat, bo.h);
            Vector3 tail = TP(bo.s + 4f, bo.lat, bo.h + 0.4f);
            _b.AddSegment(tail, head, c);
            c = WH;
            _b.AddSegment(head - Vector3.up * 0.35f, head + Vector3.up * 0.35f, c);
        }
    }

    void DrawCrawlers()
    {
        foreach (var c in _crawlers)
        {
            // dal volto al punto d'atterraggio, con un arco durante la caduta
            float ofs = Mathf.Lerp(_lat, c.lat + Mathf.Sin(c.ph) * c.amp, c.drop);
            // While dropping, a cable moves from the face to its landing spot, arcing up to 6 m
            // higher midway (sin π·drop). After landing it rests 0.3 m up.
            float cy = Mathf.Lerp(_h, 0.3f, c.drop) + 6f * Mathf.Sin(c.drop * Mathf.PI);
            float s = Mathf.Lerp(S, c.s, c.drop);
            Color cc = Cy;
            const int seg = 8;
            const float spanHalf = 2.5f;
            Vector3 prev = TP(s, ofs - spanHalf, cy);
            for (int i = 1; i <= seg; i++)
            {
                float lo = ofs - spanHalf + i * 2f * spanHalf / seg;
                float hh = cy + 0.25f * Mathf.Sin(c.ph * 3f + i);
                // serpeggio lungo la pista
                Vector3 p = TP(s + 0.6f * Mathf.Sin(c.ph * 2f + i * 0.8f), lo, hh);
                _b.AddSegment(prev, p, cc);
                prev = p;
            }
            // spia in punta
            Color ha = Eye;
            _b.AddSegment(prev, prev + Vector3.up * 0.4f, ha);
            // anello d'atterraggio a terra (si stringe col drop)
            if (c.drop < 1f)
            {
                // A ring 3.5 m wide at the landing spot shrinks to 1.4 m as the cable falls and
                // disappears once it lands.
                float dlat = c.lat + Mathf.Sin(c.ph) * c.amp;
                TrackPath.Frame(c.s, out _, out var fwd, out var right, out _);
                Vector3 mid = TP(c.s, dlat, RoadLift);
                float rad = Mathf.Lerp(3.5f, 1.4f, c.drop);
                Color rc = Cy;
                rc.a = 0.8f * _alpha;
                Vector3 pr = mid + right * rad;
                for (int i = 1; i <= 12; i++)
                {
                    float ang2 = i / 12f * 6.283f;
                    Vector3 p2 = mid + (right * Mathf.Cos(ang2) + fwd * Mathf.Sin(ang2)) * rad;
                    _b.AddSegment(pr, p2, rc);
                    pr = p2;
                }
            }
        }
    }

    /// <summary>Pezzi dell'esplosione, in coordinate di mondo.</summary>
    void DrawPieces()
    {
        // Debris fades linearly over dieTime. In the first 0.3 s its alpha is also boosted, up to
        // 1.6× at the start.
        float fade = Mathf.Clamp01(1f - _dieT / dieTime);
        foreach (var p in _pieces)
        {
            Color c = p.c;
            c.a *= fade * (1f + 2f * Mathf.Max(0f, 0.3f - _dieT));
            _b.AddSegment(p.a, p.b, c);
        }
        // flash d'esplosione nel primo attimo
        if (_dieT < 0.4f)
        {
            var c0 = WorldCenter;
            Color fl = WH;
            fl.a = 1f - _dieT / 0.4f;
            // Twelve rays of the death flash spread in a plane made of world up and the horizontal
            // side of the camera. They start 2 m out and grow at 40 m/s for 0.4 s.
            Vector3 up = Vector3.Cross(Vector3.up, ship.CameraForward).normalized;
            for (int i = 0; i < 12; i++)
            {
                float ang = i / 12f * 6.28f;
                Vector3 d = Vector3.up * Mathf.Sin(ang) + up * Mathf.Cos(ang);
                _b.AddSegment(c0 + d * 2f, c0 + d * (4f + _dieT * 40f), fl);
            }
        }
    }

    // ------------------------------------------------------------------
    // Util
    // ------------------------------------------------------------------
    static float Ease(float rate, float dt) => 1f - Mathf.Exp(-rate * dt);

    // ---------------- Audio -------------------------------------------
    void PlayHit(bool weak)
    {
        // Each sound is skipped when no sound source is assigned. A weak-spot hit uses 0.6 as its
        // second argument, a normal hit 1.2.
        if (sfx != null) sfx.Click(sfx.weaponVolume * 0.6f, weak ? 0.6f : 1.2f);
    }
    void PlayRage()
    {
        if (sfx != null) sfx.Phaser(120f, 900f, 0.6f, 1.6f, sfx.weaponVolume, 20f);
    }
    void PlayEnter()
    {
        if (sfx != null) sfx.Beep(180f, 90f, 0.9f, 2f, sfx.countdownVolume);
    }
    void PlayDeath()
    {
        if (sfx == null) return;
        sfx.PlayThunder();
        sfx.Phaser(900f, 60f, 1.2f, 1.8f, sfx.weaponVolume, 25f);
    }
    void PlayCharge()
    {
        // The charge sound lasts the same _chargeDur that StartAttack has just set, so it ends
        // when the attack fires.
        if (sfx != null) sfx.Phaser(220f, 1100f, _chargeDur, 1.3f, sfx.weaponVolume * 0.7f, 9f);
    }
    void PlayVolley()
    {
        if (sfx != null) sfx.Beep(1800f, 500f, 0.12f, 1.4f, sfx.weaponVolume * 0.7f);
    }
    void PlayBoltHit()
    {
        if (sfx != null) sfx.Click(sfx.weaponVolume, 0.8f);
    }
    void PlayGazeOn()
    {
        if (sfx != null) sfx.Beep(1400f, 300f, 1.6f, 1.6f, sfx.weaponVolume * 0.6f);
    }
    void PlayGazeFire()
    {
        if (sfx != null) sfx.Beep(900f, 200f, 0.45f, 1.8f, sfx.weaponVolume * 0.8f);
    }
    void PlayGazeHold(float dt)
    {
        // Ticks about once per 0.1 s of accumulated hold: the window test passes only on the frame
        // after the hold crosses a multiple of 0.1.
        if (sfx == null || Mathf.Repeat(_gazeHold, 0.1f) >= dt) return;
        // The tick value rises with the hold and is passed as both first arguments: 0.3 s of hold
        // gives 1100.
        float f = 500f + _gazeHold * 2000f;
        sfx.Beep(f, f, 0.05f, 1f, sfx.weaponVolume * 0.5f);
    }
    void PlayPetrify()
    {
        if (sfx != null) sfx.Beep(140f, 60f, 0.5f, 2f, sfx.weaponVolume);
    }
    void PlayScream()
    {
        if (sfx != null) sfx.Phaser(1600f, 90f, 0.8f, 1.8f, sfx.weaponVolume, 22f);
    }

    // ------------------------------------------------------------------
    // Tipi
    // ------------------------------------------------------------------
    class Bolt
    {
        /// <summary>
        /// Track distance of the bolt, moved each frame by StepBolts.
        /// </summary>
        public float s;
        public float lat;
        public float h;
        /// <summary>
        /// Launch lateral and height, the starting ends of the flight lerp.
        /// </summary>
        public float lat0;
        public float h0;
        /// <summary>
        /// Distance ahead of the ship at launch. StepBolts uses it to turn the remaining gap into
        /// flight progress.
        /// </summary>
        public float d0;
        /// <summary>
        /// Lateral where the bolt lands. For wall bolts it is also where the road cross is drawn.
        /// </summary>
        public float aim;
        /// <summary>
        /// Picks the magenta or cyan streak colour.
        /// </summary>
        public bool mag;
        /// <summary>
        /// Set once the bolt reaches the ship; removed at the end of that same step.
        /// </summary>
        public bool done;
        public bool wall;
        /// <summary>
        /// True on one bolt per wall, which draws that wall's gap posts.
        /// </summary>
        public bool post;
        /// <summary>
        /// Closing speed on the ship. Wall bolts override it with the slower wall speed.
        /// </summary>
        public float spd = BoltSpeed;
        /// <summary>
        /// Gap centre of the wall this bolt belongs to, read only when post is set.
        /// </summary>
        public float gap = float.NaN;
    }

    class Crawler
    {
        /// <summary>
        /// Track distance where the cable lands.
        /// </summary>
        public float s;
        public float lat;
        /// <summary>
        /// Wiggle phase in radians; advances 1.3 rad/s and also drives the drawn slither.
        /// </summary>
        public float ph;
        /// <summary>
        /// Lateral wiggle amplitude in metres around the landing lateral.
        /// </summary>
        public float amp;
        /// <summary>
        /// Landing progress from 0 at the face to 1 on the road; hits only count at 1.
        /// </summary>
        public float drop;
        public bool done;
    }

    class Piece
    {
        /// <summary>
        /// Segment endpoints in world space, moved by origin shifts and by velocity.
        /// </summary>
        public Vector3 a;
        public Vector3 b;
        /// <summary>
        /// Debris velocity, pulled down by gravity in StepDying.
        /// </summary>
        public Vector3 v;
        /// <summary>
        /// Colour and alpha taken from the drawn segment when it was recorded.
        /// </summary>
        public Color c;
    }

    enum Atk
    {
        /// <summary>
        /// No attack running; StepFight counts down to the next pick only in this state.
        /// </summary>
        None,
        Spit,
        Gaze,
        /// <summary>
        /// Ground cables.
        /// </summary>
        Drop,
        /// <summary>
        /// Sound wall with one gap; only PickAttack in rage chooses it.
        /// </summary>
        Scream
    }

    enum Phase
    {
        /// <summary>
        /// Inactive: nothing drawn except leftover bolts and cables.
        /// </summary>
        Off,
        Enter,
        Fight,
        Leave,
        /// <summary>
        /// Exploding; Update keeps this phase running even after racing stops.
        /// </summary>
        Dying
    }
}
