using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using ADOFAIRenderer.Data;
using FFmpeg.AutoGen;
using MelonLoader;

namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// Encodes the rendered frames into one video file: a video stream from the first encoder of the
/// chosen codec that opens (hardware before software), and an optional audio stream in the same
/// container.
/// </summary>
internal sealed unsafe class FFmpegNativeEncoder : IRenderEncoder
{
    /// <summary>
    /// Audio track parameters; PNGSequenceEncoder uses them for its sidecar file too.
    /// </summary>
    public struct AudioSettings
    {
        /// <summary>Samples per second, input and output alike.</summary>
        public int SampleRate;
        public int Channels;
        /// <summary>Format of the samples WriteAudioSamples gets, interleaved.</summary>
        public AVSampleFormat InputSampleFormat;
        public AVCodecID AudioCodecId;
        /// <summary>Audio bitrate in bits per second.</summary>
        public int Bitrate;
    }

    /// <summary>
    /// Video parameters, with the audio track when there is one.
    /// </summary>
    public struct EncoderSettings
    {
        public int Width, Height;
        public double FPS;
        public Codec Codec;
        public RateControlMode Mode;
        /// <summary>Constant QP (or CRF where the encoder has no QP mode) for CQP.</summary>
        public int QualityValue;
        /// <summary>Target bitrate in kbps for CBR and VBR.</summary>
        public int TargetBitrate;
        /// <summary>Peak bitrate in kbps for VBR.</summary>
        public int MaxBitrate;
        /// <summary>Keyframe interval in seconds.</summary>
        public double GopSize;
        /// <summary>Skips the hardware encoders.</summary>
        public bool ForceSoftware;
        /// <summary>Optional audio settings. If null, the file has no audio stream.</summary>
        public AudioSettings? Audio;
    }

    private readonly EncoderSettings _settings;

    private AVFormatContext* _pFormatContext = null;
    private AVCodecContext*  _pCodecContext  = null;
    private AVStream*        _pStream        = null;
    private AVPacket*        _pPacket        = null;
    private AVFrame*         _pFrame         = null;
    private SwsContext*      _pSwsContext    = null;
    /// <summary>The input format _pSwsContext converts from.</summary>
    private AVPixelFormat    _swsSourceFormat;
    private FFmpegAudioTrack? _audioTrack    = null;

    private AVPixelFormat _pixelFormat;
    /// <summary>Frames sent so far, which is the pts of the next one.</summary>
    private long _frameCount;

    private volatile bool _isInitialized = false;
    private volatile bool _disposed = false;
    /// <summary>
    /// Held by every call that touches the FFmpeg contexts, so a Dispose from the main thread waits
    /// for a send or write in progress on the render thread.
    /// </summary>
    private readonly object _lock = new object();

    public FFmpegNativeEncoder(EncoderSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// The 8-bit 4:2:0 layout colour-converted frames must come in: NV12 when the chosen encoder
    /// takes it, otherwise YUV420P. Set by Start.
    /// </summary>
    public AVPixelFormat SelectedPixelFormat => _pixelFormat;

    /// <summary>
    /// Opens the encoders, then creates the file at outputPath, its muxer chosen by the extension,
    /// and writes the header. A codec or container this FFmpeg cannot serve fails before any file
    /// is created.
    /// </summary>
    public void Start(string outputPath)
    {
        if (_isInitialized || _disposed) return;

        try
        {
            AVFormatContext* formatContext = null;
            ffmpeg.avformat_alloc_output_context2(&formatContext, null, null, outputPath);
            // An extension FFmpeg does not know falls back to Matroska, which holds every codec.
            if (formatContext == null)
            {
                ffmpeg.avformat_alloc_output_context2(&formatContext, null, "matroska", outputPath);
            }
            if (formatContext == null)
            {
                throw new Exception($"Failed to create an output container for '{outputPath}'.");
            }
            _pFormatContext = formatContext;

            OpenVideoEncoder();

            _pStream = ffmpeg.avformat_new_stream(_pFormatContext, null);
            if (_pStream == null)
            {
                throw new Exception("Failed to add the video stream to the container.");
            }
            int ret = ffmpeg.avcodec_parameters_from_context(_pStream->codecpar, _pCodecContext);
            if (ret < 0)
            {
                throw new Exception($"Failed to copy video codec parameters — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }
            _pStream->time_base = _pCodecContext->time_base;
            _pStream->avg_frame_rate = _pCodecContext->framerate;

            if (_settings.Audio.HasValue)
            {
                _audioTrack = new FFmpegAudioTrack(_pFormatContext, _settings.Audio.Value);
            }

            _pPacket = ffmpeg.av_packet_alloc();
            _pFrame = ffmpeg.av_frame_alloc();
            if (_pPacket == null || _pFrame == null)
            {
                throw new Exception("Failed to allocate the video packet or frame.");
            }
            _pFrame->format = (int)_pCodecContext->pix_fmt;
            _pFrame->width = _settings.Width;
            _pFrame->height = _settings.Height;
            ret = ffmpeg.av_frame_get_buffer(_pFrame, 0);
            if (ret < 0)
            {
                throw new Exception($"Failed to allocate the video frame buffer — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            // Only now does anything reach the disk. A custom output path may name a folder that
            // does not exist yet.
            FileUtil.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            FFmpegOutput.OpenFile(_pFormatContext, outputPath);

            _frameCount = 0;
            // Set last, so the send methods keep rejecting frames until the file is ready.
            _isInitialized = true;

            Melon<RenderMod>.Logger.Msg(
                $"Video encoder started: {_settings.Width}x{_settings.Height} @ {_settings.FPS} fps, " +
                $"{_settings.Mode}, input={_pixelFormat}, audio={(_settings.Audio.HasValue ? ffmpeg.avcodec_get_name(_settings.Audio.Value.AudioCodecId) : "none")}, file={outputPath}");
        }
        catch (Exception ex) when (ex is NotSupportedException or DllNotFoundException)
        {
            // Dispose releases whatever was set up before the failure and marks the encoder
            // disposed, so it cannot be started again.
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

    /// <summary>
    /// Tries the catalogue's encoders for the codec in order, hardware first unless ForceSoftware,
    /// and keeps the first that FFmpeg has and that opens with the settings. Sets _pCodecContext
    /// and _pixelFormat; throws with every candidate's reason when none opens, or when the
    /// container cannot hold the video or audio codec.
    /// </summary>
    private void OpenVideoEncoder()
    {
        var failures = new List<string>();
        foreach (var candidate in VideoEncoder.All)
        {
            if (candidate.Codec != _settings.Codec || (candidate.IsHardware && _settings.ForceSoftware))
                continue;

            // Encoders missing from this FFmpeg build (vp9_nvenc does not exist at all) are skipped.
            AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name(candidate.Name);
            if (codec == null)
            {
                failures.Add($"{candidate.Name}: not in this FFmpeg build");
                continue;
            }
            // Every candidate makes the same codec, so these fail for all of them alike, and they
            // fail before an encoder is opened: libsvtav1 can hang when freed before its first
            // frame.
            EnsureContainerSupports(codec->id);
            if (_settings.Audio.HasValue)
            {
                EnsureContainerSupports(_settings.Audio.Value.AudioCodecId);
            }

            AVCodecContext* codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (codecContext == null)
            {
                throw new Exception("Failed to allocate the video codec context.");
            }
            try
            {
                var (encoderFormat, inputFormat) = ChoosePixelFormats(codec);
                ConfigureVideoEncoder(codecContext, candidate, encoderFormat);

                int ret;
                lock (PNGSequenceEncoder.CodecOpenLock)
                {
                    ret = ffmpeg.avcodec_open2(codecContext, codec, null);
                }
                if (ret < 0)
                {
                    throw new Exception($"{PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
                }

                _pCodecContext = codecContext;
                _pixelFormat = inputFormat;
                Melon<RenderMod>.Logger.Msg(
                    $"Video encoder: {candidate.Name} ({encoderFormat})" +
                    (failures.Count > 0 ? $", skipped {string.Join("; ", failures)}" : ""));
                return;
            }
            catch (Exception ex)
            {
                failures.Add($"{candidate.Name}: {ex.Message}");
                lock (PNGSequenceEncoder.CodecOpenLock)
                {
                    ffmpeg.avcodec_free_context(&codecContext);
                }
            }
        }

        throw new Exception(
            $"No encoder available for {_settings.Codec}{(_settings.ForceSoftware ? " (software only)" : "")}" +
            (failures.Count > 0 ? $": {string.Join("; ", failures)}." : "."));
    }

    /// <summary>
    /// The format the encoder is opened with and the layout frames are handed in: NV12 when the
    /// encoder lists it, else YUV420P. An encoder that takes neither (libvvenc is 10-bit only) is
    /// opened with its first format, and frames are converted to it.
    /// </summary>
    private static (AVPixelFormat Encoder, AVPixelFormat Input) ChoosePixelFormats(AVCodec* codec)
    {
        void* configs = null;
        int count = 0;
        ffmpeg.avcodec_get_supported_config(null, codec, AVCodecConfig.AV_CODEC_CONFIG_PIX_FORMAT, 0, &configs, &count);
        var formats = new ReadOnlySpan<AVPixelFormat>(configs, count);
        if (formats.Contains(AVPixelFormat.AV_PIX_FMT_NV12))
            return (AVPixelFormat.AV_PIX_FMT_NV12, AVPixelFormat.AV_PIX_FMT_NV12);
        // An empty list means the encoder takes any format.
        if (formats.IsEmpty || formats.Contains(AVPixelFormat.AV_PIX_FMT_YUV420P))
            return (AVPixelFormat.AV_PIX_FMT_YUV420P, AVPixelFormat.AV_PIX_FMT_YUV420P);
        return (formats[0], AVPixelFormat.AV_PIX_FMT_YUV420P);
    }

    /// <summary>
    /// Size, timing, GOP, BT.709 limited-range tags and rate control, set before the encoder opens.
    /// </summary>
    private void ConfigureVideoEncoder(AVCodecContext* codecContext, VideoEncoder encoder, AVPixelFormat pixelFormat)
    {
        codecContext->width = _settings.Width;
        codecContext->height = _settings.Height;
        codecContext->pix_fmt = pixelFormat;

        // 29.97003 becomes 30000/1001; each frame is one tick.
        AVRational frameRate = ffmpeg.av_d2q(_settings.FPS, 100000);
        codecContext->framerate = frameRate;
        codecContext->time_base = ffmpeg.av_inv_q(frameRate);
        // 2.0 s at 60 fps gives 120 frames.
        codecContext->gop_size = Math.Max(1, (int)Math.Round(_settings.GopSize * _settings.FPS));
        if (encoder == VideoEncoder.LibVvenc)
        {
            // libvvenc takes its intra period in whole seconds and ignores gop_size.
            SetOption(codecContext, "period", Math.Max(1, (int)Math.Round(_settings.GopSize)).ToString(CultureInfo.InvariantCulture));
        }

        // Matches FrameReader's conversion: BT.709 coefficients, limited range.
        codecContext->color_range = AVColorRange.AVCOL_RANGE_MPEG;
        codecContext->color_primaries = AVColorPrimaries.AVCOL_PRI_BT709;
        codecContext->color_trc = AVColorTransferCharacteristic.AVCOL_TRC_BT709;
        codecContext->colorspace = AVColorSpace.AVCOL_SPC_BT709;

        // 0 lets the software encoders use every core; the context's default is a single thread.
        codecContext->thread_count = 0;
        if ((_pFormatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
        {
            codecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
        }

        ApplyRateControl(codecContext, encoder);
    }

    /// <summary>
    /// Sets CBR, VBR or constant QP with the options each encoder reads. Bitrates come in kbps.
    /// Throws when the encoder has no such mode or rejects an option, so the next candidate is
    /// tried instead of encoding with other settings than asked.
    /// </summary>
    private void ApplyRateControl(AVCodecContext* codecContext, VideoEncoder encoder)
    {
        long targetBitrate = _settings.TargetBitrate * 1000L;
        switch (_settings.Mode)
        {
            case RateControlMode.CBR:
                codecContext->bit_rate = targetBitrate;
                codecContext->rc_max_rate = targetBitrate;
                // One second of data.
                codecContext->rc_buffer_size = (int)targetBitrate;
                if (encoder.Kind is EncoderKind.NVENC or EncoderKind.AMF)
                    SetOption(codecContext, "rc", "cbr");
                else if (encoder == VideoEncoder.Libx264)
                    SetOption(codecContext, "nal-hrd", "cbr");
                else if (encoder == VideoEncoder.LibvpxVP9)
                    // libvpx switches to CBR when minrate, maxrate and the bitrate are equal.
                    codecContext->rc_min_rate = targetBitrate;
                else if (encoder == VideoEncoder.LibSvtAv1)
                    // SVT-AV1 serves CBR only in low delay, and rejects a maximum bitrate equal to the target.
                    SetOption(codecContext, "svtav1-params", "pred-struct=1:mbr=0");
                break;

            case RateControlMode.VBR:
                long maxBitrate = _settings.MaxBitrate * 1000L;
                codecContext->bit_rate = targetBitrate;
                codecContext->rc_max_rate = maxBitrate;
                codecContext->rc_buffer_size = (int)(2 * maxBitrate);
                if (encoder.Kind == EncoderKind.NVENC)
                    SetOption(codecContext, "rc", "vbr");
                else if (encoder.Kind == EncoderKind.AMF)
                    SetOption(codecContext, "rc", "vbr_peak");
                break;

            case RateControlMode.CQP:
                string qp = _settings.QualityValue.ToString(CultureInfo.InvariantCulture);
                codecContext->bit_rate = 0;
                switch (encoder.Kind)
                {
                    case EncoderKind.NVENC:
                        SetOption(codecContext, "rc", "constqp");
                        SetOption(codecContext, "qp", qp);
                        break;
                    case EncoderKind.AMF:
                        SetOption(codecContext, "rc", "cqp");
                        SetOption(codecContext, "qp_i", qp);
                        SetOption(codecContext, "qp_p", qp);
                        // Only the AMF encoders with B-frames have a B-frame QP.
                        if (ffmpeg.av_opt_find(codecContext->priv_data, "qp_b", null, 0, 0) != null)
                            SetOption(codecContext, "qp_b", qp);
                        break;
                    case EncoderKind.QSV:
                        // QSV reads the QP from global_quality in lambda units.
                        codecContext->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
                        codecContext->global_quality = _settings.QualityValue * ffmpeg.FF_QP2LAMBDA;
                        break;
                    case EncoderKind.Software:
                        switch (encoder.Name)
                        {
                            case "libx264":
                            case "libsvtav1":
                            case "libvvenc":
                                SetOption(codecContext, "qp", qp);
                                break;
                            case "libx265":
                                SetOption(codecContext, "x265-params", "qp=" + qp);
                                break;
                            case "libvpx-vp9":
                            case "libaom-av1":
                                // Constant quality needs a zero bitrate, set above.
                                SetOption(codecContext, "crf", qp);
                                break;
                            default:
                                throw new Exception("no constant-QP setting known for this encoder");
                        }
                        break;
                    default:
                        throw new Exception("this encoder has no constant-QP mode");
                }
                break;
        }
    }

    /// <summary>
    /// Sets an encoder-specific option, throwing when the encoder lacks it or rejects the value.
    /// </summary>
    private static void SetOption(AVCodecContext* codecContext, string name, string value)
    {
        int ret = ffmpeg.av_opt_set(codecContext->priv_data, name, value, 0);
        if (ret < 0)
        {
            throw new Exception($"option {name}={value} was rejected — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
        }
    }

    /// <summary>
    /// Throws when the container chosen by the extension cannot hold the codec, before anything is
    /// written. avformat_query_codec answers for most pairs; mov (VP9, AV1 and Opus only in its MP4
    /// mode) and AVI (no proper AV1 mapping) accept some there that they refuse or serve badly.
    /// </summary>
    private void EnsureContainerSupports(AVCodecID codecId)
    {
        AVOutputFormat* format = _pFormatContext->oformat;
        string muxer = Marshal.PtrToStringAnsi((IntPtr)format->name) ?? "";
        bool unsupported = ffmpeg.avformat_query_codec(format, codecId, ffmpeg.FF_COMPLIANCE_NORMAL) == 0 || (muxer, codecId) switch
        {
            ("mov", AVCodecID.AV_CODEC_ID_VP9 or AVCodecID.AV_CODEC_ID_AV1 or AVCodecID.AV_CODEC_ID_OPUS) => true,
            ("avi", AVCodecID.AV_CODEC_ID_AV1 or AVCodecID.AV_CODEC_ID_OPUS) => true,
            _ => false,
        };
        if (unsupported)
        {
            throw new Exception(
                $"The {muxer} container cannot hold {ffmpeg.avcodec_get_name(codecId)}. " +
                "Please choose another file extension or codec.");
        }
    }

    public void SendDataFromNativeBuffer(IntPtr pointer, int length,
                                         bool isColorConverted, bool flipVertically = false)
    {
        // Frames sent before Start or after End or Dispose are dropped silently.
        if (_disposed || !_isInitialized) return;

        if (pointer == IntPtr.Zero || length <= 0)
            return;

        EncodeFrame((byte*)pointer.ToPointer(), length, isColorConverted, flipVertically);
    }

    public void SendDataFromBuffer(byte[] buffer, int length,
                                   bool isColorConverted, bool flipVertically = false)
    {
        if (_disposed || !_isInitialized) return;

        if (length <= 0 || length > buffer.Length)
            throw new ArgumentException(
                $"Frame length ({length} bytes) is invalid for buffer of size {buffer.Length}.");

        fixed (byte* ptr = buffer)
        {
            EncodeFrame(ptr, length, isColorConverted, flipVertically);
        }
    }

    /// <summary>
    /// Copies or converts one frame into the encoder's frame and encodes it. The input is either
    /// tightly packed SelectedPixelFormat planes (isColorConverted) or RGBA rows; flipVertically
    /// means the rows come bottom-up.
    /// </summary>
    private void EncodeFrame(byte* source, int length, bool isColorConverted, bool flipVertically)
    {
        int width = _settings.Width, height = _settings.Height;
        AVPixelFormat sourceFormat = isColorConverted ? _pixelFormat : AVPixelFormat.AV_PIX_FMT_RGBA;
        // Longer buffers are accepted; only the first expectedSize bytes are read.
        int expectedSize = ffmpeg.av_image_get_buffer_size(sourceFormat, width, height, 1);
        if (length < expectedSize)
        {
            throw new ArgumentException($"Frame buffer is too small: {length} bytes, {expectedSize} bytes required for {width}x{height} {sourceFormat}.");
        }

        byte_ptrArray4 sourceData = default;
        int_array4 sourceStride = default;
        ffmpeg.av_image_fill_arrays(ref sourceData, ref sourceStride, source, sourceFormat, width, height, 1);
        if (flipVertically)
        {
            // Starting each plane at its last row with a negative stride reads it bottom-up.
            int chromaShift = ffmpeg.av_pix_fmt_desc_get(sourceFormat)->log2_chroma_h;
            for (uint i = 0; i < 4 && sourceData[i] != null; i++)
            {
                int planeHeight = i == 0 ? height : -(-height >> chromaShift);
                sourceData[i] += (long)sourceStride[i] * (planeHeight - 1);
                sourceStride[i] = -sourceStride[i];
            }
        }

        lock (_lock)
        {
            // Checked again inside the lock: Dispose may have run while this thread waited.
            if (_disposed || !_isInitialized) return;

            int ret = ffmpeg.av_frame_make_writable(_pFrame);
            if (ret < 0)
            {
                throw new Exception($"Failed to make the video frame writable — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            if (sourceFormat == _pCodecContext->pix_fmt)
            {
                byte_ptrArray4 frameData = default;
                int_array4 frameStride = default;
                for (uint i = 0; i < 4; i++)
                {
                    frameData[i] = _pFrame->data[i];
                    frameStride[i] = _pFrame->linesize[i];
                }
                ffmpeg.av_image_copy(ref frameData, ref frameStride, ref sourceData, ref sourceStride, sourceFormat, width, height);
            }
            else
            {
                ConvertWithSws(sourceFormat, sourceData, sourceStride);
            }

            _pFrame->pts = _frameCount++;
            FFmpegOutput.SendFrameAndWritePackets(_pFormatContext, _pCodecContext, _pStream, _pPacket, _pFrame);
        }
    }

    /// <summary>
    /// Converts RGBA (or, for an encoder that takes no 8-bit 4:2:0 layout, SelectedPixelFormat)
    /// into the encoder's frame with BT.709 coefficients and limited-range output.
    /// </summary>
    private void ConvertWithSws(AVPixelFormat sourceFormat, byte_ptrArray4 sourceData, int_array4 sourceStride)
    {
        int width = _settings.Width, height = _settings.Height;
        if (_pSwsContext == null || _swsSourceFormat != sourceFormat)
        {
            ffmpeg.sws_freeContext(_pSwsContext);
            // Accurate rounding: without it this FFmpeg build's converter writes wrong chroma for
            // planar 4:2:0 output.
            _pSwsContext = ffmpeg.sws_getContext(width, height, sourceFormat, width, height, _pCodecContext->pix_fmt,
                                                 ffmpeg.SWS_BILINEAR | ffmpeg.SWS_ACCURATE_RND, null, null, null);
            if (_pSwsContext == null)
            {
                throw new Exception($"Cannot convert {sourceFormat} to {_pCodecContext->pix_fmt} at {width}x{height}.");
            }
            _swsSourceFormat = sourceFormat;

            int* coefficients = ffmpeg.sws_getCoefficients(ffmpeg.SWS_CS_ITU709);
            int_array4 table = default;
            for (uint i = 0; i < 4; i++) table[i] = coefficients[i];
            // RGB input is full range; YUV input is already limited range.
            int sourceRange = sourceFormat == AVPixelFormat.AV_PIX_FMT_RGBA ? 1 : 0;
            ffmpeg.sws_setColorspaceDetails(_pSwsContext, in table, sourceRange, in table, 0, 0, 1 << 16, 1 << 16);
        }

        ffmpeg.sws_scale(_pSwsContext, sourceData.ToArray(), sourceStride.ToArray(), 0, height,
                         _pFrame->data.ToArray(), _pFrame->linesize.ToArray());
    }

    /// <summary>
    /// Encodes interleaved audio; numSamples counts samples per channel. Ignored when the file has
    /// no audio stream.
    /// </summary>
    public void WriteAudioSamples(float[] samples, int numSamples)
    {
        lock (_lock)
        {
            if (_disposed || !_isInitialized || _audioTrack == null)
                return;

            // The check is in bytes against 4 bytes per float, as in PNGSequenceEncoder.
            if (numSamples < 0 || (long)numSamples * _audioTrack.InputBytesPerSample > samples.Length * 4L)
                throw new ArgumentException($"Audio sample count ({numSamples} per channel) exceeds the buffer size ({samples.Length} floats).");

            fixed (float* ptr = samples)
            {
                _audioTrack.Write((byte*)ptr, numSamples);
            }
        }
    }

    /// <summary>
    /// Drains the video encoder, flushes the audio, writes the trailer and closes the file.
    /// Throws on failure; the file is then incomplete.
    /// </summary>
    public void End()
    {
        lock (_lock)
        {
            if (_disposed || !_isInitialized) return;

            try
            {
                // A null frame makes the encoder give out the frames it still holds.
                FFmpegOutput.SendFrameAndWritePackets(_pFormatContext, _pCodecContext, _pStream, _pPacket, null);
                _audioTrack?.Flush();

                int ret = ffmpeg.av_write_trailer(_pFormatContext);
                if (ret < 0)
                {
                    throw new Exception($"Failed to write container trailer — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
                }

                // Closed here, not in Dispose, so the file is complete on disk when End returns.
                ret = ffmpeg.avio_closep(&_pFormatContext->pb);
                if (ret < 0)
                {
                    throw new Exception($"Failed to close the output file — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
                }
            }
            finally
            {
                _isInitialized = false;
            }
        }
    }

    /// <summary>
    /// Frees every FFmpeg context and closes the file, complete or not. Safe to call more than once
    /// and from another thread while a send or write runs; it waits for that call to finish.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _isInitialized = false;

            if (_pSwsContext != null)
            {
                ffmpeg.sws_freeContext(_pSwsContext);
                _pSwsContext = null;
            }

            if (_pFrame != null)
            {
                AVFrame* frame = _pFrame;
                ffmpeg.av_frame_free(&frame);
                _pFrame = null;
            }

            if (_pPacket != null)
            {
                AVPacket* packet = _pPacket;
                ffmpeg.av_packet_free(&packet);
                _pPacket = null;
            }

            if (_pCodecContext != null)
            {
                AVCodecContext* codecContext = _pCodecContext;
                lock (PNGSequenceEncoder.CodecOpenLock)
                {
                    ffmpeg.avcodec_free_context(&codecContext);
                }
                _pCodecContext = null;
            }

            if (_audioTrack != null)
            {
                _audioTrack.Dispose();
                _audioTrack = null;
            }

            if (_pFormatContext != null)
            {
                FFmpegOutput.Free(_pFormatContext);
                _pFormatContext = null;
            }
            _pStream = null;
        }

        GC.SuppressFinalize(this);
    }

    ~FFmpegNativeEncoder()
    {
        Dispose();
    }
}
