namespace ADOFAIRenderer.Util.Audio.Clip {
    // Wraps a mono reader so that every inner sample takes two outer frames:
    // outer frame 2N holds inner sample N and outer frame 2N+1 is silence.
    // Seeks map outer frame F to inner frame ceil(F / 2).
    internal sealed class MP3MonoLayoutReader : IPCMReader {
        private readonly IPCMReader _inner;
        /// <summary>
        /// Holds each mono sample pulled from the inner reader; it only grows, to the largest inner
        /// request so far.
        /// </summary>
        private float[] _innerBuffer = System.Array.Empty<float>();

        public MP3MonoLayoutReader(IPCMReader inner) {
            if (inner.Channels != 1)
                throw new System.ArgumentException(
                    "Inner reader must be mono.", nameof(inner));
            _inner = inner;
            // Outer position is twice the inner one, so a fresh wrapper starts on an even frame
            // that lines up with an inner sample.
            Position = inner.Position * 2L;
        }

        public int Channels   => 1;
        public int SampleRate => _inner.SampleRate;
        public long TotalFrames => _inner.TotalFrames * 2L;
        public bool IsForwardOnly => _inner.IsForwardOnly;
        public long Position { get; private set; }

        public void Seek(long frame) {
            // Inner target is ceil(frame / 2): an odd outer frame is a
            // silent slot, so the next inner sample belongs to frame + 1.
            long innerTarget = (frame + 1L) / 2L;
            // Example: seeking to odd frame 5 puts the inner reader at 3, the sample for frame 6.
            // Frame 5 itself comes out of Read as silence.
            _inner.Seek(innerTarget);
            Position = frame;
        }

        // Fills outer frames by walking the inner reader: alternating between
        // odd-phase frames (silence) and even-phase frames (pulled from inner).
        public int Read(float[] buffer, int frameCount) {
            long remaining = TotalFrames - Position;
            int want = (int)System.Math.Min(frameCount, remaining);
            int produced = 0;

            while (produced < want) {
                if ((Position & 1L) == 1L) {
                    // Odd frame: silence, no inner read needed.
                    buffer[produced++] = 0f;
                    Position++;
                    continue;
                }
                // Even frame: need one inner mono sample.
                int innerNeed = (want - produced + 1) / 2;
                if (_innerBuffer.Length < innerNeed)
                    _innerBuffer = new float[innerNeed];
                int innerRead = _inner.Read(_innerBuffer, innerNeed);
                // Inner reader exhausted: return the short count produced so far.
                if (innerRead == 0) break;
                for (int i = 0; i < innerRead && produced < want; i++) {
                    buffer[produced++] = _innerBuffer[i];
                    Position++;
                    // Stops before the silent slot when the buffer is full, leaving Position odd.
                    // The next Read then starts with that silence.
                    if (produced >= want) break;
                    buffer[produced++] = 0f;
                    Position++;
                }
            }
            return produced;
        }

        public void Dispose() => _inner.Dispose();
    }
}
