namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>The family an FFmpeg video encoder belongs to; every kind but Software runs on a GPU.</summary>
internal enum EncoderKind
{
    Software,
    NVENC,
    QSV,
    AMF,
    VideoToolbox,
}
