namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// The setup methods of FFmpeg's AVCodecHWConfig.methods bit set (libavcodec/codec.h), which the
/// FFmpeg.AutoGen 7.1.1 bindings leave out.
/// </summary>
internal enum AV_CODEC_HW_CONFIG_METHOD
{
    /// <summary>The codec takes a device context set in AVCodecContext.hw_device_ctx.</summary>
    AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX = 0x01,
}
