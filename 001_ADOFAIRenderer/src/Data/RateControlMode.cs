namespace ADOFAIRenderer.Data
{
    /// <summary>
    /// How the encoder spends bits: a constant bitrate, a variable one capped by the max bitrate,
    /// or a constant quantizer. Presets store the number.
    /// </summary>
    public enum RateControlMode
    {
        CBR,
        VBR,
        CQP,
    }
}
