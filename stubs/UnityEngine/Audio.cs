// Stand-in for the Unity engine API: audio sources, clips, listener and the DSP clock.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2 }

    /// <summary>Output settings and the DSP clock (advanced by Engine.Step).</summary>
    public static class AudioSettings
    {
        internal static double _dsp;

        public static double dspTime => _dsp;
        public static int outputSampleRate => 48000;
    }

    /// <summary>The listener; pause halts every source that does not ignore it.</summary>
    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    /// <summary>Sound data: length in samples at a frequency; the samples themselves are silent.</summary>
    public sealed class AudioClip : Object
    {
        int _frequency, _samples, _loadFrame = -1;

        AudioClip() { }

        /// <summary>Stand-in only: a silent clip of that length.</summary>
        public static AudioClip Blank(string name, float seconds, int frequency = 48000) =>
            new AudioClip { _name = name, _frequency = frequency, _samples = (int)Math.Round(seconds * frequency) };

        public int frequency => _frequency;
        public int samples => _samples;
        public float length => (float)_samples / _frequency;

        /// <summary>Unloaded until LoadAudioData, Loading in that frame, Loaded from the next one.</summary>
        public AudioDataLoadState loadState =>
            _loadFrame < 0 ? AudioDataLoadState.Unloaded : Time.frameCount > _loadFrame ? AudioDataLoadState.Loaded : AudioDataLoadState.Loading;

        public bool LoadAudioData()
        {
            if (_loadFrame < 0) _loadFrame = Time.frameCount;
            return true;
        }
    }

    /// <summary>
    /// Plays a clip: while playing, Engine.Step runs OnAudioFilterRead on its GameObject and moves timeSamples
    /// on by the frame's time in clip samples (stopping at the end unless loop).
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        double _pos, _startAt;
        bool _playing, _scheduled;

        /// <summary>A different clip stops the source and rewinds it.</summary>
        public AudioClip clip
        {
            get => _clip;
            set
            {
                if (ReferenceEquals(value, _clip)) return;
                _clip = value;
                Stop();
            }
        }

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying => _playing;
        public int timeSamples { get => (int)_pos; set => _pos = value; }

        /// <summary>Plays from timeSamples; restarts from 0 if already playing.</summary>
        public void Play()
        {
            if (_playing) _pos = 0;
            _playing = true;
            _scheduled = false;
        }

        /// <summary>Starts playing when AudioSettings.dspTime reaches time.</summary>
        public void PlayScheduled(double time)
        {
            _playing = false;
            _scheduled = true;
            _startAt = time;
        }

        public void Stop()
        {
            _playing = _scheduled = false;
            _pos = 0;
        }

        /// <summary>Stops playing and keeps the position.</summary>
        public void Pause() { _playing = _scheduled = false; }

        /// <summary>One frame of dt seconds: a scheduled start due by now begins (playing the part of the frame
        /// after its start time), the GameObject's filters fill buf, the cursor moves on.</summary>
        internal bool Render(float[] buf, float dt)
        {
            double part = dt;
            if (_scheduled && AudioSettings.dspTime >= _startAt)
            {
                _scheduled = false;
                _playing = true;
                part = Math.Min(AudioSettings.dspTime - _startAt, dt);
            }
            if (!_playing) return false;
            Array.Clear(buf);
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                if (mb._live) Engine.Send(mb, "OnAudioFilterRead", buf, 2);
            if (_clip != null)
            {
                _pos += part * _clip.frequency;
                if (_pos >= _clip.samples)
                {
                    if (loop && _clip.samples > 0) _pos %= _clip.samples;
                    else Stop();
                }
            }
            return true;
        }
    }
}
