using O5Kit.Core;
using TMPro;

namespace ADOFAIRenderer.UI
{
    /// <summary>Gives the mod's windows the NanumSquareNeo fonts.</summary>
    internal sealed class RendererFontProvider : IO5FontProvider
    {
        public TMP_FontAsset Regular => ModAssets.NanumSquareNeoNormal;
        public TMP_FontAsset Bold => ModAssets.NanumSquareNeoBold;
    }
}
