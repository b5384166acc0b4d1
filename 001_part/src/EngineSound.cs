using UnityEngine;

/// <summary>
/// The player's engine, synthesized in OnAudioFilterRead: a square body plus a second square
/// half an octave lower, detuned, so the two beat. Pitch and level climb from the idle values
/// with the ship's speed. InteriorAmbient copies the idle tone for the cabin hum.
/// Lives on the ship or a child of it; with no ShipController there or above, it idles.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class EngineSound : MonoBehaviour
{
    [Tooltip("Idle pitch (Hz).")]
    public float idleFreq = 55f;
    [Tooltip("Second oscillator: half the pitch times this ratio.")]
    public float detune = 1.31f;
    [Range(0f, 1f)] public float idleVolume = 0.10f;

    const float TopRatio = 3.2f;    // full speed: 55 Hz idle becomes 176 Hz
    const float TopVolume = 0.16f;

    ShipController _ship;
    volatile float _tFreq, _tVol;   // main -> audio thread
    float _freq, _vol, _p1, _p2, _lfo;
    int _sr;

    void Start()
    {
        _sr = AudioSettings.outputSampleRate;
        AudioSource src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = true;
        src.loop = true;
        if (!src.isPlaying) src.Play();
        _ship = GetComponentInParent<ShipController>();
        _freq = _tFreq = idleFreq;
    }

    void Update()
    {
        bool paused = AudioListener.pause || Time.timeScale == 0f;
        float speed = _ship != null ? Mathf.Clamp01(_ship.Speed01) : 0f;
        // Silent with the ship dead; fades in and out with the ship's own fade.
        float shown = _ship == null ? 1f : (_ship.IsDead ? 0f : _ship.visualAlpha);
        _tFreq = Mathf.Lerp(idleFreq, idleFreq * TopRatio, speed);
        _tVol = paused ? 0f : Mathf.Lerp(idleVolume, TopVolume, speed) * shown;
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        int sr = _sr > 0 ? _sr : 48000;
        float dt = 1f / sr;
        float tFreq = _tFreq, tVol = _tVol;
        if (_vol < 0.0004f && tVol <= 0f) return;
        float sfx = GameSettings.sfxVolume;
        for (int i = 0; i < data.Length; i += channels)
        {
            // Smoothing per sample: about 3300 samples for pitch (the engine's inertia), 500 for
            // volume.
            _freq += (tFreq - _freq) * 0.0003f;
            _vol += (tVol - _vol) * 0.002f;
            // Slow body modulation (6 Hz) on pitch and duty, as in the cabin hum.
            _lfo += 6f * dt; if (_lfo > 1f) _lfo -= 1f;
            float lfo = Mathf.Sin(_lfo * 2f * Mathf.PI);
            float hw = 0.5f + 0.1f * lfo;
            _p1 += _freq * (1f + 0.005f * lfo) * dt; if (_p1 > 1f) _p1 -= 1f;
            _p2 += _freq * 0.5f * detune * dt; if (_p2 > 1f) _p2 -= 1f;
            float s = ((_p1 < hw ? 1f : -1f) * 0.55f + (_p2 < 0.5f ? 1f : -1f) * 0.35f) * _vol * sfx;
            for (int c = 0; c < channels; c++) data[i + c] += s;
        }
    }
}
