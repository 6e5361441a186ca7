using System;
using TMPro;

namespace ADOFAIRenderer.UI;

/// <summary>
/// Segment option label supports two binding modes:
///   LabelKey    — static key for LocalizedText.Bind(label, key)
///   DynamicLabel — Func&lt;string&gt; for LocalizedText.Bind(label, func)
/// LabelKey takes priority if both are set.
/// </summary>
internal class SegmentOption<T>
{
    public T Value { get; set; }
    public string LabelKey { get; set; }
    public Func<string> DynamicLabel { get; set; }
    /// <summary>
    /// 静态显示文本（不绑定本地化），仅在 LabelKey 与 DynamicLabel 均未设置时直接设置 label.text。
    /// </summary>
    public string StaticLabel { get; set; }

    // Constructor: static label key
    public SegmentOption(T value, string labelKey)
    {
        Value = value;
        LabelKey = labelKey;
    }

    // Constructor: dynamic label function (LocalizedText.Bind(label, func))
    public SegmentOption(T value, Func<string> dynamicLabel)
    {
        Value = value;
        DynamicLabel = dynamicLabel;
    }
	// 构造函数：支持直接设置静态文本
	public SegmentOption(T value, string labelKey = null, string staticLabel = null)
	{
		Value = value;
		LabelKey = labelKey;
		StaticLabel = staticLabel;
	}

    // Implicit conversion: (value, labelKey) -> SegmentOption<T>
    public static implicit operator SegmentOption<T>((T, string) tuple)
    {
        // The string is taken as a localization key, not as display text.
        return new SegmentOption<T>(tuple.Item1, tuple.Item2);
    }
}
