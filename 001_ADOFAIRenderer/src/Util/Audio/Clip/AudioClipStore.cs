using System;
using System.Collections.Generic;
using System.Threading;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>
/// Process-lifetime cache of decoded, resampled audio. Clips are keyed by string and
/// loaded chunk by chunk on a single shared decoder thread.
/// </summary>
internal sealed class AudioClipStore : IDisposable
{
	private const int DecoderIdleWaitMs = 50;
	private const int ConsumerWaitMs = 50;
	private const int DecoderStopTimeoutMs = 3000;

	private readonly Dictionary<string, AudioClipSource> _sources = new Dictionary<string, AudioClipSource>();
	private readonly List<AudioClipSource> _sourceList = new List<AudioClipSource>();
	private readonly Stack<float[]> _chunkPool = new Stack<float[]>();
	private readonly object _poolLock = new object();
	private readonly object _signal = new object();
	private readonly AutoResetEvent _serviceRequested = new AutoResetEvent(false);
	private Thread _decoderThread;
	private volatile bool _stopRequested;
	private long _allocatedBytes;
	private long _peakBytes;
	private volatile Exception _fatalError;
	private volatile bool _disposed;

	public int OutputRate { get; }
	public long AllocatedBytes => Interlocked.Read(ref _allocatedBytes);
	public long PeakBytes => Interlocked.Read(ref _peakBytes);
	public Exception FatalError => _fatalError;

	public AudioClipStore(int outputRate)
	{
		// A rate of zero or below is rejected here so that every clip's frame count and chunk math
		// have a positive divisor.
		if (outputRate <= 0) throw new ArgumentOutOfRangeException(nameof(outputRate));
		OutputRate = outputRate;
	}

	// Start the store on its shared decoder thread. A store may be started once.
	public void Start()
	{
		if (_decoderThread != null)
		{
			throw new InvalidOperationException("Decoder thread already started.");
		}
		_decoderThread = new Thread(DecoderLoop) { Name = "Audio Clip Decoder", IsBackground = true };
		_decoderThread.Start();
	}

	/// <summary>
	/// Runs until Dispose. Any exception ends the thread for good. The first error is kept as the
	/// fatal error, and FatalError exposes it.
	/// </summary>
	private void DecoderLoop()
	{
		try
		{
			while (!_stopRequested)
			{
				if (!LoadNext())
				{
					// Sleep until new work is requested; the timeout bounds teardown.
					_serviceRequested.WaitOne(DecoderIdleWaitMs);
				}
			}
		}
		catch (Exception error)
		{
			MelonLoader.Melon<RenderMod>.Logger.Error(
				$"[AudioClipStore] Decoder thread stopped: {error}");
			if (_fatalError == null)
			{
				_fatalError = error;
			}
			// Wakes consumers blocked in Acquire so they throw on the fatal error instead of
			// waiting on chunks that will never load.
			NotifyChunkLoaded();
		}
	}

	// Decode the chunk with the lowest load score among all sources.
	internal bool LoadNext()
	{
		AudioClipSource[] sources;
		lock (_sources)
		{
			if (_disposed) return false;
			// Works on a snapshot, so GetOrAdd can add clips while this pass decodes without
			// holding the lock.
			sources = _sourceList.ToArray();
		}
		AudioClipSource selected = null;
		var chunk = -1;
		var score = int.MaxValue;
		foreach (var source in sources)
		{
			// Every source gets the chance to free chunks on each pass, before any load is chosen.
			source.FreeUnused();
			// The strict comparison means that on equal scores the source added first wins.
			if (source.TryGetNextLoad(out var index, out var loadScore) && loadScore < score)
			{
				selected = source;
				chunk = index;
				score = loadScore;
			}
		}
		// Returning false makes the decoder thread idle-wait until RequestService or the timeout.
		if (selected is null) return false;
		selected.LoadChunk(chunk);
		return true;
	}

	internal void RequestService()
	{
		_serviceRequested.Set();
	}

	// Returns the existing entry or opens and inserts a new one; if another caller
	// inserted the key meanwhile, its entry wins and the new source is disposed.
	public AudioClipSource GetOrAdd(string key, Func<IPCMReader> createReader, Func<IPCMReader> openAdditionalReader = null)
	{
		lock (_sources)
		{
			if (_disposed) return null;
			if (_sources.TryGetValue(key, out var existing)) return existing;
		}
		AudioClipSource source = null;
		try
		{
			// The reader is opened outside the lock, so two callers may open the same key at once.
			// The check below keeps only one.
			var reader = createReader();
			if (reader != null)
			{
				{
					try
					{
						source = new AudioClipSource(
						this, key, reader,
						// A forward-only shared reader cannot provide independent
						// per-chunk streams for nonlinear playback times.
						reader.IsForwardOnly ? null : openAdditionalReader ?? createReader,
						OutputRate);
					}
					catch
					{
						reader.Dispose();
						throw;
					}
				}
			}
		}
		catch (OutOfMemoryException oom)
		{
			MelonLoader.Melon<RenderMod>.Logger.Error(
				$"[AudioClipStore] Out of memory while opening clip '{key}' ({AllocatedBytes / 1_048_576.0:F1} MiB allocated): {oom}");
			if (_fatalError == null)
			{
				_fatalError = oom;
			}
		}
		catch (Exception error)
		{
			MelonLoader.Melon<RenderMod>.Logger.Error(
				$"[AudioClipStore] Failed to open clip '{key}': {error}");
		}
		lock (_sources)
		{
			// A null source is stored too. Later calls for a key that failed to open then get null
			// without opening it again.
			if (_disposed || _sources.TryGetValue(key, out var raced))
			{
				source?.DisposeInternal();
				return _disposed ? null : _sources[key];
			}
			_sources[key] = source;
			if (source != null) _sourceList.Add(source);
		}
		if (source != null)
		{
			MelonLoader.Melon<RenderMod>.Logger.Msg(
				$"[AudioClipStore] Opened clip '{key}': {source.Channels}ch, {source.Duration:F3}s, {source.TotalFrames} frames at {OutputRate}Hz, {source.ChunkCount} chunk(s), {source.Policy}");
			RequestService();
		}
		return source;
	}

	public bool TryGet(string key, out AudioClipSource source)
	{
		lock (_sources)
		{
			return _sources.TryGetValue(key, out source);
		}
	}

	// Blocks until the chunk holding the frame is available. Returns an empty view
	// when the frame is out of range, the clip failed or the store is disposed.
	public ChunkView Acquire(AudioClipSource source, long frame, CancellationToken cancellationToken = default)
	{
		if (frame < 0 || frame >= source.TotalFrames)
		{
			return new ChunkView();
		}
		while (true)
		{
			ThrowIfFatal();
			if (source.IsFailed || _disposed)
			{
				return new ChunkView();
			}
			if (source.TryAcquire(frame, out var view))
			{
				return view;
			}
			// The second TryAcquire runs under the lock that NotifyChunkLoaded pulses. A chunk
			// that loads just before Wait is therefore seen, and its pulse is not lost.
			lock (_signal)
			{
				if (source.TryAcquire(frame, out view))
				{
					return view;
				}
				if (source.IsFailed || _fatalError != null || _disposed)
				{
					// Loops back to the top so the fatal error is thrown or an empty view is
					// returned, instead of waiting.
					continue;
				}
				// The timed wait lets cancellation be checked at least every 50 ms when no chunk
				// loads.
				Monitor.Wait(_signal, ConsumerWaitMs);
			}
			cancellationToken.ThrowIfCancellationRequested();
		}
	}

	private void ThrowIfFatal()
	{
		var error = _fatalError;
		if (error != null)
		{
			throw new InvalidOperationException("Audio clip loading failed: " + error.Message, error);
		}
	}

	internal void NotifyChunkLoaded()
	{
		lock (_signal) Monitor.PulseAll(_signal);
	}

	internal void ReportSourceFailure(AudioClipSource source, Exception error)
	{
		MelonLoader.Melon<RenderMod>.Logger.Error(
			$"[AudioClipStore] Failed to load clip '{source.Key}', it will be silent: {error}");
		NotifyChunkLoaded();
	}

	internal void ReportFatal(AudioClipSource source, OutOfMemoryException error)
	{
		MelonLoader.Melon<RenderMod>.Logger.Error(
			$"[AudioClipStore] Out of memory while loading clip '{source.Key}' ({AllocatedBytes / 1_048_576.0:F1} MiB allocated): {error}");
		if (_fatalError == null)
		{
			_fatalError = error;
		}
		NotifyChunkLoaded();
	}

	internal float[] RentChunkArray()
	{
		lock (_poolLock)
		{
			if (_chunkPool.Count > 0)
			{
				return _chunkPool.Pop();
			}
		}
		// Pool arrays all have this one size, so each costs 16 MiB (4194304 floats × 4 bytes).
		var array = new float[AudioClipSource.ChunkFloats];
		AddAllocated(array.Length * 4L);
		return array;
	}

	/// <summary>
	/// Pooled arrays stay counted in AllocatedBytes. After Dispose an array is not pooled, and its
	/// bytes are uncounted right away.
	/// </summary>
	internal void ReturnChunkArray(float[] data)
	{
		lock (_poolLock)
		{
			// Checked under the lock Dispose drains with, so an array returned while it drains is
			// not pooled either.
			if (_disposed) AddAllocated(-((long)data.Length) * 4);
			else _chunkPool.Push(data);
		}
	}

	internal float[] AllocateExactArray(int floats)
	{
		var array = new float[floats];
		AddAllocated(array.Length * 4L);
		return array;
	}

	internal void FreeExactArray(float[] data)
	{
		AddAllocated(-((long)data.Length) * 4);
	}

	/// <summary>
	/// Raises the peak with compare-and-swap. If another thread has already stored a higher peak,
	/// the loop ends without writing.
	/// </summary>
	private void AddAllocated(long bytes)
	{
		var current = Interlocked.Add(ref _allocatedBytes, bytes);
		long peak;
		while (current > (peak = Interlocked.Read(ref _peakBytes)))
		{
			if (Interlocked.CompareExchange(ref _peakBytes, current, peak) == peak)
			{
				break;
			}
		}
	}

	public void LogMemoryUsage()
	{
		int count;
		lock (_sources) count = _sourceList.Count;
		MelonLoader.Melon<RenderMod>.Logger.Msg(
			$"[AudioClipStore] Clips: {count}, sample memory now {AllocatedBytes / 1_048_576.0:F1} MiB, peak {PeakBytes / 1_048_576.0:F1} MiB");
	}

	// Stop the shared decoder thread and release all clip and chunk memory. The clips'
	// readers are only closed once that thread has stopped.
	public void Dispose()
	{
		AudioClipSource[] sources;
		lock (_sources)
		{
			if (_disposed) return;
			// Set under the same lock that GetOrAdd and LoadNext check, so no new clip is added
			// and no new pass starts after this point.
			_disposed = true;
			sources = _sourceList.ToArray();
		}
		_stopRequested = true;
		_serviceRequested.Set();
		NotifyChunkLoaded();
		var stopped = _decoderThread == null || _decoderThread.Join(DecoderStopTimeoutMs);
		if (!stopped)
		{
			// Do not close readers the decoder thread may still use.
			MelonLoader.Melon<RenderMod>.Logger.Warning(
				$"[AudioClipStore] Decoder thread did not stop within {DecoderStopTimeoutMs} ms; its readers are left open.");
		}
		LogMemoryUsage();
		lock (_sources)
		{
			_sourceList.Clear();
			_sources.Clear();
		}
		if (stopped)
		{
			foreach (var source in sources) source.DisposeInternal();
		}
		lock (_poolLock)
		{
			while (_chunkPool.Count > 0)
			{
				var array = _chunkPool.Pop();
				// Drained pool arrays are uncounted so AllocatedBytes ends at what is still held
				// elsewhere.
				AddAllocated(-(long)array.Length * 4);
			}
		}
	}
}
