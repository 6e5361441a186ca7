using System;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    /// <summary>
    /// A compressor driven by the RMS level of all channels together, so every channel gets the
    /// same gain. An infinite Ratio makes it a limiter. With a look-ahead the output is delayed by
    /// LookAheadTime, and the level also takes the peak of the delayed span, so with an instant
    /// attack no output sample goes above the threshold.
    /// </summary>
    internal class RMSCompressor : IAudioFilter
    {
        /// <summary>Level in dB (0 dB = full scale) above which the gain is reduced.</summary>
        public double ThresholdDb;
        /// <summary>Input dB over the threshold per output dB over it. PositiveInfinity limits.</summary>
        public double Ratio;
        /// <summary>Time constant in seconds of a falling gain; 0 follows at once.</summary>
        public double AttackTime;
        /// <summary>Time constant in seconds of a recovering gain; 0 follows at once.</summary>
        public double ReleaseTime;
        /// <summary>Width in dB of the soft knee centred on the threshold; 0 is a hard knee.</summary>
        public double KneeDb;
        /// <summary>Length in seconds of the RMS window.</summary>
        public double RmsWindowTime;
        /// <summary>Delay in seconds by which the gain sees the input ahead of the output.</summary>
        public double LookAheadTime;

        private int _channels;
        private double _attackCoefficient;
        private double _releaseCoefficient;

        // Mean square of each frame over the channels, for the last _window.Length frames.
        private double[] _window = Array.Empty<double>();
        private int _windowIndex;
        private double _windowSum;

        // Input frames waiting to be output, _delayFrames of them.
        private double[] _delay = Array.Empty<double>();
        private int _delayFrames;
        private int _delayIndex;

        // Frame numbers and peaks of the delayed span, falling from the front: the front is the
        // span's largest peak.
        private long[] _peakFrames = Array.Empty<long>();
        private double[] _peaks = Array.Empty<double>();
        private int _peakHead;
        private int _peakCount;
        private long _frame;

        // Smoothed gain in dB.
        private double _gainDb;

        public void Initialize(int sampleRate, int channels)
        {
            _channels = channels;
            _attackCoefficient = Coefficient(AttackTime, sampleRate);
            _releaseCoefficient = Coefficient(ReleaseTime, sampleRate);
            _window = new double[Math.Max(1, (int)Math.Round(RmsWindowTime * sampleRate))];
            _delayFrames = (int)Math.Round(LookAheadTime * sampleRate);
            _delay = new double[_delayFrames * channels];
            // The span holds the frame being output and the delayed ones after it.
            _peakFrames = new long[_delayFrames + 1];
            _peaks = new double[_delayFrames + 1];
            Reset();
        }

        public double Latency => LookAheadTime;

        public void ProcessBlock(Span<double> buffer)
        {
            int frames = buffer.Length / _channels;
            for (int frame = 0; frame < frames; frame++)
            {
                var samples = buffer.Slice(frame * _channels, _channels);
                double squares = 0;
                double peak = 0;
                foreach (double sample in samples)
                {
                    squares += sample * sample;
                    peak = Math.Max(peak, Math.Abs(sample));
                }

                _windowSum += squares / _channels - _window[_windowIndex];
                _window[_windowIndex] = squares / _channels;
                _windowIndex = (_windowIndex + 1) % _window.Length;
                // Rounding can leave the running sum slightly below zero after loud input.
                double level = Math.Sqrt(Math.Max(0, _windowSum / _window.Length));
                if (_delayFrames > 0) level = Math.Max(level, SpanPeak(peak));
                _frame++;

                double target = GainDb(20 * Math.Log10(level));
                double coefficient = target < _gainDb ? _attackCoefficient : _releaseCoefficient;
                _gainDb = target + coefficient * (_gainDb - target);
                double gain = Math.Pow(10, _gainDb / 20);

                if (_delayFrames == 0)
                {
                    for (int channel = 0; channel < _channels; channel++)
                        samples[channel] *= gain;
                    continue;
                }
                int offset = _delayIndex * _channels;
                for (int channel = 0; channel < _channels; channel++)
                {
                    double delayed = _delay[offset + channel];
                    _delay[offset + channel] = samples[channel];
                    samples[channel] = delayed * gain;
                }
                _delayIndex = (_delayIndex + 1) % _delayFrames;
            }
        }

        public void Reset()
        {
            Array.Clear(_window);
            _windowIndex = 0;
            _windowSum = 0;
            Array.Clear(_delay);
            _delayIndex = 0;
            _peakHead = 0;
            _peakCount = 0;
            _frame = 0;
            _gainDb = 0;
        }

        /// <summary>
        /// Gain in dB (0 or less) for a level in dB: none below the knee, the ratio above it, and a
        /// quadratic blend across it. For example threshold -10, ratio 2 and knee 10 give -5 dB at
        /// 0 dB and about -0.16 dB at -12.5 dB.
        /// </summary>
        private double GainDb(double levelDb)
        {
            double over = levelDb - ThresholdDb;
            // Silence gives -Infinity, which lands here.
            if (2 * over <= -KneeDb) return 0;
            double slope = 1 / Ratio - 1;
            if (2 * over < KneeDb)
            {
                double into = over + KneeDb / 2;
                return slope * into * into / (2 * KneeDb);
            }
            return slope * over;
        }

        /// <summary>
        /// Adds this frame's peak to the span and returns the span's largest peak. The span is the
        /// newest frame and the _delayFrames before it, the oldest of which is output now.
        /// </summary>
        private double SpanPeak(double peak)
        {
            int capacity = _peaks.Length;
            // The frame that has just left the span drops out first, which leaves room for this
            // one.
            if (_peakCount > 0 && _peakFrames[_peakHead] < _frame - _delayFrames)
            {
                _peakHead = (_peakHead + 1) % capacity;
                _peakCount--;
            }
            // A smaller or equal peak before a new one can never be the largest again.
            while (_peakCount > 0 && _peaks[(_peakHead + _peakCount - 1) % capacity] <= peak)
                _peakCount--;
            _peakFrames[(_peakHead + _peakCount) % capacity] = _frame;
            _peaks[(_peakHead + _peakCount) % capacity] = peak;
            _peakCount++;
            return _peaks[_peakHead];
        }

        /// <summary>
        /// Per-sample smoothing factor of a time constant, 0 for an instant response. For example
        /// 0.1 s at 48000 Hz gives exp(-1/4800), about 0.99979.
        /// </summary>
        private static double Coefficient(double time, int sampleRate)
            => time > 0 ? Math.Exp(-1 / (time * sampleRate)) : 0;
    }
}
