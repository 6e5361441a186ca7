using System;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    /// <summary>A stage of the mixer's output chain, working on interleaved samples.</summary>
    internal interface IAudioFilter
    {
        void Initialize(int sampleRate, int channels);
        /// <summary>How far the output lags the input, in seconds.</summary>
        double Latency { get; }
        void ProcessBlock(Span<double> buffer);
        void Reset();
    }
}
