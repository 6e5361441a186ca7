using TMPro;

namespace ADOFAIRenderer.UI
{
    /// <summary>
    /// The mod's own assets: the NanumSquareNeo fonts, which also cover Korean. No font file ships
    /// with this build, so each is a blank placeholder font asset under that name.
    /// </summary>
    internal static class ModAssets
    {
        public static TMP_FontAsset NanumSquareNeoNormal { get; } = TMP_FontAsset.CreateFontAsset("NanumSquareNeo-Regular");
        public static TMP_FontAsset NanumSquareNeoBold { get; } = TMP_FontAsset.CreateFontAsset("NanumSquareNeo-Bold");
    }
}
