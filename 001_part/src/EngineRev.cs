using UnityEngine;

/// <summary>
/// Engine rev-up on the starting grid. VectorRaceGame calls Begin when the countdown starts,
/// Tick on each frame of its last stretch (wall-clock seconds to GO) and Stop at GO and on every
/// frame outside the countdown. The revs climb towards GO; on classic stages the throttle is also
/// blipped on each whole second, with the 3-2-1 beeps. On song stages the countdown runs in bars,
/// so there are no blips to clash with the beat, and the rev sits lower under the music.
/// The sound comes from a voice object made on first use, pitched from the EngineSound idle.
/// </summary>
public static class EngineRev
{
    const float Volume = 0.14f;
    const float SongLevel = 0.6f;

    static RevVoice _voice;
    static bool _on, _song;
    static float _span, _rev, _blip;
    static int _lastWhole;

    public static void Begin(bool songStage)
    {
        // A scene load destroys the voice object; Unity's null test sees that, and it is made
        // again.
        if (_voice == null)
        {
            var go = new GameObject("EngineRev");
            go.AddComponent<AudioSource>();
            _voice = go.AddComponent<RevVoice>();
        }
        var engine = Object.FindFirstObjectByType<EngineSound>();
        if (engine != null)
        {
            _voice.idle = engine.idleFreq;
            _voice.detune = engine.detune;
        }
        _on = true;
        _song = songStage;
        _span = 0f;
        _rev = 0f;
        _blip = 0f;
        _voice.rev = 0f;
        _voice.level = 0f;
    }

    public static void Tick(float dt, float secondsToGo)
    {
        if (!_on || _voice == null) return;
        // The first Tick sets the length of the climb: 3.2 s on classic stages, 3.2 bars in
        // seconds on song stages.
        if (_span <= 0f)
        {
            _span = Mathf.Max(secondsToGo, 0.1f);
            _lastWhole = Mathf.CeilToInt(secondsToGo);
        }
        float climb = 1f - Mathf.Clamp01(secondsToGo / _span);
        if (!_song)
        {
            // Whole seconds rounded up, as the countdown's ticks: a blip at 3, 2 and 1.
            int whole = Mathf.CeilToInt(secondsToGo);
            if (whole < _lastWhole) { _lastWhole = whole; _blip = 1f; }
        }
        _blip = Mathf.MoveTowards(_blip, 0f, dt * 2.5f);
        float target = Mathf.Max(0.2f + 0.6f * climb, _blip);
        // The throttle opens fast and falls back slower.
        _rev = Mathf.MoveTowards(_rev, target, dt * (target > _rev ? 6f : 2f));
        _voice.rev = _rev;
        _voice.level = _song ? SongLevel : 1f;
    }

    public static void Stop()
    {
        if (!_on) return;
        _on = false;
        if (_voice != null) _voice.level = 0f;
    }

    /// <summary>
    /// The revving engine: the EngineSound timbre with the pitch raised by rev (0..1).
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    class RevVoice : MonoBehaviour
    {
        public float idle = 55f, detune = 1.31f;
        public volatile float rev, level;   // main -> audio thread
        float _freq, _gain, _p1, _p2;
        uint _rng = 0x1B873593u;
        int _sr;

        void Start()
        {
            _sr = AudioSettings.outputSampleRate;
            AudioSource src = GetComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.playOnAwake = true;
            src.loop = true;
            if (!src.isPlaying) src.Play();
            _freq = idle;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            int sr = _sr > 0 ? _sr : 48000;
            float dt = 1f / sr;
            float target = level * Volume;
            if (_gain < 0.0004f && target <= 0f) return;
            // Full rev: 55 Hz idle becomes 198 Hz.
            float tFreq = idle * (1f + 2.6f * rev);
            float sfx = GameSettings.sfxVolume;
            for (int i = 0; i < data.Length; i += channels)
            {
                _freq += (tFreq - _freq) * 0.002f;
                _gain += (target - _gain) * 0.001f;
                _p1 += _freq * dt; if (_p1 > 1f) _p1 -= 1f;
                _p2 += _freq * 0.5f * detune * dt; if (_p2 > 1f) _p2 -= 1f;
                _rng = _rng * 1664525u + 1013904223u;
                float grit = ((_rng >> 9) & 0xFFFFu) / 32768f - 1f;
                // Two beating squares plus a little noise: the grit of a loaded engine.
                float s = ((_p1 < 0.5f ? 1f : -1f) * 0.55f + (_p2 < 0.5f ? 1f : -1f) * 0.35f
                           + grit * 0.1f * rev) * _gain * sfx;
                for (int c = 0; c < channels; c++) data[i + c] += s;
            }
        }
    }
}
