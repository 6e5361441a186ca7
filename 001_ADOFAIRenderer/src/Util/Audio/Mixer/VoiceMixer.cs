/*
 * Schedules voices and adds them into an interleaved output buffer, counting time in output
 * samples. Play and Enqueue append commands to a list under a lock. Mix swaps that list out,
 * starts the new voices and queues their changes, then walks each voice through the block,
 * splitting it at the samples where pending changes fall due. Each segment reads clip frames from
 * chunk views acquired from the AudioClipStore and interpolates linearly between neighbouring
 * frames, scaled by the voice volume. A voice that ends, fails to load or runs past its clip is
 * released, returning its view and cursor to its source, and is removed from the list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ADOFAIRenderer.Util.Audio.Clip;

namespace ADOFAIRenderer.Util.Audio.Mixer
{
    internal sealed class VoiceMixer : IDisposable
    {
        private enum CommandKind
        {
            Play,
            Change,
        }

        /// <summary>
        /// A Play command carries a default Change that is never read.
        /// </summary>
        private readonly struct Command
        {
            public readonly CommandKind Kind;
            public readonly Voice Voice;
            public readonly Voice.Change Change;

            public Command(CommandKind kind, Voice voice, Voice.Change change)
            {
                Kind = kind;
                Voice = voice;
                Change = change;
            }
        }

        private readonly AudioClipStore _store;
        private readonly CancellationToken _cancellationToken;

        private bool _disposed;
        private readonly object _commandLock = new object();
        /// <summary>
        /// The two lists are swapped under the lock, so callers block only for the swap and not
        /// while commands are applied.
        /// </summary>
        private List<Command> _commands = new List<Command>();
        private List<Command> _takenCommands = new List<Command>();
        private readonly List<Voice> _voices = new List<Voice>();

        /// <summary>
        /// Floors the product, so 1.00001 s at 48000 Hz gives 48000 and -0.00001 s gives -1.
        /// </summary>
        public static long ToSample(double seconds, int rate) => (long)System.Math.Floor(seconds * rate);

        public VoiceMixer(AudioClipStore store, int outputChannels, CancellationToken cancellationToken = default)
        {
            if (outputChannels < 1) throw new ArgumentOutOfRangeException(nameof(outputChannels));
            _store = store;
            OutputRate = store.OutputRate;
            OutputChannels = outputChannels;
            _cancellationToken = cancellationToken;
        }

        public int OutputRate { get; }
        public int OutputChannels { get; }
        public int ActiveVoiceCount => _voices.Count;

        /// <summary>
        /// The voice starts at the later of startTime and time, so a voice scheduled in the past
        /// starts at time; it joins the mix only on the next Mix call.
        /// </summary>
        public Voice Play(AudioClipSource source, string name, double startTime, double volume, double pitch, bool loop, double time)
        {
            var voice = new Voice(this, source, name)
            {
                StartSample = System.Math.Max(ToSample(startTime, OutputRate), ToSample(time, OutputRate)),
                Volume = volume,
                Pitch = System.Math.Max(0, pitch),
                Loop = loop,
                Period = source != null ? source.Duration * OutputRate : 0,
            };
            // Anchoring at the start sample with position 0 makes the clip begin at its first
            // frame.
            voice.AnchorSample = voice.StartSample;

            lock (_commandLock)
                _commands.Add(new Command(CommandKind.Play, voice, default));
            return voice;
        }

        internal void Enqueue(Voice voice, Voice.ChangeKind kind, double time, double value)
        {
            // The time is converted to a sample here, when the change is queued rather than when
            // it is applied.
            var change = new Voice.Change(kind, ToSample(time, OutputRate), value);
            lock (_commandLock)
                _commands.Add(new Command(CommandKind.Change, voice, change));
        }

        // destination is OWNED and INITIALIZED by the caller, the mixer only adds into it.
        public void Mix(long firstSample, Span<double> destination)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(VoiceMixer));
            // A trailing partial frame is ignored, so 1025 values in stereo give 512 frames.
            int frames = destination.Length / OutputChannels;
            long lastSample = firstSample + frames;

            TakeCommands();

            // Walking backward lets RemoveAt drop a finished voice without skipping the next one.
            for (int index = _voices.Count - 1; index >= 0; index--)
            {
                var voice = _voices[index];
                long cursor = firstSample;
                // Each pass either applies one due change and loops without moving the cursor, or
                // mixes up to the next change or to the end of the block.
                while (!voice.Finished)
                {
                    long nextChange = lastSample;
                    if (voice.Pending.Count > 0)
                    {
                        var next = voice.Pending.Peek();
                        // A change stamped before the cursor, such as one queued for an earlier
                        // block, takes effect at the cursor.
                        if (next.Sample <= cursor)
                        {
                            voice.Apply(voice.Pending.Dequeue(), cursor, OutputRate);
                            continue;
                        }
                        nextChange = System.Math.Min(nextChange, next.Sample);
                    }

                    // The slice starts at the cursor's frame, so a firstSample of 1000, a cursor
                    // of 1200 and two channels give an offset of 400 values.
                    if (nextChange > cursor) MixSegment(voice, cursor, nextChange, destination.Slice((int)(cursor - firstSample) * OutputChannels));
                    cursor = nextChange;
                    if (cursor >= lastSample) break;
                }

                // A voice whose EndSample falls within this block is finished after it, even when
                // its segments stopped short.
                if (!voice.Finished && lastSample >= voice.EndSample) voice.Finished = true;
                if (voice.Finished)
                {
                    ReleaseVoice(voice);
                    _voices.RemoveAt(index);
                }
            }
        }

        private void TakeCommands()
        {
            lock (_commandLock)
            {
                var swap = _takenCommands;
                var toMix = _commands;
                _commands = swap;
                _takenCommands = toMix;
            }
            // A new voice gets a cursor at clip frame 0 only when its source exists and has not
            // failed, and changes for voices that have already finished are dropped.
            foreach (Command command in _takenCommands)
            {
                Voice voice = command.Voice;
                if (command.Kind == CommandKind.Play)
                {
                    AudioClipSource source = voice.Source;
                    if (source != null && !source.IsFailed) voice.Cursor = source.AddCursor(0, voice.Loop);
                    _voices.Add(voice);
                    continue;
                }
                if (!voice.Finished) voice.Pending.Enqueue(command.Change);
            }
            _takenCommands.Clear();
        }

        private void MixSegment(Voice voice, long from, long to, Span<double> destination)
        {
            // Only the part of from..to that lies inside StartSample..EndSample is mixed, and
            // destination begins at from.
            long start = System.Math.Max(from, voice.StartSample);
            long end = System.Math.Min(to, voice.EndSample);
            if (start >= end) return;

            AudioClipSource source = voice.Source;
            // A missing or failed source ends the voice on its first audible segment.
            if (source == null || source.IsFailed)
            {
                voice.Finished = true;
                return;
            }

            long totalFrames = source.TotalFrames;
            // A silent voice reads no samples, but unless it loops it still ends once its
            // unwrapped position at the last sample passes the clip.
            if (voice.Volume == 0)
            {
                if (!voice.Loop && voice.PositionAt(end - 1) >= totalFrames) voice.Finished = true;
                return;
            }

            int channels = OutputChannels;
            double volume = voice.Volume;
            // This skips the frames before StartSample when the segment begins early.
            int offset = (int)(start - from) * channels;
            UpdateCursor(voice, (long)voice.WrappedPositionAt(start));

            for (long sample = start; sample < end; sample++)
            {
                double position = voice.WrappedPositionAt(sample);
                // Period comes from Duration while this check uses TotalFrames, so a wrapped
                // position can still reach totalFrames, and a looping voice then holds the last
                // frame.
                if (position >= totalFrames)
                {
                    if (!voice.Loop) { voice.Finished = true; return; }
                    position = totalFrames - 1;
                }

                // A position of 10.25 gives frame 10 and fraction 0.25, so the output is s10 +
                // 0.25 × (s11 − s10).
                long frame = (long)position;
                double fraction = position - frame;
                // When no view can be acquired, the voice is marked finished and the rest of the
                // segment stays silent.
                if (!EnsureView(voice, frame)) return;
                ChunkView view = voice.View;

                // A whole-frame position, as with pitch 1 and a whole-number anchor, needs no
                // neighbouring frame.
                if (fraction == 0)
                {
                    for (int channel = 0; channel < channels; channel++)
                        destination[offset + channel] += view.GetSample(frame, channel, channels) * volume;
                }
                else
                {
                    long next = frame + 1;
                    bool viewHasNext = view.Contains(next);
                    for (int channel = 0; channel < channels; channel++)
                    {
                        double current = view.GetSample(frame, channel, channels);
                        double following = viewHasNext ? view.GetSample(next, channel, channels) : ReadOutside(voice, next, channel);
                        destination[offset + channel] += (current + fraction * (following - current)) * volume;
                    }
                }
                offset += channels;
            }
        }

        // Reached only for the last frame of the cached view, whose interpolation partner lies in the
        // next chunk or past the clip end.
        private double ReadOutside(Voice voice, long frame, int channel)
        {
            // Past the clip end, a one-shot voice interpolates toward silence and a looping one
            // toward frame 0. The neighbour's view is acquired and released within this call.
            AudioClipSource source = voice.Source;
            if (frame >= source.TotalFrames)
            {
                if (!voice.Loop) return 0;
                frame = 0;
            }
            ChunkView view = _store.Acquire(source, frame, _cancellationToken);
            if (!view.IsValid) return 0;
            try
            {
                return view.GetSample(frame, channel, OutputChannels);
            }
            finally
            {
                source.Release(view);
            }
        }

        /// <summary>
        /// Keeps the cached view while it covers the frame. Otherwise it releases that view, moves
        /// the cursor and acquires the view holding the frame, ending the voice when no valid view
        /// comes back.
        /// </summary>
        private bool EnsureView(Voice voice, long frame)
        {
            if (voice.View.IsValid && voice.View.Contains(frame)) return true;
            AudioClipSource source = voice.Source;
            if (voice.View.IsValid)
            {
                source.Release(voice.View);
                voice.View = default;
            }
            UpdateCursor(voice, frame);
            voice.View = _store.Acquire(source, frame, _cancellationToken);
            if (voice.View.IsValid) return true;
            voice.Finished = true;
            return false;
        }

        /// <summary>
        /// Cursor is null when the source was missing or had failed at play, and its fields are
        /// written only when they differ.
        /// </summary>
        private static void UpdateCursor(Voice voice, long frame)
        {
            AudioCursor cursor = voice.Cursor;
            if (cursor == null) return;
            if (cursor.Loop != voice.Loop) cursor.Loop = voice.Loop;
            if (cursor.Position != frame) cursor.Position = frame;
        }

        /// <summary>
        /// Returns the view and cursor to the source and drops queued changes; a voice with no
        /// source holds neither.
        /// </summary>
        private static void ReleaseVoice(Voice voice)
        {
            AudioClipSource source = voice.Source;
            if (source == null) return;
            if (voice.View.IsValid)
            {
                source.Release(voice.View);
                voice.View = default;
            }
            if (voice.Cursor != null)
            {
                source.RemoveCursor(voice.Cursor);
                voice.Cursor = null;
            }
            voice.Pending.Clear();
        }

        /// <summary>
        /// Repeat calls do nothing, and queued commands are dropped, so voices from pending Play
        /// commands never get a cursor.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            foreach (Voice voice in _voices) ReleaseVoice(voice);
            _voices.Clear();
            lock (_commandLock) _commands.Clear();
        }
    }
}
