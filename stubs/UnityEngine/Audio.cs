// Stand-in for the engine's audio: AudioSettings.dspTime advancing with the frames, AudioClip
// holding PCM samples, and AudioSource keeping its play state on the DSP clock without any sound
// output (so its spectrum is silence).
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    public static class AudioSettings
    {
        private static double _dspTime;

        /// <summary>
        /// The clock moves only when the frame loop calls Advance, by one frame's unscaled step.
        /// Unity's DSP clock instead runs with the audio output.
        /// </summary>
        public static double dspTime => _dspTime;
        public static int outputSampleRate { get; set; } = 48000;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;

        internal static void Advance(double seconds) => _dspTime += seconds;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; set; } = AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        public bool preloadAudioData { get; set; } = true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                channels = channels,
                frequency = frequency,
                samples = lengthSamples,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                _data = new float[(long)lengthSamples * channels],
            };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public bool UnloadAudioData()
        {
            loadState = AudioDataLoadState.Unloaded;
            return true;
        }

        /// <summary>Copies interleaved samples starting at a sample frame; a streamed clip has none to give.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            // Reads stop at the clip's end and leave the rest of the array untouched, while Unity
            // wraps around and reads the remaining samples from the start of the clip.
            if (loadType == AudioClipLoadType.Streaming || loadState != AudioDataLoadState.Loaded) return false;
            long start = (long)offsetSamples * channels;
            int n = (int)Math.Max(0, Math.Min(data.Length, _data.Length - start));
            Array.Copy(_data, start, data, 0, n);
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            long start = (long)offsetSamples * channels;
            int n = (int)Math.Max(0, Math.Min(data.Length, _data.Length - start));
            Array.Copy(data, 0, _data, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private double _startDsp, _endDsp = double.MaxValue, _startOffset;
        private float _pausedAt = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private double Elapsed => Math.Max(0, AudioSettings.dspTime - _startDsp) * pitch + _startOffset;

        public bool isPlaying =>
            _playing && _pausedAt < 0 && clip != null && AudioSettings.dspTime < _endDsp && (loop || Elapsed < clip.length);

        /// <summary>The playback position in seconds, read from the DSP clock.</summary>
        public float time
        {
            get
            {
                if (clip == null || !_playing) return 0f;
                if (_pausedAt >= 0) return _pausedAt;
                var t = Elapsed;
                return (float)(loop && clip.length > 0 ? t % clip.length : Math.Min(t, clip.length));
            }
            set
            {
                _startOffset = value;
                _startDsp = AudioSettings.dspTime;
            }
        }

        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set => time = clip == null ? 0 : (float)value / clip.frequency;
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            _playing = true;
            _pausedAt = -1f;
            _startDsp = time;
            _startOffset = 0;
            _endDsp = double.MaxValue;
        }

        public void SetScheduledStartTime(double time) => _startDsp = time;
        public void SetScheduledEndTime(double time) => _endDsp = time;

        public void Stop()
        {
            _playing = false;
            _pausedAt = -1f;
        }

        public void Pause()
        {
            if (_playing && _pausedAt < 0) _pausedAt = time;
        }

        public void UnPause()
        {
            if (_pausedAt < 0) return;
            time = _pausedAt;
            _pausedAt = -1f;
        }

        /// <summary>Nothing is output, so the spectrum of what is heard is silence.</summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
