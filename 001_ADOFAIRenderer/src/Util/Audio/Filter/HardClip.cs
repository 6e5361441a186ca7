/*
 * Clamps each sample into the range from -Threshold to Threshold, with no state and no latency.
 */
using System;
using System.Runtime.CompilerServices;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    internal class HardClip : IAudioFilter
    {
        public double Threshold = 1.0;

        public void Initialize(int sampleRate, int channels)
        {
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public double ProcessSample(double sample, int channel)
        {
            // With the default Threshold of 1.0, 1.3 becomes 1.0, -2.5 becomes -1.0 and 0.4 passes
            // through unchanged.
            if (sample > Threshold) return Threshold;
            if (sample < -Threshold) return -Threshold;
            return sample;
        }

        public void ProcessBlock(Span<double> buffer)
        {
            // Channel 0 is passed for every interleaved value, because the clamp does not use the
            // channel.
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = ProcessSample(buffer[i], 0);
        }

        public void Reset()
        {
        }

        public double Latency => 0.0;
    }
}
