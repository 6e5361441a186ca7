using System.Collections.Generic;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Data;

/// <summary>
///     Static lookup tables tying video codecs to their audio codecs.
/// </summary>
internal static class CodecUtil
{
    /// <summary>Video codec to default audio codec mapping.</summary>
    public static readonly Dictionary<Codec, AVCodecID> AudioCodecMatch = new()
    {
        { Codec.H264, AVCodecID.AV_CODEC_ID_AAC },
        { Codec.H265, AVCodecID.AV_CODEC_ID_AAC },
        { Codec.VP9, AVCodecID.AV_CODEC_ID_OPUS },
        { Codec.AV1, AVCodecID.AV_CODEC_ID_OPUS },
        { Codec.VVC, AVCodecID.AV_CODEC_ID_OPUS }
    };

    /// <summary>Audio codec to the sample rates it supports.</summary>
    public static readonly Dictionary<AVCodecID, List<int>> AvailableSampleRate = new()
    {
        { AVCodecID.AV_CODEC_ID_AAC, new List<int> { 44100, 48000, 96000 } },
        { AVCodecID.AV_CODEC_ID_OPUS, new List<int> { 48000 } }
    };
}
