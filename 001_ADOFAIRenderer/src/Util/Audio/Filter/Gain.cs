/*
 * Scales every sample by a gain given in decibels and keeps no state, so Initialize and Reset do
 * nothing and the latency is zero.
 */
using System;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    internal class Gain : IAudioFilter
    {
        public double Level;

        public void Initialize(int sampleRate, int channels)
        {
        }

        public double ProcessSample(double sample, int channel)
        {
            // Decibels become a linear factor here, so a Level of -1 gives 10^-0.05, about 0.891.
            return sample * Math.Pow(10, Level / 20);
        }

        public void ProcessBlock(Span<double> buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
                buffer[i] = ProcessSample(buffer[i], 0);
        }

        public void Reset()
        {
        }

        public double Latency => 0.0;
    }
}
