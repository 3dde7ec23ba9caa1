// Stand-in for the game engine's audio (UnityEngine, UnityEngine.Audio): sources keep their settings and a play clock, clips keep samples; nothing sounds; see README.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : AudioResource
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Audio clip length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes interleaved samples starting at a sample frame; returns false when out of range.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            Array.Copy(data, 0, _data, start, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels, n = Math.Min(data.Length, _data.Length - start);
            Array.Copy(_data, start, data, 0, n);
            return true;
        }
    }

    /// <summary>Plays nothing but keeps a play clock on AudioSettings.dspTime, so time, timeSamples and isPlaying follow a real playback.</summary>
    public sealed class AudioSource : Behaviour
    {
        bool _playing, _paused;
        double _startDsp, _offset, _pausedPosition, _oneShotEnd;
        readonly System.Collections.Generic.Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();

        public AudioClip clip { get; set; }
        public AudioResource resource { get => clip; set => clip = value as AudioClip; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;

        static double Now => AudioSettings.dspTime;
        double Length => clip != null ? clip.length : 0.0;

        /// <summary>Playback position in seconds, or null once a non-looping clip has played out.</summary>
        double? Position()
        {
            if (!_playing) return null;
            if (_paused) return _pausedPosition;
            double p = _offset + Math.Max(0.0, Now - _startDsp) * Math.Abs(pitch);
            if (Length <= 0) return 0;
            if (loop) return p % Length;
            return p < Length ? p : null;
        }

        public bool isPlaying => isActiveAndEnabled && (Position() != null && !_paused || Now < _oneShotEnd);
        public float time
        {
            get => (float)(Position() ?? 0.0);
            set { _offset = Math.Max(0, value); _startDsp = Now; if (_paused) _pausedPosition = _offset; }
        }
        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        public void Play() => PlayScheduled(Now);
        /// <summary>
        /// The delay is read as sample frames of this clip and divided by clip.frequency, whereas
        /// Unity reads it as samples at 44100 Hz whatever the clip's rate, so the two agree only
        /// for 44100 Hz clips.
        /// </summary>
        public void Play(ulong delay) => PlayScheduled(Now + (clip != null ? (double)delay / clip.frequency : 0));
        public void PlayScheduled(double time) { if (clip == null) return; _playing = true; _paused = false; _startDsp = time; _offset = 0; }
        public void Stop() { _playing = false; _paused = false; _oneShotEnd = 0; _offset = 0; }
        public void Pause() { var p = Position(); if (p == null) return; _pausedPosition = p.Value; _paused = true; }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            _oneShotEnd = Math.Max(_oneShotEnd, Now + clip.length / Math.Max(0.01, Math.Abs(pitch)));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        /// <summary>
        /// This event is never raised here because no device changes; Unity raises it when the
        /// output device or audio configuration changes.
        /// </summary>
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>The audio clock follows the player loop's unscaled time.</summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
        /// <summary>
        /// These are fixed values here, while Unity reports the mixer's actual output rate and the
        /// DSP buffer length and count of the current configuration.
        /// </summary>
        public static int outputSampleRate => 48000;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioResource : Object { }
    public class AudioMixerGroup : Object { }
}
