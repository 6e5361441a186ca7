using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg
{
    internal sealed unsafe partial class FFmpegNativeDecoder
    {
        /// <summary>
        /// Opens a video file and readies its best video stream for decoding, in hardware when
        /// preferred and available, otherwise in software.
        /// </summary>
        /// <param name="path">Path of the video file.</param>
        /// <param name="preferHardware">Whether a hardware decoder is tried first.</param>
        public FFmpegNativeDecoder(string path, bool preferHardware = true)
        {
            try
            {
                Open(path, preferHardware);
            }
            catch
            {
                // Whatever was made before the failure is released before the error goes on.
                Dispose();
                throw;
            }
        }

        private void Open(string path, bool preferHardware)
        {
            AVFormatContext* pFormatContext = null;
            int response = ffmpeg.avformat_open_input(&pFormatContext, path, null, null);
            if (response < 0)
            {
                throw new Exception($"Failed to open video file '{path}': {GetFFmpegErrorString(response)}");
            }
            _pFormatContext = pFormatContext;

            response = ffmpeg.avformat_find_stream_info(_pFormatContext, null);
            if (response < 0)
            {
                throw new Exception($"Failed to read stream info of '{path}': {GetFFmpegErrorString(response)}");
            }

            AVCodec* decoder = null;
            _videoStreamIndex = ffmpeg.av_find_best_stream(_pFormatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
            if (_videoStreamIndex < 0)
            {
                throw new Exception($"No decodable video stream in '{path}': {GetFFmpegErrorString(_videoStreamIndex)}");
            }

            AVStream* stream = _pFormatContext->streams[_videoStreamIndex];
            _timeBase = stream->time_base;
            Width = stream->codecpar->width;
            Height = stream->codecpar->height;

            // The average frame rate is preferred; r_frame_rate is the container's guess and
            // covers streams that leave the average unset.
            AVRational frameRate = stream->avg_frame_rate.num > 0 && stream->avg_frame_rate.den > 0
                ? stream->avg_frame_rate
                : stream->r_frame_rate;
            FPS = ffmpeg.av_q2d(frameRate);

            // The stream's own duration is preferred; containers such as Matroska only give the
            // file's, in AV_TIME_BASE units (microseconds).
            if (stream->duration != ffmpeg.AV_NOPTS_VALUE && stream->duration > 0)
            {
                Duration = stream->duration * ffmpeg.av_q2d(_timeBase);
            }
            else if (_pFormatContext->duration != ffmpeg.AV_NOPTS_VALUE && _pFormatContext->duration > 0)
            {
                Duration = _pFormatContext->duration / (double)ffmpeg.AV_TIME_BASE;
            }

            // Without a frame count in the container, it is estimated from the duration: 3 s at
            // 30 fps gives 90.
            TotalFrames = stream->nb_frames > 0 ? stream->nb_frames : (long)Math.Round(Duration * FPS);

            _pCodecContext = ffmpeg.avcodec_alloc_context3(decoder);
            if (_pCodecContext == null)
            {
                throw new Exception("Failed to allocate codec context.");
            }
            response = ffmpeg.avcodec_parameters_to_context(_pCodecContext, stream->codecpar);
            if (response < 0)
            {
                throw new Exception("Failed to copy codec parameters: " + GetFFmpegErrorString(response));
            }

            // A failed hardware setup leaves an unopened codec context without a device, which is
            // opened here for software decoding.
            if (!preferHardware || !TryInitializeHwDecoder(decoder, stream))
            {
                response = ffmpeg.avcodec_open2(_pCodecContext, decoder, null);
                if (response < 0)
                {
                    throw new Exception("Failed to open decoder: " + GetFFmpegErrorString(response));
                }
                MelonLoader.Melon<RenderMod>.Logger.Msg($"[FFmpegNativeDecoder] Software decoding: Codec={ffmpeg.avcodec_get_name(_pCodecContext->codec_id)}, {Width}x{Height} @ {FPS:0.###} fps");
            }

            _pDecodedFrame = ffmpeg.av_frame_alloc();
            _pHwTransferFrame = ffmpeg.av_frame_alloc();
            _pConvertedFrame = ffmpeg.av_frame_alloc();
            _pCachedFrame = ffmpeg.av_frame_alloc();
            _pPacket = ffmpeg.av_packet_alloc();
            if (_pDecodedFrame == null || _pHwTransferFrame == null || _pConvertedFrame == null || _pCachedFrame == null || _pPacket == null)
            {
                throw new Exception("Failed to allocate decoder frames or packet.");
            }

            _isOpened = true;
        }

        /// <summary>
        /// The codec's get_format callback: picks the hardware surface format when the codec offers
        /// it, else the first software format on the list.
        /// </summary>
        private AVPixelFormat GetFormat(AVCodecContext* ctx, AVPixelFormat* fmts)
        {
            for (AVPixelFormat* p = fmts; *p != AVPixelFormat.AV_PIX_FMT_NONE; p++)
            {
                if (*p == _hwPixFmt)
                    return *p;
            }

            // The hardware format is not offered for this stream, so frames come in CPU memory.
            for (AVPixelFormat* p = fmts; *p != AVPixelFormat.AV_PIX_FMT_NONE; p++)
            {
                AVPixFmtDescriptor* desc = ffmpeg.av_pix_fmt_desc_get(*p);
                if ((desc->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) == 0)
                    return *p;
            }

            return AVPixelFormat.AV_PIX_FMT_NONE;
        }

        /// <summary>
        /// Whether the frame uses the full (JPEG) range: flagged as such, or in one of the yuvj*
        /// formats, which always are.
        /// </summary>
        private static bool IsFullRange(AVFrame* frame)
        {
            if (frame->color_range == AVColorRange.AVCOL_RANGE_JPEG)
                return true;

            switch ((AVPixelFormat)frame->format)
            {
                case AVPixelFormat.AV_PIX_FMT_YUVJ420P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ422P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ444P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ440P:
                case AVPixelFormat.AV_PIX_FMT_YUVJ411P:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Decodes forward to the given time and keeps the first frame at or after it (within half
        /// a frame) in _pCachedFrame. Earlier frames are dropped. Nothing is cached when the stream
        /// ends first.
        /// </summary>
        private void DecodeToTarget(double timeSeconds)
        {
            double threshold = timeSeconds - 0.5 / FPS;
            while (DecodeNextFrame())
            {
                double timestamp = GetTimestampAndUpdateIndex(_pDecodedFrame);
                if (timestamp >= threshold)
                {
                    ffmpeg.av_frame_unref(_pCachedFrame);
                    ffmpeg.av_frame_move_ref(_pCachedFrame, _pDecodedFrame);
                    _hasCachedFrame = true;
                    return;
                }

                ffmpeg.av_frame_unref(_pDecodedFrame);
            }
        }

        /// <summary>
        /// Receives the next decoded frame into _pDecodedFrame, feeding packets as the decoder asks
        /// for them and draining it once the file has no more. Returns false at the end of the
        /// stream.
        /// </summary>
        private bool DecodeNextFrame()
        {
            while (true)
            {
                int response = ffmpeg.avcodec_receive_frame(_pCodecContext, _pDecodedFrame);
                if (response >= 0)
                    return true;
                if (response == ffmpeg.AVERROR_EOF)
                    return false;
                if (response != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    throw new Exception("Error receiving frame from decoder: " + GetFFmpegErrorString(response));
                }

                // A draining decoder takes no more packets; it only hands out what it holds.
                if (_isDraining)
                    return false;

                if (!ReadAndSendPacket())
                {
                    // End of file: a null packet flushes the decoder so it hands out the frames it
                    // still holds, then AVERROR_EOF.
                    ffmpeg.avcodec_send_packet(_pCodecContext, null);
                    _isDraining = true;
                }
            }
        }

        /// <summary>
        /// Takes the cached frame, else decodes the next one, and converts it into the given
        /// output planes in dstFormat. Hardware frames are first downloaded into _pHwTransferFrame.
        /// Returns false at the end of the stream.
        /// </summary>
        private bool ConvertNextFrame(AVPixelFormat dstFormat, byte* plane0, int stride0, byte* plane1, int stride1, byte* plane2, int stride2, out double timestamp)
        {
            timestamp = 0;
            if (!_isOpened || _disposed) return false;

            if (_hasCachedFrame)
            {
                ffmpeg.av_frame_unref(_pDecodedFrame);
                ffmpeg.av_frame_move_ref(_pDecodedFrame, _pCachedFrame);
                _hasCachedFrame = false;
            }
            else if (!DecodeNextFrame())
            {
                return false;
            }

            AVFrame* sourceFrame = _pDecodedFrame;
            // Frames on a hardware surface are copied into CPU memory (as NV12) before conversion.
            // A stream the codec decodes in software despite the device arrives in CPU memory.
            if (_isHwDecoding && (AVPixelFormat)_pDecodedFrame->format == _hwPixFmt)
            {
                ffmpeg.av_frame_unref(_pHwTransferFrame);
                _pHwTransferFrame->format = (int)_downloadedPixFmt;
                int response = ffmpeg.av_hwframe_transfer_data(_pHwTransferFrame, _pDecodedFrame, 0);
                if (response < 0)
                {
                    throw new Exception("Failed to download hardware frame: " + GetFFmpegErrorString(response));
                }
                sourceFrame = _pHwTransferFrame;
            }

            // The decoded frame carries the colour space and range; a downloaded copy does not.
            InitOrUpdateSwsContext((AVPixelFormat)sourceFrame->format, sourceFrame->width, sourceFrame->height, dstFormat, _pDecodedFrame);

            ClearConvertedFramePointers();
            _pConvertedFrame->data[0] = plane0;
            _pConvertedFrame->linesize[0] = stride0;
            _pConvertedFrame->data[1] = plane1;
            _pConvertedFrame->linesize[1] = stride1;
            _pConvertedFrame->data[2] = plane2;
            _pConvertedFrame->linesize[2] = stride2;

            ffmpeg.sws_scale(_pSwsContext, sourceFrame->data, sourceFrame->linesize, 0, sourceFrame->height, _pConvertedFrame->data, _pConvertedFrame->linesize);

            timestamp = GetTimestampAndUpdateIndex(_pDecodedFrame);
            ffmpeg.av_frame_unref(_pHwTransferFrame);
            ffmpeg.av_frame_unref(_pDecodedFrame);
            return true;
        }

        /// <summary>
        /// Tries to read, decode, and convert the next video frame to raw 32-bit RGBA format.
        /// </summary>
        /// <param name="outBuffer">Pointer to the output memory buffer.</param>
        /// <param name="outStride">Number of bytes per row in the output buffer.</param>
        /// <param name="vflip">Whether to vertically flip the decoded frame rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame (derived from the PTS field).</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadFrame(byte* outBuffer, int outStride, bool vflip, out double timestamp)
        {
            lock (_lock)
            {
                // Flipped output starts at the last row and steps backwards, so the image's top
                // row lands at the bottom of the buffer.
                byte* firstRow = vflip ? outBuffer + (long)(Height - 1) * outStride : outBuffer;
                int stride = vflip ? -outStride : outStride;
                return ConvertNextFrame(AVPixelFormat.AV_PIX_FMT_RGBA, firstRow, stride, null, 0, null, 0, out timestamp);
            }
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host memory in NV12 format.
        /// </summary>
        /// <param name="yBuffer">Pointer to the Y plane output buffer.</param>
        /// <param name="yStride">Stride in bytes for the Y plane rows.</param>
        /// <param name="uvBuffer">Pointer to the UV (interleaved) plane output buffer.</param>
        /// <param name="uvStride">Stride in bytes for the UV plane rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadNV12Frame(byte* yBuffer, int yStride, byte* uvBuffer, int uvStride, out double timestamp)
        {
            lock (_lock)
            {
                return ConvertNextFrame(AVPixelFormat.AV_PIX_FMT_NV12, yBuffer, yStride, uvBuffer, uvStride, null, 0, out timestamp);
            }
        }

        /// <summary>
        /// Tries to read and decode the next video frame directly into host memory in YUV 4:2:0 planar format.
        /// </summary>
        /// <param name="yBuffer">Pointer to the Y plane output buffer.</param>
        /// <param name="yStride">Stride in bytes for the Y plane rows.</param>
        /// <param name="uBuffer">Pointer to the U chroma plane output buffer.</param>
        /// <param name="uStride">Stride in bytes for the U plane rows.</param>
        /// <param name="vBuffer">Pointer to the V chroma plane output buffer.</param>
        /// <param name="vStride">Stride in bytes for the V plane rows.</param>
        /// <param name="timestamp">The timestamp in seconds of the frame.</param>
        /// <returns>True if a frame was successfully decoded; false if the end of stream was reached.</returns>
        public bool TryReadYUV420PFrame(byte* yBuffer, int yStride, byte* uBuffer, int uStride, byte* vBuffer, int vStride, out double timestamp)
        {
            lock (_lock)
            {
                return ConvertNextFrame(AVPixelFormat.AV_PIX_FMT_YUV420P, yBuffer, yStride, uBuffer, uStride, vBuffer, vStride, out timestamp);
            }
        }
    }
}
