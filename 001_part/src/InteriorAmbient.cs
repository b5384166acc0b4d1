using UnityEngine;

/// <summary>
/// Il ronzio sordo e ovattato della cabina a motore acceso.
/// Nessun asset: i sample sono sintetizzati direttamente in OnAudioFilterRead.
///
/// E' un drone basso e continuo: due onde quadre (la seconda un'ottava sotto, leggermente
/// stonata) con una lenta modulazione di corpo.
///
/// Il controller pilota Level (0..1) ogni frame; il guadagno lo segue con una rampa
/// a tempo (FadeTime), cosi' accensione e spegnimento sfumano.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class InteriorAmbient : MonoBehaviour
{
    /// <summary>Livello desiderato (0..1): il controller lo pilota ogni frame.</summary>
    public static float Level;

    public float freq = 55f;
    public float detune = 1.31f;
    public float volume = 0.10f;

    const float FadeTime = 0.8f;

    /// <summary>
    /// The main thread writes this in Update, and the audio thread reads it in OnAudioFilterRead.
    /// </summary>
    volatile float _target;   // Level letto dal thread audio
    float _gain;
    float _p1, _p2, _lfo;
    int _sr;

    public static InteriorAmbient Create(EngineSound engine)
    {
        // freq/detune/volume presi dal minimo del suono motore, se presente
        GameObject go = new GameObject("InteriorAmbient");
        go.AddComponent<AudioSource>();
        var a = go.AddComponent<InteriorAmbient>();
        if (engine != null)
        {
            a.freq = engine.idleFreq;
            a.detune = engine.detune;
            a.volume = engine.idleVolume;
        }
        return a;
    }

    void Start()
    {
        _sr = AudioSettings.outputSampleRate;
        AudioSource src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;                // 2D: nessuna posizione nello spazio
        src.playOnAwake = true;
        src.ignoreListenerPause = true;       // continua anche con il listener in pausa
        if (!src.isPlaying) src.Play();
    }

    void Update() => _target = Mathf.Clamp01(Level);

    void OnDestroy()
    {
        // Level is static, so it would otherwise stay at its last value for the next instance.
        Level = 0f;   // un solo emettitore: niente stato residuo tra una partita e l'altra
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        // If the first audio callback runs before Start, 48000 is used instead of a zero sample
        // rate.
        int sr = _sr > 0 ? _sr : 48000;
        float dt = 1f / sr;
        // The step per sample makes a full 0 to 1 ramp last FadeTime. At 48000 Hz that is 1/38400
        // per sample.
        float fadeStep = 1f / (FadeTime * sr);
        float target = _target;
        // When fully silent and not fading, the buffer is left untouched.
        if (_gain <= 0f && target <= 0f) return;
        // Volume effetti del gioco per il volume proprio
        float vol = GameSettings.sfxVolume * volume;

        for (int i = 0; i < data.Length; i += channels)
        {
            // Ramping per sample rather than per buffer avoids audible steps in the gain.
            _gain = Mathf.MoveTowards(_gain, target, fadeStep);
            // Modulazione di corpo lenta (4.5 Hz) su altezza e duty
            _lfo += 4.5f * dt;
            if (_lfo > 1f) _lfo -= 1f;
            float lfo = Mathf.Sin(_lfo * 2f * Mathf.PI);
            float f = freq * (1f + 0.006f * lfo);
            float hw = 0.5f + 0.12f * lfo;
            _p1 += f * dt; if (_p1 > 1f) _p1 -= 1f;
            // The second oscillator runs at half pitch scaled by detune. For example, 55 Hz gives
            // 55 × 0.5 × 1.31 ≈ 36 Hz.
            _p2 += f * 0.5f * detune * dt; if (_p2 > 1f) _p2 -= 1f;
            float s = ((_p1 < hw ? 1f : -1f) * 0.55f              // onda quadra a duty variabile: il corpo
                     + (_p2 < 0.5f ? 1f : -1f) * 0.35f)           // un'ottava sotto, stonata
                     * _gain * vol;
            // The hum is added to what is already in the buffer instead of overwriting it.
            for (int c = 0; c < channels; c++) data[i + c] += s;
        }
    }
}
