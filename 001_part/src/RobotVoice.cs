/*
 * Turns short English lines into robot speech. Each word is looked up in a word-to-phoneme table,
 * the phonemes are expanded into timed segments, and a formant synthesizer renders them into 22050
 * Hz float buffers cached per uppercased text. The static entry points reach the single live
 * instance, whose Enqueue decides whether a line plays now, waits in a short queue or is dropped.
 * Update starts a queued line once the previous one's busy time has passed. Play hands the buffer
 * to the audio thread through volatile fields and a sequence number, and OnAudioFilterRead
 * resamples it to the device rate and mixes it into every channel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Voce sintetica del robot, generata a runtime: catena a formanti alla Klatt.
// Onda glottale (quadra o dente di sega, con coro e ottava sotto) -> tre risonatori
// sulle formanti di ogni fonema, soffio filtrato per le consonanti, presenza a 3.4 kHz,
// pettine metallico ed eco opzionali, saturazione morbida e riduzione dei bit.
// Il thread audio suona le battute gia' sintetizzate in OnAudioFilterRead.
[RequireComponent(typeof(AudioSource))]
public class RobotVoice : MonoBehaviour
{
    /// <summary>
    /// Read once per line in Play and passed to the audio thread, so a change affects only lines
    /// started afterwards.
    /// </summary>
    [Range(0f, 1f)] public float volume = 1f;

    /// <summary>
    /// The timbre fields below are read only inside Synth, and results are cached by text alone, so
    /// changing them later does not alter lines already synthesized, including the preloaded ones.
    /// </summary>
    [Header("Timbro")]
    [Tooltip("Altezza della voce (Hz).")]
    public float pitch = 72f;
    [Tooltip("Onda quadra (vocoder) invece del dente di sega (piu' morbido).")]
    public bool squareWave = true;
    /// <summary>
    /// Weight of an oscillator at half the tone frequency; it also enlarges the mixing divisor in
    /// Synth, so raising it lowers the other two voices.
    /// </summary>
    [Tooltip("Ottava sotto: peso e profondita'.")]
    [Range(0f, 1f)] public float subOctave = 0.5f;
    /// <summary>
    /// Ratio applied to the second oscillator's frequency; at 1.006 and 72 Hz the two voices drift
    /// apart by about 0.43 Hz, a slow beat.
    /// </summary>
    [Tooltip("Seconda voce scordata (coro): rapporto di scordatura.")]
    public float chorusDetune = 1.006f;
    [Range(0f, 1f)] public float chorusAmount = 0.8f;
    /// <summary>
    /// Synth sweeps the tone from pitch*(1+pitchFall/2) down to pitch*(1-pitchFall/2) across the
    /// body of the line; at 0.2 and 72 Hz that is 79.2 Hz falling to 64.8 Hz.
    /// </summary>
    [Tooltip("Cadenza: quanto scende il tono lungo la frase (0 = piatto, da macchina).")]
    [Range(0f, 0.3f)] public float pitchFall;
    /// <summary>
    /// Multiplies the three formant bandwidths (90, 110, 150 Hz); Synth never lets it drop below
    /// 0.3.
    /// </summary>
    [Tooltip("Larghezza delle formanti: piu' larghe = meno nasale.")]
    public float formantWidth = 1.5f;
    [Tooltip("Presenza fissa a 3.4 kHz: chiarezza delle parole.")]
    [Range(0f, 1f)] public float presence = 0.25f;
    /// <summary>
    /// Feedback gain of a 132-sample comb (6 ms at 22050 Hz) applied after the mix.
    /// </summary>
    [Tooltip("Pettine metallico (6 ms): il timbro 'da tubo'. 0 = spento.")]
    [Range(0f, 0.6f)] public float metallic;
    [Range(0f, 0.6f)] public float echoAmount;
    /// <summary>
    /// The echo adds two filtered taps, at echoTime and 2*echoTime, and lengthens every buffer by
    /// 2*echoTime+0.15 s so they fit.
    /// </summary>
    [Tooltip("Eco d'arena: ritardo (s) e quantita' (0 = spenta).")]
    public float echoTime = 0.11f;
    /// <summary>
    /// Synth clamps this to 4..12 and quantizes to 1 &lt;&lt; (bits-1) steps per unit of amplitude.
    /// </summary>
    [Tooltip("Grana (bit): meno bit = piu' sporca.")]
    [Range(4, 12)] public int bits = 6;

    /// <summary>
    /// Set by the most recent Awake and cleared on destroy only if it still points to this
    /// component; every static entry point does nothing while it is null.
    /// </summary>
    public static RobotVoice Instance { get; private set; }

    /// <summary>
    /// All buffers and segment lengths are in samples at this rate; OnAudioFilterRead converts to
    /// the device rate.
    /// </summary>
    const int Rate = 22050;                 // campionamento della sintesi
    const float WordGap = 0.045f;           // pausa fissa tra le parole

    /// <summary>
    /// Keyed by uppercased text; a line whose words yield no segments is stored as null, so later
    /// requests get null from the cache without reparsing.
    /// </summary>
    readonly Dictionary<string, float[]> _cache = new();
    /// <summary>
    /// Main-thread only; Enqueue keeps at most two waiting lines, and both Hush and SayNow clear
    /// it.
    /// </summary>
    readonly List<float[]> _queue = new();
    /// <summary>
    /// Unscaled time at which the current line plus a 0.1 s gap ends; Update and Enqueue compare
    /// against it.
    /// </summary>
    float _busyUntil;
    float _hush = 1f;       // inviluppo del taglio in mano al thread audio (vedi Hush)
    /// <summary>
    /// Static so Duck01 can be read without an instance; Play sets it to the end of the line and
    /// Hush sets it to now.
    /// </summary>
    static float _duckUntil = -1f;

    // Accoda una battuta; quelle a bassa priorita' si perdono se il robot sta gia' parlando.
    public static void Say(string text, bool lowPriority = false)
    {
        if (Instance != null) Instance.Enqueue(text, lowPriority, false);
    }

    // Taglio d'opera: mentre e' attivo parlano solo le battute del filmato.
    // Ogni cambio svuota la coda e zittisce subito la battuta in corso.
    public static bool CutawayOn { get; private set; }
    /// <summary>
    /// A change in either direction silences the current line and drops pending ones; repeating the
    /// current value does nothing.
    /// </summary>
    public static void Cutaway(bool on)
    {
        if (on == CutawayOn) return;
        CutawayOn = on;
        if (Instance != null) Instance.Hush();
    }

    // Il robot del film durante il taglio d'opera (vedi Enqueue).
    public static void SayCinematic(string text)
    {
        // Passes cinematic=true so the line survives the cutaway filter, and now=true so it
        // replaces whatever is playing.
        if (Instance != null) Instance.Enqueue(text, false, true, true);
    }

    // Parla subito: svuota la coda e interrompe la battuta in corso.
    public static void SayNow(string text)
    {
        if (Instance != null) Instance.Enqueue(text, false, true);
    }

    // Pre-sintetizza una battuta nella cache.
    public static void Prepare(string text)
    {
        // Builds and caches the buffer in advance, so a later Say does not pay for synthesis on
        // the frame it is needed.
        if (Instance != null) Instance.Get(text);
    }

    // Fattore 0..1 per abbassare il bus SFX mentre il robot parla.
    public static float Duck01
    {
        get
        {
            // Seconds left of the current line; Duck01 stays at 1 until the last 0.12 s, then
            // falls linearly, e.g. 0.06 s left gives 0.5.
            float t = _duckUntil - Time.unscaledTime;
            return t > 0f ? Mathf.Clamp01(t / 0.12f) : 0f;
        }
    }

    void Awake()
    {
        Instance = this;
        // Builds the shared phoneme table before the preload runs; Get also builds it on demand.
        BuildPhonemes();
        // Synthesizes every preload line here, so startup pays the whole cost at once.
        foreach (var w in Preload) Get(w);        // opzionale: Say sintetizza anche a runtime
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// One synthesis target: duration in seconds, glottal, hiss and aspiration levels, three
    /// formant frequencies in Hz, and the centre of the hiss filter. Synth glides toward these
    /// values rather than jumping, so consecutive segments blend.
    /// </summary>
    struct Seg
    {
        /// <summary>
        /// An nf of 0 means the hiss filter keeps its previous centre; see Synth.
        /// </summary>
        public float dur, voice, noise, asp, f1, f2, f3, nf;

        public Seg(float dur, float voice, float noise, float asp, float f1, float f2, float f3, float nf)
        {
            this.dur = dur;
            this.voice = voice;
            this.noise = noise;
            this.asp = asp;
            this.f1 = f1;
            this.f2 = f2;
            this.f3 = f3;
            this.nf = nf;
        }
    }

    /// <summary>
    /// Static and built once, shared by all instances; maps a phoneme name to the segments it
    /// expands to.
    /// </summary>
    static Dictionary<string, Seg[]> _phon;

    static void BuildPhonemes()
    {
        if (_phon != null) return;
        // Vowels use full voice, glides and nasals weaker voice, fricatives noise with an nf
        // centre, and stops and affricates a short series of segments; "_" is a plain pause used
        // inside word expansions.
        _phon = new Dictionary<string, Seg[]>
        {
            // --- Vocali e dittonghi ---------------------------------------------------
            ["IY"] = new[] { V(.13f, 280, 2250, 2890) },
            ["IH"] = new[] { V(.09f, 400, 1920, 2560) },
            ["EH"] = new[] { V(.11f, 550, 1770, 2490) },
            ["AE"] = new[] { V(.13f, 690, 1660, 2490) },
            ["AA"] = new[] { V(.14f, 710, 1100, 2540) },
            ["AO"] = new[] { V(.14f, 590,  880, 2540) },
            ["UH"] = new[] { V(.09f, 450, 1030, 2380) },
            ["UW"] = new[] { V(.14f, 310,  870, 2250) },
            ["AH"] = new[] { V(.10f, 620, 1220, 2550) },
            ["AX"] = new[] { V(.06f, 500, 1500, 2500) },
            ["ER"] = new[] { V(.13f, 470, 1380, 1690) },
            ["EY"] = new[] { V(.09f, 550, 1770, 2490), V(.07f, 300, 2200, 2850) },
            ["AY"] = new[] { V(.11f, 710, 1100, 2540), V(.08f, 320, 2150, 2800) },
            ["OW"] = new[] { V(.10f, 560,  900, 2500), V(.08f, 320,  820, 2250) },
            ["AW"] = new[] { V(.10f, 710, 1100, 2540), V(.08f, 330,  860, 2250) },
            ["OY"] = new[] { V(.10f, 590,  880, 2540), V(.08f, 300, 2150, 2800) },
            ["W"] = new[] { new Seg { dur = .06f, voice = .85f, f1 = 290, f2 =  610, f3 = 2150 } },
            ["Y"] = new[] { new Seg { dur = .05f, voice = .85f, f1 = 260, f2 = 2070, f3 = 3020 } },
            ["R"] = new[] { new Seg { dur = .06f, voice = .9f,  f1 = 330, f2 = 1060, f3 = 1380 } },
            ["L"] = new[] { new Seg { dur = .06f, voice = .85f, f1 = 360, f2 = 1300, f3 = 2700 } },
            ["M"] = new[] { new Seg { dur = .07f, voice = .5f,  f1 = 270, f2 = 1000, f3 = 2200 } },
            ["N"] = new[] { new Seg { dur = .06f, voice = .5f,  f1 = 250, f2 = 1300, f3 = 2500 } },
            ["NG"] = new[] { new Seg { dur = .07f, voice = .5f,  f1 = 250, f2 = 2000, f3 = 2600 } },
            // --- Fricative: soffio filtrato, sonore con un po' di voce ----------------
            ["S"] = new[] { new Seg { dur = .10f, noise = .7f,  f1 = 400, f2 = 1600, f3 = 2600, nf = 6000 } },
            ["SH"] = new[] { new Seg { dur = .10f, noise = .7f,  f1 = 400, f2 = 1800, f3 = 2600, nf = 2800 } },
            ["F"] = new[] { new Seg { dur = .09f, noise = .3f,  f1 = 400, f2 = 1300, f3 = 2400, nf = 7000 } },
            ["TH"] = new[] { new Seg { dur = .08f, noise = .3f,  f1 = 400, f2 = 1600, f3 = 2600, nf = 5500 } },
            ["HH"] = new[] { new Seg { dur = .06f, asp = .6f,   f1 = 500, f2 = 1500, f3 = 2500 } },
            ["Z"] = new[] { new Seg { dur = .08f, voice = .5f, noise = .4f, f1 = 300, f2 = 1600, f3 = 2600, nf = 6000 } },
            ["ZH"] = new[] { new Seg { dur = .07f, voice = .5f, noise = .4f, f1 = 300, f2 = 1800, f3 = 2600, nf = 2800 } },
            ["V"] = new[] { new Seg { dur = .06f, voice = .6f, noise = .15f, f1 = 300, f2 = 1300, f3 = 2400, nf = 7000 } },
            ["DH"] = new[] { new Seg { dur = .05f, voice = .6f, noise = .15f, f1 = 300, f2 = 1600, f3 = 2600, nf = 5000 } },
            // --- Stop: silenzio di chiusura, rumore di rilascio, residuo di apertura ---
            ["P"] = Stop(voiced: false, f2: 900,  burst: 1200),
            ["T"] = Stop(voiced: false, f2: 1700, burst: 4000),
            ["K"] = Stop(voiced: false, f2: 2000, burst: 2200),
            ["B"] = Stop(voiced: true,  f2: 900,  burst: 1200),
            ["D"] = Stop(voiced: true,  f2: 1700, burst: 3500),
            ["G"] = Stop(voiced: true,  f2: 2000, burst: 2000),
            ["CH"] = new[]
            {
                Sil(.05f),
                new Seg { dur = .015f, noise = .9f, f1 = 400, f2 = 1800, f3 = 2600, nf = 4000 },
                new Seg { dur = .07f,  noise = .7f, f1 = 400, f2 = 1800, f3 = 2600, nf = 2800 },
            },
            ["JH"] = new[]
            {
                new Seg { dur = .04f, voice = .25f, f1 = 200, f2 = 1700, f3 = 2600 },
                new Seg { dur = .06f, voice = .5f, noise = .4f, f1 = 300, f2 = 1800, f3 = 2600, nf = 2800 },
            },
            ["_"] = new[] { Sil(.08f) },
        };
    }

    // Occlusive: le sonore con barra di voce e rilascio; le sorde con chiusura muta,
    // burst di rumore filtrato e aspirazione.
    static Seg[] Stop(bool voiced, float f2, float burst)
    {
        // Voiced stops last 0.055 s with no silent closure; voiceless ones last 0.11 s: 50 ms of
        // silence, a 20 ms burst and 40 ms of aspiration.
        if (voiced)
        {
            return new[]
            {
                new Seg { dur = .04f,  voice = .25f, f1 = 200, f2 = f2, f3 = 2500 },
                new Seg { dur = .015f, voice = .3f, noise = .4f, f1 = 300, f2 = f2, f3 = 2500, nf = burst },
            };
        }
        return new[]
        {
            Sil(.05f),
            new Seg { dur = .02f, noise = .9f, f1 = 400, f2 = f2, f3 = 2500, nf = burst },
            new Seg { dur = .04f, asp = .4f, f1 = 500, f2 = 1500, f3 = 2500 },
        };
    }

    /// <summary>
    /// Vowel segment with voice at exactly 1, which is how Get finds the last full vowel to
    /// lengthen.
    /// </summary>
    static Seg V(float dur, float f1, float f2, float f3) => new Seg { dur = dur, voice = 1f, f1 = f1, f2 = f2, f3 = f3 };

    /// <summary>
    /// Formants are left at neutral values, so the following phoneme's formants glide in from
    /// mid-range.
    /// </summary>
    static Seg Sil(float dur) => new Seg { dur = dur, f1 = 500, f2 = 1500, f3 = 2500 };     // voice/noise/asp a zero: vuoto

    void Start()
    {
        // Cached here on the main thread; the audio callback reads this value and falls back to
        // 48000 if it is 0.
        _outRate = AudioSettings.outputSampleRate;
        var src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = true;
        // A playing AudioSource, even with no clip, is what drives the filter callback on this
        // component.
        if (!src.isPlaying) src.Play();    // senza questo OnAudioFilterRead non gira
    }

    /// <summary>
    /// The volatile fields below are written by the main thread and read by the audio thread; _cur,
    /// _pos, _gain, _hushing and _seenSeq are touched only by the audio callback.
    /// </summary>
    int _outRate, _seenSeq;
    float[] _cur;                 // thread-audio: il buffer che si sta suonando
    double _pos;
    float _gain;
    volatile float[] _reqWord;    // main -> thread audio: cosa suonare
    volatile float _reqGain;
    /// <summary>
    /// Play increments this; the audio thread starts a new buffer whenever it differs from
    /// _seenSeq, so replaying the same array restarts it from the beginning.
    /// </summary>
    volatile int _reqSeq;
    volatile bool _hushReq;       // main -> thread audio: taci subito (vedi Hush)
    bool _hushing;
    const float HushTime = .08f;
    volatile bool _paused;
    /// <summary>
    /// Compared by reference, which works because Get returns the same cached array for the same
    /// text.
    /// </summary>
    float[] _lastPlayed;          // battuta uguale gia' in aria: non ripeterla
    /// <summary>
    /// Base bandwidths in Hz of the three formant resonators, scaled by formantWidth.
    /// </summary>
    const float Reso1 = 90f, Reso2 = 110f, Reso3 = 150f;

    void Update()
    {
        // In pausa o con la scena ferma il thread audio non suona nulla.
        _paused = AudioListener.pause || Time.timeScale == 0f;
        // Only one queued line starts per frame, and only after the previous line's length plus
        // 0.1 s has elapsed.
        if (_queue.Count > 0 && Time.unscaledTime >= _busyUntil)
        {
            var w = _queue[0];
            _queue.RemoveAt(0);
            Play(w);
        }
    }

    /// <summary>
    /// The checks run in this order: cutaway filter, cache lookup or synthesis, duplicate
    /// suppression, then the now/idle/queue decision.
    /// </summary>
    void Enqueue(string text, bool lowPriority, bool now, bool cinematic = false)
    {
        // Nel taglio d'opera passano solo le battute del filmato.
        if (CutawayOn && !cinematic) return;
        float[] w = Get(text);
        if (w == null) return;

        // Una battuta uguale a quella ancora in aria si ascolta una volta sola.
        if (w == _lastPlayed && Time.unscaledTime < _busyUntil) return;

        // A non-empty queue also counts as busy, so a new line cannot jump ahead of queued ones.
        bool busy = Time.unscaledTime < _busyUntil || _queue.Count > 0;

        if (now)
        {
            _queue.Clear();
            Play(w);
        }
        else if (!busy)
        {
            Play(w);
        }
        else if (!lowPriority && _queue.Count < 2)
        {
            // Normal lines wait only while fewer than two are queued; beyond that, and for
            // low-priority lines while busy, the line is dropped.
            _queue.Add(w);
        }
    }

    void Hush()
    {
        _queue.Clear();
        _hushReq = true;        // il thread audio tronca e spegne l'inviluppo (_hushing)
        // Resetting both times lets Update and Enqueue treat the robot as idle at once and ends
        // SFX ducking.
        _busyUntil = Time.unscaledTime;
        _duckUntil = Time.unscaledTime;
    }

    void Play(float[] w)
    {
        // Cleared first, so a hush requested earlier in the same frame, e.g. by Cutaway, does not
        // fade the line that starts now.
        _hushReq = false;
        _lastPlayed = w;
        // Il buffer passa al thread audio insieme al numero di sequenza.
        _reqWord = w;
        _reqGain = volume;
        _reqSeq++;
        // Buffer length in seconds at the synthesis rate (22050 samples are 1 s); ducking ends
        // with the line, busy time 0.1 s later.
        float len = w.Length / (float)Rate;
        _busyUntil = Time.unscaledTime + len + .1f;
        _duckUntil = Time.unscaledTime + len;
    }

    // Ricampiona la battuta a 22050 Hz sul tasso di uscita e la somma a tutti i canali.
    void OnAudioFilterRead(float[] data, int channels)
    {
        // A new sequence number resets position, gain and the hush envelope, which also cancels
        // any fade in progress.
        if (_reqSeq != _seenSeq)
        {
            _seenSeq = _reqSeq;
            _cur = _reqWord;
            _pos = 0;
            _gain = _reqGain;
            _hushing = false;
            _hush = 1f;
        }
        // The request is consumed once and turned into the per-frame fade below.
        if (_hushReq)
        {
            _hushReq = false;
            _hushing = true;  // il ciclo chiude l'inviluppo in HushTime secondi
        }
        float[] w = _cur;
        // While paused it returns without advancing _pos, so playback resumes where it stopped.
        if (w == null || _paused) return;
        int r = _outRate > 0 ? _outRate : 48000;
        // Source samples advanced per output frame; at a 48000 Hz device that is about 0.459, so
        // each synthesized sample spans about 2.2 frames.
        double step = Rate / (double)r;
        float g = _gain * GameSettings.voiceVolume;
        for (int i = 0; i < data.Length; i += channels)
        {
            int k = (int)_pos;
            // Stops one sample before the end, because the interpolation reads w[k+1].
            if (k >= w.Length - 1) { _cur = null; return; }
            if (_hushing)
            {
                // Linear fade: at 48000 Hz it drops by 1/3840 per frame and reaches 0 after 0.08
                // s.
                _hush -= 1f / (HushTime * r);
                if (_hush <= 0f) { _cur = null; return; }
            }
            float f = (float)(_pos - k);
            // Linear interpolation between neighbouring source samples, scaled by line gain, voice
            // volume and the hush envelope.
            float s = (w[k] + (w[k + 1] - w[k]) * f) * g * _hush;
            // Added rather than assigned, so the voice mixes with what the AudioSource already
            // produced, identical on every channel.
            for (int c = 0; c < channels; c++) data[i + c] += s;
            _pos += step;
        }
    }

    float[] Get(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Uppercasing makes both the cache and the word table case-insensitive.
        text = text.ToUpperInvariant();
        float[] cached;
        if (_cache.TryGetValue(text, out cached)) return cached;

        BuildPhonemes();
        var segs = new List<Seg>();
        var words = text.Split(' ');
        foreach (var raw in words)
        {
            // Strips surrounding punctuation only; a word missing from Words is skipped with no
            // sound and no gap.
            var key = raw.Trim('!', ',', '.', '?', ':');
            if (key.Length == 0 || !Words.TryGetValue(key, out string expansion)) continue;
            if (segs.Count > 0) segs.Add(Sil(WordGap));      // fissa, non dipende dal timbro
            foreach (var ph in expansion.Split(' '))
                if (_phon.TryGetValue(ph, out var p))
                    segs.AddRange(p);
        }
        // allungamento dell'ultima vocale piena della battuta
        for (int i = segs.Count - 1; i >= 0; i--)
            if (segs[i].voice >= .99f && segs[i].noise <= 0 && segs[i].asp <= 0)
            { var s = segs[i]; s.dur *= 1.8f; segs[i] = s; break; }

        // The stretch above applies only to segments with voice at 1 and no noise or aspiration,
        // i.e. those built by V; a final IY of 0.13 s becomes 0.234 s.
        float[] result = segs.Count > 0 ? Synth(segs) : null;
        _cache[text] = result;
        return result;
    }

    // --- Sintesi Klatt ------------------------------------------------------
    float Osc(float ph) => squareWave ? (ph < .5f ? 1f : -1f) : 1f - 2f * ph;

    float[] Synth(List<Seg> segs)
    {
        // A tail after the last segment lets the resonators and the echo ring out; with an echo of
        // 0.11 s it is 0.06+0.37 = 0.43 s.
        float tail = .06f + (echoAmount > 0 ? echoTime * 2 + .15f : 0);
        int body = 0;
        foreach (var s in segs) body += Mathf.CeilToInt(s.dur * Rate);
        int n = body + Mathf.CeilToInt(tail * Rate);
        var d = new float[n];

        const float formantTau = .012f;       // transizione delle formanti: 12 ms
        const float energyTau = .004f;        // fonazione e rumore: 4 ms
        // One-pole smoothing coefficients: formants approach their targets with a 12 ms time
        // constant (about 265 samples), voice and noise levels with 4 ms.
        float k1 = 1f - Mathf.Exp(-1f / (formantTau * Rate));
        float k2 = 1f - Mathf.Exp(-1f / (energyTau * Rate));

        // Formants start at the first segment's values so the line does not glide in from
        // elsewhere, while the levels start at 0 and fade in.
        float f1 = segs[0].f1, f2 = segs[0].f2, f3 = segs[0].f3;
        float voice = 0, noise = 0, asp = 0, nf = 3000;
        var r1 = new Reso(); var r2 = new Reso(); var r3 = new Reso();
        var np = new Reso(); var nz = new Reso();
        float phase = 0, phase2 = 0, phase3 = 0;
        // Fixed seed, so the same text and settings always produce the same buffer.
        uint rng = 0x1234567;

        // Divides by the sum of the oscillator weights so the mixed wave stays within ±1; with 0.8
        // and 0.5 the factor is 1/2.3.
        float bw = 1f / (1 + chorusAmount + subOctave);
        float fw = Mathf.Max(.3f, formantWidth);

        int ring = Mathf.RoundToInt(.006f * Rate);   // pettine di 6 ms
        var bank = new float[ring];
        int bi = 0;

        int w = 0, line = 0;
        // Runs one pass past the last segment to render the tail as silence; line < n keeps writes
        // inside the buffer.
        for (int si = 0; si <= segs.Count; si++)
        {
            var s = si < segs.Count ? segs[si] : Sil(tail);
            int len = Mathf.CeilToInt(s.dur * Rate);
            for (int i = 0; i < len && line < n; i++, line++)
            {
                f1 += (s.f1 - f1) * k1; f2 += (s.f2 - f2) * k1; f3 += (s.f3 - f3) * k1;
                voice += (s.voice - voice) * k2;
                noise += (s.noise - noise) * k2;
                asp += (s.asp - asp) * k2;
                // Segments with nf 0 leave the hiss filter where the previous noisy segment put
                // it.
                if (s.nf > 0) nf = s.nf;

                // Progress through the body from 0 to 1, held at 1 during the tail; it drives the
                // pitch fall.
                float t = Mathf.Min(1f, w / (float)Mathf.Max(1, body));
                float fTone = pitch * (1f + pitchFall * .5f - pitchFall * t);
                // Phases stay in [0,1), which is the range Osc expects.
                phase += fTone / Rate; phase -= Mathf.Floor(phase);
                phase2 += fTone * chorusDetune / Rate; phase2 -= Mathf.Floor(phase2);
                phase3 += fTone * .5f / Rate; phase3 -= Mathf.Floor(phase3);
                // Linear congruential step; bits 9 to 24 are taken and mapped to white noise in
                // roughly -1..1.
                rng = rng * 1664525 + 1013904223;
                float nz1 = (rng >> 9 & 0xFFFF) / 32768f - 1f;

                // Glottal source: three oscillators scaled by the smoothed voice level, plus
                // aspiration noise; it then passes through the three resonators in series.
                float src = (Osc(phase) + Osc(phase2) * chorusAmount
                          + Osc(phase3) * subOctave) * bw * voice + nz1 * asp * .6f;
                float g = r1.Run(src, f1, Reso1 * fw);
                g = r2.Run(g, f2, Reso2 * fw);
                g = r3.Run(g, f3, Reso3 * fw);

                // Both bypass the formant chain: presence is a 3.4 kHz band taken from the raw
                // source, and hiss is noise filtered around nf with a 1400 Hz bandwidth.
                float pres = np.Run(src, 3400f, 300f) * presence;
                float hiss = nz.Run(nz1 * noise, nf, 1400f) * 2.5f;

                float s3 = g * 3f + pres * 3f + hiss;
                // The stored value already includes its own delayed feedback, so repeats decay by
                // a factor of metallic every 132 samples.
                if (metallic > 0f) { s3 += bank[bi] * metallic; bank[bi] = s3; bi = (bi + 1) % ring; }
                d[w] = s3;
                w++;
            }
        }
        if (echoAmount > 0)
        {
            // Echoes read from an unmodified copy, so the second tap does not echo the first.
            var raw = (float[])d.Clone();
            for (int k = 1; k <= 2; k++)
            {
                int lag = Mathf.RoundToInt(echoTime * k * Rate);
                float amt = echoAmount / k;
                float lp = 0;
                for (int i = lag; i < n; i++)
                {
                    // One-pole lowpass on each tap darkens the repeats; the tap at twice the delay
                    // gets half the amount.
                    lp += (raw[i - lag] - lp) * .35f;
                    d[i] += lp * amt;
                }
            }
        }

        // Normalizzo al picco, poi saturazione a tangente iperbolica con guadagno
        // scelto dal valore efficace, rampe ai bordi e riduzione dei bit.
        float peak = 1e-4f;
        // Starts at 1e-4 so a silent buffer does not divide by zero.
        for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
        double energy = 0;
        for (int i = 0; i < n; i++) { d[i] /= peak; energy += d[i] * d[i]; }
        // Picks the drive that brings the RMS after normalization to about 0.35, clamped to 1..10;
        // an RMS of 0.1 gives a drive of 3.5.
        float inten = Mathf.Clamp(.35f / Mathf.Max(Mathf.Sqrt((float)(energy / Mathf.Max(1, n))), 1e-4f), 1f, 10f);
        // Rescales so a full-scale sample comes out at 0.95 after tanh.
        float inv = .95f / (float)System.Math.Tanh(inten);

        // 110 samples is about 5 ms at 22050 Hz; buffers shorter than 220 samples use half their
        // length.
        int edge = Mathf.Min(n / 2, 110);
        // Subtraction binds tighter than shift, so this is 1 << (bits-1); 6 bits give 32 levels
        // per unit.
        float levels = 1 << Mathf.Clamp(bits, 4, 12) - 1;
        for (int i = 0; i < n; i++)
        {
            float x = (float)System.Math.Tanh(d[i] * inten) * inv;
            // Linear fade-in and fade-out over edge samples avoid clicks at the buffer's ends.
            if (i < edge) x *= i / (float)edge;
            else if (i > n - edge) x *= (n - i) / (float)edge;
            d[i] = Mathf.Round(x * levels) / levels;
        }
        return d;
    }

    /// <summary>
    /// Keeps its own two-sample history, so each filter in Synth needs a separate instance run once
    /// per sample.
    /// </summary>
    struct Reso   // risonatore IIR a due poli
    {
        float _y1, _y2;
        public float Run(float x, float f, float bw)
        {
            float bp = bw / Rate;
            // Coefficients from the centre f and bandwidth bw in Hz; the input gain 1-b-a gives
            // unity gain at 0 Hz.
            float a = -Mathf.Exp(-2 * Mathf.PI * bp);
            float b = 2 * Mathf.Exp(-Mathf.PI * bp) * Mathf.Cos(2 * Mathf.PI * f / Rate);
            float y = (1 - b - a) * x + b * _y1 + a * _y2;
            _y2 = _y1; _y1 = y;
            return y;
        }
    }

    /// <summary>
    /// Maps uppercased words to space-separated phoneme names; "_" entries insert pauses, as in
    /// spelled-out numbers.
    /// </summary>
    static readonly Dictionary<string, string> Words = new() {
        ["THREE"] = "TH R IY", ["TWO"] = "T UW", ["ONE"] = "W AH N", ["GO"] = "G OW", ["GET"] = "G EH T",
        ["PSYCHED"] = "S AY K T", ["NITRO"] = "N AY T R OW", ["IN"] = "IH N", ["RACE"] = "R EY S",
        ["ON"] = "AA N", ["FULL"] = "F UH L", ["THROTTLE"] = "TH R AA T AX L", ["ARCADE"] = "AA R K EY D",
        ["POWER"] = "P AW ER", ["RUNNING"] = "R AH N IH NG", ["WILD"] = "W AY L D", ["DASH"] = "D AE SH",
        ["TO"] = "T UW", ["GLORY"] = "G L AO R IY", ["HOLD"] = "HH OW L D", ["NOTHING"] = "N AH TH IH NG",
        ["BACK"] = "B AE K", ["ELECTRIC"] = "IH L EH K T R IH K", ["HORIZON"] = "HH AX R AY Z AX N",
        ["PHOTON"] = "F OW T AA N", ["CHARGED"] = "CH AA R JH D", ["UP"] = "AH P", ["I"] = "AY",
        ["DREAM"] = "D R IY M", ["6502"] = "S IH K S T IY _ F AY V _ OW _ T UW", ["SPEED"] = "S P IY D",
        ["IS"] = "IH Z", ["THE"] = "DH AX", ["CURE"] = "K Y UH R",

        // locandine di guerra
        ["COSMIC"] = "K AA Z M IH K", ["STORM"] = "S T AO R M", ["WARNING"] = "W AO R N IH NG",
        ["FLYBACK"] = "F L AY B AE K", ["DAMAGE"] = "D AE M IH JH", ["OBSTACLES"] = "AA B S T AX K AX L Z",
        ["AHEAD"] = "AX HH EH D", ["WORMHOLE"] = "W ER M HH OW L", ["YOUR"] = "Y AO R",
        ["BREATH"] = "B R EH TH", ["TAKEOFF"] = "T EY K AO F", ["HARD"] = "HH AA R D", ["BANK"] = "B AE NG K",
        ["ADRENALINE"] = "AX D R EH N AX L IH N", ["INVICTUS"] = "IH N V IH K T AX S",
        ["MIND"] = "M AY N D", ["CONTROL"] = "K AX N T R OW L",
        ["DENEB"] = "D EH N EH B", ["SPICA"] = "S P AY K AX", ["MIZAR"] = "M AY Z AA R",
        ["POLLUX"] = "P AA L AX K S", ["DESTROYED"] = "D IH S T R OY D", ["MEDUSA"] = "M AX D UW S AX",
        ["APPROACHING"] = "AX P R OW CH IH NG", ["ESCAPED"] = "IH S K EY P T", ["CASTOR"] = "K AE S T ER",
        ["ALGOL"] = "AE L G AA L", ["HADAR"] = "HH EY D AA R", ["MIRA"] = "M AY R AX", ["WARPED"] = "W AO R P T", ["OUT"] = "AW T",
        ["EXQUISITE"] = "EH K S K W IH Z IH T", ["SUPREME"] = "S UW P R IY M",
        ["GLORIOUS"] = "G L AO R IY AX S", ["MAGNIFICENT"] = "M AE G N IH F IH S AX N T",
        ["RADIANT"] = "R EY D IY AX N T", ["FLAWLESS"] = "F L AO L AX S",
        ["LEGENDARY"] = "L EH JH AX N D EH R IY", ["MISSILE"] = "M IH S AX L",
        ["MACHINE"] = "M AX SH IY N",["GUN"] = "G AH N",
        ["SHIELD"] = "SH IY L D", ["EMP"] = "IY _ EH M _ P IY", ["MINE"] = "M AY N", ["INCOMING"] = "IH N K AH M IH NG",
        ["TOO"] = "T UW", ["LATE"] = "L EY T", ["STARS"] = "S T AA R Z", ["MY"] = "M AY",
        ["DESTINATION"] = "D EH S T IH N EY SH AX N",
        ["NEW"] = "N UW", ["RECORD"] = "R EH K ER D",

        // comunicatore
        ["UPLINK"] = "AH P L IH NG K", ["REQUEST"] = "R IH K W EH S T", ["ESTABLISHED"] = "IH S T AE B L IH SH T",
        ["SIGNAL"] = "S IH G N AX L", ["LOST"] = "L AO S T", ["TURRET"] = "T ER IH T",
        ["ONLINE"] = "AA N L AY N", ["OFFLINE"] = "AO F L AY N", ["READY"] = "R EH D IY", ["NEURAL"] = "N UH R AX L",
        ["LINK"] = "L IH NG K", ["CALL"] = "K AO L", ["COUNCIL"] = "K AW N S AX L",
        ["SUMMONS"] = "S AH M AX N Z", ["YOU"] = "Y UW", ["SHIP"] = "SH IH P", ["LOCKED"] = "L AA K T",
        ["MISSION"] = "M IH SH AX N", ["SET"] = "S EH T", ["DOCK"] = "D AA K", ["DID"] = "D IH D",
        ["WELL"] = "W EH L", ["NO"] = "N OW", ["TRACE"] = "T R EY S", ["DIE"] = "D AY",
        ["USURPER"] = "Y UW S ER P ER",
    };

    /// <summary>
    /// Lines synthesized in Awake, so they are already cached when first requested.
    /// </summary>
    static readonly string[] Preload =
    {
        "GET READY", "COSMIC STORM WARNING", "FLYBACK DAMAGE", "OBSTACLES AHEAD", "WORMHOLE",
        "HOLD YOUR BREATH", "TAKEOFF AHEAD", "HARD BANK AHEAD", "ADRENALINE", "INVICTUS",
        "MIND CONTROL", "MISSILE", "MACHINE GUN", "SHIELD", "EMP", "MINE", "INCOMING MISSILE",
        "EXQUISITE", "SUPREME", "GLORIOUS", "MAGNIFICENT", "RADIANT", "FLAWLESS", "LEGENDARY",
        "TOO LATE", "DESTROYED", "WARPED OUT", "NO TRACE BACK",
        "DENEB DESTROYED", "SPICA DESTROYED", "MIZAR DESTROYED", "POLLUX DESTROYED",
        "CASTOR DESTROYED", "ALGOL DESTROYED", "HADAR DESTROYED", "MIRA DESTROYED",
        "WARNING MEDUSA APPROACHING", "MEDUSA DESTROYED", "MEDUSA ESCAPED",
        "UPLINK REQUEST", "UPLINK ESTABLISHED", "SIGNAL LOST", "TURRET READY", "TURRET ONLINE",
        "TURRET OFFLINE", "NEURAL LINK ESTABLISHED", "THE COUNCIL SUMMONS YOU", "SHIP LOCKED IN",
        "MISSION SET", "NEURAL DOCK READY", "YOU DID WELL",
        "DENEB WARPED OUT", "SPICA WARPED OUT", "MIZAR WARPED OUT", "POLLUX WARPED OUT",
        "CASTOR WARPED OUT", "ALGOL WARPED OUT", "HADAR WARPED OUT", "MIRA WARPED OUT",
    };
}
