using O5Kit.Core;
using TMPro;

namespace ADOFAIRenderer.Util.UI
{
    /// <summary>A control with its label (which may be null) and the tween that dims the label.</summary>
    abstract record UIWrapperBase(TextMeshProUGUI label)
    {
        public ITweenHandle tween;
    }
}
