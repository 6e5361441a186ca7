/*
 * Renders game audio offline. The song and the sound effects are scheduled as voices on a
 * VoiceMixer in seconds on a render clock, and a consumer pulls blocks through
 * GenerateAudioForFrame. Each block is mixed, run through a compressor, a limiter, a hard clip and
 * a -1 dB gain, and converted to float. The game side raises a commit limit with Commit, and each
 * block waits in WaitForCommit until the limit covers the block's end, so nothing is mixed before
 * its events are scheduled. Complete lifts the limit and Cancel makes the wait throw. SourceState
 * mirrors each effect's playback position for queries made against its AudioSource.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ADOFAIRenderer.Util.Audio.Clip;
using ADOFAIRenderer.Util.Audio.Filter;
using ADOFAIRenderer.Util.Audio.Mixer;

namespace ADOFAIRenderer.Util.Audio
{
	internal sealed class OfflineAudioMixer : IDisposable
    {
        // These levels, plus the compressor, limiter, and gain stage, approximate the in-game
        // mixer closely enough that A/V Sync is accurate.
        private const double ClipVolume = 0.5;
        /// <summary>
        /// Effects are scaled by ClipVolume times this value, one third of the volume passed in.
        /// </summary>
        private const double EffectVolume = 2.0 / 3.0;

        // Periodic pruning bounds sustained-effect memory on extreme event counts.
        private const int EffectVoicePruneCount = 1024;

        // Max wait between abort checks while waiting on the accumulator.
        private const int CommitWaitMs = 50;

        private readonly int _channels;
        private readonly int _sampleRate;
        private readonly AudioClipStore _store;
        private readonly VoiceMixer _mixer;
        /// <summary>
        /// Total filter latency in output frames; mixing runs this far ahead so the filtered output
        /// lines up with the schedule.
        /// </summary>
        private readonly int _latencySamples;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly List<IAudioFilter> _filters = new List<IAudioFilter>();

        /// <summary>
        /// Keys are held weakly, so a mapping does not keep its AudioSource alive, and
        /// StopAllEffects and Dispose replace the whole table.
        /// </summary>
        private ConditionalWeakTable<UnityEngine.AudioSource, SourceState> _sourceStates = new ConditionalWeakTable<UnityEngine.AudioSource, SourceState>();
        private readonly List<Voice> _effectVoices = new List<Voice>();
        /// <summary>
        /// After a prune the threshold becomes twice the number of survivors but at least 1024, so
        /// 600 survivors give 1200 and 300 survivors keep it at 1024.
        /// </summary>
        private int _effectVoicePruneAt = EffectVoicePruneCount;
        private AudioClipSource _bgmSource;
        private Voice _bgmVoice;
        private string _bgmKey = "";
        /// <summary>
        /// NaN never equals a number, so these values read as unset.
        /// </summary>
        private double _bgmStart = double.NaN;
        private double _bgmPitch = double.NaN;
        private double _bgmVolume = double.NaN;
        /// <summary>
        /// Frames already handed to the caller, and the frame where the next block starts.
        /// </summary>
        private long _nextOutputSample;
        private bool _primed;
        private bool _disposed;

        // Encode-thread feed limit. long.MinValue = accept nothing,
        // song length = free-run, long.MaxValue = finished.
        private readonly object _commitLock = new object();
        /// <summary>
        /// Raised only through Commit, Complete and Cancel.
        /// </summary>
        private long _committedSample = long.MinValue;

        private readonly object _renderLock = new object();
        /// <summary>
        /// Grown when too small and reused across blocks, never shrunk.
        /// </summary>
        private double[] _mixBuffer = Array.Empty<double>();

        public OfflineAudioMixer(int targetChannels, int targetSampleRate)
        {
            _channels = targetChannels;
            _sampleRate = targetSampleRate;
            _store = new AudioClipStore(targetSampleRate);
            _mixer = new VoiceMixer(_store, targetChannels, _cancellation.Token);

            // The filters run in list order on every block: compressor, limiter, hard clip, then a
            // -1 dB gain.
            var compressor = new RMSCompressor { ThresholdDb = -10, Ratio = 2,
                AttackTime = 0.1, ReleaseTime = 0.1, KneeDb = 10, RmsWindowTime = 0.02 };
            var limiter = new RMSCompressor { ThresholdDb = 0, Ratio = double.PositiveInfinity,
                AttackTime = 0, ReleaseTime = 0.05, KneeDb = 0, RmsWindowTime = 0.02, LookAheadTime = 0.01 };
            _filters.Add(compressor);
            _filters.Add(limiter);
            _filters.Add(new HardClip());
            _filters.Add(new Gain { Level = -1.0 });

            double totalLatency = 0;
            foreach (var f in _filters) { f.Initialize(_sampleRate, _channels); totalLatency += f.Latency; }
            // A total latency of 0.01 s at 48000 Hz gives 480 frames.
            _latencySamples = (int)Math.Round(totalLatency * _sampleRate);
            _store.Start();
        }

        internal AudioClipStore Store => _store;

        public void InitializeBGM(UnityEngine.AudioClip clip)
        {
            // Unity's bool conversion treats a destroyed clip like null, and either way no song
            // source is kept.
            if (!clip) { _bgmSource = null; return; }
            _bgmKey = clip.name;
            _bgmSource = AudioClipResolver.GetOrAdd(_store, _bgmKey, clip);
            if (_bgmSource == null)
            {
                MelonLoader.Melon<RenderMod>.Logger.Error(
                    $"[{nameof(OfflineAudioMixer)}] Song clip '{_bgmKey}' could not be loaded, the song will be silent.");
                return;
            }
            MelonLoader.Melon<RenderMod>.Logger.Msg(
                $"[{nameof(OfflineAudioMixer)}] Song '{_bgmKey}': {_bgmSource.Channels} ch, {_bgmSource.Duration:F2} s, {_bgmSource.Policy}");
        }

        /// <summary>
        /// Derives the song's start on the render clock and restarts the voice whenever that start
        /// moves. Otherwise it sends only the pitch and volume changes, each due at now.
        /// </summary>
        public void UpdateBGM(double now, double dspTimeBase)
        {
            if (_bgmSource == null) return;

            var conductor = scrConductor.instance;
            if (!conductor) return;

            double pitch = conductor.song.pitch;
            // With a separate countdown the song starts after the countdown ticks, so a
            // crotchetAtStart of 0.5, pitch 1 and 4 ticks add 2 s.
            double countdown = conductor.separateCountdownTime
                ? conductor.crotchetAtStart / pitch * conductor.adjustedCountdownTicks : 0.0;
            double startTime = conductor.dspTimeSong + countdown - dspTimeBase;
            // The level volume is a percentage, so 100 becomes 1.0 and then 0.5 after ClipVolume.
            double volume = (scnGame.instance ? scnGame.instance.levelData.volume * 0.01 : 1.0) * ClipVolume;

            if (_bgmVoice == null || startTime != _bgmStart)
            {
                // The old voice stops at now, and the new one starts no earlier than now.
                _bgmVoice?.Stop(now);
                _bgmVoice = _mixer.Play(_bgmSource, _bgmKey, Math.Max(startTime, now), volume, pitch, false, now);
                // A start that has already passed seeks into the clip by the elapsed time times
                // the pitch, so start 10, now 12 and pitch 1.5 give 3 s.
                if (startTime < now)
                    _bgmVoice.SetPosition((now - startTime) * pitch, now);
                _bgmStart = startTime;
                _bgmPitch = pitch;
                _bgmVolume = volume;
                return;
            }

            if (pitch != _bgmPitch)
            {
                _bgmVoice.SetPitch(pitch, now);
                _bgmPitch = pitch;
            }
            if (volume != _bgmVolume)
            {
                _bgmVoice.SetVolume(volume, now);
                _bgmVolume = volume;
            }
        }

        public void CacheClip(string clipName)
            => GetOrAddSource(clipName);

        /// <summary>
        /// An empty name gives null, and a stored source is reused before AudioManager is asked to
        /// find or load the clip.
        /// </summary>
        private AudioClipSource GetOrAddSource(string clipName)
        {
            if (string.IsNullOrEmpty(clipName)) return null;
            if (_store.TryGet(clipName, out var existing)) return existing;

            UnityEngine.AudioClip clip = AudioManager.Instance
                ? AudioManager.Instance.FindOrLoadAudioClip(clipName, null, false) : null;
            return AudioClipResolver.GetOrAdd(_store, clipName, clip);
        }

        public SourceState RegisterSoundEvent(UnityEngine.AudioSource source, string clipName,
            double startTime, double endTime, float volume, float pitch, double now)
        {
            AudioClipSource clipSource = GetOrAddSource(clipName);
            // A non-negative endTime makes a voice that loops until that time, and a negative one
            // plays the clip once.
            bool looping = endTime >= 0;
            Voice voice = _mixer.Play(clipSource, clipName, startTime,
                volume * ClipVolume * EffectVolume, pitch, looping, now);
            if (looping) voice.SetEndTime(endTime, now);
            // Finished voices are pruned only when the list reaches the threshold, not on every
            // call.
            if (_effectVoices.Count >= _effectVoicePruneAt)
            {
                _effectVoices.RemoveAll(v => v.IsFinished);
                _effectVoicePruneAt = Math.Max(EffectVoicePruneCount, _effectVoices.Count * 2);
            }
            _effectVoices.Add(voice);

            // The state starts when the voice does and has no end for one-shots. It takes its
            // length from the loaded source, or 0 when none is loaded.
            var state = new SourceState(voice, Math.Max(startTime, now), pitch, looping, looping ? endTime : double.PositiveInfinity,
                                        clipSource?.Duration ?? 0, _sampleRate);
            if (source) MapSource(source, state);
            return state;
        }

        // Remove then Add replaces an entry still keyed by a source that an audio pool recycled.
        public void MapSource(UnityEngine.AudioSource source, SourceState state)
        {
            // Length and frequency follow the source's current clip when it has one.
            state.BindClip(source.clip);
            _sourceStates.Remove(source);
            _sourceStates.Add(source, state);
        }

        public bool TryGetSourceState(UnityEngine.AudioSource source, out SourceState state)
        {
            state = null;
            return source != null && _sourceStates.TryGetValue(source, out state);
        }

        /// <summary>
        /// Only effect voices stop while the song voice keeps playing, and old source mappings go
        /// with the discarded table.
        /// </summary>
        public void StopAllEffects(double now)
        {
            foreach (var voice in _effectVoices) voice.Stop(now);
            _effectVoices.Clear();
            _sourceStates = new ConditionalWeakTable<UnityEngine.AudioSource, SourceState>();
        }

        /// <summary>
        /// The limit only rises. A time that floors to the current limit or below is ignored, and
        /// raising the limit wakes the waiting render thread.
        /// </summary>
        public void Commit(double time)
        {
            long sample = VoiceMixer.ToSample(time, _sampleRate);
            lock (_commitLock)
            {
                if (sample <= _committedSample) return;
                _committedSample = sample;
                Monitor.PulseAll(_commitLock);
            }
        }

        public void Complete()
        {
            lock (_commitLock)
            {
                _committedSample = long.MaxValue;
                Monitor.PulseAll(_commitLock);
            }
        }

        // An aborted render calls this itself so neither side strands.
        public void Cancel()
        {
            _cancellation.Cancel();
            Complete();
        }

        /// <summary>
        /// mixedBuffer must hold samplesNeeded times the channel count floats, because
        /// samplesNeeded counts frames. The call blocks until the commit limit reaches the end of
        /// the block being mixed.
        /// </summary>
        public void GenerateAudioForFrame(float[] mixedBuffer, int samplesNeeded)
        {
            lock (_renderLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(OfflineAudioMixer));

                if (!_primed)
                {
                    // The first call mixes and filters the first _latencySamples frames and
                    // discards them, filling the filters' delay so later blocks come out aligned.
                    _primed = true;
                    if (_latencySamples > 0)
                    {
                        var warmup = MixBlock(0, _latencySamples);
                        foreach (var f in _filters) f.ProcessBlock(warmup);
                    }
                }

                // Mixing runs ahead by the latency, so next 0, latency 480 and 1024 frames mix
                // frames 480 to 1504.
                var mixed = MixBlock(_nextOutputSample + _latencySamples, samplesNeeded);
                foreach (var f in _filters) f.ProcessBlock(mixed);
                _nextOutputSample += samplesNeeded;

                for (int i = 0; i < mixed.Length; i++) mixedBuffer[i] = (float)mixed[i];
            }
        }

        // Returned span is valid until the next MixBlock call.
        private Span<double> MixBlock(long first, int frames)
        {
            WaitForCommit(first + frames);
            int count = frames * _channels;
            if (_mixBuffer.Length < count) _mixBuffer = new double[count];
            var buffer = _mixBuffer.AsSpan(0, count);
            // The buffer must be cleared because Mix only adds into it.
            buffer.Clear();
            _mixer.Mix(first, buffer);
            return buffer;
        }

        /// <summary>
        /// Waits in 50 ms steps so a cancel is seen even without a pulse. A cancelled token throws
        /// even after the commit covers the block.
        /// </summary>
        private void WaitForCommit(long endSample)
        {
            lock (_commitLock)
            {
                while (_committedSample < endSample)
                {
                    _cancellation.Token.ThrowIfCancellationRequested();
                    Monitor.Wait(_commitLock, CommitWaitMs);
                }
            }
            _cancellation.Token.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            // Cancelling first wakes a render thread that is blocked in WaitForCommit while
            // holding _renderLock, so the lock below can be taken.
            Cancel();
            lock (_renderLock)
            {
                if (_disposed) return;
                _disposed = true;
                _mixer.Dispose();
                _store.Dispose();
                foreach (var f in _filters) f.Reset();
            }
            _sourceStates = new ConditionalWeakTable<UnityEngine.AudioSource, SourceState>();
            _effectVoices.Clear();
        }
    }

    /// <summary>
    /// Mirrors what an AudioSource would report for one scheduled voice, in clip seconds on the
    /// render clock, using the same anchor-and-pitch model as Voice. Its setters update this model
    /// and queue the matching change on the voice.
    /// </summary>
    internal sealed class SourceState
    {
        private readonly double _start;
        private double _anchorTime;
        private double _anchorPosition;
        private double _pitch;
        private readonly bool _loop;
        private bool _stopped;
        /// <summary>
        /// The value GetTimeSamples reports while not playing; SetTime and SetTimeSamples set it
        /// and Stop zeroes it.
        /// </summary>
        private int _offsetSamples;
        private double _length;
        private int _frequency;
        private double _endTime = double.PositiveInfinity;

        public SourceState(Voice voice, double start, double pitch, bool loop, double endTime, double length, int frequency)
        {
            Voice = voice;
            _start = start;
            _anchorTime = start;
            _pitch = pitch;
            _loop = loop;
            _endTime = endTime;
            _length = length;
            // At least 1, so SetTimeSamples never divides by zero.
            _frequency = Math.Max(1, frequency);
        }

        public Voice Voice { get; }

        public void BindClip(UnityEngine.AudioClip clip)
        {
            if (!clip) return;
            _length = clip.length;
            _frequency = Math.Max(1, clip.frequency);
        }

        public void SetEndTime(double endTime, double now)
        {
            if (!IsPlaying(now)) return;
            _endTime = endTime;
            Voice.SetEndTime(endTime, now);
        }

        /// <summary>
        /// Playing means not stopped and earlier than both the scheduled end and the time the clip
        /// runs out.
        /// </summary>
        public bool IsPlaying(double now)
            => !_stopped && now < Math.Min(_endTime, NaturalEnd());

        public float GetTime(double now)
        {
            if (!IsPlaying(now)) return 0;
            return (float)PositionAt(now);
        }

        public int GetTimeSamples(double now)
        {
            if (!IsPlaying(now)) return _offsetSamples;
            return (int)Math.Floor(PositionAt(now) * _frequency);
        }

        public float GetPitch() => (float)_pitch;

        public void SetTime(float seconds, double now)
        {
            // 1.5 s at 44100 Hz gives 66150 samples.
            _offsetSamples = (int)Math.Floor((double)seconds * _frequency);
            Seek(seconds, now);
        }

        public void SetTimeSamples(int samples, double now)
        {
            _offsetSamples = samples;
            double seconds = samples / (double)_frequency;
            Seek(seconds, now);
        }

        public void SetPitch(float pitch, double now)
        {
            // A NaN or infinite pitch is ignored.
            if (float.IsNaN(pitch) || float.IsInfinity(pitch)) return;
            bool playing = IsPlaying(now);
            // Re-anchoring first keeps the reported position continuous across the pitch change.
            if (playing) Reanchor(now);
            _pitch = pitch;
            if (playing) Voice.SetPitch(pitch, now);
        }

        public void Stop(double now)
        {
            if (IsPlaying(now)) Voice.Stop(now);
            _stopped = true;
            _offsetSamples = 0;
        }

        /// <summary>
        /// Clamped at 0, like the voice's own pitch.
        /// </summary>
        private double PlaybackPitch => Math.Max(0, _pitch);

        private void Seek(double seconds, double now)
        {
            if (!IsPlaying(now)) return;
            double position = Math.Max(0, seconds);
            // A seek made before the start takes effect at the start.
            _anchorTime = Math.Max(now, _start);
            _anchorPosition = position;
            Voice.SetPosition(position, now);
        }

        private void Reanchor(double now)
        {
            double at = Math.Max(now, _start);
            _anchorPosition = PositionAt(at);
            _anchorTime = at;
        }

        private double PositionAt(double now)
        {
            // Before the anchor time the position stays at the anchor. An anchor position of 2 at
            // time 10, with now 11.5 and pitch 2, gives 5, or 1 when looping a 4 s clip.
            double position = _anchorPosition + (Math.Max(now, _anchorTime) - _anchorTime) * PlaybackPitch;
            if (_loop && _length > 0 && position >= _length) position %= _length;
            return position;
        }

        private double NaturalEnd()
        {
            // Otherwise the clip ends once the remaining length has played at the current pitch,
            // so length 3, position 1, pitch 2 and anchor 10 give 11.
            if (_loop || PlaybackPitch <= 0) return double.PositiveInfinity;
            return _anchorTime + Math.Max(0, _length - _anchorPosition) / PlaybackPitch;
        }
    }
}
