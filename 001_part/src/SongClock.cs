using UnityEngine;

/// <summary>
/// L'unico cronometro di gioco: il tempo della traccia, letto dal cursore dell'AudioSource
/// (timeSamples) e, prima che la sorgente suoni, dal clock di DSP (tempi negativi durante
/// il countdown). Il valore e' calcolato una volta per frame, smorzato perche' avanzi in
/// modo continuo, e resta un riferimento comune a tutti i sistemi. Prima della partita
/// (menu) non gira.
/// </summary>
public static class SongClock
{
    /// <summary>Sorgente da cui si legge il tempo di gioco (null = cronometro fermo).</summary>
    public static AudioSource Source;

    /// <summary>Istante di DSP a cui corrisponde l'avvio della traccia: prima di esso il
    /// tempo di gioco e' negativo (countdown).</summary>
    public static double DspStart;

    /// <summary>Offset utente (secondi) sottratto al tempo letto: compensa la latenza
    /// dell'uscita audio.</summary>
    public static float UserOffset = 0f;

    /// <summary>Offset aggiunto al tempo finche' la sorgente non suona (countdown).
    /// Azzerato da Reset.</summary>
    public static float StartOffset;
    /// <summary>
    /// Frame cache: every reader in the same frame sees the same time, and the clock is only read
    /// once per frame.
    /// </summary>
    static int _frame = -1;
    static float _time;

    public static bool Running => Source != null && Source.clip != null;

    public static float Time
    {
        get
        {
            if (UnityEngine.Time.frameCount != _frame) { _frame = UnityEngine.Time.frameCount; _time = ComputeTrackTime(); }
            return _time;
        }
    }

    /// <summary>
    /// Clears the smoothing and sample-tracking state too, so the next track starts from its raw
    /// time with no carry-over.
    /// </summary>
    public static void Reset() { Source = null; DspStart = 0.0; StartOffset = 0f; _frame = -1; _time = 0f; _lastRawSamples = -1; _smInit = false; }

    /// <summary>Tempo smorzato: segue il tempo letto da ComputeRaw avanzando del frame
    /// time reale, senza mai tornare indietro.</summary>
    static float ComputeTrackTime()
    {
        float raw = ComputeRaw();
        float now = UnityEngine.Time.realtimeSinceStartup;
        // Clock senza sorgente o appena partito: si prende il tempo letto cosi' com'e'.
        if (!Running || !_smInit) { _sm = raw; _smAt = now; _smInit = Running; return raw; }

        // Avanza del frame time reale (fermo con l'audio in pausa).
        float dt = AudioListener.pause ? 0f : Mathf.Clamp(now - _smAt, 0f, 0.1f);
        _smAt = now;
        float sm = _sm + dt;

        // Scarto grande: si salta subito al tempo letto; altrimenti lo si insegue piano
        // senza scendere.
        float diff = raw - sm;
        // Seeks, restarts and the jump from the countdown to playback snap straight to the raw
        // time instead of gliding.
        if (Mathf.Abs(diff) > 0.12f) { _sm = raw; return _sm; }    // primo/nuovo clock

        sm += diff * 0.08f;
        // The smoothed time moves forward at least half of real time per frame and never steps
        // back, except while paused.
        _sm = AudioListener.pause ? _sm : Mathf.Max(sm, _sm + dt * 0.5f);
        return _sm;
    }

    /// <summary>Tempo letto prima dello smorzamento.</summary>
    static float ComputeRaw()
    {
        if (!Running) return 0f;

        double dsp = AudioSettings.dspTime;

        // Prima dell'avvio, o con la sorgente non ancora partita: tempo dal clock di DSP.
        if (dsp < DspStart || !Source.isPlaying && Source.timeSamples == 0)
            return (float)(dsp - DspStart) + StartOffset - UserOffset;

        // Il cursore avanza a scatti: tra uno scatto e l'altro si aggiunge il tempo reale
        // trascorso (al massimo 40 ms).
        int t = Source.timeSamples;
        float now = UnityEngine.Time.realtimeSinceStartup;
        if (t != _lastRawSamples) { _lastRawSamples = t; _rawAt = now; }
        // The 40 ms cap keeps a stalled cursor from letting time run on unchecked.
        float since = AudioListener.pause ? 0f : Mathf.Min(now - _rawAt, 0.04f);

        return (float)t / Source.clip.frequency + since - UserOffset;
    }

    // Cursore visto all'ultimo scatto e istante reale in cui e' cambiato.
    static int _lastRawSamples = -1;
    static float _rawAt;

    // Stato dello smorzamento (vedi ComputeTrackTime).
    static bool _smInit;
    static float _sm, _smAt;
}
