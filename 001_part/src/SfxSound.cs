using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's sound effects, with no assets: beeps, phaser sweeps, stabs, clicks, footsteps,
/// jingles, thunder, the storm wind, the ship's explosion and the low-shield warning.
/// The main thread queues voices and the audio thread renders them in OnAudioFilterRead.
/// Lives on the ship. Each kind of sound has its own volume below, and the player's SFX slider
/// (GameSettings.sfxVolume) scales them all.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class SfxSound : MonoBehaviour
{
    [Range(0f, 1f)] public float uiVolume = 0.35f;
    [Range(0f, 1f)] public float weaponVolume = 0.3f;
    [Range(0f, 1f)] public float countdownVolume = 0.45f;
    [Range(0f, 1f)] public float blipVolume = 0.3f;
    [Range(0f, 1f)] public float takeoffWarnVolume = 0.4f;
    [Tooltip("Below this shield fraction the warning beeps (in sync with VectorHUD.lowShieldThreshold).")]
    public float lowShieldThreshold = 0.25f;

    const int MaxVoices = 24;
    const float ThunderVolume = 0.45f;
    const float ExplosionVolume = 0.55f;
    const float StormVolume = 0.25f;

    enum Kind { Tone, Phaser, Stab, Click, Step, Boom }

    /// <summary>
    /// One queued sound. Frequencies in Hz, times in seconds. The main thread fills it in, and only
    /// the audio thread touches it after that.
    /// </summary>
    class Voice
    {
        public Kind kind;
        public float f0, f1, dur, shape, vol, rate, delay;
        public float t, ph, ph2, ph3, lp, lp2;
    }

    readonly List<Voice> _pending = new List<Voice>();   // main -> audio thread, under lock
    readonly List<Voice> _active = new List<Voice>();    // audio thread only
    volatile float _stormTarget;
    volatile bool _paused;
    float _storm, _bp1, _bp2, _windPh;
    uint _rng = 0x2545F491u;
    int _sr;
    bool _warnOn;
    ShipController _ship;

    void Start()
    {
        _sr = AudioSettings.outputSampleRate;
        AudioSource src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = true;
        src.loop = true;
        src.ignoreListenerPause = true;       // menu sounds play in the pause too
        if (!src.isPlaying) src.Play();
        _ship = GetComponent<ShipController>();
        if (_ship != null) _ship.OnExploded += HandleExploded;
    }

    void OnDestroy()
    {
        if (_ship != null) _ship.OnExploded -= HandleExploded;
    }

    void Update()
    {
        _paused = AudioListener.pause || Time.timeScale == 0f;
        // Low shield: one beep on each flash of the HUD's shield gauge (the same 12 rad/s square).
        bool low = _ship != null && VectorRaceGame.RacingNow && !_ship.IsDead
            && _ship.Shield01 < lowShieldThreshold;
        bool on = low && Mathf.Sin(Time.time * 12f) > 0f;
        if (on && !_warnOn) Beep(1250f, 950f, 0.07f, 1.2f, countdownVolume * 0.5f);
        _warnOn = on;
    }

    void HandleExploded()
    {
        Add(Kind.Boom, 90f, 28f, 1.6f, 1f, ExplosionVolume, 0f, 0f);
        Add(Kind.Stab, 55f, 55f, 0.5f, 0f, weaponVolume, 0f, 0f);
    }

    /// <summary>Square tone sweeping f0 to f1 Hz over dur s; the envelope falls as (1 - t)^shape.</summary>
    public void Beep(float f0, float f1, float dur, float shape, float volume)
        => Add(Kind.Tone, f0, f1, dur, shape, volume, 0f, 0f);

    /// <summary>Like Beep, with the pulse width swinging rate times a second (the phasing sweep).</summary>
    public void Phaser(float f0, float f1, float dur, float shape, float volume, float rate)
        => Add(Kind.Phaser, f0, f1, dur, shape, volume, rate, 0f);

    /// <summary>Short chord (root, fifth, octave) whose low-pass closes as it decays.</summary>
    public void Stab(float freq, float volume, float dur)
        => Add(Kind.Stab, freq, freq, dur, 0f, volume, 0f, 0f);

    /// <summary>Mechanical click: a burst of noise and a high tone, pitch scales both.</summary>
    public void Click(float volume, float pitch)
        => Add(Kind.Click, 1800f * pitch, 1800f * pitch, 0.025f, 0f, volume, 0f, 0f);

    /// <summary>Footstep: a falling thump under dull noise.</summary>
    public void Step(float volume, float pitch)
        => Add(Kind.Step, 120f * pitch, 55f * pitch, 0.12f, 0f, volume, 0f, 0f);

    /// <summary>3-2-1 ticks (go = false) and the longer, higher GO.</summary>
    public void PlayCountdown(bool go)
    {
        if (go) Beep(880f, 880f, 0.6f, 1.2f, countdownVolume);
        else Beep(440f, 440f, 0.18f, 1.2f, countdownVolume);
    }

    /// <summary>Gate passed: three quick rising notes.</summary>
    public void PlayCheckpoint()
    {
        Add(Kind.Tone, 523f, 523f, 0.08f, 1.2f, countdownVolume, 0f, 0f);
        Add(Kind.Tone, 659f, 659f, 0.08f, 1.2f, countdownVolume, 0f, 0.07f);
        Add(Kind.Tone, 784f, 784f, 0.22f, 1.5f, countdownVolume, 0f, 0.14f);
    }

    public void PlayCoin()
    {
        Add(Kind.Tone, 988f, 988f, 0.07f, 1f, blipVolume, 0f, 0f);
        Add(Kind.Tone, 1319f, 1319f, 0.3f, 1.6f, blipVolume, 0f, 0.06f);
    }

    /// <summary>Praise jingle: tier 0..5 plays 2..7 notes up a pentatonic scale.</summary>
    public void PlayPraise(int tier)
    {
        int n = Mathf.Clamp(tier, 0, 5) + 2;
        for (int i = 0; i < n; i++)
        {
            float f = 523f * Mathf.Pow(2f, Pentatonic[i % 5] / 12f + i / 5);
            bool last = i == n - 1;
            Add(Kind.Tone, f, f, last ? 0.3f : 0.07f, last ? 1.6f : 1f, blipVolume, 0f, i * 0.065f);
        }
    }

    static readonly int[] Pentatonic = { 0, 2, 4, 7, 9 };

    /// <summary>Takeoff ahead: three rising two-tone blips.</summary>
    public void PlayTakeoffWarn()
    {
        for (int i = 0; i < 3; i++)
            Add(Kind.Tone, 700f, 1050f, 0.12f, 1.3f, takeoffWarnVolume, 0f, i * 0.16f);
    }

    /// <summary>Thunder: a bright crack that rolls off into a low rumble.</summary>
    public void PlayThunder() => Add(Kind.Boom, 70f, 30f, 2.8f, 0.8f, ThunderVolume, 3f, 0f);

    /// <summary>Storm wind level; 0 lets it die away.</summary>
    public void SetStorm(float intensity01) => _stormTarget = Mathf.Clamp01(intensity01);

    void Add(Kind kind, float f0, float f1, float dur, float shape, float vol, float rate, float delay)
    {
        // A muted or empty sound is not worth a voice (StoryCinematic sets uiVolume to 0).
        if (vol <= 0f || dur <= 0f) return;
        var v = new Voice { kind = kind, f0 = Mathf.Max(f0, 1f), f1 = Mathf.Max(f1, 1f), dur = dur,
                            shape = shape, vol = vol, rate = rate, delay = delay };
        lock (_pending) _pending.Add(v);
    }

    static float Knee(float x)
    {
        // Soft limiter: linear up to 0.5, then compressed, so stacked voices do not clip.
        float a = Mathf.Abs(x);
        if (a <= 0.5f) return x;
        float t = a - 0.5f;
        return Mathf.Sign(x) * (0.5f + t / (1f + t * 2f));
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        // If the first audio callback runs before Start, 48000 is used instead of a zero rate.
        int sr = _sr > 0 ? _sr : 48000;
        float dt = 1f / sr;
        lock (_pending)
        {
            _active.AddRange(_pending);
            _pending.Clear();
        }
        // The oldest voices give way when the machine gun floods the mix.
        if (_active.Count > MaxVoices) _active.RemoveRange(0, _active.Count - MaxVoices);
        float storm = _paused ? 0f : _stormTarget;
        if (_active.Count == 0 && _storm < 0.0001f && storm <= 0f) return;
        float gain = GameSettings.sfxVolume;

        for (int i = 0; i < data.Length; i += channels)
        {
            _rng = _rng * 1664525u + 1013904223u;
            float noise = ((_rng >> 9) & 0xFFFFu) / 32768f - 1f;
            float s = 0f;

            // Storm wind: band-passed noise whose band drifts slowly up and down.
            _storm += (storm - _storm) * 0.0002f;
            if (_storm > 0.0001f)
            {
                _windPh += 0.23f * dt; if (_windPh > 1f) _windPh -= 1f;
                float fc = 0.02f + 0.06f * (0.5f + 0.5f * Mathf.Sin(_windPh * 6.2832f));
                _bp1 += (noise - _bp1) * fc;
                _bp2 += (_bp1 - _bp2) * fc;
                s += (_bp1 - _bp2) * 6f * _storm * StormVolume;
            }
            for (int v = 0; v < _active.Count; v++) s += Render(_active[v], noise, dt);

            s = Knee(s) * gain;
            for (int c = 0; c < channels; c++) data[i + c] += s;
        }
        for (int v = _active.Count - 1; v >= 0; v--)
            if (_active[v].t >= _active[v].dur) _active.RemoveAt(v);
    }

    static float Render(Voice v, float noise, float dt)
    {
        if (v.delay > 0f) { v.delay -= dt; return 0f; }
        if (v.t >= v.dur) return 0f;
        float x = v.t / v.dur;
        v.t += dt;
        // Exponential sweep: equal musical steps in equal times. 2 ms attack against clicks.
        float f = v.f0 * Mathf.Pow(v.f1 / v.f0, x);
        float atk = Mathf.Min(1f, v.t / 0.002f);
        v.ph += f * dt; if (v.ph >= 1f) v.ph -= 1f;
        switch (v.kind)
        {
            case Kind.Tone:
            {
                float env = Mathf.Pow(1f - x, v.shape) * atk;
                return (v.ph < 0.5f ? 0.6f : -0.6f) * env * v.vol;
            }
            case Kind.Phaser:
            {
                float env = Mathf.Pow(1f - x, v.shape) * atk;
                float duty = 0.5f + 0.42f * Mathf.Sin(v.t * v.rate * 6.2832f);
                // The pulse's DC offset (2 duty - 1) is taken out, so the swing stays centred.
                float sq = (v.ph < duty ? 1f : -1f) - (2f * duty - 1f);
                return sq * 0.6f * env * v.vol;
            }
            case Kind.Stab:
            {
                float env = (1f - x) * (1f - x) * atk;
                v.ph2 += f * 1.5f * dt; if (v.ph2 >= 1f) v.ph2 -= 1f;
                v.ph3 += f * 2.005f * dt; if (v.ph3 >= 1f) v.ph3 -= 1f;
                float saw = (3f - 2f * (v.ph + v.ph2 + v.ph3)) / 3f;
                v.lp += (saw - v.lp) * (0.03f + 0.4f * env);
                return v.lp * 1.4f * env * v.vol;
            }
            case Kind.Click:
            {
                float env = Mathf.Exp(-x * 6f);
                v.lp += (noise - v.lp) * 0.3f;
                float s = (noise - v.lp) * 0.7f + (v.ph < 0.5f ? 0.3f : -0.3f);
                return s * env * v.vol;
            }
            case Kind.Step:
            {
                float env = (1f - x) * (1f - x) * (1f - x) * atk;
                v.lp += (noise - v.lp) * 0.08f;
                return (Mathf.Sin(v.ph * 6.2832f) * 0.7f + v.lp * 1.5f) * env * v.vol;
            }
            default: // Boom: explosion and thunder
            {
                // Noise through two low-passes that close from bright (shape) to dull, over a
                // falling sub tone; rate > 0 makes it roll.
                float env = (1f - x) * (1f - x) * Mathf.Min(1f, v.t / 0.005f);
                if (v.rate > 0f) env *= 0.7f + 0.3f * Mathf.Sin(v.t * v.rate * 6.2832f);
                float c = 0.01f + 0.25f * v.shape * (1f - x) * (1f - x);
                v.lp += (noise - v.lp) * c;
                v.lp2 += (v.lp - v.lp2) * c;
                return (v.lp2 * 3f + Mathf.Sin(v.ph * 6.2832f) * 0.5f) * env * v.vol;
            }
        }
    }
}
