using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sound of the cosmetic sky events (CosmeticEvents), synthesized in OnAudioFilterRead:
/// a continuous buzz (drones, cameraman, centipede) and rumble (convoy, cruiser), each set every
/// frame by the loudest event with its stereo pan, plus one-shot meteor booms and zaps.
/// Pan is -1 (left) .. 1 (right).
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class CosmeticAudio : MonoBehaviour
{
    /// <summary>Master volume, written by CosmeticEvents every frame.</summary>
    [Range(0f, 1f)] public float volume = 0.5f;

    /// <summary>A one-shot: a zap (f0 to f1 Hz) or a boom (body = share of the low thump).</summary>
    class Shot
    {
        public bool boom;
        public float f0, f1, dur, vol, pan, body;
        public float t, ph, lp, lp2;
    }

    readonly List<Shot> _pending = new List<Shot>();   // main -> audio thread, under lock
    readonly List<Shot> _active = new List<Shot>();    // audio thread only
    // targets from the main thread, followed smoothly by the audio thread
    volatile float _tBuzzV, _tBuzzF = 160f, _tBuzzP, _tRumbleV, _tRumbleP;
    volatile bool _paused, _silenceReq;
    float _buzzV, _buzzF = 160f, _buzzP, _rumbleV, _rumbleP;
    float _bzPh1, _bzPh2, _bzLp, _rmLp1, _rmLp2;
    uint _rng = 0x6C8E9CF5u;
    int _sr;

    void Start()
    {
        _sr = AudioSettings.outputSampleRate;
        AudioSource src = GetComponent<AudioSource>();
        src.spatialBlend = 0f;
        src.playOnAwake = true;
        src.loop = true;
        if (!src.isPlaying) src.Play();
    }

    void Update() { _paused = AudioListener.pause || Time.timeScale == 0f; }

    public void SetBuzz(float volume, float freq, float pan)
    {
        _tBuzzV = Mathf.Max(0f, volume);
        _tBuzzF = Mathf.Max(freq, 1f);
        _tBuzzP = Mathf.Clamp(pan, -1f, 1f);
    }

    public void SetRumble(float volume, float pan)
    {
        _tRumbleV = Mathf.Max(0f, volume);
        _tRumbleP = Mathf.Clamp(pan, -1f, 1f);
    }

    /// <summary>Meteor impact: dur s of low-passed noise over a falling thump.</summary>
    public void Boom(float dur, float volume, float pan, float body)
        => Add(new Shot { boom = true, f0 = 70f, f1 = 30f, dur = dur, vol = volume, pan = pan, body = Mathf.Clamp01(body) });

    /// <summary>Sweep from f0 to f1 Hz over dur s.</summary>
    public void Zap(float f0, float f1, float dur, float volume, float pan)
        => Add(new Shot { f0 = Mathf.Max(f0, 1f), f1 = Mathf.Max(f1, 1f), dur = dur, vol = volume, pan = pan });

    /// <summary>Stops everything at once: the continuous sounds and the one-shots.</summary>
    public void Silence()
    {
        _tBuzzV = 0f;
        _tRumbleV = 0f;
        lock (_pending) _pending.Clear();
        _silenceReq = true;
    }

    void Add(Shot s)
    {
        if (s.vol <= 0f || s.dur <= 0f) return;
        s.pan = Mathf.Clamp(s.pan, -1f, 1f);
        lock (_pending) _pending.Add(s);
    }

    void OnAudioFilterRead(float[] data, int channels)
    {
        int sr = _sr > 0 ? _sr : 48000;
        float dt = 1f / sr;
        if (_silenceReq)
        {
            _silenceReq = false;
            _active.Clear();
            _buzzV = 0f;
            _rumbleV = 0f;
        }
        lock (_pending)
        {
            _active.AddRange(_pending);
            _pending.Clear();
        }
        bool paused = _paused;
        float tBzV = paused ? 0f : _tBuzzV, tRmV = paused ? 0f : _tRumbleV;
        float tBzF = _tBuzzF, tBzP = _tBuzzP, tRmP = _tRumbleP;
        if (_active.Count == 0 && _buzzV < 0.0004f && _rumbleV < 0.0004f && tBzV <= 0f && tRmV <= 0f) return;
        float gain = volume * GameSettings.sfxVolume;

        for (int i = 0; i < data.Length; i += channels)
        {
            _rng = _rng * 1664525u + 1013904223u;
            float noise = ((_rng >> 9) & 0xFFFFu) / 32768f - 1f;
            float l = 0f, r = 0f;

            // Smoothing per sample: about 1000 samples for volume and pan, 2000 for pitch.
            _buzzV += (tBzV - _buzzV) * 0.001f;
            _buzzF += (tBzF - _buzzF) * 0.0005f;
            _buzzP += (tBzP - _buzzP) * 0.001f;
            _rumbleV += (tRmV - _rumbleV) * 0.001f;
            _rumbleP += (tRmP - _rumbleP) * 0.001f;

            if (_buzzV > 0.0004f)
            {
                // Two saws a hair apart beat slowly: the drone of small motors. Softened a little.
                _bzPh1 += _buzzF * dt; if (_bzPh1 >= 1f) _bzPh1 -= 1f;
                _bzPh2 += _buzzF * 1.012f * dt; if (_bzPh2 >= 1f) _bzPh2 -= 1f;
                float saw = 1f - _bzPh1 - _bzPh2;
                _bzLp += (saw - _bzLp) * 0.25f;
                Pan(_bzLp * 0.3f * _buzzV, _buzzP, ref l, ref r);
            }
            if (_rumbleV > 0.0004f)
            {
                // Deep noise through two low-passes: the rumble of heavy engines.
                _rmLp1 += (noise - _rmLp1) * 0.012f;
                _rmLp2 += (_rmLp1 - _rmLp2) * 0.012f;
                Pan(_rmLp2 * 5f * _rumbleV, _rumbleP, ref l, ref r);
            }
            for (int k = 0; k < _active.Count; k++)
            {
                var s = _active[k];
                if (s.t >= s.dur) continue;
                float x = s.t / s.dur;
                s.t += dt;
                float f = s.f0 * Mathf.Pow(s.f1 / s.f0, x);
                s.ph += f * dt; if (s.ph >= 1f) s.ph -= 1f;
                float v;
                if (s.boom)
                {
                    float env = (1f - x) * (1f - x) * Mathf.Min(1f, s.t / 0.005f);
                    float c = 0.01f + 0.08f * (1f - x);
                    s.lp += (noise - s.lp) * c;
                    s.lp2 += (s.lp - s.lp2) * c;
                    v = (s.lp2 * 3f * (1f - s.body) + Mathf.Sin(s.ph * 6.2832f) * s.body) * env * s.vol;
                }
                else
                {
                    float env = (1f - x) * Mathf.Min(1f, s.t / 0.002f);
                    v = Mathf.Sin(s.ph * 6.2832f) * env * s.vol;
                }
                Pan(v, s.pan, ref l, ref r);
            }

            l *= gain;
            r *= gain;
            if (channels >= 2)
            {
                data[i] += l;
                data[i + 1] += r;
                for (int c = 2; c < channels; c++) data[i + c] += (l + r) * 0.5f;
            }
            else
            {
                data[i] += (l + r) * 0.5f;
            }
        }
        for (int k = _active.Count - 1; k >= 0; k--)
            if (_active[k].t >= _active[k].dur) _active.RemoveAt(k);
    }

    static void Pan(float s, float pan, ref float l, ref float r)
    {
        // Equal power: l² + r² stays constant as a source crosses the centre.
        float p = pan * 0.5f + 0.5f;
        l += s * Mathf.Sqrt(1f - p);
        r += s * Mathf.Sqrt(p);
    }
}
