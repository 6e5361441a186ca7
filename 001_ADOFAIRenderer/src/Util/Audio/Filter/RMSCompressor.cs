using System;

namespace ADOFAIRenderer.Util.Audio.Filter
{
    // SKELETON: to be written.
    internal class RMSCompressor : IAudioFilter
    {
        public double ThresholdDb, Ratio, AttackTime, ReleaseTime, KneeDb, RmsWindowTime, LookAheadTime;
        public void Initialize(int sampleRate, int channels) => throw new NotImplementedException();
        public double Latency => throw new NotImplementedException();
        public void ProcessBlock(Span<double> buffer) => throw new NotImplementedException();
        public void Reset() => throw new NotImplementedException();
    }
}
