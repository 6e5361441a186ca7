using System;
using System.Buffers;
using System.IO;
using System.Threading;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

internal sealed unsafe partial class PNGSequenceEncoder
{
    /// <summary>
    /// Takes the frame size, pixel format and audio settings; nothing is created until Start.
    /// </summary>
    public PNGSequenceEncoder(EncoderSettings settings)
    {
        _settings = settings;
        _pixelFormat = settings.PixelFormat;
        _bytesPerPixel = _pixelFormat == AVPixelFormat.AV_PIX_FMT_RGBA ? 4 : 3;
        // RenderManager leaves WorkerCount at 0: one core is then left to the render thread.
        _workerCount = settings.WorkerCount > 0 ? settings.WorkerCount : Math.Max(1, Environment.ProcessorCount - 1);
    }

    /// <summary>
    /// Encodes queued frames to numbered PNG files with a codec context of its own until the queue
    /// is completed or the encoder aborts. The first failure of any worker is kept for the producer
    /// and cancels the others.
    /// </summary>
    private void RunPngWorker(int workerId)
    {
        AVCodecContext* codecContext = null;
        AVFrame* frame = null;
        AVPacket* packet = null;
        try
        {
            AVCodec* codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_PNG);
            codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (codecContext == null)
            {
                throw new Exception($"Failed to allocate the PNG codec context for worker {workerId}.");
            }
            codecContext->width = _settings.Width;
            codecContext->height = _settings.Height;
            codecContext->pix_fmt = _pixelFormat;
            // Video encoders refuse to open without a time base, though PNG files carry none.
            codecContext->time_base = new AVRational { num = 1, den = 1 };

            int ret;
            lock (CodecOpenLock)
            {
                ret = ffmpeg.avcodec_open2(codecContext, codec, null);
            }
            if (ret < 0)
            {
                throw new Exception($"Failed to open PNG encoder for worker {workerId} — {GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            frame = ffmpeg.av_frame_alloc();
            packet = ffmpeg.av_packet_alloc();
            if (frame == null || packet == null)
            {
                throw new Exception($"Failed to allocate the PNG frame or packet for worker {workerId}.");
            }
            frame->format = (int)_pixelFormat;
            frame->width = _settings.Width;
            frame->height = _settings.Height;

            int stride = _settings.Width * _bytesPerPixel;
            foreach (var job in _jobQueue!.GetConsumingEnumerable(_abortCts!.Token))
            {
                try
                {
                    fixed (byte* pixels = job.Buffer)
                    {
                        // The frame only borrows the pixels; the encoder copies them on send, so
                        // the buffer can go back to the pool right after.
                        bool flip = job.FlipVertically;
                        frame->data[0] = flip ? pixels + (long)(_settings.Height - 1) * stride : pixels;
                        frame->linesize[0] = flip ? -stride : stride;
                        frame->pts = job.FrameIndex;
                        WritePngFile(codecContext, frame, packet, job.FrameIndex);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(job.Buffer);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Dispose or another worker's failure cancelled the queue.
        }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref _workerException, ex, null);
            // Wakes a producer blocked in Add and stops the other workers.
            _abortCts?.Cancel();
        }
        finally
        {
            if (packet != null) ffmpeg.av_packet_free(&packet);
            if (frame != null) ffmpeg.av_frame_free(&frame);
            if (codecContext != null)
            {
                lock (CodecOpenLock)
                {
                    ffmpeg.avcodec_free_context(&codecContext);
                }
            }
        }
    }

    /// <summary>
    /// Encodes one frame and writes the packet to &lt;outputDirectory&gt;/&lt;frame index, 6 digits&gt;.png.
    /// </summary>
    private void WritePngFile(AVCodecContext* codecContext, AVFrame* frame, AVPacket* packet, long frameIndex)
    {
        int ret = ffmpeg.avcodec_send_frame(codecContext, frame);
        if (ret < 0)
        {
            throw new Exception($"Error occurred while sending frame {frameIndex} to PNG encoder: {GetFFmpegErrorString(ret)} (Code: {ret})");
        }

        string path = Path.Combine(_outputDirectory!, frameIndex.ToString("D6") + ".png");
        // PNG is intra-only with no delay, so every frame gives exactly one packet here.
        ret = ffmpeg.avcodec_receive_packet(codecContext, packet);
        if (ret < 0)
        {
            throw new Exception($"Error occurred while receiving PNG packet for frame {frameIndex}: {GetFFmpegErrorString(ret)} (Code: {ret})");
        }

        try
        {
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
            file.Write(new ReadOnlySpan<byte>(packet->data, packet->size));
        }
        finally
        {
            ffmpeg.av_packet_unref(packet);
        }
    }

    /// <summary>
    /// Creates the audio sidecar file (audio.m4a for AAC, audio.opus for Opus) in the output
    /// directory and writes its header, so WriteAudioSamples can encode into it.
    /// </summary>
    private void InitializeAudioFile(string outputDirectory, FFmpegNativeEncoder.AudioSettings audio)
    {
        string path = Path.Combine(outputDirectory, GetAudioFileName(audio.AudioCodecId));

        AVFormatContext* formatContext = null;
        int ret = ffmpeg.avformat_alloc_output_context2(&formatContext, null, null, path);
        if (formatContext == null)
        {
            throw new Exception($"Failed to create audio container for '{path}' — {GetFFmpegErrorString(ret)} (Code: {ret})");
        }
        _pAudioFormatContext = formatContext;

        _audioTrack = new FFmpegAudioTrack(_pAudioFormatContext, audio);
        FFmpegOutput.OpenFile(_pAudioFormatContext, path);

        _audioInputBytesPerSample = _audioTrack.InputBytesPerSample;
        _audioEnabled = true;
    }

    /// <summary>
    /// Encodes numSamples interleaved samples per channel into the sidecar. Called under _audioLock.
    /// </summary>
    private void WriteAudioSamplesInternal(byte* data, int numSamples)
    {
        _audioTrack!.Write(data, numSamples);
    }

    /// <summary>
    /// Encodes the samples still buffered, as a short last frame if needed, and drains the encoder.
    /// </summary>
    private void FlushAudioEncoder()
    {
        _audioTrack!.Flush();
    }
}
