// Stand-in for UnityEngine's audio components (engine not available here): no sound is made; AudioSource keeps
// its settings and a play state timed by Time.time (clip length / |pitch|), AudioClip keeps real float samples.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// AudioSource keeps only numbers. Play stamps Time.time, and isPlaying, time and timeSamples
    /// are worked out from that stamp and the pitch, so volume, spatialBlend, dopplerLevel and the
    /// distances have no effect. PlayOneShot ignores volumeScale, which Unity applies to the shot's
    /// loudness, and keeps only the time each shot ends.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        float _startTime, _startOffset;
        List<KeyValuePair<AudioClip, float>> _oneShots = new List<KeyValuePair<AudioClip, float>>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        float Position => _startOffset + (Time.time - _startTime) * Math.Abs(pitch);

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                if (_playing && clip != null && (loop || Position < clip.length)) return true;
                float now = Time.time;
                _oneShots.RemoveAll(s => s.Value <= now);
                return _oneShots.Count > 0;
            }
        }

        public float time
        {
            get
            {
                if (!_playing || clip == null || clip.length <= 0f) return _playing ? 0f : _startOffset;
                float p = Position;
                return loop ? p % clip.length : Math.Min(p, clip.length);
            }
            set { _startOffset = Math.Max(0f, value); _startTime = Time.time; }
        }

        public int timeSamples
        {
            get { return clip == null ? 0 : (int)(time * clip.frequency); }
            set { time = clip == null || clip.frequency <= 0 ? 0f : value / (float)clip.frequency; }
        }

        public void Play()
        {
            // Here, Play on a disabled source just returns, whereas Unity also logs a warning.
            if (clip == null || !isActiveAndEnabled) return;
            if (_playing) _startOffset = 0f;
            _playing = true;
            _startTime = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            _startOffset = 0f;
            _oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            float p = Math.Abs(pitch);
            _oneShots.Add(new KeyValuePair<AudioClip, float>(clip, p > 0f ? Time.time + clip.length / p : float.PositiveInfinity));
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            _playing = false;
            _startOffset = 0f;
            _oneShots = new List<KeyValuePair<AudioClip, float>>();
        }

        internal override void OnAttach()
        {
            base.OnAttach();
            if (playOnAwake && clip != null) Play();
        }

        internal override void OnEnabledChanged()
        {
            base.OnEnabledChanged();
            if (!enabled) Stop();
            else if (playOnAwake && clip != null) Play();
        }
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: lengthSamples, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        // Interleaved samples; offsetSamples counts sample frames; reads and writes wrap around the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            int n = Math.Min(data.Length, _data.Length);
            for (int i = 0; i < n; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }

    /// <summary>
    /// Only two of Unity's AudioType values are defined.
    /// </summary>
    public enum AudioType { UNKNOWN = 0, MPEG = 13 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
