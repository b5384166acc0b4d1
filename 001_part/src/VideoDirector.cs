using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

// Col valore negativo qui il regista si inizializza prima degli altri script della scena.
[DefaultExecutionOrder(-200)]
// Il regista del video: avvia la musica e, BATTUTA PER BATTUTA (dal MIDI di MBR),
// mette in scena. L'istante e' sempre CALCOLATO: battuta -> secondi.
// Tasti di prova: 'P' salta a poco prima della raffica, 'O' a prima del Leap,
// 'I' mostra l'orologio delle battute, 'Esc' congeda il regista.
public class VideoDirector : MonoBehaviour
{
    // === Le due battute che contano; il resto si calcola da loro e dal tempo ===
    [Tooltip("Tempo della canzone (MIDI di MBR).")]
    public float bpm = 138f;
    [Tooltip("Battuta MIDI che coincide col secondo 0 dell'audio (il primo downbeat).")]
    public float firstBar = 3f;
    [Tooltip("Battuta del GO: il countdown suona sulle tre battute prima.")]
    public float goBar = 19f;
    [Tooltip("Battuta da cui la lobby fa girare l'ologramma dei veicoli (menu nascosto).")]
    public float vehicleTourBar = 9.25f;
    [Tooltip("Attesa (s) fra il titolo pronto e l'attacco della canzone.")]
    public float songLead = 0.1f;

    public static VideoDirector Instance { get; private set; }
    public static bool Active => Instance != null && Instance.isActiveAndEnabled;

    private bool _restart;

    // Salto di prova: tempo della canzone in cui atterrare (<0 = nessun salto).
    public static float JumpTarget = -1f;

    // La sequenza e' partita dalla hall: a fine gara si torna li'.
    public bool FromHub { get; private set; }

    [Tooltip("La canzone del video (il WAV di MBR): si decodifica GIA' durante lo splash, cosi' all'arrivo in gara attacca subito (Vorbis, decompressa al caricamento: secondi).")]
    public AudioClip preloadSong;
    private bool _deferStart;
    private float _hubT, _hubFinishT;
    private VectorRaceGame _hubGame;
    private bool _returning;
    private bool _showClock;
    private GUIStyle _clockStyle;

    // Il veicolo mostrato dall'ologramma e se il giro dei veicoli e' in corso.
    public int TourVehicle { get; private set; }
    public bool TourActive { get; private set; }

    // Appena sveglia decodifica il WAV di gara: durante lo splash, cosi' al via la canzone
    // parte senza attendere la decompressione.
    private void Awake()
    {
        // Since the director survives scene loads, a second instance from the reloaded scene would
        // duplicate the sequence and the sceneLoaded handler.
        if (Instance != null && Instance != this)
        {
            // Un regista vive gia' in DontDestroyOnLoad: questo si ritira.
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        JumpTarget = -1f;
        SceneManager.sceneLoaded += OnSceneLoaded;
        GameInput.Driven = true;
        if (preloadSong != null && preloadSong.loadState == AudioDataLoadState.Unloaded)
            preloadSong.LoadAudioData();
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        // Only the live instance resets the shared statics, so a rejected duplicate leaves them
        // alone.
        if (Instance == this) { Instance = null; JumpTarget = -1f; GameInput.Driven = false; }
    }

    private void Start()
    {
        if (!_deferStart) StartCoroutine(Run());
    }

    // Torna alla hall: ferma la sequenza e ricarica la scena; OnSceneLoaded poi congeda il regista.
    private void ReturnToHub()
    {
        // Guards against a second reload while the first is pending.
        if (_returning) return;
        _returning = true;
        StopAllCoroutines();
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    // Dalla hall si TORNA A CASA da soli: con un tasto (dopo il primo secondo), oppure
    // 9 s dopo che la console mostra 'Finish' (in tempo reale).
    private bool HubExit()
    {
        if (!FromHub) return false;
        _hubT += Time.unscaledDeltaTime;
        // The one-second grace keeps the key that launched from the hub from also ending the
        // sequence.
        if (_hubT > 1f && Input.anyKeyDown) return true;
        if (_hubGame == null) _hubGame = FindFirstObjectByType<VectorRaceGame>();
        if (_hubGame != null && _hubGame.MenuState == "Finish") _hubFinishT += Time.unscaledDeltaTime;
        // The finish timer only counts frames in the "Finish" state and never resets, so the 9 s
        // may be split across visits.
        return _hubFinishT > 9f;
    }

    private void Update()
    {
        if (_returning) return;
        if (HubExit()) { ReturnToHub(); return; }
        // Lo stesso istante della canzone da' sempre gli stessi numeri casuali.
        if (SongClock.Running) Random.InitState(Mathf.FloorToInt(SongClock.Time * 60f) * 7919 + 17);
        if (DevKeys.Down(KeyCode.P)) JumpToCounselor();
        if (DevKeys.Down(KeyCode.O)) Jump(SongTimeOf(87f) - 5f, "prima del Leap, dei palazzi e dell'hangar");
        if (DevKeys.Down(KeyCode.I)) _showClock = !_showClock;
        if (DevKeys.Down(KeyCode.Escape)) Destroy(gameObject);
    }

    // L'orologio delle battute: battuta.quarto e secondi della canzone, con ombra.
    private void OnGUI()
    {
        if (!_showClock || !SongClock.Running) return;
        if (_clockStyle == null)
            _clockStyle = new GUIStyle(GUI.skin.label) { fontSize = 28, fontStyle = FontStyle.Bold };
        float now = BarNow;
        int bar = Mathf.FloorToInt(now);
        // Quarter within the bar, counted from 1: BarNow 7.6 gives bar 7, beat 3.
        int beat = Mathf.FloorToInt((now - bar) * 4f) + 1;
        string text = "BAR " + bar + "." + beat + "    " + SongClock.Time.ToString("F2") + " s";
        // Drawn twice, black offset by 2 px first, so the yellow text carries a drop shadow.
        _clockStyle.normal.textColor = Color.black;
        GUI.Label(new Rect(18f, 18f, 600f, 44f), text, _clockStyle);
        _clockStyle.normal.textColor = Color.yellow;
        GUI.Label(new Rect(16f, 16f, 600f, 44f), text, _clockStyle);
    }

    private void JumpToCounselor()
    {
        Jump(SongTimeOf(TitleCinematic.KillBar - 1.5f) - 5f, "5 s prima della raffica su MIZAR");
    }

    // Salto di prova: toglie le cinematiche, ricarica la scena e riparte dal punto scelto.
    private void Jump(float songTime, string what)
    {
        JumpTarget = songTime;
        StopAllCoroutines();
        // The cinematic components are removed so that Run adds fresh ones after the reload and
        // none keep running against the old scene.
        foreach (var story in GetComponents<StoryCinematic>()) Destroy(story);
        foreach (var title in GetComponents<TitleCinematic>()) Destroy(title);
        foreach (var flyby in GetComponents<HangarFlyby>()) Destroy(flyby);
        _restart = true;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // When returning to the hub the reloaded scene runs without the director, so global state,
        // the glitch shader value included, is reset before it goes.
        if (_returning)
        {
            Instance = null;
            JumpTarget = -1f;
            GameInput.Driven = false;
            Shader.SetGlobalFloat("_VectrexGlitch", 0f);
            Destroy(gameObject);
            return;
        }
        if (!_restart) return;
        _restart = false;
        StartCoroutine(RunNextFrame());
    }

    private IEnumerator RunNextFrame()
    {
        // Waiting one frame lets the objects of the freshly loaded scene start before Run looks
        // for the game.
        yield return null;
        yield return Run();
    }

    // Avvia la sequenza dalla hall: crea il regista e ricarica la scena.
    public static void LaunchFromHub(AudioClip song)
    {
        if (Instance != null) return;
        var go = new GameObject("VideoDirector (HUB)");
        var vd = go.AddComponent<VideoDirector>();
        vd.FromHub = true;
        // A component added from code still gets Start before the reload completes; this flag
        // keeps it from running the sequence in the scene being replaced.
        vd._deferStart = true;   // Start non parte: la sequenza la avvia OnSceneLoaded
        vd._restart = true;      // ricarica e riparte da sola
        vd.preloadSong = song;
        if (song != null && song.loadState == AudioDataLoadState.Unloaded) song.LoadAudioData();
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    // === Le conversioni: battuta <-> tempo audio ===
    private float BarSec => 240f / Mathf.Max(bpm, 1f);

    // Il secondo della canzone in cui cade il GO.
    public float GoTime(SongPlan plan)
        => plan == null ? (goBar - firstBar) * BarSec
                        : plan.firstBeatTime + (goBar - firstBar) * plan.barSec;

    // Da dove far partire la canzone: il salto di prova se c'e', altrimenti il GO.
    public float StartTime(SongPlan plan)
    {
        // A jump target that ClampSkip reduces to 0 or less falls back to the GO time.
        if (JumpTarget >= 0f)
        {
            float jt = SongStage.ClampSkip(JumpTarget);
            if (jt > 0f) return jt;
        }
        return GoTime(plan);
    }

    /// <summary>
    /// firstBar is audio second 0, so with firstBar 3 and goBar 19 the GO falls 16 bars in, about
    /// 27.8 s at 138 bpm.
    /// </summary>
    private float SongTimeOf(float bar) => (bar - firstBar) * BarSec;

    // La durata di una battuta in secondi.
    public float BarSeconds => BarSec;

    // La battuta col suo frammento: 7.25 = a un quarto della battuta 7 (firstBar = primo downbeat).
    public float BarNow => SongClock.Running ? (SongClock.Time / BarSec) + firstBar : firstBar;

    // Attende che la canzone arrivi alla battuta.
    private IEnumerator AtBar(float bar)
    { while (!SongClock.Running || SongClock.Time < SongTimeOf(bar)) yield return null; }

    // La sequenza: cinematiche fino al titolo, canzone, giro dei veicoli sulle battute, poi la gara.
    private IEnumerator Run()
    {
        VectorRaceGame game; while ((game = FindFirstObjectByType<VectorRaceGame>()) == null) yield return null;

        bool jump = JumpTarget >= 0f;
        // On a jump the story cinematic is skipped; the title cinematic is still needed because
        // the sequence waits for the "Title" state.
        if (!jump && GetComponent<StoryCinematic>() == null) gameObject.AddComponent<StoryCinematic>().Init(game, this);
        if (GetComponent<TitleCinematic>() == null)              gameObject.AddComponent<TitleCinematic>().Init(game, this);
        while (game.MenuState != "Title") yield return null;

        int mbr = game.SongStageIndex;
        if (mbr < 0 || game.music == null) { Debug.LogError("VideoDirector: nessuno stage musicale o MusicPlayer in scena"); yield break; }
        var st = game.stages[mbr];
        // Loading is asked again in case the stage clip differs from preloadSong or was unloaded;
        // the loop below waits while it is still loading or unloaded.
        if (st.song.loadState != AudioDataLoadState.Loaded) st.song.LoadAudioData();   // di backup: Awake l'ha gia' chiesto
        while (st.song.loadState == AudioDataLoadState.Loading || st.song.loadState == AudioDataLoadState.Unloaded)
            yield return null;

        string title = string.IsNullOrEmpty(st.songTitle) ? st.name : st.songTitle;
        // Playback is asked to begin 20 s before the jump target, clamped at 0; with no jump
        // JumpTarget is -1 and the song starts from the beginning.
        game.music.PlaySong(st.song, title, songLead, Mathf.Max(0f, JumpTarget - 20f));
        // After a jump, 1.5 s of real time passes before the tour logic resumes.
        if (jump) yield return new WaitForSecondsRealtime(1.5f);

        TourVehicle = Mathf.Clamp(Vehicles.Player, 0, 8);
        yield return AtBar(firstBar + 1f);

        // Il giro dei veicoli: ad ogni quarto di battuta l'ologramma passa al successivo.
        TourActive = true;
        int nV = 9;
        // The tour always makes between 8 and 16 quarter-bar steps and ends on vehicle 0: with
        // TourVehicle 3, (9-3)%9 = 6, raised to 15, and 3+15 = 18 ≡ 0 (mod 9).
        int steps = (nV - TourVehicle) % nV; if (steps < nV - 1) steps += nV;
        float b = vehicleTourBar;
        int i = 0; while (i < steps)
        { yield return AtBar(b); TourVehicle = (TourVehicle + 1) % nV; i++; b += 0.25f; }
        yield return AtBar(b);
        TourActive = false;
        // rd is how many stages the selection sits past the song stage, wrapped into 0..C-1;
        // adding C before the modulo keeps it non-negative when StageSel is greater than mbr.
        int C=game.stages.Length; int rd=(mbr-game.StageSel+C)%C;
        // Launch waits a quarter bar more plus a sixteenth per stage of distance plus an eighth:
        // with rd = 2 that is 0.25+0.125+0.125 = 0.5 bar after the tour ends.
        yield return AtBar(b+0.25f+rd*0.0625f+0.125f);
        game.HubLaunch(0, TourVehicle, mbr);
    }
}
