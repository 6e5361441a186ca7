using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using FFmpeg.AutoGen;
using MelonLoader;
namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// FFmpeg encoder to write PNG image sequences with optional audio track.
/// </summary>
internal sealed unsafe partial class PNGSequenceEncoder : IRenderEncoder
{
    /// <summary>
    /// Static, so every instance shares it; FFmpegNativeEncoder and FFmpegAudioTrack open and free
    /// their codec contexts under it too.
    /// </summary>
    internal static readonly object CodecOpenLock = new();

    /// <summary>
    /// Initial settings structure containing video dimensions, pixel format, and optional audio parameters.
    /// </summary>
    public struct EncoderSettings
    {
        /// <summary>Output video width (pixels).</summary>
        public int Width, Height;
        /// <summary>Pixel format of the PNG files: RGBA, or RGB24 with the alpha dropped.</summary>
        public AVPixelFormat PixelFormat;
        /// <summary>Number of worker threads for image encoding.</summary>
        public int WorkerCount { get; set; }
        /// <summary>Optional audio settings. If null, audio track is skipped.</summary>
        public FFmpegNativeEncoder.AudioSettings? Audio;
    }

    private readonly EncoderSettings _settings;
    /// <summary>
    /// Returns the effective input pixel format used by the encoder for video frames.
    /// This value is determined by the encoder settings provided at initialization.
    /// </summary>
    public AVPixelFormat SelectedPixelFormat => _pixelFormat;
    /// <summary>
    /// Only RGBA is copied as-is; any other format takes the alpha-dropping path in EnqueueFrame,
    /// which writes 3 bytes per pixel.
    /// </summary>
    private readonly AVPixelFormat _pixelFormat;
    /// <summary>
    /// Sizes each queued job: Width * Height * _bytesPerPixel bytes. It must be at least 3 when the
    /// format is not RGBA, or the alpha-dropping loop writes past the rented size.
    /// </summary>
    private readonly int _bytesPerPixel;
    private readonly int _workerCount;

    /// <summary>Directory path where PNG sequence image files will be saved.</summary>
    private string? _outputDirectory;

    /// <summary>
    /// One frame handed from the producer to a worker. Buffer comes from ArrayPool.Shared and must
    /// be returned to it exactly once.
    /// </summary>
    private readonly struct FrameJob
    {
        public readonly long FrameIndex;
        public readonly byte[] Buffer;
        /// <summary>
        /// Rent may return a larger array than requested, so this holds the real pixel byte count,
        /// not Buffer.Length.
        /// </summary>
        public readonly int Length;
        public readonly bool FlipVertically;
        public FrameJob(long frameIndex, byte[] buffer, int length, bool flipVertically)
        {
            FrameIndex = frameIndex;
            Buffer = buffer;
            Length = length;
            FlipVertically = flipVertically;
        }
    }

    private BlockingCollection<FrameJob>? _jobQueue;
    private Thread[]? _workerThreads;
    private CancellationTokenSource? _abortCts;
    /// <summary>
    /// Volatile so a failure recorded by a worker is seen by the producer thread on its next send.
    /// </summary>
    private volatile Exception? _workerException;
    /// <summary>
    /// Gives frames 0-based sequence numbers; Interlocked keeps them unique when several threads
    /// send at once.
    /// </summary>
    private long _frameIndex;

    private volatile bool _isInitialized = false;
    private volatile bool _disposed = false;

    // Audio container and the track encoding into it
    private AVFormatContext*  _pAudioFormatContext = null;
    private FFmpegAudioTrack? _audioTrack          = null;

    private bool _audioEnabled      = false;
    private int  _audioInputBytesPerSample = 0;
    private readonly object _audioLock = new object();

    /// <summary>
    /// Initializes the encoder and kicks off background worker threads.
    /// </summary>
    /// <param name="outputPath">Output folder path where sequence PNG frames will be written.</param>
    /// <exception cref="Exception">Thrown if the PNG codec is missing or worker threads fail to spawn.</exception>
    public void Start(string outputPath)
    {
        // Prevent parallel or redundant double initializations
        if (_isInitialized || _disposed) return;

        try
        {
            _outputDirectory = outputPath;
            FileUtil.CreateDirectory(_outputDirectory);

            // Checked before any file, audio context or thread is created, so a missing codec
            // fails with nothing to undo.
            var pngCodec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PNG);
            if (pngCodec == null)
            {
                throw new Exception("PNG encoder (AV_CODEC_ID_PNG) was not found in the loaded FFmpeg library.");
            }

            // Initialize the optional audio sidecar container
            if (_settings.Audio.HasValue)
            {
                InitializeAudioFile(_outputDirectory, _settings.Audio.Value);
            }

            // Spawn the PNG worker thread pool
            _abortCts    = new CancellationTokenSource();
            // Bounded at twice the worker count so memory stays capped: with 4 workers and
            // 1920x1080 RGB24, at most 8 * 6,220,800 bytes wait in the queue. A worker count of 0
            // gives capacity 0, which BlockingCollection rejects with an exception.
            _jobQueue    = new BlockingCollection<FrameJob>(_workerCount * 2);
            _workerThreads = new Thread[_workerCount];

            for (int i = 0; i < _workerCount; i++)
            {
                // Copied so each lambda captures its own id instead of the shared loop variable.
                int workerId = i;
                var thread = new Thread(() => RunPngWorker(workerId))
                {
                    Name        = $"PNGSequenceWorker_{workerId}",
                    IsBackground = true,
                    Priority    = ThreadPriority.Normal
                };
                _workerThreads[i] = thread;
                thread.Start();
            }

            _frameIndex = 0;
            // Set last, so the send methods keep rejecting frames until the queue and workers
            // exist.
            _isInitialized = true;

            Melon<RenderMod>.Logger.Msg(
                $"PNG sequence encoder started: {_settings.Width}x{_settings.Height}, " +
                $"format={_pixelFormat}, workers={_workerCount}, dir={_outputDirectory}");
        }
        catch (NotSupportedException ex)
        {
            // Dispose releases whatever was set up before the failure. Since it marks the instance
            // disposed, this encoder cannot be started again.
            Dispose();
            throw new Exception(
                "Failed to load FFmpeg native library (DLL). " +
                "Please check if FFmpeg DLL files (avcodec, avformat, etc.) in UserLibs folder are missing or corrupted.",
                ex);
        }
        catch (Exception)
        {
            Dispose();
            throw;
        }
    }

    public void SendDataFromNativeBuffer(IntPtr pointer, int length,
                                         bool isColorConverted, bool flipVertically = false)
    {
        // Frames sent before Start or after End or Dispose are dropped silently.
        if (_disposed || !_isInitialized) return;

        // A worker failure is reported to the caller on its next send, not on the worker thread.
        ThrowIfWorkerFailed();

        // A null pointer or empty frame is ignored here, whereas SendDataFromBuffer throws for a
        // bad length.
        if (pointer == IntPtr.Zero || length <= 0)
            return;

        EnqueueFrame((byte*)pointer.ToPointer(), length, isColorConverted, flipVertically);
    }

    public void SendDataFromBuffer(byte[] buffer, int length,
                                   bool isColorConverted, bool flipVertically = false)
    {
        if (_disposed || !_isInitialized) return;

        ThrowIfWorkerFailed();

        if (length <= 0 || length > buffer.Length)
            throw new ArgumentException(
                $"Frame length ({length} bytes) is invalid for buffer of size {buffer.Length}.");

        // Pinned only while the pixels are copied into a rented buffer, so the caller may reuse
        // its array once this returns.
        fixed (byte* ptr = buffer)
        {
            EnqueueFrame(ptr, length, isColorConverted, flipVertically);
        }
    }

    private void EnqueueFrame(byte* srcPtr, int length,
                              bool isColorConverted, bool flipVertically)
    {
        // Example: 1920x1080 is 2,073,600 pixels. An RGB24 output takes 6,220,800 bytes, while raw
        // RGBA input must supply 8,294,400.
        int pixelCount = _settings.Width * _settings.Height;
        int outputDataSize = pixelCount * _bytesPerPixel;   // conv-pixfmt bytes for this job
        int expectedSize = isColorConverted ? outputDataSize
            : pixelCount * 4;   // RGBA input size

        // Longer buffers are accepted; only the first expectedSize bytes are read.
        if (length < expectedSize)
        {
            throw new ArgumentException($"Frame buffer is too small: {length} bytes, {expectedSize} bytes required for {_settings.Width}x{_settings.Height}.");
        }

        byte[] rentedBuffer = ArrayPool<byte>.Shared.Rent(outputDataSize);
        try
        {
            fixed (byte* dstPtr = rentedBuffer)
            {
                // ── Convert RGBA → Output format ─────────────────────────────────
                if (isColorConverted || _pixelFormat == AVPixelFormat.AV_PIX_FMT_RGBA)
                {
                    // Data already matches the output layout — plain memcpy.
                    Buffer.MemoryCopy(srcPtr, dstPtr, outputDataSize, outputDataSize);
                }
                else
                {
                    // Raw RGBA → RGB24: drop the alpha channel.
                    byte* src = srcPtr;
                    byte* dst = dstPtr;
                    // Reads 4 bytes and writes 3 per pixel, discarding the fourth byte.
                    for (int p = 0; p < pixelCount; p++)
                    {
                        dst[0] = src[0];   // R
                        dst[1] = src[1];   // G
                        dst[2] = src[2];   // B
                        src += 4;
                        dst += 3;
                    }
                }
            }

            // ── Push Job to Queue for PNG Encoding ───────────────────────────────
            var index = Interlocked.Increment(ref _frameIndex) - 1;
            // Blocks while the queue is full. Dispose's cancellation ends the wait with an
            // exception. If the queue is taken, the worker now owns rentedBuffer.
            _jobQueue!.Add(new FrameJob(index, rentedBuffer, outputDataSize, flipVertically), _abortCts!.Token);
        }
        catch
        {
            // The job never reached the queue, so the buffer is still owned here and goes back to
            // the pool.
            ArrayPool<byte>.Shared.Return(rentedBuffer);
            // A worker failure takes precedence over the cancellation or completed-queue exception
            // it usually causes.
            ThrowIfWorkerFailed();
            throw;
        }
    }

    private void ThrowIfWorkerFailed()
    {
        var ex = _workerException;
        if (ex != null)
        {
            throw new Exception($"PNG worker thread failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Drains any pending, un-encoded jobs from the encoding queue.
    /// Ensures rented pixel buffer slabs are always released back to the memory pool,
    /// preventing memory leaks after cancellations or early termination.
    /// </summary>
    private void DrainJobQueue()
    {
        if (_jobQueue == null) return;
        // Does not wait; it only removes jobs no worker took, for example after a worker stopped
        // early.
        while (_jobQueue.TryTake(out var job))
        {
            if (job.Buffer.Length > 0)
            {
                ArrayPool<byte>.Shared.Return(job.Buffer);
            }
        }
    }

    /// <summary>
    /// Gracefully stops the pipeline. Waits for all queued image frames to finish.
    /// If an audio track was written, flushes the audio encoder and finalizes the container trailer.
    /// </summary>
    public void End()
    {
        if (_disposed || !_isInitialized) return;

        try
        {
            // No more frames can be queued after this; later sends fail inside Add.
            _jobQueue?.CompleteAdding();

            if (_workerThreads != null)
            {
                foreach (var thread in _workerThreads)
                {
                    // Join has no timeout, so End blocks until every worker has returned.
                    if (thread != null && thread.IsAlive)
                        thread.Join();
                }
            }

            DrainJobQueue();
            // Thrown before audio finalization, so the audio trailer is not written when image
            // encoding failed.
            ThrowIfWorkerFailed();

            // Flush the audio encoder and write the trailer
            lock (_audioLock)
            {
                if (_audioEnabled)
                {
                    FlushAudioEncoder();
                    if (_pAudioFormatContext != null)
                    {
                        int ret = ffmpeg.av_write_trailer(_pAudioFormatContext);
                        if (ret < 0)
                        {
                            throw new Exception($"Failed to write audio container trailer — {GetFFmpegErrorString(ret)} (Code: {ret})");
                        }
                    }
                }
            }
        }
        finally
        {
            // Mark as terminated
            _isInitialized = false;
        }
    }

    /// <summary>
    /// Forcefully terminates worker threads and frees all unmanaged native memory and container components.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        // Set first so concurrent sends and audio writes return early while teardown runs.
        _disposed = true;
        _isInitialized = false;

        // Cancelling wakes a producer blocked in Add. Errors are swallowed because this also runs
        // from the finalizer.
        try { _abortCts?.Cancel(); } catch { }
        try { _jobQueue?.CompleteAdding(); } catch { }

        // Safely wait for background worker thread termination before releasing queue resources.
        bool workersFinished = true;
        if (_workerThreads != null)
        {
            foreach (var thread in _workerThreads)
            {
                if (thread != null && thread.IsAlive)
                {
                    // If 2 seconds timeout expires, the thread is considered stuck and excluded from resource release safety.
                    if (!thread.Join(2000))
                    {
                        workersFinished = false;
                    }
                }
            }
            _workerThreads = null;
        }

        if (_jobQueue != null)
        {
            DrainJobQueue();
            // A worker that is still alive may still take from the queue, so the queue is disposed
            // only once all workers have ended.
            if (workersFinished)
            {
                _jobQueue.Dispose();
                _jobQueue = null;
            }
        }

        // Dispose of the cancellation token source ONLY if all worker threads have safely terminated.
        // If a worker thread is still alive (timeout), disposing the CTS would throw an ObjectDisposedException in the worker.
        if (workersFinished)
        {
            _abortCts?.Dispose();
            _abortCts = null;
        }

        // The lock keeps an in-progress WriteAudioSamples from using contexts as they are freed.
        lock (_audioLock)
        {
            DisposeAudioResources();
        }

        GC.SuppressFinalize(this);
    }

    ~PNGSequenceEncoder()
    {
        Dispose();
    }

    /// <summary>
    /// AAC goes into M4A and Opus into an .opus file; every other codec falls back to a Matroska
    /// audio file.
    /// </summary>
    private static string GetAudioFileName(AVCodecID codecId)
    {
        return codecId switch
        {
            AVCodecID.AV_CODEC_ID_AAC  => "audio.m4a",
            AVCodecID.AV_CODEC_ID_OPUS => "audio.opus",
            _                          => "audio.mka",
        };
    }
    
    /// <summary>
    /// Thread-safe public method to write a block of float32 PCM audio samples to the encoder.
    /// </summary>
    /// <param name="samples">Float32 PCM audio samples buffer.</param>
    /// <param name="numSamples">Number of samples per channel in the given buffer.</param>
    public void WriteAudioSamples(float[] samples, int numSamples)
    {
        lock (_audioLock)
        {
            // Checked inside the lock, so Dispose cannot free the audio contexts part-way through
            // a write.
            if (_disposed || !_isInitialized || !_audioEnabled)
                return;

            // numSamples counts per-channel samples, and the check is in bytes against 4 bytes per
            // float. For example, at 8 bytes per sample, 1024 samples need 8192 bytes, which is
            // 2048 floats.
            if (numSamples < 0 || (long)numSamples * _audioInputBytesPerSample > samples.Length * 4L)
                throw new ArgumentException($"Audio sample count ({numSamples} per channel) exceeds the buffer size ({samples.Length} floats).");

            fixed (float* ptr = samples)
            {
                WriteAudioSamplesInternal((byte*)ptr, numSamples);
            }
        }
    }
    
    /// <summary>
    /// Releases all allocated audio resources (codec, format mux, and software resamplers).
    /// </summary>
    private void DisposeAudioResources()
    {
        if (_audioTrack != null)
        {
            _audioTrack.Dispose();
            _audioTrack = null;
        }

        if (_pAudioFormatContext != null)
        {
            FFmpegOutput.Free(_pAudioFormatContext);
            _pAudioFormatContext = null;
        }

        // Later WriteAudioSamples and End calls then skip audio entirely.
        _audioEnabled = false;
    }
    
    /// <summary>
    /// Returns a human-readable string describing the given FFmpeg error code.
    /// </summary>
    internal static string GetFFmpegErrorString(int errnum)
    {
        // av_strerror truncates longer messages to fit these 1024 bytes.
        byte* buf = stackalloc byte[1024];

        // av_strerror returns 0 on success, and fills the buffer with the error string.
        // It returns a negative AVERROR code on failure.
        int ret = ffmpeg.av_strerror(errnum, buf, 1024);

        if (ret >= 0)
        {
            return Marshal.PtrToStringAnsi((IntPtr)buf) ?? $"Unknown error (Code: {errnum})";
        }

        return $"Unknown error (Code: {errnum})";
    }
}
