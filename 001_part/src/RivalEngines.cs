/*
 * Synthesizes the rivals' engine drone on the audio thread. Game code sets per-voice targets
 * through SetVoice and Silence, and OnAudioFilterRead glides each voice's current frequency,
 * volume and pan toward those targets sample by sample. Each voice sums two square waves, the two
 * channels are soft-limited by Knee and scaled by the SFX setting, and the result is added on top
 * of the existing buffer. Update copies the pause state into a volatile flag, which fades every
 * voice to silence.
 */
using UnityEngine;

/// Rombo sintetico dei motori rivali: fino a Voices voci a onda quadra con pan stereo,
/// mixate direttamente in OnAudioFilterRead sulla AudioSource dell'oggetto.
[RequireComponent(typeof(AudioSource))]
public class RivalEngines : MonoBehaviour
{
    public const int Voices = 8;
    /// <summary>
    /// Per-voice tables of Voices entries; voice i glides between IdleF[i] and MaxF[i] as its speed
    /// goes from 0 to 1.
    /// </summary>
    static readonly float[] IdleF = { 46f, 52f, 61f, 40f, 49f, 57f, 43f, 65f };
    static readonly float[] MaxF = { 175f, 205f, 240f, 155f, 190f, 222f, 165f, 250f };
    static readonly float[] Detune = { 1.013f, 1.027f, 1.042f, 1.008f, 1.019f, 1.034f, 1.011f, 1.05f };
    [Range(0f, 1f)]
    public float maxVolume = 0.16f;
    [Tooltip("Oltre questa distanza (m) un rivale non si sente piu'.")]
    public float hearRange = 150f;
    /// <summary>
    /// Targets written by SetVoice on the main thread; the arrays below hold the smoothed values
    /// and phases owned by the audio callback.
    /// </summary>
    readonly float[] _tFreq = new float[Voices];
    readonly float[] _tVol = new float[Voices];
    readonly float[] _tPan = new float[Voices];
    readonly float[] _freq = new float[Voices];
    readonly float[] _vol = new float[Voices];
    readonly float[] _pan = new float[Voices];
    readonly float[] _ph1 = new float[Voices];
    readonly float[] _ph2 = new float[Voices];
    volatile bool _paused;
    int _sampleRate;

    void Start()
    {
        _sampleRate = AudioSettings.outputSampleRate;
        AudioSource src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = true;
        if (!src.isPlaying) src.Play();
        for (int v = 0; v < Voices; v++) _freq[v] = IdleF[v];
    }

    void Update() { _paused = AudioListener.pause || Time.timeScale == 0f; }

    /// Voce i verso un rivale: velocita' normalizzata, distanza dal giocatore
    /// (muto oltre hearRange), pan in [-1,1] e gain opzionale (default 1).
    public void SetVoice(int i, float speed01, float dist, float pan, float gain = 1f)
    {
        if (i < 0 || i >= Voices) return;
        _tFreq[i] = Mathf.Lerp(IdleF[i], MaxF[i], Mathf.Clamp01(speed01));
        // With hearRange 150: a distance of 8 or less gives d=1, 83 gives 0.5 (volume =
        // maxVolume·0.25·gain), and 158 or more gives silence.
        float d = Mathf.Clamp01(1f - (dist - 8f) / Mathf.Max(hearRange, 1f));
        _tVol[i] = maxVolume * d * d * gain;
        _tPan[i] = Mathf.Clamp(pan, -1f, 1f);
    }

    public void Silence()
    {
        for (int i = 0; i < Voices; i++) _tVol[i] = 0f;
    }

    /// <summary>
    /// Linear up to magnitude 0.2, compressed above it: x=1 gives about 0.39, and large inputs
    /// approach 0.45.
    /// </summary>
    static float Knee(float x)
    {
        float a = Mathf.Abs(x);
        if (a <= 0.2f) return x;
        float t = a - 0.2f;
        return Mathf.Sign(x) * (0.2f + t / (1f + t * 4f));
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        if (_sampleRate <= 0) _sampleRate = 48000;
        float dt = 1f / _sampleRate;
        bool paused = _paused;
        float sfx = GameSettings.sfxVolume;
        for (int n = 0; n < data.Length; n += channels)
        {
            float l = 0f, r = 0f;
            for (int v = 0; v < Voices; v++)
            {
                float target = paused ? 0f : _tVol[v];
                _freq[v] += (_tFreq[v] - _freq[v]) * 0.0003f; // inerzia: il rombo valica i gradini
                _vol[v] += (target - _vol[v]) * 0.002f;
                _pan[v] += (_tPan[v] - _pan[v]) * 0.001f;
                // Near-silent voices are skipped, so their phases stay frozen until volume rises
                // again.
                if (_vol[v] < 0.0004f) continue;
                _ph1[v] += _freq[v] * dt;
                if (_ph1[v] > 1f) _ph1[v] -= 1f;
                _ph2[v] += _freq[v] * 0.5f * Detune[v] * dt; // battimento lento: il rombo d'asfalto
                if (_ph2[v] > 1f) _ph2[v] -= 1f;
                float a = _ph1[v] < 0.5f ? 1f : -1f;
                float b = _ph2[v] < 0.5f ? 1f : -1f;
                float s = (a * 0.5f + b * 0.32f) * _vol[v];
                // Square-root gains keep total power constant: centre pan (p=0.5) gives 0.707 to
                // each side.
                float p = _pan[v] * 0.5f + 0.5f; // 0 sinistra .. 1 destra, potenza costante
                l += s * Mathf.Sqrt(1f - p);
                r += s * Mathf.Sqrt(p);
            }
            l = Knee(l);
            r = Knee(r);
            l *= sfx; // slider SFX in gioco: il rombo segue il mixer
            r *= sfx;
            // Extra channels get the L/R average; mono output gets the same average.
            if (channels >= 2)
            {
                data[n] += l;
                data[n + 1] += r;
                for (int c = 2; c < channels; c++) data[n + c] += (l + r) * 0.5f;
            }
            else
            {
                data[n] += (l + r) * 0.5f;
            }
        }
    }
}
