using System.Collections.Generic;
using UnityEngine;

// Player della musica: sceglie un brano a caso tra `tracks` oppure programma un brano
// preciso sull'orologio DSP; fade-out dolce. Usa l'AudioSource 2D del GameObject.
[RequireComponent(typeof(AudioSource))]
public class MusicPlayer : MonoBehaviour
{
    [Tooltip("Le tracce tra cui pescare. Se vuoto, prova Resources/Music.")]
    public AudioClip[] tracks;
    [Tooltip("Etichette da HUD (BLASTING: ...), parallele all'array tracks.")]
    public string[] trackLabels = { "GHOST TRACE", "EXIT VECTOR", "SILENT PURSUIT", "COLD RUNNER", "FRACTURED HORIZON" };
    [Range(0f, 1f)] public float volume = 0.45f;
    public float fadeOutTime = 1.4f;

    public string CurrentLabel { get; private set; } = "";

    AudioSource _src;
    bool _fading;
    int _last = -1;

    // Clip pianificati altrove: PlayRandom li esclude.
    public static readonly HashSet<AudioClip> Reserved = new HashSet<AudioClip>();

    void Awake()
    {
        _src = GetComponent<AudioSource>();
        _src.playOnAwake = false;
        _src.loop = true;
        _src.spatialBlend = 0f;
        // Keeps any clips assigned in the inspector; only a missing array becomes an empty one.
        if (tracks == null) tracks = new AudioClip[0];
    }

    // 'tracks' può cambiare a runtime: le alternative non riservate si ricalcolano a ogni scelta.
    public void PlayRandom()
    {
        if (tracks == null || tracks.Length == 0) return;
        var cand = new List<int>();
        for (int i = 0; i < tracks.Length; i++)
            if (tracks[i] != null && !Reserved.Contains(tracks[i]) && i != _last) cand.Add(i);
        // Falls back to repeating the last pick only when nothing else qualifies, even if it is
        // now reserved.
        if (cand.Count == 0 && _last >= 0 && _last < tracks.Length) cand.Add(_last); // pochi brani: si lascia ripetere
        if (cand.Count == 0) return; // l'unica traccia è in Reserved
        int pick = cand[Random.Range(0, cand.Count)];
        _last = pick;
        // A label is used only if one exists at the same index; otherwise the clip name in upper
        // case.
        CurrentLabel = pick < trackLabels.Length && !string.IsNullOrEmpty(trackLabels[pick]) ? trackLabels[pick] : tracks[pick].name.ToUpperInvariant();
        _fading = false;
        SongClock.Reset();      // brano nuovo: HUD non eredita la posizione di prima
        _src.loop = true;
        _src.clip = tracks[pick];
        _src.volume = volume * GameSettings.musicVolume;
        _src.Play();
    }

    // Brano singolo (loop off), programmato con PlayScheduled sull'orologio DSP a partire da startAt
    // secondi: SongClock riceve sorgente, istante DSP e offset di partenza.
    public void PlaySong(AudioClip clip, string label, float delay, float startAt = 0f)
    {
        if (clip == null) return;
        CurrentLabel = label;
        _fading = false;
        _src.Stop();
        _src.loop = false;
        _src.clip = clip;
        _src.volume = volume * GameSettings.musicVolume;
        // The start offset in seconds becomes samples, clamped inside the clip, e.g. 2.5 s at
        // 44100 Hz gives 110250.
        _src.timeSamples = Mathf.Clamp(Mathf.RoundToInt(startAt * clip.frequency), 0, Mathf.Max(clip.samples - 1, 0));
        // At least 0.05 s ahead, so the scheduled start is not already in the past on the DSP
        // clock.
        double dsp = AudioSettings.dspTime + Mathf.Max(delay, 0.05f);
        _src.PlayScheduled(dsp);
        // Reset comes first so the values set next are not cleared.
        SongClock.Reset();
        SongClock.Source = _src;
        SongClock.DspStart = dsp;
        SongClock.StartOffset = startAt;
    }

    public void FadeOut()
    {
        _fading = true;
    }

    void Update()
    {
        // While not fading, settings changes apply live; this would undo a fade, hence the guard.
        if (!_fading && _src.isPlaying)
            _src.volume = volume * GameSettings.musicVolume;   // segue il volume musica delle impostazioni
        if (_fading && _src.isPlaying)
        {
            // The step is volume divided by fadeOutTime per second, so a fade from full volume
            // lasts about fadeOutTime; the 0.01 floor avoids dividing by zero.
            _src.volume = Mathf.MoveTowards(_src.volume, 0f, volume / Mathf.Max(fadeOutTime, 0.01f) * Time.deltaTime);
            if (_src.volume <= 0f)
            {
                _src.Stop();
                _fading = false;
            }
        }
    }
}
