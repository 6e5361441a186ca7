using System;
using MelonLoader;
using System.Collections.Generic;

namespace ADOFAIRenderer.Util.Audio.Clip
{
    /// <summary>
    /// `AudioCursor`가 읽는 청크의 **스레드 사용 계약**. 오디오 스레드가 이 뷰를 쥐고 있음은
    /// 몇 틱째 계속될 수 있으니, 소비자는 다 쓴 뷰를 `AudioClipSource.Release`로 반드시 놓는다
    /// (놓지 않은 뷰는 그 청크가 해제되지만 않을 뿐 안전하다).
    /// </summary>
    internal readonly struct ChunkView
    {
        public readonly float[] Data;
        public readonly long StartFrame;
        public readonly int FrameCount;
        /// <summary>청크 데이터의 채널 수(= 생성 시 정착된 클립 채널 수)</summary>
        public readonly int Channels;
        public readonly int ChunkIndex;

        internal ChunkView(float[] data, long startFrame, int frameCount, int channels, int chunkIndex)
        {
            Data = data;
            StartFrame = startFrame;
            FrameCount = frameCount;
            Channels = channels;
            ChunkIndex = chunkIndex;
        }

        public bool IsValid => Data != null;
        public long EndFrame => StartFrame + FrameCount;
        /// <summary>
        /// The range is half-open, so EndFrame itself belongs to the next chunk.
        /// </summary>
        public bool Contains(long frame) => frame >= StartFrame && frame < StartFrame + FrameCount;

        /// <summary>
        /// 한 청크 안의 샘플을 출력 채널에 맞게 접어 읽는다 — 모노 출력이면 채널 평균,
        /// 없는 출력 채널이면 첫 채널을 돌려준다.
        /// </summary>
        public float GetSample(long frame, int outChannel, int outChannels)
        {
            // The frame must lie inside this view, or the index falls outside Data.
            int i = (int)(frame - StartFrame) * Channels;
            if (Channels == 1) return Data[i];
            if (outChannels == 1)
            {
                float sum = 0;
                for (int c = 0; c < Channels; c++) sum += Data[i + c];
                return sum / Channels;
            }
            // Output channels beyond the clip's channel count read channel 0.
            return Data[i + (outChannel < Channels ? outChannel : 0)];
        }
    }

    /// <summary>
    /// 클립의 청크 상주 방식.
    /// </summary>
    internal enum ChunkPolicy
    {
        /// <summary>커서 창과 요구된 청크만 디코드하고, 필요 없어진 청크는 해제한다</summary>
        OnDemand,
        /// <summary>순방향 전용 리더이거나 청크가 하나뿐인 곡 — 처음부터 순서대로 전량 상주</summary>
        Resident,
    }

    /// <summary>
    /// 청크 캐시 클립. 커서 이동이나 미로드 청크 요구(`TryAcquire`)를 스토어 서비스 요청으로 알리고,
    /// 스토어가 `TryGetNextLoad`로 고른 청크를 `LoadChunk`로 디코드해 채우며 필요 없어진 청크는
    /// `FreeUnused`로 해제한다. 오디오 스레드는 `TryAcquire`로 이미 준비된 청크 뷰를 참조만 하며,
    /// 디코드도 로드 대기도 없다.
    /// 디코드 스트림은 `DecodeStreamLimit`(기본 4) 상한 안에서 추가로 열 수 있다.
    /// </summary>
    internal sealed class AudioClipSource
    {
        /// <summary>청크 하나의 float 원소 수 (스테레오 2M 프레임 ≈ 16MB)</summary>
        public const int ChunkFloats = 4_194_304;
        /// <summary>청크 상주 창 — 커서 기준 현재 + 미래 2개, 루프면 순환.</summary>
        public const int SlotCount = 3;

        /// <summary>요구된 청크의 로드 우선순위 (낮을수록 먼저 로드됨)</summary>
        internal const int PriorityDemanded = 0;
        /// <summary>커서 창 — 창의 앞 슬롯일수록 먼저 로드된다</summary>
        internal const int PriorityWindow = 1;
        /// <summary>상주 청크 — 전부 채우는 데 쓰는 맨 뒤 순번</summary>
        internal const int PriorityResident = 4;

        public const int MaxDecodeStreams = 4;

        private readonly AudioClipStore _store;
        private readonly IPCMReader _firstReader;
        private readonly Func<IPCMReader> _openReader; // 추가 스트림용 — null/거부되면 추가 스트림을 만들지 않는다

        // 가변 상태는 _sync로 보호한다: 로드 스레드는 _chunks를 채우고, 오디오 스레드는 커서 창
        // 참조 + 홀드만 하고, 회수 스텝은 해제만 한다. _streams(디코드 스트림)는 _loadLock에서만 접근한다.
        private readonly float[][] _chunks; // null = 미디코드, 아니면 상주 청크 (공용 풀 또는 전용 배열)
        private readonly int[] _holdCounts; // 오디오 소비 중인 뷰들의 참조 수 (놓으면 해제됨)
        private int _residentLoadedCount; // Resident 정책 청크는 처음부터 순서대로만 로드한다.
        private long _streamUseCounter;
        private bool _openFailed;           // 추가 스트림 열기에 한 번이라도 실패했으면 다시 시도하지 않음
        private volatile bool _isFailed;

        public string Key { get; }
        public int Channels { get; }
        public int Frequency { get; }
        public long TotalFrames { get; }
        public double Duration { get; }
        public int FramesPerChunk { get; }
        public int ChunkCount { get; }

        public ChunkPolicy Policy { get; }
        public bool IsResident => Policy == ChunkPolicy.Resident;
        public bool IsFailed => _isFailed;


        /// <summary>전 청크가 디코드됐는가</summary>
        public bool IsFullyLoaded
        {
            // For OnDemand clips this can turn false again after FreeUnused releases chunks.
            get { lock (_sync) return _loaded.Count == ChunkCount; }
        }

        /// <summary>청크 디코드 횟수(= 실제 로드 횟수)</summary>
        public int LoadCount { get; private set; }

        /// <summary>생성된 디코드 스트림 수</summary>
        public int StreamCount { get { lock (_loadLock) return _streams.Count; } }

        /// <summary>디코드 스트림 수 상한</summary>
        internal int DecodeStreamLimit { get; set; } = MaxDecodeStreams;

        // ---- synchronization and usage settings ----
        private readonly object _sync = new object();
        private readonly List<AudioCursor> _cursors = new List<AudioCursor>();
        private readonly HashSet<int> _demanded = new HashSet<int>();
        private readonly HashSet<int> _loaded = new HashSet<int>();
        private readonly object _loadLock = new object();
        private readonly List<DecodeStream> _streams = new List<DecodeStream>();


        // ---- creation and lifecycle ----
        internal AudioClipSource(AudioClipStore store, string key, IPCMReader reader,
                                 Func<IPCMReader> openReader, int outputRate)
        {
            if (reader.Channels <= 0)
                throw new ArgumentException("Reader channel count must be positive.", nameof(reader));
            if (reader.SampleRate <= 0)
                throw new ArgumentException("Reader sample rate must be positive.", nameof(reader));
            if (reader.TotalFrames < 0)
                throw new ArgumentException("Reader frame count must not be negative.", nameof(reader));

            _store = store;
            _firstReader = reader;
            _openReader = openReader;
            Key = key;
            Channels = reader.Channels;
            Frequency = outputRate;
            Duration = (double)reader.TotalFrames / reader.SampleRate;
            // The length is rescaled to the output rate and rounded up, e.g. 100 frames at 44100
            // Hz with 48000 output gives 109 frames.
            TotalFrames = CeilDiv(reader.TotalFrames * outputRate, reader.SampleRate);
            // Stereo gives 2,097,152 frames per chunk; with 3 channels the division truncates to
            // 1,398,101 frames, using 4,194,303 floats.
            FramesPerChunk = ChunkFloats / Channels;
            // An empty reader gives 0 chunks, so the clip is Resident with nothing to load and
            // counts as fully loaded.
            ChunkCount = (int)CeilDiv(TotalFrames, FramesPerChunk);
            // A forward-only reader cannot seek, so its chunks can only be decoded once, in order.
            Policy = reader.IsForwardOnly || ChunkCount <= 1 ? ChunkPolicy.Resident : ChunkPolicy.OnDemand;
            _chunks = new float[ChunkCount][];
            _holdCounts = new int[ChunkCount];
            // The first reader becomes the first decode stream.
            _streams.Add(new DecodeStream(reader, outputRate));
        }

        public AudioCursor AddCursor(long position, bool loop)
        {
            var cursor = new AudioCursor(this, position, loop);
            lock (_sync) _cursors.Add(cursor);
            // Service is requested after the cursor list changes, so the new window gets loaded
            // and chunks outside it can be freed.
            _store.RequestService();
            return cursor;
        }

        public void RemoveCursor(AudioCursor cursor)
        {
            lock (_sync) _cursors.Remove(cursor);
            _store.RequestService();
        }

        internal void OnCursorMoved()
        {
            // Resident clips load every chunk in order regardless of cursors, so a move needs no
            // service.
            if (!IsResident)
                _store.RequestService();
        }

        public int ChunkIndexOf(long frame) => (int)(frame / FramesPerChunk);

        /// <summary>
        /// frame이 든 청크를 빌린다. 이미 있으면 즉시 홀드한 뷰를 돌려주고, 없으면 false와 함께
        /// 디코드를 요청만 한다(false면 이번 읽기는 침묵). 호출부는 다 쓴 뷰를 `Release`해야 한다.
        /// </summary>
        public bool TryAcquire(long frame, out ChunkView view)
        {
            view = default;
            // A failed clip or an out-of-range frame returns false without asking for a decode.
            if (_isFailed || frame < 0 || frame >= TotalFrames) return false;
            int index = ChunkIndexOf(frame);
            lock (_sync)
            {
                var data = _chunks[index];
                if (data != null)
                {
                    // A chunk stays demanded, and so exempt from freeing, until a later acquire
                    // finds it loaded.
                    _demanded.Remove(index);
                    _holdCounts[index]++;
                    view = CreateView(index, data);
                    return true;
                }
                _demanded.Add(index);
            }
            // Service is requested outside _sync.
            _store.RequestService();
            return false;
        }

        /// <summary>
        /// 빌린 청크를 내려놓는다 — 빈 뷰는 무시한다. 홀드 수는 0 미만으로 안 내려간다.
        /// </summary>
        public void Release(in ChunkView view)
        {
            if (!view.IsValid) return;
            lock (_sync)
                if (_holdCounts[view.ChunkIndex] > 0) _holdCounts[view.ChunkIndex]--;
        }

        private ChunkView CreateView(int index, float[] data)
        {
            long start = (long)index * FramesPerChunk;
            // The last chunk is shorter, e.g. 5,000,000 stereo frames leave 805,696 frames in
            // chunk 2.
            int frames = (int)Math.Min(FramesPerChunk, TotalFrames - start);
            return new ChunkView(data, start, frames, Channels, index);
        }

        // ---- chunk eviction and load scheduling ----
        /// <summary>
        /// 요구되지 않았고 커서 창 밖이며 홀드되지 않은 청크를 해제한다(배열은 풀로 반환).
        /// </summary>
        internal void FreeUnused()
        {
            if (IsResident) return; // 전체가 필요할 수 있는 곡은 디코드 해제하지 않는다.

            List<float[]> released = null;
            lock (_sync)
            {
                if (_loaded.Count == 0) return;
                List<int> removed = null;
                // Indices are collected first because _loaded cannot change while it is being
                // enumerated.
                foreach (int index in _loaded)
                    if (_holdCounts[index] <= 0 && !IsRequired(index))
                        (removed ??= new List<int>()).Add(index);
                if (removed == null) return;
                foreach (int index in removed)
                {
                    (released ??= new List<float[]>()).Add(_chunks[index]);
                    _chunks[index] = null;
                    _loaded.Remove(index);
                }
            }
            // Arrays go back to the store after _sync is released.
            foreach (var data in released) _store.ReturnChunkArray(data);
        }

        /// <summary>
        /// 다음으로 로드할 청크와 그 우선순위 — 없으면 false.
        /// </summary>
        internal bool TryGetNextLoad(out int index, out int priority)
        {
            index = -1;
            priority = int.MaxValue;
            if (_isFailed) return false;
            lock (_sync)
            {
                if (IsResident)
                {
                    if (_residentLoadedCount >= ChunkCount) return false;
                    index = _residentLoadedCount;
                    // Demand only raises the priority; the index is still the next chunk in order.
                    priority = _demanded.Count > 0 ? PriorityDemanded : PriorityResident;
                    return true;
                }

                // The first unloaded demanded chunk wins, in the set's own order.
                foreach (int demanded in _demanded)
                {
                    if (_chunks[demanded] != null) continue;
                    index = demanded;
                    priority = PriorityDemanded;
                    return true;
                }

                foreach (var cursor in _cursors)
                {
                    if (!TryGetWindowStart(cursor, out int firstIndex, out bool loop)) continue;

                    for (int slot = 0; slot < SlotCount; slot++)
                    {
                        if (!TryWindowIndex(firstIndex, slot, loop, out int candidate)) break;
                        if (_chunks[candidate] != null) continue;
                        int candidatePriority = PriorityWindow + slot;
                        // Each cursor offers only its first missing slot, and a tie keeps the
                        // earlier cursor's pick.
                        if (candidatePriority >= priority) break;
                        index = candidate;
                        priority = candidatePriority;
                        break;
                    }
                }
                return index >= 0;
            }
        }

        private bool IsRequired(int index)
        {
            if (_demanded.Contains(index)) return true;
            foreach (var cursor in _cursors)
            {
                if (!TryGetWindowStart(cursor, out int firstIndex, out bool loop)) continue;

                for (int slot = 0; slot < SlotCount; slot++)
                {
                    if (!TryWindowIndex(firstIndex, slot, loop, out int candidate)) break;
                    if (candidate == index) return true;
                }
            }
            return false;
        }

        private bool TryGetWindowStart(AudioCursor cursor, out int first, out bool loop)
        {
            long position = cursor.Position;
            loop = cursor.Loop;
            first = 0;
            if (position < 0) position = 0;
            if (position >= TotalFrames)
            {
                // A non-looping cursor past the end has no window; a looping one wraps, e.g.
                // position 2500 of 1000 frames gives 500.
                if (!loop || TotalFrames == 0) return false;
                position %= TotalFrames;
            }
            first = ChunkIndexOf(position);
            return true;
        }

        private bool TryWindowIndex(int first, int slot, bool loop, out int index)
        {
            index = first + slot;
            if (index < ChunkCount) return true;
            if (!loop) return false;
            // A looping window wraps to the start, e.g. first chunk 4 of 5 with slot 2 gives chunk
            // 1.
            index %= ChunkCount;
            return true;
        }

        /// <summary>
        /// 청크 하나를 디코드해 채운다. 이미 있는 청크는 디코드하지 않는다. 디코드 스트림은
        /// `SelectStream`이 고른다. 실패하면 클립을 실패 상태로 두고 스토어에 알린다.
        /// </summary>
        internal bool LoadChunk(int index)
        {
            if (_isFailed || index < 0 || index >= ChunkCount) return false;
            // The lock order is _loadLock, then _sync, the same as in DisposeInternal.
            lock (_loadLock)
            {
                lock (_sync)
                {
                    // This is checked again under the lock because another load may already have
                    // filled the chunk.
                    if (_chunks[index] != null) return false;
                    // A forward-only reader cannot skip ahead, so an out-of-order index is
                    // rejected.
                    if (IsResident && index != _residentLoadedCount)
                        throw new InvalidOperationException(
                            $"Resident clip '{Key}' loads chunks in order: expected {_residentLoadedCount}, got {index}.");
                }

                float[] data = null;
                try
                {
                    long start = (long)index * FramesPerChunk;
                    int frames = (int)Math.Min(FramesPerChunk, TotalFrames - start);
                    // 전량 상주(IsResident)는 청크마다 정확한 크기의 전용 배열을 순서대로 채운다.
                    data = IsResident ? _store.AllocateExactArray(frames * Channels) : _store.RentChunkArray();
                    var stream = SelectStream(start);
                    // LastUse ranks the streams for least-recent reuse in SelectStream.
                    stream.LastUse = ++_streamUseCounter;
                    stream.Fill(start, frames, data);
                }
                catch (OutOfMemoryException oom)
                {
                    ReturnArray(data);
                    Fail();
                    _store.ReportFatal(this, oom);
                    return false;
                }
                catch (Exception e)
                {
                    ReturnArray(data);
                    Fail();
                    _store.ReportSourceFailure(this, e);
                    return false;
                }

                // The chunk is published only after Fill completes, so TryAcquire never sees a
                // partly decoded array.
                lock (_sync)
                {
                    _chunks[index] = data;
                    _loaded.Add(index);
                    if (IsResident) _residentLoadedCount++;
                }
                LoadCount++;
                // Once every resident chunk is in memory, the decoders are no longer needed.
                if (IsResident && _residentLoadedCount == ChunkCount) DisposeStreams();
            }
            // The store is notified after both locks are released.
            _store.NotifyChunkLoaded();
            return true;
        }

        /// <summary>
        /// start에서 이어 디코드할 스트림을 고른다: 위치가 이어지는 스트림 우선, 없으면 (전량 상주가
        /// 아니고 아직 열기에 실패한 적 없으면) 상한 안에서 새로 열고, 그 밖에는 가장 오래 쓰지 않은
        /// 스트림을 돌려준다.
        /// </summary>
        private DecodeStream SelectStream(long start)
        {
            DecodeStream oldest = null;
            foreach (var s in _streams)
            {
                // A stream whose next output frame is start continues without repositioning.
                if (s.NextOutFrame == start) return s;
                if (oldest == null || s.LastUse < oldest.LastUse) oldest = s;
            }
            // Resident clips never open extra streams; they decode in order on the first one.
            if (!IsResident && !_openFailed && _openReader != null && _streams.Count < DecodeStreamLimit)
            {
                IPCMReader reader = null;
                try
                {
                    reader = _openReader();
                    // A forward-only extra reader is disposed and counts as a failed open.
                    if (reader != null && reader.IsForwardOnly) { reader.Dispose(); reader = null; }
                    if (reader != null)
                    {
                        var stream = new DecodeStream(reader, Frequency);
                        _streams.Add(stream);
                        return stream;
                    }
                }
                catch (Exception e)
                {
                    if (reader != null) reader.Dispose();
                    Melon<RenderMod>.Logger.Warning(
                        $"[AudioClipSource] Could not open another decode stream for '{Key}', reusing open streams: {e.Message}");
                }
                // Reached on a null or rejected reader or an exception, so no further stream is
                // ever attempted.
                _openFailed = true;
            }
            return oldest;
        }

        private void Fail()
        {
            _isFailed = true; // 이후 읽기는 무음으로 처리된다.
            if (IsResident) DisposeStreams();
        }

        private void DisposeStreams()
        {
            foreach (var s in _streams) s.Dispose();
            _streams.Clear();
        }

        private void ReturnArray(float[] data)
        {
            if (data == null) return;
            if (IsResident) _store.FreeExactArray(data);
            else _store.ReturnChunkArray(data);
        }

        /// <summary>청크 배열을 반환하고 커서·요구·디코드 스트림과 첫 리더를 정리한다.</summary>
        internal void DisposeInternal()
        {
            lock (_loadLock)
            {
                lock (_sync)
                {
                    foreach (int index in _loaded)
                    {
                        ReturnArray(_chunks[index]);
                        _chunks[index] = null;
                    }
                    _loaded.Clear();
                    _cursors.Clear();
                    _demanded.Clear();
                }
                DisposeStreams();
                _firstReader.Dispose();
            }
        }

        /// <summary>
        /// This needs b &gt; 0, e.g. CeilDiv(5, 2) = 3.
        /// </summary>
        private static long CeilDiv(long a, long b) => (a + b - 1) / b;
    }
}
