using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg
{
    internal sealed unsafe partial class FFmpegNativeDecoder : IDisposable
    {
        private AVFormatContext* _pFormatContext;
        private AVCodecContext* _pCodecContext;
        private AVBufferRef* _hwDeviceCtx;
        private AVFrame* _pDecodedFrame;
        private AVFrame* _pHwTransferFrame;
        private AVFrame* _pConvertedFrame;
        private AVFrame* _pCachedFrame;
        /// <summary>
        /// Tells whether _pCachedFrame holds data; the frame stays allocated either way.
        /// </summary>
        private bool _hasCachedFrame;
        private AVPacket* _pPacket;
        private SwsContext* _pSwsContext;
        private AVCodecContext_get_format _getFormatDelegate;

        private bool _isHwDecoding;
        private AVHWDeviceType _hwDeviceType;
        private AVPixelFormat _hwPixFmt;
        private AVPixelFormat _downloadedPixFmt;

        private int _videoStreamIndex;
        private long _currentFrameIndex;
        private AVRational _timeBase;
        private bool _isOpened;
        private bool _disposed;
        private bool _isDraining;
        private int _skippedPacketCount;
        /// <summary>
        /// Caps the skipped-packet warnings; the count itself keeps growing.
        /// </summary>
        private const int MaxLoggedSkippedPackets = 5;
        private readonly object _lock = new object();

        /// <summary>
        /// Preference order for hardware candidates, earliest first.
        /// </summary>
        private static readonly AVHWDeviceType[] PreferredHwDeviceTypes =
        {
            AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
            AVHWDeviceType.AV_HWDEVICE_TYPE_DXVA2,
            AVHWDeviceType.AV_HWDEVICE_TYPE_QSV,
            AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA,
            AVHWDeviceType.AV_HWDEVICE_TYPE_D3D12VA,
            AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI,
            AVHWDeviceType.AV_HWDEVICE_TYPE_VIDEOTOOLBOX
        };

        /// <summary>
        /// Value equality (device type plus pixel format) is what deduplicates candidates in
        /// TryInitializeHwDecoder.
        /// </summary>
        private record struct HwConfigCandidate : IEquatable<HwConfigCandidate>
        {
            public AVHWDeviceType DeviceType;
            public AVPixelFormat PixelFormat;
        }

        // Source video pixel format
        private AVPixelFormat _srcPixFmt;
        // Active conversion output target pixel format
        private AVPixelFormat _dstPixFmt;
        private int _srcWidth;
        private int _srcHeight;

        private int _srcSwsColorspace;
        private bool _srcFullRange;

        public const int ColorMatrixBT709 = 0;
        public const int ColorMatrixBT601 = 1;
        public const int ColorMatrixBT2020 = 2;
        /// <summary>
        /// Targets at least this many frames ahead are reached by seeking rather than by decoding
        /// every frame in between.
        /// </summary>
        private const int MaxForwardDecodeFrames = 60;

        /// <summary>
        /// Video width in pixels.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Video height in pixels.
        /// </summary>
        public int Height { get; private set; }

        /// <summary>
        /// Video frame rate in frames per second (FPS).
        /// </summary>
        public double FPS { get; private set; }

        /// <summary>
        /// Total playback duration of the video in seconds.
        /// </summary>
        public double Duration { get; private set; }

        /// <summary>
        /// Total number of frames in the video stream.
        /// </summary>
        public long TotalFrames { get; private set; }

        /// <summary>
        /// Index of the current video playback frame.
        /// </summary>
        public long CurrentFrameIndex
        {
            get { lock (_lock) return _currentFrameIndex; }
        }

        /// <summary>
        /// The current playback or decoding time in seconds.
        /// </summary>
        public double CurrentTime
        {
            // Reports 0 when FPS is not positive.
            get { lock (_lock) return FPS > 0 ? _currentFrameIndex / FPS : 0; }
        }

        private static int GetColorMatrixId(AVColorSpace colorspace)
        {
            // Unspecified or unrecognised colour spaces are treated as BT.709.
            switch (colorspace)
            {
                case AVColorSpace.AVCOL_SPC_BT709:
                    return ColorMatrixBT709;
                case AVColorSpace.AVCOL_SPC_BT2020_NCL:
                    return ColorMatrixBT2020;
                case AVColorSpace.AVCOL_SPC_BT470BG:
                case AVColorSpace.AVCOL_SPC_SMPTE170M:
                    return ColorMatrixBT601;
                default:
                    return ColorMatrixBT709;
            }
        }

        /// <summary>
        /// Whether hardware-accelerated decoding is currently active.
        /// </summary>
        public bool IsHardwareAccelerated
        {
            get { lock (_lock) return _isHwDecoding; }
        }

        /// <summary>
        /// The hardware device type currently used for decoding (null if software decoding is active).
        /// </summary>
        public AVHWDeviceType? HardwareDeviceType
        {
            // Null while decoding in software.
            get { lock (_lock) return _isHwDecoding ? _hwDeviceType : (AVHWDeviceType?)null; }
        }

        private bool TryInitializeHwDecoder(AVCodec* decoder, AVStream* stream)
        {
            List<HwConfigCandidate> candidates = new List<HwConfigCandidate>();
            for (int i = 0;; i++)
            {
                AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(decoder, i);
                if (config == null)
                    break;

                // Only configs usable through a device context are kept, since each candidate is
                // opened with av_hwdevice_ctx_create.
                if ((config->methods & (int)AV_CODEC_HW_CONFIG_METHOD.AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX) == (int)AV_CODEC_HW_CONFIG_METHOD.AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX)
                {
                    candidates.Add(new HwConfigCandidate
                    {
                        DeviceType = config->device_type,
                        PixelFormat = config->pix_fmt
                    });
                }
            }

            // The codec has no device-context hardware config, so the caller stays on software
            // decoding.
            if (candidates.Count == 0)
                return false;

            // Prefer known high-performance HW device types, but still fall back to all supported candidates.
            List<HwConfigCandidate> orderedCandidates = new List<HwConfigCandidate>();
            foreach (var preferred in PreferredHwDeviceTypes)
            {
                foreach (var candidate in candidates)
                {
                    // Contains uses the record struct's value equality, so a device/format pair is
                    // added only once even if the codec reports it more than once.
                    if (candidate.DeviceType == preferred && !orderedCandidates.Contains(candidate))
                        orderedCandidates.Add(candidate);
                }
            }
            // Device types missing from PreferredHwDeviceTypes are still tried, after the
            // preferred ones, in the order the codec reports them.
            foreach (var candidate in candidates)
            {
                if (!orderedCandidates.Contains(candidate))
                    orderedCandidates.Add(candidate);
            }

            foreach (var candidate in orderedCandidates)
            {
                AVBufferRef* hwDeviceCtx = null;
                int res;

                // QSV needs an explicit child device type.
                if (candidate.DeviceType == AVHWDeviceType.AV_HWDEVICE_TYPE_QSV)
                {
                    // QSV is created on top of another device: d3d11va on Windows, vaapi
                    // elsewhere.
                    string childType = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "d3d11va" : "vaapi";
                    AVDictionary* opts = null;
                    ffmpeg.av_dict_set(&opts, "child_device_type", childType, 0);
                    res = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_QSV, null, opts, 0);
                    ffmpeg.av_dict_free(&opts);

                    if (res < 0)
                    {
                        // Fall back to the default child device.
                        res = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_QSV, null, null, 0);
                    }
                }
                else
                {
                    res = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, candidate.DeviceType, null, null, 0);
                }

                if (res < 0 || hwDeviceCtx == null)
                {
                    // A failed create can still leave a non-null pointer, which is released here
                    // before moving on.
                    if (hwDeviceCtx != null)
                    {
                        ffmpeg.av_buffer_unref(&hwDeviceCtx);
                        hwDeviceCtx = null;
                    }

                    MelonLoader.Melon<RenderMod>.Logger.Msg($"[FFmpegNativeDecoder] Hardware device creation failed for {candidate.DeviceType}: {GetFFmpegErrorString(res)}. Trying next candidate...");
                    continue;
                }

                _hwDeviceCtx = hwDeviceCtx;
                _hwPixFmt = candidate.PixelFormat;
                _hwDeviceType = candidate.DeviceType;
                _isHwDecoding = true;

                // NV12 is the CPU format of frames downloaded from the hardware surface
                _downloadedPixFmt = AVPixelFormat.AV_PIX_FMT_NV12;

                // The codec context takes its own reference to the device; _hwDeviceCtx keeps a
                // separate one, so both have to be released (Dispose unrefs this one after freeing
                // the codec context).
                _pCodecContext->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);
                if (_pCodecContext->hw_device_ctx == null)
                {
                    MelonLoader.Melon<RenderMod>.Logger.Warning($"[FFmpegNativeDecoder] Failed to reference HW device context for {candidate.DeviceType}. Retrying next candidate...");
                    AVBufferRef* hwDeviceCtxToUnref = _hwDeviceCtx;
                    ffmpeg.av_buffer_unref(&hwDeviceCtxToUnref);
                    _hwDeviceCtx = null;
                    _isHwDecoding = false;
                    continue;
                }

                // Kept in a field so the garbage collector does not collect the delegate while the
                // codec context still holds the native function pointer made from it.
                _getFormatDelegate = GetFormat;
                _pCodecContext->get_format = (AVCodecContext_get_format_func)_getFormatDelegate;
                _pCodecContext->thread_count = 1;

                int openRes = ffmpeg.avcodec_open2(_pCodecContext, decoder, null);
                if (openRes >= 0)
                {
                    MelonLoader.Melon<RenderMod>.Logger.Msg($"[FFmpegNativeDecoder] Hardware decoding enabled successfully: Device={candidate.DeviceType}, SurfaceFormat={candidate.PixelFormat}");
                    return true;
                }

                MelonLoader.Melon<RenderMod>.Logger.Warning($"[FFmpegNativeDecoder] avcodec_open2 failed with HW device {candidate.DeviceType}: {GetFFmpegErrorString(openRes)}. Retrying next candidate...");
                if (_pCodecContext != null)
                {
                    AVCodecContext* ctxToFree = _pCodecContext;
                    ffmpeg.avcodec_free_context(&ctxToFree);
                    _pCodecContext = null;
                }
                if (_hwDeviceCtx != null)
                {
                    AVBufferRef* hwDeviceCtxToUnref = _hwDeviceCtx;
                    ffmpeg.av_buffer_unref(&hwDeviceCtxToUnref);
                    _hwDeviceCtx = null;
                }
                _isHwDecoding = false;
                _getFormatDelegate = null;

                // Recreate codec context before trying the next candidate
                _pCodecContext = ffmpeg.avcodec_alloc_context3(decoder);
                if (_pCodecContext == null)
                {
                    throw new Exception("Failed to re-allocate codec context during fallback.");
                }
                if (ffmpeg.avcodec_parameters_to_context(_pCodecContext, stream->codecpar) < 0)
                {
                    throw new Exception("Failed to copy codec parameters during fallback.");
                }
            }

            // Every candidate failed. _pCodecContext is still allocated, unopened and holds no
            // device reference, so the caller can open it for software decoding.
            return false;
        }

        private bool ReadAndSendPacket()
        {
            int response;
            while (true)
            {
                // Releases whatever the previous iteration or call left in the packet before it is
                // reused.
                ffmpeg.av_packet_unref(_pPacket);
                response = ffmpeg.av_read_frame(_pFormatContext, _pPacket);
                // End of file and read errors both return false; no packet is sent.
                if (response < 0)
                {
                    return false;
                }

                if (_pPacket->stream_index == _videoStreamIndex)
                {
                    response = ffmpeg.avcodec_send_packet(_pCodecContext, _pPacket);
                    // The decoder holds its own reference to the packet data after a send, so the
                    // packet can be released at once.
                    ffmpeg.av_packet_unref(_pPacket);

                    // Corrupt packets are skipped rather than ending playback. Only the first
                    // MaxLoggedSkippedPackets are logged.
                    if (response == ffmpeg.AVERROR_INVALIDDATA)
                    {
                        _skippedPacketCount++;
                        if (_skippedPacketCount <= MaxLoggedSkippedPackets)
                        {
                            MelonLoader.Melon<RenderMod>.Logger.Warning($"[FFmpegNativeDecoder] Skipped an invalid video packet ({_skippedPacketCount}): {GetFFmpegErrorString(response)}");
                        }
                        continue;
                    }

                    break;
                }
            }

            // Here response comes from avcodec_send_packet; any failure other than invalid data
            // throws.
            if (response < 0)
            {
                throw new Exception("Error sending packet to decoder: " + GetFFmpegErrorString(response));
            }

            return true;
        }

        private static int GetSwsColorspace(AVColorSpace colorspace)
        {
            switch (GetColorMatrixId(colorspace))
            {
                case ColorMatrixBT601:
                    return ffmpeg.SWS_CS_ITU601;
                case ColorMatrixBT2020:
                    return ffmpeg.SWS_CS_BT2020;
                default:
                    return ffmpeg.SWS_CS_ITU709;
            }
        }

        private void InitOrUpdateSwsContext(AVPixelFormat srcFormat, int srcWidth, int srcHeight, AVPixelFormat dstFormat, AVFrame* colorFrame = null)
        {
            int swsColorspace = 0;
            bool fullRange = false;
            // Matrix and range are only applied for RGBA output. For the YUV targets both stay at
            // 0/false, so no colour override is made.
            if (colorFrame != null && dstFormat == AVPixelFormat.AV_PIX_FMT_RGBA)
            {
                swsColorspace = GetSwsColorspace(colorFrame->colorspace);
                fullRange = IsFullRange(colorFrame);
            }

            // The colour settings are part of the cache key, so a change in colourspace or range
            // mid-stream rebuilds the context.
            if (_pSwsContext != null &&
                _srcPixFmt == srcFormat && _srcWidth == srcWidth && _srcHeight == srcHeight && _dstPixFmt == dstFormat &&
                _srcSwsColorspace == swsColorspace && _srcFullRange == fullRange)
            {
                return;
            }

            if (_pSwsContext != null)
            {
                ffmpeg.sws_freeContext(_pSwsContext);
                _pSwsContext = null;
            }

            _srcPixFmt = srcFormat;
            _srcWidth = srcWidth;
            _srcHeight = srcHeight;
            _dstPixFmt = dstFormat;
            _srcSwsColorspace = swsColorspace;
            _srcFullRange = fullRange;

            // The output is always Width x Height, so a source frame of another size is scaled
            // with bilinear filtering.
            _pSwsContext = ffmpeg.sws_getContext(
                srcWidth, srcHeight, srcFormat,
                Width, Height, dstFormat,
                ffmpeg.SWS_BILINEAR, null, null, null);

            if (_pSwsContext == null)
            {
                throw new Exception($"Failed to initialize SwsContext (src: {srcFormat} {srcWidth}x{srcHeight} -> dst: {dstFormat} {Width}x{Height}).");
            }

            // 0 is the value set above for non-RGBA targets; GetSwsColorspace never returns it.
            if (swsColorspace != 0)
            {
                ApplySwsColorspace(swsColorspace, fullRange);
            }
        }

        private void ApplySwsColorspace(int swsColorspace, bool fullRange)
        {
            int* inv = null;
            int* tbl = null;
            int srcRange = 0, dstRange = 0, brightness = 0, contrast = 0, saturation = 0;
            // If the current details cannot be read, the context keeps libswscale's default colour
            // handling.
            if (ffmpeg.sws_getColorspaceDetails(_pSwsContext, &inv, &srcRange, &tbl, &dstRange, &brightness, &contrast, &saturation) < 0)
            {
                return;
            }

            // The requested matrix and the stream's range are applied to the source (YUV) side.
            // The destination range and the brightness, contrast and saturation read above are
            // passed back unchanged.
            int* requestedTable = ffmpeg.sws_getCoefficients(swsColorspace);
            int_array4 table = default;
            int_array4 inverseTable = default;
            // The binding takes int_array4 by ref, so the native four-entry tables are copied into
            // locals.
            for (uint i = 0; i < 4; i++)
            {
                table[i] = requestedTable[i];
                inverseTable[i] = inv[i];
            }

            ffmpeg.sws_setColorspaceDetails(
                _pSwsContext,
                ref table,
                fullRange ? 1 : 0,
                ref inverseTable,
                dstRange,
                brightness,
                contrast,
                saturation);
        }

        private double GetFrameTimestamp(AVFrame* frame)
        {
            // best_effort_timestamp is preferred, then pts. With neither, the time is derived from
            // the running frame index.
            long frameTs = frame->best_effort_timestamp;
            if (frameTs == ffmpeg.AV_NOPTS_VALUE) frameTs = frame->pts;

            if (frameTs == ffmpeg.AV_NOPTS_VALUE)
            {
                return FPS > 0 ? _currentFrameIndex / FPS : 0;
            }

            return frameTs * ffmpeg.av_q2d(_timeBase);
        }

        private double GetTimestampAndUpdateIndex(AVFrame* frame)
        {
            double timestamp = GetFrameTimestamp(frame);
            long frameTs = frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? frame->best_effort_timestamp : frame->pts;
            if (frameTs == ffmpeg.AV_NOPTS_VALUE)
            {
                // With no timestamp the frame is assumed to follow the previous one directly.
                _currentFrameIndex++;
            }
            else
            {
                // The index follows the timestamp, e.g. 2.5 s at 30 fps gives frame 75.
                _currentFrameIndex = (long)Math.Round(timestamp * FPS);
            }
            return timestamp;
        }

        private void ClearConvertedFramePointers()
        {
            if (_pConvertedFrame == null)
            {
                return;
            }

            // Eight is the size of AVFrame's data and linesize arrays. Clearing them leaves no
            // pointers into an earlier output buffer.
            for (uint i = 0; i < 8; i++)
            {
                _pConvertedFrame->data[i] = null;
                _pConvertedFrame->linesize[i] = 0;
            }
        }

        /// <summary>
        /// Tries to read, decode, and convert the next video frame to raw 32-bit RGBA format.
        /// </summary>
        /// <param name="outBuffer">Pointer to the output memory buffer.</param>
        /// <param name="outStride">Number of bytes per row in the output buffer.</param>
        /// <param name="vflip">Whether to vertically flip the decoded frame rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame (derived from the PTS field).</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadFrame(IntPtr outBuffer, int outStride, bool vflip, out double timestamp)
        {
            return TryReadFrame((byte*)outBuffer.ToPointer(), outStride, vflip, out timestamp);
        }

        /// <summary>
        /// Tries to read, decode, and convert the next video frame to raw 32-bit RGBA format directly into a NativeArray buffer.
        /// </summary>
        /// <param name="outBuffer">NativeArray buffer to write the decoded pixel data to.</param>
        /// <param name="vflip">Whether to vertically flip the decoded frame rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame (derived from the PTS field).</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadFrame(NativeArray<byte> outBuffer, bool vflip, out double timestamp)
        {
            if (!outBuffer.IsCreated)
            {
                throw new ArgumentException("Output buffer is not created or already disposed.", nameof(outBuffer));
            }

            // Four bytes per RGBA pixel, computed as long so large sizes do not overflow int;
            // 1920x1080 needs 8,294,400 bytes.
            if (outBuffer.Length < (long)Width * Height * 4)
            {
                throw new ArgumentException("Output buffer size is smaller than video resolution.", nameof(outBuffer));
            }

            // Rows are tightly packed with no padding.
            int outStride = Width * 4;
            return TryReadFrame((byte*)outBuffer.GetUnsafePtr(), outStride, vflip, out timestamp);
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host memory in native NV12 format.
        /// </summary>
        /// <param name="yBuffer">Pointer to the Y plane output buffer.</param>
        /// <param name="yStride">Stride in bytes for the Y plane rows.</param>
        /// <param name="uvBuffer">Pointer to the UV (interleaved) plane output buffer.</param>
        /// <param name="uvStride">Stride in bytes for the UV plane rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadNV12Frame(IntPtr yBuffer, int yStride, IntPtr uvBuffer, int uvStride, out double timestamp)
        {
            return TryReadNV12Frame((byte*)yBuffer.ToPointer(), yStride, (byte*)uvBuffer.ToPointer(), uvStride, out timestamp);
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host NativeArray buffers in native NV12 format.
        /// </summary>
        /// <param name="yBuffer">NativeArray buffer to write the Y plane pixel data to.</param>
        /// <param name="uvBuffer">NativeArray buffer to write the interleaved UV plane pixel data to.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadNV12Frame(NativeArray<byte> yBuffer, NativeArray<byte> uvBuffer, out double timestamp)
        {
            if (!yBuffer.IsCreated || !uvBuffer.IsCreated)
            {
                throw new ArgumentException("Input NativeArray buffer is not created or already disposed.");
            }

            int outWidth = Width;
            int outHeight = Height;
            // Odd sizes round up. For 1919x1079 the UV plane is 540 rows of 1920 bytes (960
            // interleaved U/V pairs).
            int chromaHeight = (outHeight + 1) / 2;
            int chromaWidth = ((outWidth + 1) / 2) * 2;

            if (yBuffer.Length < (long)outWidth * outHeight || uvBuffer.Length < (long)chromaWidth * chromaHeight)
            {
                throw new ArgumentException("Buffer size is smaller than video NV12 plane resolution.");
            }

            // Strides equal the plane widths, so every plane is tightly packed.
            return TryReadNV12Frame((byte*)yBuffer.GetUnsafePtr(), outWidth, (byte*)uvBuffer.GetUnsafePtr(), chromaWidth, out timestamp);
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host memory in native YUV 4:2:0 Planar format.
        /// </summary>
        /// <param name="yBuffer">Pointer to the Y plane output buffer.</param>
        /// <param name="yStride">Stride in bytes for the Y plane rows.</param>
        /// <param name="uBuffer">Pointer to the U chroma plane output buffer.</param>
        /// <param name="uStride">Stride in bytes for the U plane rows.</param>
        /// <param name="vBuffer">Pointer to the V chroma plane output buffer.</param>
        /// <param name="vStride">Stride in bytes for the V plane rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadYUV420PFrame(IntPtr yBuffer, int yStride, IntPtr uBuffer, int uStride, IntPtr vBuffer, int vStride, out double timestamp)
        {
            return TryReadYUV420PFrame((byte*)yBuffer.ToPointer(), yStride, (byte*)uBuffer.ToPointer(), uStride, (byte*)vBuffer.ToPointer(), vStride, out timestamp);
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host NativeArray buffers in native YUV 4:2:0 Planar format.
        /// </summary>
        /// <param name="yBuffer">NativeArray buffer to write the Y plane pixel data to.</param>
        /// <param name="uBuffer">NativeArray buffer to write the U chroma plane pixel data to.</param>
        /// <param name="vBuffer">NativeArray buffer to write the V chroma plane pixel data to.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadYUV420PFrame(NativeArray<byte> yBuffer, NativeArray<byte> uBuffer, NativeArray<byte> vBuffer, out double timestamp)
        {
            if (!yBuffer.IsCreated || !uBuffer.IsCreated || !vBuffer.IsCreated)
            {
                throw new ArgumentException("Input NativeArray buffer is not created or already disposed.");
            }

            int outWidth = Width;
            int outHeight = Height;
            // Each chroma plane is half size, rounded up: 1919x1079 gives 960x540.
            int chromaWidth = (outWidth + 1) / 2;
            int chromaHeight = (outHeight + 1) / 2;

            if (yBuffer.Length < (long)outWidth * outHeight || uBuffer.Length < (long)chromaWidth * chromaHeight || vBuffer.Length < (long)chromaWidth * chromaHeight)
            {
                throw new ArgumentException("Buffer size is smaller than video YUV plane resolution.");
            }

            return TryReadYUV420PFrame((byte*)yBuffer.GetUnsafePtr(), outWidth, (byte*)uBuffer.GetUnsafePtr(), chromaWidth, (byte*)vBuffer.GetUnsafePtr(), chromaWidth, out timestamp);
        }

        /// <summary>
        /// Seeks to the specified playback time in seconds.
        /// </summary>
        /// <param name="timeSeconds">Target playback time in seconds.</param>
        public void SeekToTime(double timeSeconds)
        {
            lock (_lock)
            {
                if (!_isOpened || _disposed) return;

                if (timeSeconds < 0) timeSeconds = 0;

                // A frame counts as "at" timeSeconds if its timestamp is no more than half a frame
                // before it.
                double threshold = timeSeconds - 0.5 / FPS;
                // Index of the first frame at or after timeSeconds minus half a frame. At 30 fps,
                // 1.0 s and 1.01 s both give 30. The 1e-6 keeps a time lying exactly on a
                // half-frame from moving to the next frame.
                double nextFrameIdeal = Math.Ceiling(timeSeconds * FPS - 0.5 - 1e-6);
                if (_hasCachedFrame)
                {
                    double cachedTs = GetFrameTimestamp(_pCachedFrame);
                    // A cached frame that starts within one frame after the window is already the
                    // requested one, so nothing is decoded.
                    if (cachedTs >= threshold)
                    {
                        if (cachedTs - threshold < (1.0 / FPS))
                        {
                            // The cached frame is exactly the requested frame
                            return;
                        }
                    }
                    else if (nextFrameIdeal - _currentFrameIndex < MaxForwardDecodeFrames)
                    {
                        // The requested frame is within range after this cached frame.
                        GetTimestampAndUpdateIndex(_pCachedFrame);
                        ffmpeg.av_frame_unref(_pCachedFrame);
                        _hasCachedFrame = false;
                        DecodeToTarget(timeSeconds);
                        return;
                    }
                }
                else if (nextFrameIdeal > _currentFrameIndex && nextFrameIdeal - _currentFrameIndex < MaxForwardDecodeFrames)
                {
                    // If seeking a few frames ahead and they are close, decode the difference per-frame
                    // rather than trigger a slow backward seek/reset.
                    DecodeToTarget(timeSeconds);
                    return;
                }

                // Every path below seeks in the container, so a cached frame from the old position
                // is stale.
                if (_hasCachedFrame)
                {
                    ffmpeg.av_frame_unref(_pCachedFrame);
                    _hasCachedFrame = false;
                }

                // Seconds to stream time-base units, e.g. 2 s with a 1/90000 time base gives
                // 180000.
                long timestamp = (long)Math.Round(timeSeconds / ffmpeg.av_q2d(_timeBase));

                // BACKWARD lands on a keyframe at or before the target, from which DecodeToTarget
                // decodes forward.
                int response = ffmpeg.av_seek_frame(_pFormatContext, _videoStreamIndex, timestamp, ffmpeg.AVSEEK_FLAG_BACKWARD);
                if (response < 0)
                {
                    // If that seek fails, the stream restarts from its beginning; only a failure
                    // here too throws.
                    response = ffmpeg.av_seek_frame(_pFormatContext, _videoStreamIndex, 0, ffmpeg.AVSEEK_FLAG_BACKWARD);
                    if (response < 0) throw new Exception("Seek failed: " + GetFFmpegErrorString(response));
                }

                // Drops frames and state from before the seek so the decoder does not return them.
                // Draining ends because packets are read again.
                ffmpeg.avcodec_flush_buffers(_pCodecContext);
                _isDraining = false;
                
                // Decode forward from the keyframe to the target time
                DecodeToTarget(timeSeconds);
            }
        }

        /// <summary>
        /// Seeks to the exact specified video frame index.
        /// </summary>
        /// <param name="frameIndex">Zero-based target frame index.</param>
        public void SeekToFrame(long frameIndex)
        {
            // Frame to time, e.g. frame 90 at 30 fps is 3.0 s.
            SeekToTime(frameIndex / FPS);
        }

        private string GetFFmpegErrorString(int errnum)
        {
            // Message buffer on the stack; av_strerror writes at most 1024 bytes including the
            // terminator.
            byte* buffer = stackalloc byte[1024];
            if (ffmpeg.av_strerror(errnum, buffer, 1024) >= 0)
            {
                return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"Unknown error (Code: {errnum})";
            }
            return $"Unknown error (Code: {errnum})";
        }

        /// <summary>
        /// Releases all unmanaged memory, native FFmpeg contexts, file handles, and decoder objects allocated by this decoder instance.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Calling Dispose more than once, or from the finalizer after an explicit call,
                // does nothing.
                if (_disposed) return;
                _disposed = true;

                if (_pSwsContext != null)
                {
                    ffmpeg.sws_freeContext(_pSwsContext);
                    _pSwsContext = null;
                }

                if (_pDecodedFrame != null)
                {
                    AVFrame* pDecodedFrame = _pDecodedFrame;
                    ffmpeg.av_frame_free(&pDecodedFrame);
                    _pDecodedFrame = null;
                }

                if (_pHwTransferFrame != null)
                {
                    AVFrame* pHwTransferFrame = _pHwTransferFrame;
                    ffmpeg.av_frame_free(&pHwTransferFrame);
                    _pHwTransferFrame = null;
                }

                if (_pCachedFrame != null)
                {
                    AVFrame* pCachedFrame = _pCachedFrame;
                    ffmpeg.av_frame_free(&pCachedFrame);
                    _pCachedFrame = null;
                }

                if (_pConvertedFrame != null)
                {
                    AVFrame* pConvertedFrame = _pConvertedFrame;
                    ffmpeg.av_frame_free(&pConvertedFrame);
                    _pConvertedFrame = null;
                }

                if (_pPacket != null)
                {
                    AVPacket* pPacket = _pPacket;
                    ffmpeg.av_packet_free(&pPacket);
                    _pPacket = null;
                }

                // Freeing the codec context releases its own device reference; the one in
                // _hwDeviceCtx is released next.
                if (_pCodecContext != null)
                {
                    AVCodecContext* pCodecContext = _pCodecContext;
                    ffmpeg.avcodec_free_context(&pCodecContext);
                    _pCodecContext = null;
                }

                if (_hwDeviceCtx != null)
                {
                    AVBufferRef* pHwDeviceCtx = _hwDeviceCtx;
                    ffmpeg.av_buffer_unref(&pHwDeviceCtx);
                    _hwDeviceCtx = null;
                }

                // The format context is closed last, after everything that decoded from it.
                if (_pFormatContext != null)
                {
                    AVFormatContext* pFormatContext = _pFormatContext;
                    ffmpeg.avformat_close_input(&pFormatContext);
                    _pFormatContext = null;
                }

                _getFormatDelegate = null;
                _isOpened = false;
                _isHwDecoding = false;

                // Once native resources are gone the finalizer has nothing to do.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Finalizer that frees native FFmpeg contexts if Dispose was not explicitly called.
        /// </summary>
        ~FFmpegNativeDecoder()
        {
            // Covers decoders that were never disposed; Dispose frees the native contexts.
            Dispose();
        }
    }
}
