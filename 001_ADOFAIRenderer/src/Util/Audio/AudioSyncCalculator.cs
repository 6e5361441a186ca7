namespace ADOFAIRenderer.Util.Audio
{
    /// <summary>
    /// Splits the audio into video frames without drift: frame n ends at sample floor((n+1) *
    /// rate / fps), counted exactly. 48000 Hz at 60 fps gives 800 a frame; 44100 Hz at 144 fps gives
    /// 306, 306, 306, 307, ... The NTSC rates (30000/1001 and the like) are taken as exact fractions.
    /// </summary>
    internal sealed class AudioSyncCalculator
    {
        private readonly long _rateTimesDen;
        private readonly long _fpsNum;
        private long _frame;
        private long _samplesSoFar;

        public AudioSyncCalculator(int sampleRate, double videoFps)
        {
            // The frame rate as a fraction: den 1001 when fps * 1001 is whole (the NTSC and integer
            // rates), else 1000 (millihertz).
            long den = System.Math.Abs(videoFps * 1001 - System.Math.Round(videoFps * 1001)) < 1e-6 ? 1001 : 1000;
            _fpsNum = (long)System.Math.Round(videoFps * den);
            _rateTimesDen = (long)sampleRate * den;
        }

        /// <summary>The number of samples (per channel) in the next video frame.</summary>
        public int GetNextFrameSamples()
        {
            _frame++;
            long end = _frame * _rateTimesDen / _fpsNum;
            int count = (int)(end - _samplesSoFar);
            _samplesSoFar = end;
            return count;
        }
    }
}
