using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// Steps shared by the encoders that write an output container: opening its file, encoding frames
/// into one of its streams, and closing it.
/// </summary>
internal static unsafe class FFmpegOutput
{
    /// <summary>
    /// Opens the file at path (unless the muxer writes none) and writes the container header. Every
    /// stream must have been added before.
    /// </summary>
    public static void OpenFile(AVFormatContext* formatContext, string path)
    {
        int ret;
        if ((formatContext->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
        {
            ret = ffmpeg.avio_open(&formatContext->pb, path, ffmpeg.AVIO_FLAG_WRITE);
            if (ret < 0)
            {
                throw new Exception($"Failed to open output file '{path}' — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }
        }

        ret = ffmpeg.avformat_write_header(formatContext, null);
        if (ret < 0)
        {
            throw new Exception($"Failed to write container header for '{path}' — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
        }
    }

    /// <summary>
    /// Sends a frame to the encoder and writes all resulting packets to the stream,
    /// always releasing each packet buffer via <c>av_packet_unref</c> before looping again.
    /// <c>AVERROR(EAGAIN)</c> (encoder needs more input) and <c>AVERROR_EOF</c> are treated as
    /// normal flow-control conditions and do not cause an exception.
    /// </summary>
    /// <param name="pFrame">Frame to encode and write, or null to drain the encoder; callers may reuse the same frame for repeated sends.</param>
    /// <exception cref="Exception">Thrown when <c>avcodec_send_frame</c>, <c>avcodec_receive_packet</c>,
    /// or <c>av_interleaved_write_frame</c> reports a real codec/muxer error.</exception>
    public static void SendFrameAndWritePackets(AVFormatContext* pFormatContext, AVCodecContext* pCodecContext,
                                                AVStream* pStream, AVPacket* pPacket, AVFrame* pFrame)
    {
        // "audio" or "video", for the messages.
        string kind = ffmpeg.av_get_media_type_string(pCodecContext->codec_type);

        // Push the frame to the encoder
        int ret = ffmpeg.avcodec_send_frame(pCodecContext, pFrame);
        // Any send failure throws here, including EAGAIN; only the receive loop below treats
        // EAGAIN as normal.
        if (ret < 0)
        {
            throw new Exception($"Error occurred while sending frame to {kind} encoder: {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
        }

        try {
            // Read all compressed packets produced by this frame
            while (true)
            {
                ret = ffmpeg.avcodec_receive_packet(pCodecContext, pPacket);
                // Every packet this frame produced has been written; the finally block still
                // unrefs the packet.
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    // Encoder needs the next frame — this is normal, not an error
                    break;
                }
                else if (ret == ffmpeg.AVERROR_EOF)
                {
                    // End of stream reached
                    return;
                }
                else if (ret < 0)
                {
                    throw new Exception($"Error occurred while receiving packet from {kind} encoder: {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
                }

                // Rescale packet timestamps to the output stream's time base
                ffmpeg.av_packet_rescale_ts(pPacket, pCodecContext->time_base, pStream->time_base);
                // Packets must carry the stream's index for the muxer to place them in the
                // container.
                pPacket->stream_index = pStream->index;

                // Write the compressed packet to the muxer (consumes ref)
                ret = ffmpeg.av_interleaved_write_frame(pFormatContext, pPacket);
                if (ret < 0)
                {
                    throw new Exception($"Error occurred while writing {kind} packet to file: {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
                }

                // Leaves the packet blank before the next receive.
                ffmpeg.av_packet_unref(pPacket);
            }
        } finally {
            // Runs on every exit, including throws, so the shared packet never holds a buffer
            // between calls.
            ffmpeg.av_packet_unref(pPacket);
        }
    }

    /// <summary>
    /// Closes the container's file, if it has one open, and frees the container with its streams.
    /// </summary>
    public static void Free(AVFormatContext* pFormatContext)
    {
        // With AVFMT_NOFILE the muxer has no file handle to close.
        if ((pFormatContext->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
        {
            AVIOContext* pIOContext = pFormatContext->pb;
            if (pIOContext != null)
            {
                ffmpeg.avio_closep(&pIOContext);
                pFormatContext->pb = null;
            }
        }

        // Freeing the context also frees its streams, so stream pointers must be cleared rather
        // than freed.
        ffmpeg.avformat_free_context(pFormatContext);
    }
}
