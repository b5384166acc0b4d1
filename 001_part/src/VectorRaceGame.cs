/*
 * Runs the race as a state machine over State. Start finds or creates the helper components,
 * subscribes to ship and checkpoint events and enters the hangar (Title). Each frame, Update
 * advances the current state: menus, countdown, racing alerts, outro, game over and finish.
 * LateUpdate then clears and redraws all screen text into two beam meshes and fades the track and
 * dust. Every race passes through StartRace and the StartRaceRoutine coroutine, which sets the
 * layout and the static TrackPath and SongStage values and ends in Countdown. Because other
 * components read these statics, EnterTitle resets them before each new run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Flusso di gioco: hangar -> countdown -> gara -> uscita che si disintegra -> finish.
// Il playfield e' fisso nel mondo: per questo si vede la guida e lo slittamento.
public class VectorRaceGame : MonoBehaviour
{
    /// <summary>
    /// Values line up by index with ModeNames and ModeCaptions, and HubLaunch casts _modeSel (0..2)
    /// straight into this enum.
    /// </summary>
    public enum GameMode { Arcade, Maniac, Maelstrom }

    /// <summary>
    /// Required: Start reads ship.gameObject.layer and subscribes to its events with no null check.
    /// </summary>
    public ShipController ship;
    /// <summary>
    /// Required: the text meshes are parented to this camera, and LateUpdate reads its fieldOfView
    /// and aspect every frame.
    /// </summary>
    public Camera vectorCamera;
    /// <summary>
    /// Used for the text meshes, the finish symbol and several helpers that Start creates.
    /// </summary>
    public Material beamMaterial;
    /// <summary>
    /// Optional: every sound call below checks sfx for null first.
    /// </summary>
    public SfxSound sfx;
    [Header("Regia (assegnare per attract mode e fade)")]
    public ChaseCamera chaseCamera;
    public TrackRenderer track;
    public AmbientDust dust;
    public VectorHUD hud;
    public MusicPlayer music;
    /// <summary>
    /// If left unassigned, Start searches the scene for one. If none is found, the helpers that
    /// need its parent and material are not created.
    /// </summary>
    public CheckpointManager checkpoints;

    /// <summary>
    /// Paused can be entered from Racing or from Title (the hangar). Options is reached only from
    /// Paused, and Controls only from Options.
    /// </summary>
    private enum State { Title, Options, Countdown, Racing, Paused, Outro, GameOver, Finish, Controls }

    /// <summary>
    /// One stick of the shattered stage symbol. c is its centre and half runs from the centre to
    /// one end. vel and axis/spin (degrees per second) drive its motion. life counts down from max,
    /// and their ratio sets the alpha.
    /// </summary>
    private struct SymFrag
    {
        public Vector3 c;
        public Vector3 half;
        public Vector3 vel;
        public Vector3 axis;
        public float spin;
        public float life;
        public float max;
    }

    /// <summary>
    /// Added and initialised in Start. Title state reads it to decide whether the pause button may
    /// open the pause menu.
    /// </summary>
    private HubRoom _hub;
    /// <summary>
    /// True when the pause menu was opened from the hangar. Resume then returns to Title, and the
    /// third entry quits the application instead of going to the hangar.
    /// </summary>
    private bool _pauseFromHub;

    private State _state = State.Title;
    /// <summary>
    /// Its meaning depends on the state. In Countdown it is the time to GO, in bars of the song for
    /// song stages or in seconds otherwise. In GameOver it is the delay before the retry/hangar
    /// menu accepts input.
    /// </summary>
    private float _timer;
    /// <summary>
    /// Set to 0.8 at GO and used as the fade factor of the GO text.
    /// </summary>
    private float _goTimer;
    /// <summary>
    /// Last countdown digit that was played. StartRaceRoutine sets it to 4 so that digit 3 is the
    /// first to fire.
    /// </summary>
    private int _lastTick;
    private bool _wasLeapRun;
    /// <summary>
    /// Seconds since StartOutro, used to speed up the dismantle front and as the 9 s outro cap.
    /// </summary>
    private float _outroT;
    /// <summary>
    /// Track distance of the dismantle front during the outro. It is copied into
    /// track.dismantleFrontS.
    /// </summary>
    private float _outroFront;
    /// <summary>
    /// Seconds of countdown lead-in added before the first beat or before the three bars ahead of
    /// GO.
    /// </summary>
    private const float CountPreRoll = 2.5f;
    /// <summary>
    /// Units per second at which the track is rebuilt in front of the ship during the countdown.
    /// </summary>
    private const float BuildSpeed = 75f;
    private float _buildFront;
    /// <summary>
    /// Set by F11 while racing. EnterTitle clears it and restores timeScale and audio.
    /// </summary>
    private bool _debugFrozen;

    [Header("Test stage musicali")]
    [Tooltip("Salta a questo SECONDO della canzone (0 = dall'inizio). Il countdown suona sulle 3 " +
             "battute prima, al GO la nave e' gia' li' lanciata. Se cade dentro Leap/wormhole/" +
             "ostacoli arretra a prima dell'imbocco.")]
    [Min(0f)] public float songSkipTo;
    /// <summary>
    /// Per-instance copy of the text material with _DimImmune set. Text stays lit while the global
    /// dim darkens the world, and the shared material is left untouched. OnDestroy destroys it.
    /// </summary>
    private Material _textMat;
    private BeamMesh _boldBeams;
    private Material _boldMat;
    /// <summary>
    /// Upper bound of the message attenuation applied in bends and far cinematic shots.
    /// LeapMsgFadeLead is the lead passed to PlaySong on the video path.
    /// </summary>
    private const float LeapMsgFade = 0.35f;
    private const float LeapMsgFadeLead = 0.1f;
    /// <summary>
    /// Cached id of the global dim value. It is 1 for full brightness and pauseDim while paused,
    /// and it is faded toward 0 at the end of a video finish.
    /// </summary>
    private static readonly int DimId = Shader.PropertyToID("_VectrexDim");
    /// <summary>
    /// 0 selects RETRY and 1 selects HANGAR on the game-over screen.
    /// </summary>
    private int _deathSel;
    /// <summary>
    /// For races that are not song stages, one phrase is picked at random and spoken on countdown
    /// digit 3.
    /// </summary>
    private static readonly string[] HypeTexts =
    {
        "GET READY", "NITRO IN", "RACE ON", "FULL THROTTLE", "ARCADE POWER",
        "RUNNING WILD", "DASH TO GLORY", "HOLD NOTHING BACK", "ELECTRIC HORIZON",
        "PHOTON POWER", "CHARGED UP", "I DREAM IN 6502", "SPEED IS THE CURE",
    };
    private string _hype;
    private bool _hypeSaid;
    /// <summary>
    /// The following helpers are found or created in Start and have ResetRace called on each one in
    /// StartRaceRoutine.
    /// </summary>
    private WeaponManager _weapons;
    private CosmeticEvents _cosmetics;
    private MedusaBoss _boss;
    private SpeedStrips _strips;
    private TrackParticles _trackFx;
    private CodeChallenge _code;
    private TurretMode _turret;

    private int _stageSel;
    private int _modeSel;
    /// <summary>
    /// Static so other components can read the current mode. Start forces it back to Arcade.
    /// </summary>
    public static GameMode Mode { get; private set; } = GameMode.Arcade;
    /// <summary>
    /// Refreshed at the top of every Update, so it lags the state by at most one frame.
    /// </summary>
    public static bool RacingNow { get; private set; }
    public string MenuState { get { return _state.ToString(); } }
    // Stati di gioco in cui il cielo dell'hangar resta visibile dietro la scena.
    public bool InHubState { get { return _state == State.Title || _pauseFromHub; } }
    public bool Loading { get { return _loading; } }
    public int ModeSel { get { return _modeSel; } }
    public int VehSel { get { return _vehSel; } }
    public int StageSel { get { return _stageSel; } }
    /// <summary>
    /// Set by ApplyStage from the chosen StageDef. Start and the class initialiser leave it empty.
    /// </summary>
    public static string CurrentStageName { get; private set; } = "";
    // Stile corrente dello stage: lo style dedicato o, in mancanza, il simbolo.
    public static int CurrentStageStyle { get; private set; }
    /// <summary>
    /// Index of the first stage whose IsSong is true, or -1 when there is none. Demo mode and
    /// HubLaunch clamp that -1 to 0.
    /// </summary>
    public int SongStageIndex
    {
        get
        {
            for (int i = 0; i < stages.Length; i++) if (stages[i].IsSong) return i;
            return -1;
        }
    }
    public static readonly string[] ModeNames = { "ARCADE", "MANIAC", "MAELSTROM" };
    public static readonly string[] ModeCaptions =
    {
        "ONE STAGE - FOUR RIVALS - ONE GLORY",
        "FIVE STAGES - ONE RUN - NO MERCY",
        "NO FINISH LINE - NO END - NO TRACE BACK",
    };
    /// <summary>
    /// Row order must match the AdjustOption cases and the DrawOptions switch. Update treats the
    /// second-to-last row (CONTROLS) and the last row (BACK) by position, not by name.
    /// </summary>
    private static readonly string[] OptNames =
    {
        "MUSIC VOLUME", "SFX VOLUME", "VOICE VOLUME",
        "IMPACT DAMAGE", "RANDOM EVENTS",
        "VECTOR INTENSITY", "VECTOR DECAY TIME", "LOD DISTANCE", "CONTROLS", "BACK",
    };
    /// <summary>
    /// Row order must match the _ctlSel cases in UpdateControls and the dimmed rows (0, 2, 3) in
    /// DrawControls.
    /// </summary>
    private static readonly string[] CtlNames =
    {
        "CONTROLLER", "STICK SENSITIVITY", "REDEFINE CONTROLS", "RESET TO DEFAULT", "BACK",
    };
    private int _optSel;
    private OpponentManager opponents;
    /// <summary>
    /// Last horizontal stick value, used for edge detection. _optHoldT is the auto-repeat timer:
    /// 0.4 s before the first repeat, then 0.07 s between repeats. The Controls submenu shares
    /// both.
    /// </summary>
    private float _optNavX;
    private float _optHoldT;
    private int _ctlSel;
    private int _ctlMode; // 0 menu, 1 scegli pad, 2 ascolto bind, 3 messaggio
    /// <summary>
    /// Countdown for controller selection (starts at 8 s) or for a controls message (starts at 2.2
    /// s).
    /// </summary>
    private float _ctlT;
    /// <summary>
    /// Stays false until no pad reports activity, so the press that opened controller selection
    /// cannot also pick a pad.
    /// </summary>
    private bool _ctlArmed;
    private string _ctlMsg = "";
    private int _pauseSel;
    private int _vehSel;
    /// <summary>
    /// Previous vertical menu value shared by all menus. Each menu change re-samples it so a stick
    /// that is still held does not move the new cursor at once.
    /// </summary>
    private float _navPrev;
    private float _symbolRadius = 16f;
    private float _finishT;
    /// <summary>
    /// While a video finish blacks out, the camera cullingMask is saved in _videoMask and set to 0.
    /// Both are restored once the video director is inactive.
    /// </summary>
    private bool _videoBlack;
    private int _videoMask;
    private bool _hudHidden;
    private FlybackDamage _flyback;
    private bool _finishScored;
    private int _finishRank;
    private CosmicStorm _storm;
    private PaletteController _palette;
    /// <summary>
    /// Scratch list filled by VectorSymbols.Collect with consecutive endpoint pairs, two entries
    /// per stick.
    /// </summary>
    private readonly List<Vector3> _fragPairs = new List<Vector3>();
    private BeamMesh _symbolBeams;
    private bool _symbolAlive;
    private float _symbolFade;
    private readonly List<SymFrag> _frags = new List<SymFrag>();
    /// <summary>
    /// Score frozen at death or at finish, shown as six digits and inserted into HiScores.
    /// </summary>
    private int _finalScore;
    /// <summary>
    /// 0 or 1. LateUpdate moves track (and, outside Finish, dust) visibility toward it at
    /// fadeSpeed.
    /// </summary>
    private float _worldVisTarget;
    private BeamMesh _beams;
    /// <summary>
    /// True for the whole StartRaceRoutine. It blocks a second launch and shows the spinning
    /// loading ring.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// The outro camera moves ahead of the ship only after 0.5 s, and only while more than 1.1 s
    /// remain before the dismantle front catches the ship.
    /// </summary>
    private const float OutroLeadDelay = 0.5f;
    private const float OutroLeadBack = 1.1f;
    private bool _outroLead;
    private float _outroLeadT0;
    /// <summary>
    /// Starts at int.MinValue so the first beat index computed always counts as a change.
    /// </summary>
    private int _outroBeat = int.MinValue;
    private float _jumpWarnT;
    /// <summary>
    /// Track distance beyond which takeoff alerts may fire again. -1 arms the alert from the start
    /// of the race.
    /// </summary>
    private float _jumpWarnClearS = -1f;
    private const float JumpWarnDuration = 1.6f;
    private const float JumpWarnLookMin = 25f;
    private const float JumpWarnLookMax = 380f;
    private const float JumpWarnLeadTime = 2.2f;
    private const float JumpWarnSpeedLead = 1.08f;
    private int _takeoffWarns;
    /// <summary>
    /// In video mode the voice stays silent for the first two takeoff alerts. The visual flash and
    /// sound still play.
    /// </summary>
    private const int VideoMutedTakeoffWarns = 2;
    private float _bankWarnT;
    private float _bankWarnClearS = -1f;
    private const float BankWarnDuration = 1.8f;
    /// <summary>
    /// Previous ship distance. A drop of more than 50 units (respawn or repositioning) re-arms both
    /// alerts.
    /// </summary>
    private float _prevRaceS;

    private void Start()
    {
        // Static fields keep their values across scene loads, so the shared race state is reset
        // here before anything reads it.
        CurrentStageName = "";
        CurrentStageStyle = 0;
        Mode = GameMode.Arcade;
        // Stato statico di TrackPath azzerato a ogni avvio.
        TrackPath.OriginS = 0f;
        TrackPath.GenSalt = 0u;
        TrackPath.ObstacleStartS = float.PositiveInfinity;
        TrackPath.ObstacleEndS = float.NegativeInfinity;
        TrackPath.WormholeStartS = float.PositiveInfinity;
        TrackPath.WormholeEndS = float.NegativeInfinity;
        // Impostazioni caricate; la preferenza cockpit non e' persistente.
        GameSettings.Load();
        GameSettings.ApplyVisual();
        SongStage.Active = false;
        SongPilot.Armed = false;
        SongStage.RestoreViewPreference();
        ChaseCamera.CockpitPreferred = false;
        // Prenotazione musicale: i brani degli stage canzone
        // non partono mai in shuffle.
        MusicPlayer.Reserved.Clear();
        foreach (var st in stages)
            if (st.song != null) MusicPlayer.Reserved.Add(st.song);

        // Opponents live on the ship layer. They borrow the WireShip beam material, then the HUD
        // material, and otherwise get null.
        var opp = new GameObject("Opponents");
        opp.layer = ship.gameObject.layer;
        opponents = opp.AddComponent<OpponentManager>();
        opponents.ship = ship;
        opponents.sfx = sfx;
        var wship = ship.GetComponent<WireShip>();
        opponents.beamMaterial = wship != null
            ? wship.beamMaterial
            : (hud != null ? hud.beamMaterial : null);
        opponents.viewT = chaseCamera != null ? chaseCamera.transform : null;
        // A rival dropping out is shown as a HUD notice and spoken through RobotVoice.
        opponents.OnRivalOut += msg =>
        {
            if (hud != null) hud.ShowNotice(msg);
            RobotVoice.Say(msg);
        };
        ship.OnLeapLanded += HandleLeapLanded;

        // Both text meshes are children of the vector camera. Glyphs are placed in camera-local
        // space on the plane at planeDistance.
        _beams = BeamMesh.Create("GameText", vectorCamera.transform, beamMaterial);
        _beams.gameObject.layer = ship.gameObject.layer;
        // Resets the global dim in case a previous run left the world darkened.
        Shader.SetGlobalFloat(DimId, 1f);
        var bmr = _beams.GetComponent<MeshRenderer>();
        if (bmr != null && bmr.sharedMaterial != null)
        {
            _textMat = new Material(bmr.sharedMaterial);
            _textMat.SetFloat("_DimImmune", 1f);
            bmr.sharedMaterial = _textMat;
        }
        // Second mesh for bold direction text (countdown digits, GO, hype phrase), drawn with a
        // narrower core and a wider glow.
        _boldBeams = BeamMesh.Create("GameTextBold", vectorCamera.transform, beamMaterial);
        _boldBeams.gameObject.layer = ship.gameObject.layer;
        var bbmr = _boldBeams.GetComponent<MeshRenderer>();
        if (bbmr != null && bbmr.sharedMaterial != null)
        {
            _boldMat = new Material(bbmr.sharedMaterial);
            _boldMat.SetFloat("_DimImmune", 1f);
            // Fondo phosphor: core piu' stretto + alone largo.
            _boldMat.SetFloat("_CorePx", 1.5f);
            _boldMat.SetFloat("_GlowPx", 4.2f);
            bbmr.sharedMaterial = _boldMat;
        }
        Cursor.visible = false;
        if (checkpoints == null) checkpoints = FindFirstObjectByType<CheckpointManager>();
        _storm = FindFirstObjectByType<CosmicStorm>();
        _palette = FindFirstObjectByType<PaletteController>();
        if (checkpoints != null) checkpoints.OnStageComplete += OnStageComplete;
        // Each helper below is created only if the scene has none. Most also need checkpoints and
        // often vectorCamera; they are placed under the checkpoints' parent (worldPositionStays
        // false) with the checkpoint beam material.
        if (FindFirstObjectByType<CoinManager>() == null && checkpoints != null)
        {
            var coinObj = new GameObject("Coins");
            coinObj.layer = checkpoints.gameObject.layer;
            coinObj.transform.SetParent(checkpoints.transform.parent, false);
            var coins = coinObj.AddComponent<CoinManager>();
            coins.ship = ship;
            coins.beamMaterial = checkpoints.beamMaterial;
            coins.sfx = sfx;
            coins.vectorCamera = vectorCamera;
        }
        if (FindFirstObjectByType<CockpitView>() == null && vectorCamera != null)
        {
            var cockObj = new GameObject("CockpitView");
            cockObj.layer = ship.gameObject.layer;
            cockObj.transform.SetParent(vectorCamera.transform, false);
            var cock = cockObj.AddComponent<CockpitView>();
            cock.ship = ship;
            cock.chaseCamera = chaseCamera;
            cock.checkpoints = checkpoints;
            cock.music = music;
            cock.beamMaterial = hud != null && hud.beamMaterial != null ? hud.beamMaterial : beamMaterial;
        }
        if (FindFirstObjectByType<RobotVoice>() == null)
        {
            new GameObject("RobotVoice").AddComponent<RobotVoice>();
        }
        // For the helpers whose references are kept (weapons, strips, code, turret, track
        // particles, boss), an existing scene instance is reused. Otherwise one is created and
        // wired to the ship.
        _weapons = FindFirstObjectByType<WeaponManager>();
        if (_weapons == null)
        {
            var wObj = new GameObject("Weapons");
            wObj.layer = ship.gameObject.layer;
            _weapons = wObj.AddComponent<WeaponManager>();
            _weapons.ship = ship;
            _weapons.vectorCamera = vectorCamera;
            _weapons.beamMaterial = beamMaterial;
            _weapons.sfx = sfx;
        }
        _strips = FindFirstObjectByType<SpeedStrips>();
        if (_strips == null)
        {
            var sObj = new GameObject("SpeedStrips");
            sObj.layer = ship.gameObject.layer;
            _strips = sObj.AddComponent<SpeedStrips>();
            _strips.ship = ship;
            _strips.beamMaterial = beamMaterial;
            _strips.sfx = sfx;
        }
        _code = FindFirstObjectByType<CodeChallenge>();
        if (_code == null)
        {
            var cObj = new GameObject("Uplink");
            _code = cObj.AddComponent<CodeChallenge>();
            _code.ship = ship;
            _code.sfx = sfx;
        }
        _turret = FindFirstObjectByType<TurretMode>();
        if (_turret == null)
        {
            var tObj = new GameObject("Turret");
            _turret = tObj.AddComponent<TurretMode>();
            _turret.ship = ship;
            _turret.sfx = sfx;
        }
        _trackFx = FindFirstObjectByType<TrackParticles>();
        if (_trackFx == null)
        {
            var tfObj = new GameObject("TrackParticles");
            tfObj.layer = ship.gameObject.layer;
            _trackFx = tfObj.AddComponent<TrackParticles>();
            _trackFx.ship = ship;
            _trackFx.beamMaterial = beamMaterial;
        }
        _boss = FindFirstObjectByType<MedusaBoss>();
        if (_boss == null)
        {
            var bObj = new GameObject("MedusaBoss");
            bObj.layer = ship.gameObject.layer;
            _boss = bObj.AddComponent<MedusaBoss>();
            _boss.ship = ship;
            _boss.vectorCamera = vectorCamera;
            _boss.beamMaterial = beamMaterial;
            _boss.sfx = sfx;
        }
        if (FindFirstObjectByType<FlybackDamage>() == null && checkpoints != null && vectorCamera != null)
        {
            var flyObj = new GameObject("FlybackDamage");
            flyObj.layer = checkpoints.gameObject.layer;
            flyObj.transform.SetParent(checkpoints.transform.parent, false);
            var fly = flyObj.AddComponent<FlybackDamage>();
            fly.ship = ship;
            fly.sfx = sfx;
            fly.beamMaterial = checkpoints.beamMaterial;
            fly.vectorCamera = vectorCamera;
        }
        if (FindFirstObjectByType<ObstacleRun>() == null && checkpoints != null && vectorCamera != null)
        {
            var obsObj = new GameObject("ObstacleRun");
            obsObj.layer = checkpoints.gameObject.layer;
            obsObj.transform.SetParent(checkpoints.transform.parent, false);
            var obs = obsObj.AddComponent<ObstacleRun>();
            obs.ship = ship;
            obs.track = track;
            obs.chaseCamera = chaseCamera;
            obs.vectorCamera = vectorCamera;
            obs.sfx = sfx;
            obs.beamMaterial = checkpoints.beamMaterial;
        }
        if (FindFirstObjectByType<WormholeRun>() == null && checkpoints != null && vectorCamera != null)
        {
            var whObj = new GameObject("WormholeRun");
            whObj.layer = checkpoints.gameObject.layer;
            whObj.transform.SetParent(checkpoints.transform.parent, false);
            var wh = whObj.AddComponent<WormholeRun>();
            wh.ship = ship;
            wh.chaseCamera = chaseCamera;
            wh.vectorCamera = vectorCamera;
            wh.sfx = sfx;
            wh.beamMaterial = checkpoints.beamMaterial;
        }
        if (FindFirstObjectByType<ImpactSparks>() == null && checkpoints != null)
        {
            var sparksObj = new GameObject("ImpactSparks");
            sparksObj.layer = checkpoints.gameObject.layer;
            sparksObj.transform.SetParent(checkpoints.transform.parent, false);
            var sparks = sparksObj.AddComponent<ImpactSparks>();
            sparks.ship = ship;
            sparks.beamMaterial = checkpoints.beamMaterial;
        }
        // The null check lets an instance found earlier be kept. A new one is built only when the
        // scene has none and checkpoints and camera exist.
        if (_cosmetics == null) _cosmetics = FindFirstObjectByType<CosmeticEvents>();
        if (_cosmetics == null && checkpoints != null && vectorCamera != null)
        {
            var cObj = new GameObject("CosmeticEvents");
            cObj.layer = checkpoints.gameObject.layer;
            cObj.transform.SetParent(checkpoints.transform.parent, false);
            _cosmetics = cObj.AddComponent<CosmeticEvents>();
            _cosmetics.ship = ship;
            _cosmetics.vectorCamera = vectorCamera;
            _cosmetics.beamMaterial = checkpoints.beamMaterial;
            _cosmetics.track = track;
        }
        if (FindFirstObjectByType<StageSky>() == null && checkpoints != null && vectorCamera != null)
        {
            var skyObj = new GameObject("StageSky");
            skyObj.layer = checkpoints.gameObject.layer;
            skyObj.transform.SetParent(checkpoints.transform.parent, false);
            var sky = skyObj.AddComponent<StageSky>();
            sky.vectorCamera = vectorCamera;
            sky.beamMaterial = checkpoints.beamMaterial;
            sky.track = track;
            sky.sfx = sfx;
        }
        if (FindFirstObjectByType<PraiseAnnouncer>() == null && checkpoints != null && vectorCamera != null)
        {
            var praiseObj = new GameObject("Praise");
            praiseObj.layer = checkpoints.gameObject.layer;
            praiseObj.transform.SetParent(checkpoints.transform.parent, false);
            var praise = praiseObj.AddComponent<PraiseAnnouncer>();
            praise.ship = ship;
            praise.sfx = sfx;
            praise.beamMaterial = checkpoints.beamMaterial;
            praise.vectorCamera = vectorCamera;
        }
        // This class handles respawn itself (retry, hangar, finish, quit), so automatic respawn is
        // turned off.
        ship.autoRespawn = false;
        ship.OnExploded += OnShipExploded;
        // Track and dust start invisible and are faded in by LateUpdate once a race sets
        // _worldVisTarget to 1.
        if (track != null) track.visibility = 0f;
        if (dust != null) dust.visibility = 0f;
        // The hub must be initialised with this controller before EnterTitle puts the game in the
        // Title state it drives.
        _hub = gameObject.AddComponent<HubRoom>();
        _hub.Init(this);
        EnterTitle();
    }

    private void OnDestroy()
    {
        // Unsubscribes from the ship and checkpoint events and restores the global time scale,
        // audio pause and dim. Pause or finish may have changed them, and they outlive this
        // object.
        if (ship != null) ship.OnExploded -= OnShipExploded;
        if (checkpoints != null) checkpoints.OnStageComplete -= OnStageComplete;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Shader.SetGlobalFloat(DimId, 1f);
        if (_textMat != null) Destroy(_textMat);
        if (_boldMat != null) Destroy(_boldMat);
    }

    private void OnShipExploded()
    {
        // In video mode no high score is recorded (-1). Otherwise Insert's result is kept, and a
        // value below zero means the score did not place.
        _finalScore = Mathf.FloorToInt(ship.Score);
        _finishRank = VideoDirector.Active ? -1 : HiScores.Insert(_finalScore);
        _state = State.GameOver;
        // A placed score keeps the menu locked a little longer. With respawnDelay 2 s, for
        // example, that is 4.2 s with a rank or 2.3 s without.
        _timer = ship.respawnDelay + (_finishRank >= 0 ? JumpWarnLeadTime : 0.3f);
        _deathSel = 0;
        // Samples the stick so a direction held through the crash does not move the RETRY/HANGAR
        // cursor.
        _navPrev = GameInput.MenuVertical();
        _jumpWarnT = 0f;
        if (music != null) music.FadeOut();
        switch (ship.LastDeathCause)
        {
            // I tre annunci annullano la coda precedente
            // (SayNow) cosi' non vengono mai serviti tardi o ridondanti.
            case ShipController.DeathCause.Timeout: RobotVoice.SayNow("TOO LATE"); break;
            case ShipController.DeathCause.Destroyed: RobotVoice.SayNow("DESTROYED"); break;
            case ShipController.DeathCause.Fell: RobotVoice.SayNow("WARPED OUT"); break;
        }
    }

    /// <summary>
    /// d is the landed leap distance. At 900 or more the award is a flat 200 ("TOO FAR"). Otherwise
    /// it picks a LeapZoneScores entry by 150-unit band; d = 420 gives zone 2. Zones past the table
    /// end use the last entry, and the praise sound index is capped at 5.
    /// </summary>
    private void HandleLeapLanded(float d)
    {
        int score;
        string popup;
        if (d >= 900f) { score = 200; popup = "TOO FAR " + score; }
        else
        {
            int zone = Mathf.Clamp(Mathf.FloorToInt(d / 150f), 0, TrackPath.LeapZoneScores.Length - 1);
            score = TrackPath.LeapZoneScores[zone];
            popup = "LEAP " + score;
            if (sfx != null) sfx.PlayPraise(Mathf.Clamp(zone, 0, 5));
        }
        ship.AddScore(score);
        if (hud != null) hud.ShowPickup(popup);
    }

    /// <summary>
    /// Returns everything to the hangar. Retry and Maniac advance also call it just before
    /// StartRace, so it must leave no race-only static state behind.
    /// </summary>
    private void EnterTitle()
    {
        if (opponents != null) opponents.HideAll();
        _state = State.Title;
        _pauseFromHub = false;
        TrackPath.DebugScrewStart = -1f;
        TrackPath.DebugLeapStart = -1f;
        TrackPath.ClearDebugSweep();
        ShipController.DebugAutopilot = false;
        if (track != null)
        {
            // Negative infinity for dismantle and positive infinity for build mean the whole track
            // is shown, with nothing dismantled or still building.
            track.dismantleFrontS = float.NegativeInfinity;
            track.buildFrontS = float.PositiveInfinity;
        }
        TrackPath.OutroStraightS = float.PositiveInfinity;
        TrackPath.BendStartS = float.PositiveInfinity;
        TrackPath.EndlessLeaps = false;
        // Clears any loaded or song-built layout so the hangar sees the default path.
        TrackPath.SetLayout(null);
        SongStage.RestoreViewPreference();
        SongStage.Active = false;
        SongPilot.Armed = false;
        _hudHidden = false;
        if (checkpoints != null) checkpoints.endless = false;
        // Undoes an F11 freeze, which would otherwise leave the hangar stopped and muted.
        if (_debugFrozen)
        {
            _debugFrozen = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
        }
        ship.HideForMenu(false);
        ship.inputEnabled = false;
        _worldVisTarget = 0f;
        // The chase camera goes back to its attract mode and the HUD is hidden until the next GO.
        if (chaseCamera != null) chaseCamera.attractMode = true;
        if (hud != null) hud.gameObject.SetActive(false);
    }

    private void Update()
    {
        // Scaled delta time. The menu states use unscaled time instead, because pause sets
        // timeScale to 0.
        float dt = Time.deltaTime;
        RacingNow = _state == State.Racing;
        // The cockpit/chase toggle is honoured only while the ship is on screen in a race phase,
        // and it also clears the cinematic preference.
        if (GameInput.ViewToggleDown() &&
            (_state == State.Countdown || _state == State.Racing || _state == State.Outro))
        {
            ChaseCamera.CockpitPreferred = !ChaseCamera.CockpitPreferred;
            ChaseCamera.CinematicPreferred = false;
        }
        if (SongStage.Active && VideoDirector.Active &&
            (_state == State.Countdown || _state == State.Racing || _state == State.Outro))
            SongStage.TickView();
        // The engine-rev sound belongs to the countdown, and the outro lead camera to the outro.
        // Both are reset whenever another state runs.
        if (_state != State.Countdown) EngineRev.Stop();
        if (_state != State.Outro) { ChaseCamera.OutroLeadT = -1f; _outroLead = false; }
        switch (_state)
        {
            case State.Title:
                // The hangar may open the pause menu only while it reports WantsCover and is not
                // launching, so pausing cannot interrupt a launch.
                if (_hub != null && _hub.WantsCover && GameInput.PauseDown() && !_hub.Launching)
                {
                    _pauseFromHub = true;
                    _state = State.Paused;
                    _pauseSel = 0;
                    _navPrev = GameInput.MenuVertical();
                    Time.timeScale = 0f;
                    AudioListener.pause = true;
                    Shader.SetGlobalFloat(DimId, pauseDim);
                }
                break;

            case State.Options:
            {
                // Menus run while paused, so all timing here uses unscaled delta time.
                float rawT = Time.unscaledDeltaTime;
                int optCount = OptNames.Length;
                float nav = GameInput.MenuVertical();
                // Edge-triggered at a 0.55 threshold, wrapping at both ends. Adding optCount - 1
                // before the modulo keeps "up" from going negative: from row 0 with 10 rows it
                // goes to row 9.
                if (nav > 0.55f && _navPrev <= 0.55f) _optSel = (_optSel + optCount - 1) % optCount;
                else if (nav < -0.55f && _navPrev >= -0.55f) _optSel = (_optSel + 1) % optCount;
                _navPrev = nav;
                // Destra/sinistra cambiano sfogliando le impostazioni.
                float navX = GameInput.Steer();
                int sfog = 0;
                if (Mathf.Abs(navX) > 0.55f)
                {
                    // The first tilt acts at once and arms a 0.4 s delay. Holding then repeats
                    // every 0.07 s.
                    if (Mathf.Abs(_optNavX) <= 0.55f) { sfog = navX > 0f ? 1 : -1; _optHoldT = 0.4f; }
                    else if ((_optHoldT -= rawT) <= 0f) { sfog = navX > 0f ? 1 : -1; _optHoldT = 0.07f; }
                }
                _optNavX = navX;
                bool ok = GameInput.ConfirmDown();
                if (ok && _optSel == optCount - 2)
                {
                    // CONTROLLI: sotto-menu.
                    _state = State.Controls;
                    _ctlSel = 0;
                    _ctlMode = 0;
                    _navPrev = GameInput.MenuVertical();
                    _optNavX = GameInput.Steer();
                    if (sfx != null) sfx.Phaser(600f, 85f, 0.32f, 1f, sfx.uiVolume, 6f);
                }
                else
                {
                    // Left/right adjust any row above CONTROLS. Confirm alone adjusts only rows 3
                    // up to VECTOR DECAY, with direction +1; confirm on the volume rows or LOD
                    // does nothing.
                    if ((sfog != 0 && _optSel < optCount - 2) || (ok && _optSel >= 3 && _optSel <= optCount - 3))
                    {
                        if (sfog == 0) sfog = 1;
                        AdjustOption(_optSel, sfog);
                        if (sfx != null) sfx.Stab(520f + _optSel * 60f, sfx.uiVolume * 0.5f, 0.45f);
                    }
                    // BACK or the back button saves the settings to storage and returns to the
                    // pause menu.
                    if ((ok && _optSel == optCount - 1) || GameInput.BackDown())
                    {
                        GameSettings.Save();
                        _state = State.Paused;
                        _navPrev = GameInput.MenuVertical();
                        if (sfx != null) sfx.Phaser(600f, 85f, 0.32f, 1f, sfx.uiVolume, 6f);
                    }
                }
                break;
            }

            // SOTTO-MENU CONTROLLI: 0 = menu, 1 = scelta del controller,
            // 2 = ascolto bind, 3 = messaggio.
            case State.Controls:
                // Unscaled delta time, because the game is still paused underneath.
                UpdateControls(Time.unscaledDeltaTime);
                break;

            case State.Countdown:
                // Countdown musicale agganciato al clock della canzone. Legacy: timer.
                if (SongStage.Active && SongStage.Plan != null && SongClock.Running)
                    _timer = (SongStage.GoAt - SongClock.Time) / SongStage.Plan.barSec;
                else
                    _timer -= dt;

                // Pista in restore: appare segmento per segmento via buildFrontS.
                if (track != null && !float.IsPositiveInfinity(track.buildFrontS))
                {
                    // The track is revealed from behind the ship at BuildSpeed. Once the front
                    // passes the ship's view distance plus 120, it is set to infinity to mark the
                    // build complete.
                    _buildFront += BuildSpeed * dt;
                    track.buildFrontS = _buildFront;
                    if (_buildFront > ship.DistanceS + track.ahead + 120f)
                        track.buildFrontS = float.PositiveInfinity;
                }

                // Opponents read the same front so rivals do not appear on track that is not built
                // yet.
                opponents.buildFrontS = track != null ? track.buildFrontS : float.PositiveInfinity;
                // The ship fades in over 1.2 s.
                ship.visualAlpha = Mathf.MoveTowards(ship.visualAlpha, 1f, dt / 1.2f);
                // Rivals fade in over one unit of _timer in song stages, or over 1.8 s otherwise.
                // With _timer at 3.3 in a normal race, fade is (4.2 - 3.3) / 1.8 = 0.5.
                opponents.fade01 = SongStage.Active
                    ? Mathf.Clamp01((4.4f - _timer) / 1f)
                    : Mathf.Clamp01((4.2f - _timer) / BankWarnDuration);

                // EngineRev receives wall-clock seconds, so song-stage bars are converted back to
                // seconds with barSec.
                if (_timer <= 3.2f)
                {
                    float wall = SongStage.Active && SongStage.Plan != null
                        ? _timer * SongStage.Plan.barSec
                        : _timer;
                    EngineRev.Tick(dt, wall);
                }
                // Each digit fires once, when the ceiling of _timer drops below the last digit
                // played. Starting from 4, digits 3, 2 and 1 each trigger a beep, and the hype
                // phrase is spoken on 3 only.
                int tick = Mathf.CeilToInt(_timer);
                if (tick < _lastTick && tick >= 1 && tick <= 3)
                {
                    _lastTick = tick;
                    if (sfx != null) sfx.PlayCountdown(false);
                    if (tick == 3 && !_hypeSaid && !string.IsNullOrEmpty(_hype))
                    {
                        _hypeSaid = true;
                        RobotVoice.SayNow(_hype);
                    }
                }
                // GO: input is enabled and racing starts. A skipped song stage launches the ship
                // at the plan speed for GoAt; otherwise launch is 0 and rivals start from rest.
                if (_timer <= 0f)
                {
                    _state = State.Racing;
                    _goTimer = 0.8f;
                    EngineRev.Stop();
                    ship.inputEnabled = true;
                    // Test stage musicali: lancio gia' in velocita' dopo il GO.
                    float launch = SongStage.Active && SongStage.Skipped
                        ? SongStage.Plan.V(SongStage.GoAt) : 0f;
                    if (launch > 0f)
                    {
                        ship.DebugSetSpeed(launch);
                        if (chaseCamera != null)
                            chaseCamera.SeedLaunch(ship.transform.forward * launch, ship.Speed01);
                    }
                    opponents.GreenLight(launch);
                    if (!SongStage.Active && PilotProfile.Active && hud != null)
                        hud.ShowNotice("PROFILO PILOTA: " + PilotProfile.Nome + " (F10 = guida lui)");
                    if (hud != null) hud.gameObject.SetActive(!_hudHidden);
                    if (sfx != null) sfx.PlayCountdown(true);
                }
                break;

            case State.Racing:
                // Dev keys F1–F5 place bends, screws, sweeps or a leap a fixed distance ahead of
                // the ship's current track distance.
                _goTimer -= dt;
                // Tasti di debug: bend, vite, sweep e leap davanti alla nave.
                if (DevKeys.Down(KeyCode.F1))
                {
                    TrackPath.ArmDebugBend(ship.DistanceS + 150f);
                }
                if (DevKeys.Down(KeyCode.F2))
                {
                    TrackPath.DebugScrewStart = ship.DistanceS + 120f;
                }
                if (DevKeys.Down(KeyCode.F3))
                {
                    TrackPath.ArmDebugSweep(ship.DistanceS + 150f, false);
                }
                if (DevKeys.Down(KeyCode.F4))
                {
                    TrackPath.ArmDebugSweep(ship.DistanceS + 400f, true);
                }
                if (DevKeys.Down(KeyCode.F5))
                {
                    TrackPath.DebugLeapStart = ship.DistanceS + 130f;
                }
                // F10: pilota CPU nello stage musicale, altrimenti autopilot di debug.
                if (DevKeys.Down(KeyCode.F10))
                {
                    if (SongStage.Active)
                    {
                        SongPilot.Armed = !SongPilot.Armed;
                        if (hud != null) hud.ShowNotice(SongPilot.Armed ? "AUTOPILOT ON" : "MANUAL CONTROL");
                    }
                    else ShipController.DebugAutopilot = !ShipController.DebugAutopilot;
                }
                // Ogni input reale disarma il pilota.
                if (SongPilot.Armed && ship.inputEnabled &&
                    (Mathf.Abs(GameInput.Steer()) > 0.6f || GameInput.Throttle() < -0.5f))
                {
                    SongPilot.Armed = false;
                    if (hud != null) hud.ShowNotice("MANUAL CONTROL");
                }
                // Regia FX dello stage musicale.
                if (SongStage.Active)
                {
                    if (_flyback == null) _flyback = FindFirstObjectByType<FlybackDamage>();
                    SongStage.TickFx(_storm, _flyback);
                }
                if (DevKeys.Down(KeyCode.H))
                {
                    _hudHidden = !_hudHidden;
                    if (hud != null) hud.gameObject.SetActive(!_hudHidden);
                }
                if (DevKeys.Down(KeyCode.F11))
                {
                    _debugFrozen = !_debugFrozen;
                    Time.timeScale = _debugFrozen ? 0f : 1f;
                    AudioListener.pause = _debugFrozen;
                }
                if (DevKeys.Down(KeyCode.F12))
                {
                    StartOutro();
                }
                // Avvisi acustici: ingresso nel leap e stacco in volo.
                bool inLeap = TrackPath.InLeapRun(ship.DistanceS);
                // One rising beep and a voice line when the ship enters a leap run. A second beep
                // plays if it leaves the run while airborne, which is the takeoff.
                if (inLeap && !_wasLeapRun && sfx != null)
                    sfx.Beep(180f, 950f, 1.1f, 1.8f, sfx.countdownVolume);
                if (inLeap && !_wasLeapRun) RobotVoice.Say("HOLD YOUR BREATH");
                if (!inLeap && _wasLeapRun && ship.IsAirborne && sfx != null)
                    sfx.Beep(500f, 1800f, 0.5f, 2f, sfx.countdownVolume);
                _wasLeapRun = inLeap;
                // Allerta takeoff vettoriale + audio: prima zona di lancio
                // alla velocita' corrente; riarmo a fine zona + 40 unita'.
                float raceS = ship.DistanceS;
                // A backward jump of more than 50 units (respawn or skip) re-arms both the bank
                // and the takeoff alerts.
                if (raceS < _prevRaceS - 50f) { _jumpWarnClearS = -1f; _bankWarnClearS = -1f; }
                _prevRaceS = raceS;
                // Allerta banchi vettoriale: bend con rollio che eccede la
                // soglia alla velocita' corrente, flash 1.8 s,
                // riarmo a uscita bend + 60 unita'.
                if (raceS > _bankWarnClearS)
                {
                    // The look-ahead speed is never below 140. A bank alert sets a 1.8 s flash and
                    // re-arms only 60 units past the bend end, so one bend warns once.
                    float bankSpeed = Mathf.Max(140f, ship.Speed * 3.4f);
                    if (TrackPath.NextHardBank(raceS, bankSpeed, out float bankEnd))
                    {
                        _bankWarnT = BankWarnDuration;
                        RobotVoice.Say("HARD BANK AHEAD");
                        _bankWarnClearS = bankEnd + 60f;
                        if (sfx != null) sfx.Beep(340f, 120f, 0.5f, 2f, sfx.takeoffWarnVolume);
                    }
                }
                _bankWarnT -= dt;
                if (raceS > _jumpWarnClearS)
                {
                    // Samples every 10 units from 25 ahead up to a speed-scaled horizon clamped to
                    // 65–380. A point counts when it lies in a launch zone and curvature ×
                    // (1.08·speed)² falls below −crestGravity, meaning the crest needs more
                    // downward pull than gravity gives. Example: speed 100 gives a horizon of 220
                    // and v² of 11664.
                    float vJump = ship.Speed * JumpWarnSpeedLead;
                    float v2 = vJump * vJump;
                    float horizon = Mathf.Clamp(ship.Speed * JumpWarnLeadTime, 65f, JumpWarnLookMax);
                    for (float a = raceS + JumpWarnLookMin; a < raceS + horizon; a += 10f)
                        if (TrackPath.LaunchZone01(a) > 0.05f &&
                            TrackPath.VerticalCurvature(a) * v2 < -ship.crestGravity)
                        {
                            _jumpWarnT = JumpWarnDuration;
                            if (!VideoDirector.Active || _takeoffWarns >= VideoMutedTakeoffWarns)
                                RobotVoice.Say("TAKEOFF AHEAD");
                            _takeoffWarns++;
                            // Walks forward in 10-unit steps, at most 420 past the hit, to the end
                            // of the launch zone, and re-arms the alert 40 units beyond it.
                            float zoneEnd = a;
                            while (zoneEnd < a + 420f && TrackPath.LaunchZone01(zoneEnd + 10f) > 0.05f)
                                zoneEnd += 10f;
                            _jumpWarnClearS = zoneEnd + 40f;
                            if (sfx != null) sfx.PlayTakeoffWarn();
                            break;
                        }
                }
                _jumpWarnT -= dt;
                // Pause freezes time and audio and dims the world. The pause menu reads input with
                // unscaled time.
                if (GameInput.PauseDown())
                {
                    _state = State.Paused;
                    _pauseSel = 0;
                    _navPrev = GameInput.MenuVertical();
                    Time.timeScale = 0f;
                    AudioListener.pause = true;
                    Shader.SetGlobalFloat(DimId, pauseDim);
                }
                break;

            case State.Paused:
            {
                float nav = GameInput.MenuVertical();
                // Three fixed rows wrap: "up" adds 2 modulo 3, so from RESUME (0) it moves to the
                // quit row (2).
                if (nav > 0.55f && _navPrev <= 0.55f) _pauseSel = (_pauseSel + 2) % 3;
                else if (nav < -0.55f && _navPrev >= -0.55f) _pauseSel = (_pauseSel + 1) % 3;
                _navPrev = nav;
                if (GameInput.ConfirmDown())
                {
                    if (_pauseSel == 0) ResumeFromPause();
                    else if (_pauseSel == 1)
                    {
                        _state = State.Options;
                        _optSel = 0;
                        _navPrev = GameInput.MenuVertical();
                        _optNavX = GameInput.Steer();
                        if (sfx != null) sfx.Stab(110f, sfx.uiVolume, 0.45f);
                    }
                    else if (_pauseFromHub) QuitGame();
                    else QuitToTitleFromPause();
                }
                else if (GameInput.PauseDown() || GameInput.BackDown()) ResumeFromPause();
                else if (DevKeys.Down(KeyCode.M) && !_pauseFromHub) QuitToTitleFromPause();   // tasto di debug
                break;
            }

            case State.Outro:
                _outroT += dt;
                if (track != null && !float.IsPositiveInfinity(track.buildFrontS))
                {
                    // La costruzione insegue la nave fino a pista completa.
                    _buildFront += Mathf.Max(BuildSpeed, ship.Speed * 1.6f) * dt;
                    track.buildFrontS = _buildFront;
                    if (_buildFront > ship.DistanceS + track.ahead + 120f)
                        track.buildFrontS = float.PositiveInfinity;
                }
                // The dismantle front moves at ship speed plus an extra 6 to 80 units/s over the
                // first 4.5 s, so it closes in on the ship. At 2.25 s the gap shrinks by 43
                // units/s.
                _outroFront += (ship.Speed + Mathf.Lerp(6f, 80f, Mathf.Clamp01(_outroT / 4.5f))) * dt;
                if (track != null) track.dismantleFrontS = _outroFront;
                UpdateOutroCamera();
                // The outro ends when the front is 55 units past the ship or after 9 s.
                if (_outroFront - 55f > ship.DistanceS || _outroT > 9f)
                {
                    // MANIAC: si passa allo stage successivo, salvo che sia uno stage canzone.
                    if (Mode == GameMode.Maniac && _stageSel < stages.Length - 1 &&
                        !stages[_stageSel + 1].IsSong)
                    {
                        AdvanceManiacStage();
                    }
                    else EnterFinish();
                }
                break;

            case State.GameOver:
                _timer -= dt;
                if (_timer <= 0f)
                {
                    float nav = GameInput.MenuVertical();
                    // Up picks RETRY and down picks HANGAR. There is no wrap with only two
                    // entries.
                    if (nav > 0.55f && _navPrev <= 0.55f) _deathSel = 0;
                    else if (nav < -0.55f && _navPrev >= -0.55f) _deathSel = 1;
                    _navPrev = nav;
                    if (GameInput.ConfirmDown())
                    {
                        if (sfx != null) sfx.Stab(110f, sfx.uiVolume, 0.08f);
                        // Respawn and EnterTitle run for both choices. RETRY then restarts at
                        // once, from stage 0 in Maniac.
                        ship.Respawn();
                        EnterTitle();
                        if (_deathSel == 0)
                        {
                            if (Mode == GameMode.Maniac) _stageSel = 0;
                            StartRace();
                        }
                        // HANGAR: EnterTitle riporta all'hangar.
                    }
                    else if (GameInput.BackDown() || GameInput.MenuDown())
                    {
                        ship.Respawn();
                        EnterTitle();
                    }
                }
                break;

            case State.Finish:
                // Spoken once, on the frame that crosses 1.2 s.
                if (_finishT <= 1.2f && _finishT + dt > 1.2f)
                    RobotVoice.SayNow("NO TRACE BACK");
                _finishT += dt;
                // Arrivo: la pista continua a disintegrarsi mentre la nave
                // resta in cinematica.
                if (track != null && !float.IsNegativeInfinity(track.dismantleFrontS))
                    track.dismantleFrontS += 170f * dt;
                if (VideoDirector.Active)
                {
                    // Cut nero verso la fine del clip e resto muto: SCORE ecc.
                    // apparirebbero come sovrimpressione a fine riprese.
                    float ff = Mathf.Clamp01((6.8f - _finishT) / 1f);
                    Shader.SetGlobalFloat(DimId, ff);
                    if (ff <= 0f && !_videoBlack)
                    {
                        _videoBlack = true;
                        _videoMask = vectorCamera.cullingMask;
                        vectorCamera.cullingMask = 0;
                    }
                }
                else
                {
                    if (_videoBlack) { _videoBlack = false; vectorCamera.cullingMask = _videoMask; }
                    Shader.SetGlobalFloat(DimId, 1f);
                    // High score insertion happens once, at 6 s, and the music fades. A placed
                    // score plays the checkpoint sound.
                    if (_finishT >= 6f && !_finishScored)
                    {
                        _finishScored = true;
                        _finishRank = HiScores.Insert(_finalScore);
                        if (music != null) music.FadeOut();
                        if (sfx != null && _finishRank >= 0)
                            sfx.PlayCheckpoint();
                    }
                    // Leaving is allowed by confirm after 6.5 s and is automatic at 18 s. The
                    // cinematic, camera hold, dust and symbol fragments are restored before
                    // respawning into the hangar.
                    if ((_finishT >= 6.5f && GameInput.ConfirmDown()) || _finishT >= 18f)
                    {
                        ship.cinematic = false;
                        if (chaseCamera != null) chaseCamera.cinematicHold = false;
                        if (dust != null)
                        {
                            dust.frozen = false;
                            dust.Redistribute();
                        }
                        if (_symbolBeams != null)
                        {
                            _symbolAlive = false;
                            _frags.Clear();
                            _symbolBeams.Clear();
                            _symbolBeams.Apply();
                        }
                        ship.Respawn();
                        EnterTitle();
                    }
                }
                break;
        }
    }

    // Avvio stage in coroutine; _loading impedisce la doppia partenza.
    private void StartRace()
    {
        // A second call while loading is ignored.
        if (_loading) return;
        StartCoroutine(StartRaceRoutine());
    }

    private IEnumerator StartRaceRoutine()
    {
        // Stays true until the routine's last line. Other code reads it through Loading.
        _loading = true;
        TrackLayout layout = null;
        // A fixed seed makes every later UnityEngine.Random draw repeatable in video mode, the
        // hype phrase included.
        if (VideoDirector.Active) UnityEngine.Random.InitState(20261014); // runway deterministico
        // DEMO: stage canzone in Arcade col primo veicolo.
        if (Demo.On)
        {
            Mode = GameMode.Arcade;
            _modeSel = 0;
            _stageSel = Mathf.Max(0, SongStageIndex);
            if (Vehicles.Player != 0)
            {
                Vehicles.Player = 0;
                var wsD = ship.GetComponent<WireShip>();
                if (wsD != null) wsD.SetVehicle(0);
            }
        }
        // An out-of-range stage index is clamped, not thrown. Song stages are used only in Arcade.
        var stDef = stages[Mathf.Clamp(_stageSel, 0, stages.Length - 1)];
        bool songStage = Mode == GameMode.Arcade && stDef.IsSong;
        SongStage.Active = false;
        SongPilot.Armed = false;
        if (songStage)
        {
            // Waits frame by frame while the song data is unloaded or loading, so loading time
            // never delays the countdown against the song clock.
            if (stDef.song.loadState != AudioDataLoadState.Loaded) stDef.song.LoadAudioData();
            while (stDef.song.loadState == AudioDataLoadState.Loading ||
                   stDef.song.loadState == AudioDataLoadState.Unloaded)
                yield return null; // il caricamento resta fuori dallo 0:00
            // If building from the song's MIDI fails, the error is logged and the race goes on as
            // a normal stage with a null layout.
            try { layout = SongStage.Build(stDef.songMidi.bytes, ship); }
            catch (Exception e)
            {
                Debug.LogError("SongStage: costruzione fallita (" + e.Message + ")\n" + e.StackTrace);
                layout = null;
                songStage = false;
            }
        }
        else if (Mode != GameMode.Maelstrom)
        {
            // Loads the asset "Layouts/Level" followed by the stage index, for example
            // Layouts/Level2. Maelstrom loads nothing and keeps a null layout.
            var req = Resources.LoadAsync<TrackLayout>("Layouts/Level" + _stageSel);
            while (!req.isDone) yield return null;
            layout = req.asset as TrackLayout;
            if (layout == null)
                Debug.LogWarning("Layout Level" + _stageSel + " mancante: eseguire " +
                                 "Tools/VectrexFX/Genera Layout Livelli. Fallback procedurale.");
        }
        // Video: la canzone parte in anticipo e si attende il pre-roll del countdown.
        if (songStage && VideoDirector.Active && SongStage.Plan != null)
        {
            // Video song stages start the song early. With goAt 20 s and barSec 2, playback begins
            // at 20 - 6 - 2.5 - 0.3 = 11.2 s. The routine then waits until the song clock reaches
            // 11.5 s.
            float goAt = VideoDirector.Instance.StartTime(SongStage.Plan);
            if (VideoDirector.JumpTarget >= 0f && music != null)
                music.PlaySong(stDef.song,
                    string.IsNullOrEmpty(stDef.songTitle) ? stDef.name : stDef.songTitle,
                    LeapMsgFadeLead,
                    Mathf.Max(0f, goAt - 3f * SongStage.Plan.barSec - CountPreRoll - 0.3f));
            float videoGate = goAt - 3f * SongStage.Plan.barSec - CountPreRoll;
            while (SongClock.Time < videoGate) yield return null;
        }
        ship.HideForMenu(false);
        // Maelstrom sets endless leaps and endless checkpoints before the layout is applied.
        TrackPath.EndlessLeaps = Mode == GameMode.Maelstrom;
        TrackPath.SetLayout(layout);
        if (checkpoints != null) checkpoints.endless = Mode == GameMode.Maelstrom;
        // Test stage musicali: jump opzionale al secondo della canzone, arretrato
        // prima di wormhole/ostacoli/leap. Il video usa il proprio tempo di partenza.
        float skipReq = songStage && SongStage.Plan != null && VideoDirector.Active
            ? VideoDirector.Instance.StartTime(SongStage.Plan) : songSkipTo;
        float skipS = songStage && SongStage.Plan != null ? SongStage.ClampSkip(skipReq) : 0f;
        SongStage.Skipped = skipS > 0f;
        SongStage.GoAt = SongStage.Skipped ? skipS : (SongStage.Plan != null ? SongStage.Plan.goTime : 0f);
        if (chaseCamera != null) chaseCamera.ClearShake();
        if (SongStage.Skipped) ship.DebugPlaceAt(SongStage.Plan.S(skipS));
        // Rebuilding starts 60 units behind the ship. Video song stages show the whole track at
        // once.
        _buildFront = ship.DistanceS - 60f;
        if (track != null)
        {
            track.buildFrontS = VideoDirector.Active && SongStage.Active ? float.PositiveInfinity : _buildFront;
            track.visibility = 1f;
        }
        ship.visualAlpha = 0f;
        // Must follow SetLayout. Song stages later override its checkpoint count with the layout's
        // own.
        ApplyStage(_stageSel);
        if (_storm != null) _storm.ResetSchedule();
        var fly0 = FindFirstObjectByType<FlybackDamage>();
        if (fly0 != null) fly0.ResetSchedule();
        _jumpWarnT = 0f;
        _jumpWarnClearS = -1f;
        _takeoffWarns = 0;
        _prevRaceS = 0f;
        _wasLeapRun = false;
        PilotProfile.LoadForRace();
        ship.ApplyVehicleProfile(songStage && VideoDirector.Active);
        SongStage.Active = songStage && SongStage.Plan != null;
        {
            var wDemo = ship.GetComponent<WireShip>();
            if (wDemo != null && wDemo.Vehicle != Vehicles.Racing) wDemo.SetVehicle(Vehicles.Racing);
        }
        SongPilot.Armed = SongStage.Active && VideoDirector.Active;
        SongPilot.ResetRace();
        // Stage musicale: checkpoint dal layout, niente tempeste ne' flyback.
        if (SongStage.Active)
        {
            // Song stages take their checkpoint count from the layout, suppress flyback damage and
            // stretch the storm interval so storms never come.
            if (checkpoints != null && layout != null && layout.checkpoints != null)
            {
                checkpoints.totalCheckpoints = layout.checkpoints.Length;
                checkpoints.RefreshWorldEnd();
            }
            if (_storm != null) { _storm.intervalScale = 1e6f; _storm.ResetSchedule(); } // intervallo enorme: nessun storm
            if (fly0 != null) fly0.Suppress();
            if (SongStage.Skipped) { if (checkpoints != null) checkpoints.SyncTo(ship.DistanceS); SongStage.SkipFxTo(SongStage.GoAt); }
            // Time handed to StartViews: the pre-roll before three bars ahead of GO when skipped,
            // or before the first beat otherwise.
            float spinT = SongStage.Skipped
                ? Mathf.Max(0f, SongStage.GoAt - 3f * SongStage.Plan.barSec) - CountPreRoll
                : SongStage.Plan.firstBeatTime - CountPreRoll;
            if (VideoDirector.Active) SongStage.StartViews(spinT);
        }
        opponents.Setup(Mode == GameMode.Arcade);
        if (_weapons != null) _weapons.ResetRace();
        if (_cosmetics != null) _cosmetics.ResetRace();
        if (_boss != null) _boss.ResetRace();
        if (_strips != null) _strips.ResetRace();
        if (_trackFx != null) _trackFx.ResetRace();
        if (_code != null) _code.ResetRace();
        if (_turret != null) _turret.ResetRace();
        // Rival cues before the skip point are dropped so they do not all fire at GO.
        if (SongStage.Active && SongStage.Skipped) opponents.SkipCuesTo(SongStage.GoAt);
        _state = State.Countdown;
        // Default of 5.5 s for timed countdowns. The song branch below replaces it with a value in
        // bars.
        _timer = 5.5f;
        EngineRev.Begin(SongStage.Active);
        _lastTick = 4;
        string title = string.IsNullOrEmpty(stDef.songTitle) ? stDef.name : stDef.songTitle;
        // Stage musicale: sempre 'GET READY'; altrimenti frase casuale.
        _hype = SongStage.Active ? "GET READY" : HypeTexts[UnityEngine.Random.Range(0, HypeTexts.Length)];
        RobotVoice.Prepare(_hype);
        _hypeSaid = false;
        _worldVisTarget = 1f;
        if (chaseCamera != null) chaseCamera.attractMode = false;
        // A video song already playing from the earlier gate is not restarted.
        if (music != null &&
            (!SongStage.Active || !VideoDirector.Active || !SongClock.Running))
        {
            if (SongStage.Active)
            {
                var plan = SongStage.Plan;
                // Skipped: la canzone parte tre battute prima del GO.
                float startAt = SongStage.Skipped
                    ? Mathf.Max(0f, SongStage.GoAt - 3f * plan.barSec) : 0f;
                // Without a skip, the lead is pre-roll minus first-beat time. With firstBeatTime
                // 0.5 this gives a lead of 2.0.
                float lead = SongStage.Skipped ? CountPreRoll : CountPreRoll - plan.firstBeatTime;
                music.PlaySong(stDef.song, title, lead, startAt);
                // Matches the Update formula with the clock taken as startAt - lead, so the value
                // does not jump when the clock starts. Example: goTime 8.5, lead 2 and barSec 2
                // give (8.5 + 2) / 2 = 5.25 bars.
                _timer = (SongStage.GoAt - (startAt - lead)) / plan.barSec;
            }
            else music.PlayRandom();
        }
        _loading = false;
    }

    private void ApplyStage(int index)
    {
        // Copies one StageDef into shared statics and helpers. An out-of-range index is clamped to
        // the nearest stage.
        var st = stages[Mathf.Clamp(index, 0, stages.Length - 1)];
        TrackPath.CurveScale = st.curveScale;
        TrackPath.GapChance = st.gapChance;
        if (checkpoints != null)
        {
            checkpoints.totalCheckpoints = st.checkpoints;
            checkpoints.RefreshWorldEnd();
        }
        if (_storm != null) _storm.intervalScale = st.stormIntervalScale;
        if (_palette != null) _palette.trackColor = st.trackColor;
        CurrentStageName = st.name;
        // A style of 0 or more wins. A negative style falls back to the symbol's enum value.
        CurrentStageStyle = st.style >= 0 ? st.style : (int)st.symbol;
    }

    private void OnStageComplete()
    {
        // Ignored outside Racing, so a repeated completion event cannot restart the outro.
        if (_state == State.Racing) StartOutro();
    }

    // MANIAC: il punteggio accumulato passa allo stage successivo.
    private void AdvanceManiacStage()
    {
        // The score is read before Respawn and EnterTitle, then added back after StartRace has
        // begun the next stage.
        float carried = ship.Score;
        _stageSel++;
        ship.Respawn();
        EnterTitle();
        StartRace();
        ship.AddScore(carried);
    }

    private void StartOutro()
    {
        // With rivals active, the placing bonus is awarded: 1st 2000, 2nd 1200, 3rd 700, 4th 400,
        // any other 200. The notice shows rank over the number of rows without a DNF cause.
        if (opponents != null && opponents.Active)
        {
            opponents.FinishRace();
            int rank = opponents.PlayerRank;
            int finishers = 0;
            foreach (var row in opponents.Board)
                if (row.dnfCause == null) finishers++;
            int bonus;
            switch (rank)
            {
                case 1: bonus = 2000; break;
                case 2: bonus = 1200; break;
                case 3: bonus = 700; break;
                case 4: bonus = 400; break;
                default: bonus = 200; break;
            }
            ship.AddScore(bonus);
            if (hud != null) hud.ShowPickup("POS " + rank + "/" + finishers + "  +" + bonus);
            if (sfx != null && rank == 1) sfx.PlayPraise(5);
        }
        _state = State.Outro;
        _outroT = 0f;
        ship.victoryLap = true;
        ship.inputEnabled = false;
        // The straight begins 40 units ahead, or at the old world end if that is nearer. The world
        // end is pushed 1100 units past the ship so there is track to run on.
        TrackPath.OutroStraightS = Mathf.Min(TrackPath.WorldEndS, ship.DistanceS + 40f);
        TrackPath.WorldEndS = ship.DistanceS + 1100f;
        _buildFront = TrackPath.OutroStraightS + 55f;
        if (track != null) track.buildFrontS = _buildFront;
        // Dismantling starts 140 units behind the ship and is advanced by the Outro branch of
        // Update.
        _outroFront = ship.DistanceS - 140f;
        if (track != null) track.dismantleFrontS = _outroFront;
        _jumpWarnT = 0f;
        _bankWarnT = 0f;
    }

    // Camera d'uscita: passa avanti alla nave finche' resta tempo prima che
    // il fronte di disintegrazione la raggiunga; nel video cambia solo sul beat.
    private void UpdateOutroCamera()
    {
        // Uses the same extra speed as the Outro branch to estimate seconds until the front comes
        // within 55 units of the ship, capped by the time left before the 9 s limit.
        float eatSpeed = Mathf.Lerp(6f, 80f, Mathf.Clamp01(_outroT / 4.5f));
        // Example: at 2 s the extra speed is about 38.9. With the front 100 units short of ship +
        // 55 that is about 2.57 s, which is more than 1.1, so the camera leads.
        float timeLeft = Mathf.Min((ship.DistanceS + 55f - _outroFront) / Mathf.Max(eatSpeed, 1f), 9f - _outroT);
        bool wantLead = _outroT >= OutroLeadDelay && timeLeft > OutroLeadBack;
        bool onBeat = true;
        var plan = SongStage.Plan;
        // On video song stages the camera may switch only on the first frame of a new beat.
        // Otherwise onBeat stays true and the switch is immediate.
        if (VideoDirector.Active && SongStage.Active && plan != null && SongClock.Running && plan.beatSec > 0f)
        {
            int beat = Mathf.FloorToInt((SongClock.Time - plan.firstBeatTime) / plan.beatSec);
            onBeat = beat != _outroBeat;
            _outroBeat = beat;
        }
        if (wantLead != _outroLead && onBeat)
        {
            _outroLead = wantLead;
            _outroLeadT0 = _outroT;
        }
        // Passes the seconds since the lead began, or -1 when not leading.
        ChaseCamera.OutroLeadT = _outroLead ? _outroT - _outroLeadT0 : -1f;
    }

    private void EnterFinish()
    {
        if (opponents != null)
        {
            // Rivals are launched along the ship's flattened heading tilted slightly upward.
            Vector3 flat = ship.transform.forward;
            flat.y = 0f;
            opponents.Launch((flat.normalized + Vector3.up * 0.15f).normalized);
        }
        ship.victoryLap = false;
        _state = State.Finish;
        _finishT = 0f;
        _finishScored = false;
        _finishRank = -1;
        // The score is frozen here. Its high-score insert waits until 6 s into Finish.
        _finalScore = Mathf.FloorToInt(ship.Score);
        if (dust != null)
        {
            dust.frozen = true;
            dust.RedistributeFrustum(vectorCamera, 15f, 1250f);
        }
        ship.inputEnabled = false;
        ship.cinematic = true;
        if (chaseCamera != null) chaseCamera.cinematicHold = true;
        if (hud != null) hud.gameObject.SetActive(false);
        _worldVisTarget = 0f;
        if (sfx != null) sfx.Beep(300f, 2400f, 1.6f, 2.2f, sfx.countdownVolume);
        // The symbol mesh is created once and then unparented, so it stays in world space, 225
        // units ahead along the same raised heading.
        if (_symbolBeams == null)
        {
            _symbolBeams = BeamMesh.Create("StageSymbolBeams", transform, beamMaterial);
            _symbolBeams.gameObject.layer = ship.gameObject.layer;
            _symbolBeams.transform.SetParent(null);
        }
        Vector3 fwd = ship.transform.forward;
        fwd.y = 0f;
        fwd.Normalize();
        Vector3 dir = (fwd + Vector3.up * 0.15f).normalized;
        _symbolBeams.transform.position = ship.transform.position + dir * 225f;
        _symbolBeams.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
        _symbolAlive = true;
        _symbolFade = 0f;
        _frags.Clear();
    }

    private void AdjustOption(int row, int dir)
    {
        // Volumi a passo 5%, le altre righe on/off o cicliche.
        switch (row)
        {
            // Volumes change in 5% steps, snapped to twentieths and clamped to 0–1. For example
            // 0.73 + 0.05 = 0.78 becomes 0.8.
            case 0: GameSettings.musicVolume = Mathf.Clamp01(Mathf.Round((GameSettings.musicVolume + dir * 0.05f) * 20f) / 20f); break;
            case 1: GameSettings.sfxVolume = Mathf.Clamp01(Mathf.Round((GameSettings.sfxVolume + dir * 0.05f) * 20f) / 20f); break;
            case 2: GameSettings.voiceVolume = Mathf.Clamp01(Mathf.Round((GameSettings.voiceVolume + dir * 0.05f) * 20f) / 20f); break;
            case 3: GameSettings.noImpactDamage = !GameSettings.noImpactDamage; break;
            case 4: GameSettings.noRandomEvents = !GameSettings.noRandomEvents; break;
            case 5: GameSettings.vectorHigh = !GameSettings.vectorHigh; GameSettings.ApplyVisual(); break;
            // Adding 3 keeps the modulo non-negative when stepping left. From 0 with dir -1 the
            // result is 2, so it cycles STANDARD, SLOW, FAST.
            case 6: GameSettings.vectorDecay = (GameSettings.vectorDecay + dir + 3) % 3; break;
            case 7: GameSettings.lodLow = !GameSettings.lodLow; break;
        }
    }

    private void DrawOptions(float hh, float hw)
    {
        CenteredBold("OPTIONS", hh * 0.6f, hh * 0.08f, hh * 0.13f, 0.8f);
        // Blink uses unscaled time because this menu runs while timeScale is 0.
        float blink = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));
        float charW = hh * 0.048f; // attorno alle 50 colonne utili a 16:9
        float charH = hh * 0.075f;
        float spacing = charW * 0.45f;
        float left = -hw * 0.8f;
        float x = hw * 0.12f;
        float barW = hw * 0.6f;
        for (int i = 0; i < OptNames.Length; i++)
        {
            bool sel = i == _optSel;
            // Rows step down by 0.12·hh from 0.36·hh. Labels start at -0.8·hw and values at
            // 0.12·hw.
            float ty = hh * 0.36f - i * hh * 0.12f;
            float br = sel ? blink : 0.35f;
            string label = sel ? "- " + OptNames[i] : "  " + OptNames[i];
            VectorFont.Draw(_beams, label, left, ty, planeDistance, charW, charH, spacing, br);
            switch (i)
            {
                case 0:
                    DrawOptionBar(x, ty, barW, charH, GameSettings.musicVolume, br);
                    break;
                case 1:
                    DrawOptionBar(x, ty, barW, charH, GameSettings.sfxVolume, br);
                    break;
                case 2:
                    DrawOptionBar(x, ty, barW, charH, GameSettings.voiceVolume, br);
                    break;
                case 3:
                    VectorFont.Draw(_beams, GameSettings.noImpactDamage ? "OFF" : "ON", x, ty, planeDistance, charW, charH, spacing, br);
                    break;
                case 4:
                    VectorFont.Draw(_beams, GameSettings.noRandomEvents ? "OFF" : "ON", x, ty, planeDistance, charW, charH, spacing, br);
                    break;
                case 5:
                    VectorFont.Draw(_beams, GameSettings.vectorHigh ? "HIGH" : "NORMAL", x, ty, planeDistance, charW, charH, spacing, br);
                    break;
                case 6:
                    VectorFont.Draw(_beams, GameSettings.vectorDecay == 1 ? "SLOW" : GameSettings.vectorDecay == 2 ? "FAST" : "STANDARD", x, ty, planeDistance, charW, charH, spacing, br);
                    break;
                case 7:
                    VectorFont.Draw(_beams, GameSettings.lodLow ? "LOW" : "HIGH", x, ty, planeDistance, charW, charH, spacing, br);
                    break;
            }
        }
        Centered("LEFT-RIGHT ADJUST   A TOGGLE   B BACK", -hh * 0.82f, hh * 0.035f, hh * 0.055f, 0.35f);
    }

    // Sotto-menu CONTROLLI: scelta del controller, sensibilita' stick,
    // ridefinizione dei comandi e ripristino predefiniti.
    private void UpdateControls(float dt)
    {
        switch (_ctlMode)
        {
            // Selection ends after 8 s or on Escape. Polling begins only after _ctlArmed is set.
            case 1: // scelta: vince il pad su cui si preme un tasto, ESC o timeout annullano
                _ctlT -= dt;
                if (Input.GetKeyDown(KeyCode.Escape) || _ctlT <= 0f) { CtlBackToMenu(); return; }
                if (!_ctlArmed) { _ctlArmed = !PadSetup.AnyPadActive(); return; }
                Rewired.Joystick joy = PadSetup.PolledPad();
                if (joy != null)
                {
                    PadSetup.UsePad(joy);
                    CtlMessage(PadSetup.Clean(joy.name) + " SELECTED");
                }
                return;
            case 2: // ascolto bind
                // Escape cancels, and PadSetup finishes on its next Update. When it reports Done,
                // its result is shown as a message and the binding session is closed.
                if (Input.GetKeyDown(KeyCode.Escape)) PadSetup.Cancel("CANCELLED - NOTHING CHANGED");
                PadSetup.Update(dt);
                if (PadSetup.State == PadSetup.Phase.Done)
                {
                    CtlMessage(PadSetup.Result);
                    PadSetup.Close();
                }
                return;
            case 3: // messaggio: si chiude da solo o con A/B
                _ctlT -= dt;
                // The message closes by itself after 2.2 s. A/B are accepted only after its first
                // 0.8 s, so the press that produced it does not also dismiss it.
                if (_ctlT <= 0f || (_ctlT < 1.4f && (GameInput.ConfirmDown() || GameInput.BackDown())))
                    CtlBackToMenu();
                return;
        }
        int n = CtlNames.Length;
        float nav = GameInput.MenuVertical();
        if (nav > 0.55f && _navPrev <= 0.55f) _ctlSel = (_ctlSel + n - 1) % n;
        else if (nav < -0.55f && _navPrev >= -0.55f) _ctlSel = (_ctlSel + 1) % n;
        _navPrev = nav;
        float navX = GameInput.Steer();
        int sfog = 0;
        if (Mathf.Abs(navX) > 0.55f)
        {
            if (Mathf.Abs(_optNavX) <= 0.55f) { sfog = navX > 0f ? 1 : -1; _optHoldT = 0.4f; }
            else if ((_optHoldT -= dt) <= 0f) { sfog = navX > 0f ? 1 : -1; _optHoldT = 0.07f; }
        }
        _optNavX = navX;
        bool ok = GameInput.ConfirmDown();
        // Controller choice, redefine and reset act only when the Rewired input layer is ready.
        // Sensitivity and BACK always work.
        bool pad = RewiredInput.Ready;
        switch (_ctlSel)
        {
            case 0: // controller: scelta col tasto o sfoglia
                if (ok && pad) { _ctlMode = 1; _ctlT = 8f; _ctlArmed = false; CtlBeep(0); }
                else if (sfog != 0 && pad) { PadSetup.CyclePad(sfog); CtlBeep(0); }
                break;
            case 1: // sensibilita' stick: 0.5-2.0 passo 0.1
                if (sfog != 0)
                {
                    // Stick sensitivity moves in 0.1 steps and is clamped to 0.5–2.0. From 1.95 a
                    // step right gives 2.0.
                    GameSettings.stickSensitivity = Mathf.Clamp(
                        Mathf.Round((GameSettings.stickSensitivity + sfog * 0.1f) * 10f) / 10f, 0.5f, 2f);
                    CtlBeep(1);
                }
                break;
            case 2: // redefine
                if (ok && pad)
                {
                    if (PadSetup.Begin()) _ctlMode = 2;
                    else CtlMessage("NO CONTROLLER CONNECTED");
                    CtlBeep(2);
                }
                break;
            case 3: // reset
                if (ok && pad)
                {
                    PadSetup.ResetToDefault();
                    CtlMessage("DEFAULT CONTROLS RESTORED");
                    CtlBeep(3);
                }
                break;
        }
        // BACK or the back button saves the settings and returns to Options, re-sampling the
        // sticks.
        if ((ok && _ctlSel == n - 1) || GameInput.BackDown())
        {
            GameSettings.Save();
            _state = State.Options;
            _navPrev = GameInput.MenuVertical();
            _optNavX = GameInput.Steer();
            if (sfx != null) sfx.Phaser(600f, 85f, 0.32f, 1f, sfx.uiVolume, 6f);
        }
    }

    private void CtlMessage(string msg)
    {
        _ctlMsg = msg;
        _ctlMode = 3;
        // The message stays up for 2.2 s, the same value UpdateControls counts down.
        _ctlT = 2.2f;
    }

    private void CtlBackToMenu()
    {
        // Back to the row menu. The sticks are re-sampled so a held direction does not move or
        // adjust at once.
        _ctlMode = 0;
        _navPrev = GameInput.MenuVertical();
        _optNavX = GameInput.Steer();
    }

    private void CtlBeep(int row)
    {
        if (sfx != null) sfx.Stab(520f + row * 60f, sfx.uiVolume * 0.5f, 0.45f);
    }

    private void DrawControls(float hh, float hw)
    {
        CenteredBold("CONTROLS", hh * 0.6f, hh * 0.08f, hh * 0.13f, 0.8f);
        float blink = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));
        float charW = hh * 0.048f;
        float charH = hh * 0.075f;
        float spacing = charW * 0.45f;
        if (_ctlMode == 1)
        {
            DrawCtlBox(hh, hw);
            Centered("SELECT CONTROLLER", hh * 0.26f, charW, charH, 0.9f);
            Centered("PRESS ANY BUTTON ON THE", hh * 0.06f, charW * 0.85f, charH * 0.85f, blink);
            Centered("CONTROLLER YOU WANT TO USE", -hh * 0.06f, charW * 0.85f, charH * 0.85f, blink);
            // Progress bar showing how much of the 8 s selection window remains.
            DrawOptionBar(-hw * 0.3f, -hh * 0.24f, hw * 0.6f, charH * 0.7f, _ctlT / 8f, 0.6f);
            Centered("ESC CANCEL", -hh * 0.82f, hh * 0.035f, hh * 0.055f, 0.35f);
            return;
        }
        if (_ctlMode == 2)
        {
            DrawCtlBox(hh, hw);
            Centered("REDEFINE CONTROLS", hh * 0.3f, charW, charH, 0.9f);
            Centered(PadSetup.PadName, hh * 0.19f, charW * 0.7f, charH * 0.7f, 0.45f);
            Centered("STEP " + PadSetup.StepNumber + " / " + PadSetup.StepCount, hh * 0.09f, charW * 0.7f, charH * 0.7f, 0.45f);
            if (PadSetup.State == PadSetup.Phase.Listen)
            {
                Centered(PadSetup.PromptIsAxis ? "MOVE OR PRESS" : "PRESS", -hh * 0.03f, charW * 0.8f, charH * 0.8f, 0.6f);
                CenteredBold(PadSetup.Prompt, -hh * 0.17f, charW * 1.2f, charH * 1.2f, blink);
                DrawOptionBar(-hw * 0.3f, -hh * 0.33f, hw * 0.6f, charH * 0.6f, PadSetup.TimeLeft01, 0.5f);
            }
            else
                Centered("RELEASE ALL CONTROLS", -hh * 0.1f, charW * 0.8f, charH * 0.8f, 0.5f);
            if (PadSetup.ConflictFlash > 0f)
                Centered("ALREADY USED - TRY ANOTHER", -hh * 0.45f, charW * 0.75f, charH * 0.75f, blink);
            Centered("ESC CANCEL", -hh * 0.82f, hh * 0.035f, hh * 0.055f, 0.35f);
            return;
        }
        if (_ctlMode == 3)
        {
            Centered(_ctlMsg, 0f, charW, charH, blink);
            return;
        }
        // Menu: le righe che richiedono un pad sono attenuate senza controller.
        float left = -hw * 0.8f;
        float rightX = hw * 0.12f;
        float barW = hw * 0.6f;
        bool pad = RewiredInput.Ready;
        for (int i = 0; i < CtlNames.Length; i++)
        {
            bool sel = i == _ctlSel;
            float ty = hh * 0.36f - i * hh * 0.11f;
            // Rows 0, 2 and 3 need a pad and are drawn at half brightness without one.
            bool dim = !pad && (i == 0 || i == 2 || i == 3);
            float br = sel ? blink : 0.35f;
            if (dim) br *= 0.5f;
            VectorFont.Draw(_beams, (sel ? "- " : "  ") + CtlNames[i], left, ty, planeDistance, charW, charH, spacing, br);
            if (i == 0) VectorFont.Draw(_beams, PadSetup.ChoiceLabel(), rightX, ty, planeDistance, charW * 0.8f, charH * 0.8f, spacing * 0.8f, br);
            // The bar maps sensitivity 0.5–2.0 onto 0–1.
            if (i == 1) DrawOptionBar(rightX, ty, barW, charH, (GameSettings.stickSensitivity - 0.5f) / 1.5f, br);
        }
        if (pad)
        {
            // Tabella dei comandi assegnati, su due colonne.
            float pCharW = hh * 0.032f;
            float pStep = hh * 0.05f;
            float pSpacing = pCharW * 0.45f;
            float pTy = -hh * 0.3f;
            float dy = hh * 0.095f;
            float[] lx = { -hw * 0.86f, hw * 0.06f };
            float[] rx = { -hw * 0.42f, hw * 0.5f };
            _beams.AddSegment(new Vector3(-hw * 0.86f, pTy + hh * 0.11f, planeDistance), new Vector3(hw * 0.86f, pTy + hh * 0.11f, planeDistance), 0.15f);
            int idx = 0;
            for (int g = 0; g < PadSetup.Bindable.GetLength(0); g++)
            {
                // Bindable rows with an empty label are skipped. The first five listed rows go in
                // the left column and later ones in the right, five lines per column.
                if (PadSetup.Bindable[g, 1].Length == 0) continue;
                int col = Mathf.Min(idx / 5, 1);
                float y = pTy - (idx % 5) * dy;
                idx++;
                VectorFont.Draw(_beams, PadSetup.Bindable[g, 1], lx[col], y, planeDistance, pCharW, pStep, pSpacing, 0.4f);
                VectorFont.Draw(_beams, PadSetup.RowBinding(g), rx[col], y, planeDistance, pCharW, pStep, pSpacing, 0.6f);
            }
        }
        Centered("LEFT-RIGHT CHANGE   A SELECT   B BACK", -hh * 0.86f, hh * 0.035f, hh * 0.055f, 0.35f);
    }

    private void DrawCtlBox(float hh, float hw)
    {
        float x0 = -hw * 0.72f;
        float x1 = hw * 0.72f;
        float y0 = -hh * 0.56f;
        float y1 = hh * 0.44f;
        // Rectangle frame behind the controller-selection and redefine screens.
        _beams.AddSegment(L3(x0, y0), L3(x1, y0), 0.5f);
        _beams.AddSegment(L3(x1, y0), L3(x1, y1), 0.5f);
        _beams.AddSegment(L3(x1, y1), L3(x0, y1), 0.5f);
        _beams.AddSegment(L3(x0, y1), L3(x0, y0), 0.5f);
    }

    /// <summary>
    /// Outline at half brightness plus up to 20 vertical ticks. v01 is clamped and rounded: 0.42
    /// gives 8 ticks.
    /// </summary>
    private void DrawOptionBar(float x, float y, float w, float h, float v01, float k)
    {
        float y0 = y + h * 0.12f;
        float y1 = y + h * 0.88f;
        _beams.AddSegment(L3(x, y0), L3(x + w, y0), k * 0.5f);
        _beams.AddSegment(L3(x + w, y0), L3(x + w, y1), k * 0.5f);
        _beams.AddSegment(L3(x + w, y1), L3(x, y1), k * 0.5f);
        _beams.AddSegment(L3(x, y1), L3(x, y0), k * 0.5f);
        const int cells = 20;
        int filled = Mathf.RoundToInt(Mathf.Clamp01(v01) * cells);
        for (int c = 0; c < filled; c++)
        {
            float cx = x + w * (c + 0.5f) / cells;
            _beams.AddSegment(L3(cx, y0 + h * 0.12f), L3(cx, y1 - h * 0.12f), k);
        }
    }

    /// <summary>
    /// Point on the text plane at planeDistance in front of the vector camera.
    /// </summary>
    private Vector3 L3(float x, float y)
    {
        return new Vector3(x, y, planeDistance);
    }

    // Gli stage canzone sono ammessi solo in Arcade.
    private bool StageAllowed(int i) => Mode == GameMode.Arcade || !stages[i].IsSong;

    // Pausa aperta dall'hangar: si torna all'hangar, altrimenti alla gara.
    private void ResumeFromPause()
    {
        if (_pauseFromHub)
        {
            _pauseFromHub = false;
            _state = State.Title;
            // Records the frame on which a hangar pause ended. Other code can read it through
            // HubResumeFrame and compare it with Time.frameCount.
            HubResumeFrame = Time.frameCount;
        }
        else _state = State.Racing;
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Shader.SetGlobalFloat(DimId, 1f);
    }

    public int HubResumeFrame { get; private set; } = -1;

    private void QuitToTitleFromPause()
    {
        // Time, audio and dim are restored before respawning, so the hangar never runs frozen or
        // dark.
        Time.timeScale = 1f;
        AudioListener.pause = false;
        Shader.SetGlobalFloat(DimId, 1f);
        if (music != null) music.FadeOut();
        ship.Respawn();
        EnterTitle();
    }

    private void QuitGame()
    {
        Application.Quit();
    }

    // Testo vettoriale spostato sul layer dell'hangar o riportato su quello della nave.
    public void HubText(bool on)
    {
        // On true the text meshes move to layer 30; on false they go back to the ship's layer.
        int lay = on ? 30 : ship.gameObject.layer;
        if (_beams != null) _beams.gameObject.layer = lay;
        if (_boldBeams != null) _boldBeams.gameObject.layer = lay;
    }

    public bool StageAllowedFor(int mode, int i) => mode == (int)GameMode.Arcade || !stages[i].IsSong;

    // Una sola partenza lecita: dall'hangar (Title), con guard _loading
    // contro la doppia coroutine.
    public void HubLaunch(int mode, int veh, int stage)
    {
        // Ignored while a race is loading or outside the hangar.
        if (_loading || _state != State.Title) return;
        if (Demo.On)
        {
            // DEMO: Arcade col primo veicolo sul primo stage canzone.
            mode = (int)GameMode.Arcade; veh = 0; stage = Mathf.Max(0, SongStageIndex);
        }
        // Inputs are clamped: mode to 0..2 and vehicle to 0..8. Maniac always starts at stage 0,
        // and a song stage chosen outside Arcade falls back to stage 0.
        _modeSel = Mathf.Clamp(mode, 0, 2);
        Mode = (GameMode)_modeSel;
        _vehSel = Mathf.Clamp(veh, 0, 8);
        Vehicles.Player = _vehSel;
        var hws = ship.GetComponent<WireShip>();
        if (hws != null) hws.SetVehicle(_vehSel);
        _stageSel = Mode == GameMode.Maniac ? 0 : Mathf.Clamp(stage, 0, stages.Length - 1);
        if (!StageAllowed(_stageSel)) _stageSel = 0;
        ship.HideForMenu(true);
        StartRace();
    }

    private void DrawPause(float hh)
    {
        Centered("PAUSED", hh * 0.22f, hh * 0.15f, hh * 0.24f, 1f);
        float blink = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
        string resume = _pauseSel == 0 ? "- RESUME -" : "RESUME";
        string options = _pauseSel == 1 ? "- OPTIONS -" : "OPTIONS";
        string quitText = _pauseFromHub ? "QUIT GAME" : "HANGAR";
        string quit = _pauseSel == 2 ? "- " + quitText + " -" : quitText;
        Centered(resume, -hh * 0.1f, hh * 0.06f, hh * 0.1f, _pauseSel == 0 ? blink : 0.3f);
        Centered(options, -hh * 0.26f, hh * 0.06f, hh * 0.1f, _pauseSel == 1 ? blink : 0.3f);
        Centered(quit, -hh * 0.42f, hh * 0.06f, hh * 0.1f, _pauseSel == 2 ? blink : 0.3f);
        Centered("A SELECT      B RESUME", -hh * 0.62f, hh * 0.04f, hh * 0.065f, 0.4f);
    }

    private void DrawCountdown(float hh)
    {
        if (!string.IsNullOrEmpty(_hype))
        {
            float halo = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 3f));
            CenteredBold(_hype, hh * 0.48f, hh * 0.085f, hh * 0.13f, halo);
        }
        // The digit is clamped to 3..1 and dims as _timer falls. At 2.9 its brightness is 0.935
        // and at 2.1 it is 0.415. In song stages one digit lasts one bar.
        int n = Mathf.Clamp(Mathf.CeilToInt(_timer), 1, 3);
        float f = _timer - Mathf.Floor(_timer);
        CenteredBold(n.ToString(), -hh * 0.18f, hh * 0.28f, hh * 0.46f, 0.35f + 0.65f * f);
    }

    private void DrawAnimCentered(string text, float y, float charW, float charH, float intensity, float time, float cx = 0f)
    {
        // Nothing is drawn until time passes 0. Callers stagger items by passing negative offsets.
        if (time <= 0f) return;
        float spacing = charW * 0.45f;
        float width = VectorFont.Measure(text, charW, spacing);
        VectorFont.DrawAnimated(_beams, text, cx - width * 0.5f, y, planeDistance, charW, charH, spacing, intensity, time, 0.06f, 0.04f);
    }

    private void Centered(string text, float y, float charW, float charH, float intensity)
    {
        float spacing = charW * 0.45f;
        float width = VectorFont.Measure(text, charW, spacing);
        VectorFont.Draw(_beams, text, -width * 0.5f, y, planeDistance, charW, charH, spacing, intensity);
    }

    private void CenteredBold(string text, float y, float charW, float charH, float intensity)
    {
        float spacing = charW * 0.45f;
        float width = VectorFont.Measure(text, charW, spacing);
        // Bold text is always scaled by boldTextBrightness.
        VectorFont.Draw(_boldBeams, text, -width * 0.5f, y, planeDistance, charW, charH, spacing, intensity * boldTextBrightness);
    }
    [Header("Testo")]
    public float planeDistance = 2f;
    [Tooltip("Luminosita' del mondo dietro il menu pausa (1 = nessun dim).")]
    [Range(0.02f, 1f)] public float pauseDim = 0.12f;
    [Tooltip("Attenuazione dei messaggi bold da regia (3-2-1, GO, frase hype).")]
    [Range(0.1f, 1f)] public float boldTextBrightness = 0.75f;
    [Tooltip("Velocita' del fade di pista e polvere (unita'/secondo).")]
    public float fadeSpeed = 1.1f;

    /// <summary>
    /// Array order is the Maniac progression, and each index is also the Resources layout name
    /// (Level0, Level1, …).
    /// </summary>
    [Header("Stage (nomi e difficolta' liberamente editabili)")]
    public StageDef[] stages =
    {
        new StageDef { name = "VEGA", difficulty = "CADET", symbol = VectorSymbols.Type.Diamond,
            checkpoints = 10, curveScale = 1f, gapChance = 0.3f, stormIntervalScale = 1f,
            trackColor = new Color(0.6f, 0.9f, 1f) },
        new StageDef { name = "SIRIUS", difficulty = "ROOKIE", symbol = VectorSymbols.Type.Triangle,
            checkpoints = 15, curveScale = 1.1f, gapChance = 0.34f, stormIntervalScale = 0.85f,
            trackColor = new Color(0.5f, 1f, 0.8f) },
        new StageDef { name = "ALTAIR", difficulty = "ACE", symbol = VectorSymbols.Type.Cross,
            checkpoints = 20, curveScale = 1.2f, gapChance = 0.38f, stormIntervalScale = 0.7f,
            trackColor = new Color(1f, 0.9f, 0.5f) },
        new StageDef { name = "RIGEL", difficulty = "VETERAN", symbol = VectorSymbols.Type.Hexagon,
            checkpoints = 25, curveScale = 1.32f, gapChance = 0.44f, stormIntervalScale = 0.55f,
            trackColor = new Color(0.75f, 0.55f, 1f) },
        new StageDef { name = "ANTARES", difficulty = "LEGEND", symbol = VectorSymbols.Type.Star,
            checkpoints = 35, curveScale = 1.45f, gapChance = 0.5f, stormIntervalScale = 0.45f,
            trackColor = new Color(1f, 0.45f, 0.35f) },
    };

    // Il simbolo dello stage si frantuma in bastoncini che volano via ruotando.
    private void ShatterSymbol()
    {
        _symbolAlive = false;
        _fragPairs.Clear();
        // Each consecutive pair of collected points becomes one stick. Sticks fly outward from the
        // symbol centre at 6–14 units/s plus 22–42 along +z. A stick centred at the origin gets a
        // random direction instead.
        VectorSymbols.Collect(stages[_stageSel].symbol, _symbolRadius, _fragPairs);
        for (int i = 0; i < _fragPairs.Count; i += 2)
        {
            Vector3 a = _fragPairs[i];
            Vector3 b = _fragPairs[i + 1];
            Vector3 c = (a + b) * 0.5f;
            Vector3 dir = c.sqrMagnitude > 0.0001f ? c.normalized : UnityEngine.Random.onUnitSphere;
            // Each stick lives 1.2–2 s and spins 180–720 degrees per second in a random direction.
            float max = UnityEngine.Random.Range(1.2f, 2f);
            _frags.Add(new SymFrag
            {
                c = c, half = (b - a) * 0.5f,
                vel = dir * UnityEngine.Random.Range(6f, 14f) + Vector3.forward * UnityEngine.Random.Range(22f, 42f),
                axis = UnityEngine.Random.onUnitSphere,
                spin = UnityEngine.Random.Range(180f, 720f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f),
                life = max, max = max,
            });
        }
        if (sfx != null)
        {
            sfx.Stab(180f, sfx.uiVolume, 0.45f);
            sfx.Phaser(2200f, 250f, 0.5f, 1.6f, sfx.countdownVolume, 9f);
        }
    }

    // Simbolo in prospettiva reale: segue la nave oltre i 20 m davanti e
    // si frantuma sotto i 15 m; poi i bastoncini svaniscono.
    private void UpdateFinishSymbol()
    {
        _symbolBeams.Clear();
        Color col = stages[_stageSel].trackColor;
        if (_symbolAlive)
        {
            // Fades in over 0.8 s. The squared value is boosted by 1.3 until fully in: at 0.9 it
            // is 0.81 × 1.3 ≈ 1.05, then it settles to 1.
            _symbolFade = Mathf.MoveTowards(_symbolFade, 1f, Time.deltaTime / 0.8f);
            float o = _symbolFade * _symbolFade * (_symbolFade < 1f ? 1.3f : 1f);
            col.a = (0.8f + 0.2f * Mathf.Sin(Time.time * 4f)) * o;
            VectorSymbols.Draw(_symbolBeams, stages[_stageSel].symbol, Vector3.zero,
                _symbolRadius, col);
            Vector3 rel = _symbolBeams.transform.position - ship.transform.position;
            Vector3 fwd = ship.transform.forward;
            // d is the symbol's distance ahead along the ship heading. Past 20 it eases toward the
            // point d units ahead at rate 1.5/s; under 15 it shatters.
            float d = Vector3.Dot(rel, fwd);
            if (d > 20f)
            {
                Vector3 ahead = ship.transform.position + fwd * d;
                _symbolBeams.transform.position = Vector3.Lerp(
                    _symbolBeams.transform.position, ahead, 1f - Mathf.Exp(-1.5f * Time.deltaTime));
            }
            if (d < 15f) ShatterSymbol();
        }
        else
        {
            float dt = Time.deltaTime;
            // Iterates backwards so RemoveAt does not skip entries. Velocity decays by 40% per
            // second and alpha follows (life / max)².
            for (int i = _frags.Count - 1; i >= 0; i--)
            {
                SymFrag f = _frags[i];
                f.life -= dt;
                if (f.life <= 0f) { _frags.RemoveAt(i); continue; }
                f.c += f.vel * dt;
                f.vel *= Mathf.Max(0f, 1f - 0.4f * dt);
                f.half = Quaternion.AngleAxis(f.spin * dt, f.axis) * f.half;
                _frags[i] = f;
                float k = f.life / f.max;
                col.a = k * k;
                _symbolBeams.AddSegment(f.c - f.half, f.c + f.half, col);
            }
        }
        _symbolBeams.Apply();
    }

    private void LateUpdate()
    {
        // Leap e bend attenuano i messaggi a distanza.
        float leapFlat = ship != null ? TrackPath.LeapFlatten01(ship.DistanceS) : 0f;
        if (ship != null)
            leapFlat = Mathf.Max(leapFlat, LeapMsgFade * TrackPath.BendFar01(ship.DistanceS));
        // In cinematica con la camera molto indietro vale lo stesso attenuamento.
        if (ChaseCamera.CinematicNow && ChaseCamera.CinematicBehindNow > 220f)
            leapFlat = Mathf.Max(leapFlat, LeapMsgFade);
        if (_state == State.Finish) leapFlat = 1f;
        Shader.SetGlobalFloat("_VectrexLeapFar", leapFlat);
        if (track != null)
            track.visibility = Mathf.MoveTowards(track.visibility, _worldVisTarget, fadeSpeed * Time.deltaTime);
        // In Finish, dust stays visible (target 1) even though the track fades. Only video mode
        // clears it after 5.8 s.
        float worldTarget = _state == State.Finish
            ? (VideoDirector.Active && _finishT > 5.8f ? 0f : 1f) // fade del muro di polvere entro il clip
            : _worldVisTarget;
        if (dust != null)
            dust.visibility = Mathf.MoveTowards(dust.visibility, worldTarget, fadeSpeed * Time.deltaTime);

        // Half-height of the view at the text plane. With a 60° field of view and planeDistance 2,
        // hh ≈ 1.155; hw scales it by the aspect ratio.
        float hh = planeDistance * Mathf.Tan(vectorCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float hw = hh * vectorCamera.aspect;
        // Both meshes are rebuilt from scratch each frame and applied at the end of this method.
        _beams.Clear();
        _boldBeams.Clear();
        switch (_state)
        {
            case State.Options:
                DrawOptions(hh, hw);
                break;
            case State.Controls:
                DrawControls(hh, hw);
                break;
            case State.Finish:
                UpdateFinishSymbol();
                // Before 6 s the finish shows the logo from 1.2 s. It fades out between 4.9 and
                // 5.8 s, and the tagline starts three quarters of the way through the logo
                // animation.
                if (_finishT < 6f)
                {
                    if (_finishT > 1.2f)
                    {
                        float fade = Mathf.Clamp01((5.8f - _finishT) / 0.9f);
                        float age = _finishT - 1.2f;
                        float size = hh * 0.13f;
                        float scale = Mathf.Max(0.05f * hh, (2f * hw * 0.97f - VectorLogo.FullWidth(size, 0f)) * 0.5f);
                        VectorLogo.Draw(_beams, new Vector3(0f, hh * 0.38f, planeDistance), Vector3.right,
                            Vector3.up, size, scale, new Color(1f, 1f, 1f, fade), age);
                        float blinkT = age - VectorLogo.Duration(size, scale) * 0.75f;
                        if (blinkT > 0f) // tagline
                        {
                            float tCharW = hh * 0.05f;
                            float tSp = tCharW * 0.45f;
                            VectorFont.DrawAnimated(_beams, "RACE. FIGHT. ASCEND TO POWER.",
                                -VectorFont.Measure("RACE. FIGHT. ASCEND TO POWER.", tCharW, tSp) * 0.5f,
                                hh * 0.08f, planeDistance, tCharW, hh * 0.08f,
                                tSp, fade * 0.85f, blinkT, 0.045f, 0.035f);
                        }
                    }
                }
                else if (!VideoDirector.Active)
                {
                    // The score screen is staggered: SCORE at 0 s, digits at 0.35, banner at 1 and
                    // prompt from 1.6. With standings, the score block shifts right and shrinks to
                    // 78%.
                    float ft = _finishT - 6f;
                    bool board = opponents != null && opponents.Active && opponents.Board.Count > 0;
                    float sx = board ? hw * 0.34f : 0f;
                    float s = board ? 0.78f : 1f;
                    DrawAnimCentered("SCORE", hh * 0.42f, hh * 0.06f, hh * 0.1f, 0.7f, ft, sx);
                    DrawAnimCentered(_finalScore.ToString("D6"), hh * 0.02f, hh * 0.2f * s, hh * 0.32f * s, 1f, ft - 0.35f, sx);
                    if (_finishRank >= 0)
                    {
                        float blink = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 5f));
                        string banner = _finishRank == 0 ? "NEW RECORD" : "HI SCORE - RANK " + (_finishRank + 1);
                        DrawAnimCentered(banner, -hh * 0.32f, hh * 0.075f * s, hh * 0.12f * s, blink, ft - 1f, sx);
                    }
                    float pulse = Mathf.Clamp01((ft - 1.6f) / 0.4f) * (0.3f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 2.5f)));
                    Centered("A CONTINUE", -hh * 0.8f, hh * 0.045f, hh * 0.07f, pulse);
                    if (opponents != null && opponents.Active && opponents.Board.Count > 0)
                    {
                        float bxl = -hw * 0.92f;
                        // Liste lunghe rimpicciolite via passo riga.
                        float bd = Mathf.Min(0.085f, 0.62f / opponents.Board.Count);
                        float bs = bd / 0.085f;
                        float bcw = hh * 0.038f * Mathf.Lerp(1f, bs, 0.6f);
                        float bch = hh * 0.058f * bs;
                        float bsp = bcw * 0.45f;
                        float bt = Mathf.Clamp01((ft - 0.8f) / 0.4f);
                        VectorFont.Draw(_beams, "STANDINGS", bxl, hh * 0.30f, planeDistance, bcw, bch, bsp, 0.5f * bt);
                        int dots = 0; int rank = 1;
                        foreach (var row in opponents.Board)
                        {
                            dots++;
                            // Rows appear 0.18 s apart. Only finishers are numbered; DNF rows show
                            // a dash and their cause at reduced brightness.
                            float rt = Mathf.Clamp01((ft - 0.8f - dots * 0.18f) / 0.35f);
                            if (rt <= 0f) continue;
                            float ry = hh * 0.30f - dots * hh * bd;
                            string line;
                            if (row.dnfCause == null) { line = rank + " " + row.name; rank++; }
                            else line = "- " + row.name + " " + row.dnfCause;
                            Color c = row.player ? Color.white : row.col;
                            c.a = rt * (row.player ? 1f : 0.8f) * (row.dnfCause != null ? 0.45f : 1f);
                            VectorFont.Draw(_beams, line, bxl, ry, planeDistance, bcw, bch, bsp, c);
                        }
                    }
                }
                break;
            case State.Countdown:
                if (_timer <= 3f) DrawCountdown(hh);
                break;
            case State.Racing:
                // In cinematica solo i titoli del video sullo stage musicale.
                if (ChaseCamera.CinematicNow)
                {
                    if (SongStage.Active && VideoDirector.Active)
                        VideoCredits.Draw(_beams, hh, hw, planeDistance);
                }
                else
                {
                    if (_goTimer > 0f)
                    {
                        CenteredBold("GO", -hh * 0.18f, hh * 0.28f, hh * 0.46f, _goTimer / 0.8f);
                    }
                    if (ship != null && !ship.IsDead && TrackPath.InLeapRun(ship.DistanceS))
                    {
                        // La scritta si spegne negli ultimi istanti prima del balzo.
                        float eta = TrackPath.LeapRunLeft(ship.DistanceS) / Mathf.Max(ship.Speed, 1f);
                        // eta is in seconds to the end of the leap run. The text is full at 0.45 s
                        // or more and gone at 0.1 s; squaring softens the fade.
                        float alert = Mathf.Clamp01((eta - 0.1f) / 0.35f);
                        float liftA = alert * alert; // morbido, niente pop a meta' corsa
                        float lift = (0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 6f))) * liftA;
                        if (lift > 0.01f)
                            Centered("HOLD YOUR BREATH", hh * 0.38f, hh * 0.075f, hh * 0.12f, lift);
                    }
                    // Flashes in quarter-second steps, visible on even steps, starting from the
                    // first quarter.
                    if (_jumpWarnT > 0f && Mathf.FloorToInt((JumpWarnDuration - _jumpWarnT) * 4f) % 2 == 0)
                    {
                        float cw = hh * 0.045f;
                        float sp = cw * 0.45f;
                        VectorFont.Draw(_beams, "TAKEOFF AHEAD",
                            -VectorFont.Measure("TAKEOFF AHEAD", cw, sp) * 0.5f,
                            hh * 0.26f, planeDistance, cw, hh * 0.07f, sp,
                            new Color(1f, 0.2f, 0.15f, 0.95f));
                    }
                    if (_bankWarnT > 0f && Mathf.FloorToInt((BankWarnDuration - _bankWarnT) * 4f) % 2 == 0)
                    {
                        float cw = hh * 0.045f;
                        float sp = cw * 0.45f;
                        VectorFont.Draw(_beams, "HARD BANK AHEAD",
                            -VectorFont.Measure("HARD BANK AHEAD", cw, sp) * 0.5f,
                            hh * 0.18f, planeDistance, cw, hh * 0.07f, sp,
                            new Color(1f, 0.2f, 0.15f, 0.95f));
                    }
                }
                break;
            case State.Paused:
                DrawPause(hh);
                break;
            case State.GameOver:
                string death = null;
                switch (ship.LastDeathCause)
                {
                    case ShipController.DeathCause.Timeout: death = "TOO LATE"; break;
                    case ShipController.DeathCause.Destroyed: death = "DESTROYED"; break;
                    case ShipController.DeathCause.Fell: death = "WARPED OUT"; break;
                }
                if (death != null)
                {
                    float blink = 0.4f + 0.6f * Mathf.Abs(Mathf.Sin(Time.time * 4f));
                    Centered(death, hh * 0.05f, hh * 0.14f, hh * 0.22f, blink);
                }
                // The same banner as the finish screen, taken from the rank set in OnShipExploded.
                if (_finishRank >= 0)
                {
                    float blink = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 5f));
                    string banner = _finishRank == 0 ? "NEW RECORD" : "HI SCORE - RANK " + (_finishRank + 1);
                    Centered(banner, -hh * 0.28f, hh * 0.065f, hh * 0.105f, blink);
                }
                // RETRY/HANGAR appear only after the delay that locks input in Update.
                if (_timer <= 0f)
                {
                    float blink = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 4f));
                    string retry = _deathSel == 0 ? "- RETRY -" : "RETRY";
                    string quit = _deathSel == 1 ? "- HANGAR -" : "HANGAR";
                    Centered(retry, -hh * 0.52f, hh * 0.06f, hh * 0.1f, _deathSel == 0 ? blink : 0.3f);
                    Centered(quit, -hh * 0.68f, hh * 0.06f, hh * 0.1f, _deathSel == 1 ? blink : 0.3f);
                }
                break;
        }
        if (_loading)
        {
            // Anello rotante: 4 segmenti che corrono, solo mentre carica.
            Vector2 sc = new Vector2(hw * 0.88f, -hh * 0.84f);
            float r = hh * 0.045f;
            float ph = Time.unscaledTime * 3.2f;
            const int ticks = 4;
            Vector3 prev = Vector3.zero;
            for (int i = 0; i <= ticks; i++)
            {
                // Five points a quarter turn apart close a rotating square, shifted by 45°,
                // turning at 3.2 rad/s in unscaled time.
                float a = ph + i * (Mathf.PI * 0.5f) + Mathf.PI * 0.25f;
                Vector3 v = L3(sc.x + Mathf.Cos(a) * r, sc.y + Mathf.Sin(a) * r);
                if (i > 0) _beams.AddSegment(prev, v, 0.7f);
                prev = v;
            }
        }
        _beams.Apply();
        _boldBeams.Apply();
    }
}
