using System;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio.Clip;
using ADOFAIRenderer.Util.Audio.Mixer;
using UnityEngine;

namespace ADOFAIRenderer.Util.Audio
{
    /// <summary>
    /// Answers AudioSource.GetSpectrumData while rendering: the spectrum of the song's samples just
    /// before the render time, placed and pitched as the mixer plays the song. Samples come from the
    /// clip store's chunks without waiting: a chunk that is not loaded yet reads as silence and is
    /// asked for.
    /// </summary>
    internal static class AudioSpectrumGenerator
    {
        /// <summary>
        /// The store opened here when there is no mixer to share one with.
        /// </summary>
        private static AudioClipStore _ownStore;
        private static AudioClipSource _source;
        /// <summary>
        /// Keeps the chunks around the read position loaded, as a voice's cursor does.
        /// </summary>
        private static AudioCursor _cursor;
        /// <summary>
        /// The chunk held since the last read, released when a read moves to another chunk.
        /// </summary>
        private static ChunkView _view;

        // The song's placement as the mixer's song voice has it: it starts at _start (seconds of
        // render time) and reads clip frame _anchorPosition at output sample _anchorSample, moving
        // on by _pitch frames a sample.
        private static double _start = double.NaN;
        private static double _pitch;
        private static long _anchorSample;
        private static double _anchorPosition;

        private static double[] _real = Array.Empty<double>();
        private static double[] _imaginary = Array.Empty<double>();

        /// <summary>
        /// Takes the song clip's samples from the mixer's store, or, without a mixer, from a store
        /// of its own at the clip's rate.
        /// </summary>
        public static void Initialize(AudioClip songClip, OfflineAudioMixer mixer)
        {
            Clear();
            if (!songClip) return;
            AudioClipStore store = mixer?.Store;
            if (store == null)
            {
                _ownStore = new AudioClipStore(songClip.frequency);
                _ownStore.Start();
                store = _ownStore;
            }
            _source = AudioClipResolver.GetOrAdd(store, songClip.name, songClip);
            if (_source != null) _cursor = _source.AddCursor(0, false);
        }

        /// <summary>
        /// Fills samples with the magnitude spectrum of the 2 * samples.Length song samples of the
        /// channel before the render time, weighted by the window. Bin k is at k * rate / (2 *
        /// samples.Length) Hz, and a full-scale sine peaks near 0.5. The length must be a power of
        /// two, as the engine requires.
        /// </summary>
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            Array.Clear(samples);
            var conductor = scrConductor.instance;
            if (_source == null || !conductor) return;

            int rate = _source.Frequency;
            double now = RenderManager.Instance.AudioTime;
            UpdatePlacement(conductor, now, rate);

            int size = samples.Length * 2;
            if (_real.Length < size)
            {
                _real = new double[size];
                _imaginary = new double[size];
            }
            long first = VoiceMixer.ToSample(now, rate) - size;
            if (_cursor != null) _cursor.Position = Math.Max(0, (long)Math.Floor(PositionAt(first)));

            double weights = 0;
            for (int i = 0; i < size; i++)
            {
                double weight = Weight(window, i, size);
                weights += weight;
                _real[i] = Interpolate(PositionAt(first + i), channel) * weight;
                _imaginary[i] = 0;
            }
            Transform(_real, _imaginary, size);
            for (int k = 0; k < samples.Length; k++)
                samples[k] = (float)(Math.Sqrt(_real[k] * _real[k] + _imaginary[k] * _imaginary[k]) / weights);
        }

        /// <summary>
        /// Lets go of the clip, its chunk and cursor, and the store opened here.
        /// </summary>
        public static void Clear()
        {
            if (_source != null)
            {
                _source.Release(_view);
                if (_cursor != null) _source.RemoveCursor(_cursor);
            }
            _view = default;
            _cursor = null;
            _source = null;
            _ownStore?.Dispose();
            _ownStore = null;
            _start = double.NaN;
        }

        /// <summary>
        /// Follows the mixer's song voice (OfflineAudioMixer.UpdateBGM): a new start time restarts
        /// the song there, and a new pitch carries on from the current position at the new speed.
        /// </summary>
        private static void UpdatePlacement(scrConductor conductor, double now, int rate)
        {
            double pitch = conductor.song.pitch;
            double countdown = conductor.separateCountdownTime
                ? conductor.crotchetAtStart / pitch * conductor.adjustedCountdownTicks : 0.0;
            double start = conductor.dspTimeSong + countdown - RenderManager.Instance.dspTimeBase;
            if (start != _start)
            {
                _start = start;
                _pitch = pitch;
                _anchorSample = VoiceMixer.ToSample(start, rate);
                _anchorPosition = 0;
            }
            else if (pitch != _pitch)
            {
                // A change before the start keeps the song at its first frame until then.
                long sample = Math.Max(VoiceMixer.ToSample(now, rate), _anchorSample);
                _anchorPosition = PositionAt(sample);
                _anchorSample = sample;
                _pitch = pitch;
            }
        }

        /// <summary>
        /// Clip frame (fractional) read at an output sample. A negative pitch holds the position, as
        /// in the mixer.
        /// </summary>
        private static double PositionAt(long sample)
            => _anchorPosition + (sample - _anchorSample) * Math.Max(0, _pitch);

        /// <summary>
        /// Linear interpolation between the frames around position, as the mixer reads a pitched
        /// voice. For example frames of 0.2 and 0.6 give 0.3 at 10.25.
        /// </summary>
        private static double Interpolate(double position, int channel)
        {
            if (position < 0) return 0;
            long frame = (long)position;
            double fraction = position - frame;
            double current = SampleAt(frame, channel);
            if (fraction == 0) return current;
            return current + fraction * (SampleAt(frame + 1, channel) - current);
        }

        /// <summary>
        /// One sample of the clip, 0 outside it or while its chunk is not loaded.
        /// </summary>
        private static double SampleAt(long frame, int channel)
        {
            if (frame >= _source.TotalFrames) return 0;
            if (!_view.Contains(frame))
            {
                _source.Release(_view);
                // A missing chunk is demanded by TryAcquire, and the decoder thread loads it first.
                if (!_source.TryAcquire(frame, out _view)) return 0;
            }
            return _view.GetSample(frame, channel, _view.Channels);
        }

        /// <summary>
        /// Weight of point n of size for the engine's window shapes.
        /// </summary>
        private static double Weight(FFTWindow window, int n, int size)
        {
            double angle = 2 * Math.PI * n / (size - 1);
            switch (window)
            {
                case FFTWindow.Triangle:
                    return 1 - Math.Abs(2.0 * n / (size - 1) - 1);
                case FFTWindow.Hamming:
                    return 0.54 - 0.46 * Math.Cos(angle);
                case FFTWindow.Hanning:
                    return 0.5 - 0.5 * Math.Cos(angle);
                case FFTWindow.Blackman:
                    return 0.42 - 0.5 * Math.Cos(angle) + 0.08 * Math.Cos(2 * angle);
                case FFTWindow.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(angle) + 0.14128 * Math.Cos(2 * angle)
                        - 0.01168 * Math.Cos(3 * angle);
                default:
                    return 1;
            }
        }

        /// <summary>
        /// In-place radix-2 FFT of the first size values (size a power of two).
        /// </summary>
        private static void Transform(double[] real, double[] imaginary, int size)
        {
            // Bit-reversed order first, e.g. with size 8 index 1 (001) swaps with 4 (100).
            for (int i = 1, j = 0; i < size; i++)
            {
                int bit = size >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    (real[i], real[j]) = (real[j], real[i]);
                    (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
                }
            }
            for (int length = 2; length <= size; length <<= 1)
            {
                int half = length / 2;
                double stepReal = Math.Cos(-2 * Math.PI / length);
                double stepImaginary = Math.Sin(-2 * Math.PI / length);
                for (int block = 0; block < size; block += length)
                {
                    double twiddleReal = 1, twiddleImaginary = 0;
                    for (int k = 0; k < half; k++)
                    {
                        int a = block + k, b = a + half;
                        double productReal = real[b] * twiddleReal - imaginary[b] * twiddleImaginary;
                        double productImaginary = real[b] * twiddleImaginary + imaginary[b] * twiddleReal;
                        real[b] = real[a] - productReal;
                        imaginary[b] = imaginary[a] - productImaginary;
                        real[a] += productReal;
                        imaginary[a] += productImaginary;
                        double nextReal = twiddleReal * stepReal - twiddleImaginary * stepImaginary;
                        twiddleImaginary = twiddleReal * stepImaginary + twiddleImaginary * stepReal;
                        twiddleReal = nextReal;
                    }
                }
            }
        }
    }
}
