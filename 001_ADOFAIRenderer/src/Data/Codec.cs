namespace ADOFAIRenderer.Data
{
    /// <summary>
    /// Video codecs, in the order the settings window lists them. Presets store the number, so the
    /// order is part of their file format.
    /// </summary>
    public enum Codec
    {
        H264,
        H265,
        VP9,
        AV1,
        VVC,
    }
}
