using System;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    /// <summary>
    /// A compressor driven by the RMS level of all channels together, so every channel gets the
    /// same gain. An infinite Ratio makes it a limiter. With a look-ahead the output is delayed by
    /// LookAheadTime, so the gain reacts to a level before it reaches the output.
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
                foreach (double sample in samples)
                    squares += sample * sample;

                _windowSum += squares / _channels - _window[_windowIndex];
                _window[_windowIndex] = squares / _channels;
                _windowIndex = (_windowIndex + 1) % _window.Length;
                // Rounding can leave the running sum slightly below zero after loud input.
                double level = Math.Sqrt(Math.Max(0, _windowSum / _window.Length));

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
        /// Per-sample smoothing factor of a time constant, 0 for an instant response. For example
        /// 0.1 s at 48000 Hz gives exp(-1/4800), about 0.99979.
        /// </summary>
        private static double Coefficient(double time, int sampleRate)
            => time > 0 ? Math.Exp(-1 / (time * sampleRate)) : 0;
    }
}
