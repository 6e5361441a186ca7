namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>The GPU maker a hardware encoder needs; Unknown for software encoders.</summary>
internal enum GPUVendor
{
    Unknown,
    NVIDIA,
    Intel,
    AMD,
    Apple,
}
