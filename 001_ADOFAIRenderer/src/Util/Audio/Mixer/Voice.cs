/*
 * Holds the playback state of one clip instance in output samples: start and end sample, volume,
 * pitch, loop flag, and a position that grows linearly from an anchor. The public setters change
 * nothing directly. Each one hands a timestamped change to the owning VoiceMixer, which later
 * moves it into Pending and calls Apply when mixing reaches its sample. Pitch and loop changes
 * re-anchor first, so the position stays continuous across the change.
 */
using System.Collections.Generic;
using System.Threading;
using ADOFAIRenderer.Util.Audio.Clip;

namespace ADOFAIRenderer.Util.Audio.Mixer
{
    internal sealed class Voice
    {
        internal enum ChangeKind
        {
            Pitch,
            Volume,
            Loop,
            Position,
            EndTime,
            Stop,
        }

        internal readonly struct Change
        {
            public readonly ChangeKind Kind;
            /// <summary>
            /// Output sample at which the change is due, which is the floor of the scheduled time
            /// in seconds times the output rate.
            /// </summary>
            public readonly long Sample;
            public readonly double Value;

            public Change(ChangeKind kind, long sample, double value)
            {
                Kind = kind;
                Sample = sample;
                Value = value;
            }
        }

        private readonly VoiceMixer _mixer;

        internal long StartSample;
        internal long AnchorSample;
        internal double AnchorPosition;
        internal double Pitch;
        internal double Volume;
        internal bool Loop;
        /// <summary>
        /// Set on the mixing thread, while other threads read it through IsFinished with a volatile
        /// read.
        /// </summary>
        internal bool Finished;
        /// <summary>
        /// Clip length in output samples; zero turns wrapping off even when Loop is set.
        /// </summary>
        internal double Period;

        internal AudioCursor Cursor;
        internal ChunkView View;

        public bool IsFinished => Volatile.Read(ref Finished);

        /// <summary>
        /// Changes leave in the order they were queued, and the mixer applies the head once its
        /// Sample is at or before the mixer's cursor.
        /// </summary>
        internal readonly Queue<Change> Pending = new Queue<Change>();
        /// <summary>
        /// long.MaxValue means the voice has no end until an EndTime or Stop change lowers it.
        /// </summary>
        internal long EndSample = long.MaxValue;

        internal Voice(VoiceMixer mixer, AudioClipSource source, string name)
        {
            _mixer = mixer;
            Source = source;
            Name = name;
        }

        public AudioClipSource Source { get; }
        public string Name { get; }

        /// <summary>
        /// A negative pitch is clamped to 0, which holds the position still.
        /// </summary>
        public void SetPitch(double pitch, double time) => _mixer.Enqueue(this, ChangeKind.Pitch, time, System.Math.Max(0, pitch));
        public void SetVolume(double volume, double time) => _mixer.Enqueue(this, ChangeKind.Volume, time, volume);
        public void SetLoop(bool loop, double time) => _mixer.Enqueue(this, ChangeKind.Loop, time, loop ? 1 : 0);
        /// <summary>
        /// The value is in clip seconds and becomes output samples only when Apply runs.
        /// </summary>
        public void SetPosition(double clipSeconds, double time) => _mixer.Enqueue(this, ChangeKind.Position, time, System.Math.Max(0, clipSeconds));
        public void SetEndTime(double endTime, double time) => _mixer.Enqueue(this, ChangeKind.EndTime, time, endTime);
        public void Stop(double time) => _mixer.Enqueue(this, ChangeKind.Stop, time, 0);

        // position(t) = anchorPosition + (t - anchorSample) * pitch, in OUTPUT samples. Callers wrap for looping clips.
        internal double PositionAt(long sample) => AnchorPosition + (sample - AnchorSample) * Pitch;

        internal double WrappedPositionAt(long sample)
        {
            double position = PositionAt(sample);
            // Only a looping voice with a known Period wraps; a Period of 1000 and a raw position
            // of 2350 give 350.
            if (Loop && Period > 0 && position >= Period) position %= Period;
            return position;
        }

        // Pitch/Loop change the position rate, so each one first re-anchors at the current sample.
        internal void Apply(in Change change, long sample, int outputRate)
        {
            // A change that falls due before the voice starts takes effect at StartSample, so the
            // anchor never lies before the start.
            long at = System.Math.Max(sample, StartSample);
            switch (change.Kind)
            {
                case ChangeKind.Pitch:
                    Reanchor(at);
                    Pitch = change.Value;
                    break;
                case ChangeKind.Volume:
                    Volume = change.Value;
                    break;
                case ChangeKind.Loop:
                    Reanchor(at);
                    Loop = change.Value != 0;
                    break;
                case ChangeKind.Position:
                    AnchorSample = at;
                    // Seconds become output samples here, so 1.5 s at 48000 Hz gives an anchor
                    // position of 72000.
                    AnchorPosition = change.Value * outputRate;
                    break;
                case ChangeKind.EndTime:
                    EndSample = VoiceMixer.ToSample(change.Value, outputRate);
                    break;
                case ChangeKind.Stop:
                    // The earlier of the current end and the stop sample wins, so a Stop never
                    // extends a voice.
                    EndSample = System.Math.Min(EndSample, sample);
                    break;
            }
        }

        private void Reanchor(long sample)
        {
            // The wrapped position is kept, so the new rate continues from the point in the clip
            // that the old rate had reached.
            AnchorPosition = WrappedPositionAt(sample);
            AnchorSample = sample;
        }
    }
}
