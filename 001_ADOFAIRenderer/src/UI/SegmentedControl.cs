/*
 * Draws a horizontal row of segments, one per option, and shows as active the segment whose option
 * value equals the current value. Create builds the host object with a fixed-height layout element
 * and calls the constructor. The constructor stores the values and theme colors, builds the
 * segment objects, then paints them without animation. Pointer events on each segment set the
 * hover and press flags in its SegmentItem and tween its background. A left click calls
 * SelectOption, which changes the value, repaints every segment and invokes OnChanged. Blocking
 * stops hover, press and click handling from starting.
 */
using System;
using System.Collections.Generic;
using O5Kit;
using O5Kit.Behaviour;
using O5Kit.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ADOFAIRenderer.UI;

internal class SegmentedControl<T> : O5Object
{
    public T Value => _value;
    /// <summary>
    /// Used only by Reset; construction starts from initialValue, which may differ.
    /// </summary>
    public T DefaultValue { get; }
    public IReadOnlyList<SegmentOption<T>> Options { get; }

    /// <summary>
    /// Invoked with the new value only when the value actually changes and notify is true; Dispose
    /// clears it.
    /// </summary>
    public Action<T> OnChanged { get; set; }

    public Color NormalColor { get; set; }
    public Color ActiveColor { get; set; }
    public Color BorderColor { get; set; }

    /// <summary>
    /// Matched against option values with EqualityComparer&lt;T&gt;.Default; if no option matches,
    /// every segment is drawn in its inactive colors.
    /// </summary>
    private T _value;
    private readonly List<SegmentItem> _items = new();
    /// <summary>
    /// Mirrors SetBlocked. Hover-enter, press-enter and click check it, but hover-exit and
    /// press-exit do not, so a segment can still return to its resting color while blocked.
    /// </summary>
    private bool _blocked;

    public SegmentedControl(O5Context ctx, string id, RectTransform rect,
        T defaultValue, T initialValue,
        IReadOnlyList<SegmentOption<T>> options,
        Action<T> onChanged = null)
        : base(ctx, id, rect)
    {
        DefaultValue = defaultValue;
        _value = initialValue;
        Options = options;
        OnChanged = onChanged;

        NormalColor = base.Ctx.Theme.ObjectButton;
        ActiveColor = base.Ctx.Theme.ObjectActive;
        BorderColor = base.Ctx.Theme.ControlOutlineIdle;

        // The mask background and outline read NormalColor and BorderColor only here. Changing
        // those properties later affects only the segment backgrounds, which are repainted by
        // UpdateVisual.
        BuildSegments();
        UpdateVisual(true);
    }

    public static SegmentedControl<T> Create(O5Context ctx, Transform parent, string id,
        T defaultValue, T initialValue,
        IReadOnlyList<SegmentOption<T>> options, float? height = null,
        Action<T> onChanged = null)
    {
        // With no height given, the theme derives one from the body font size. The value becomes
        // both min and preferred height, and flexibleWidth 1 lets the control take spare width in
        // a parent layout.
        float h = height ?? ctx.Theme.ControlHeightFor(ctx.Theme.FontSizeBody);

        var go = new GameObject("SegmentedControl_" + id);
        go.transform.SetParent(parent, false);
        var rect = go.AddComponent<RectTransform>();

        var layout = go.AddComponent<LayoutElement>();
        layout.minHeight = h;
        layout.preferredHeight = h;
        layout.flexibleWidth = 1f;

        return new SegmentedControl<T>(ctx, id, rect, defaultValue, initialValue, options, onChanged);
    }

    private void BuildSegments()
    {
        // The Mask with the rounded sprite clips the square segment Images to rounded corners;
        // showMaskGraphic keeps that rounded background drawn.
        var maskGO = new GameObject("MaskContainer");
        maskGO.transform.SetParent(Rect, false);
        var maskRect = maskGO.AddComponent<RectTransform>();
        maskRect.anchorMin = Vector2.zero;
        maskRect.anchorMax = Vector2.one;
        maskRect.offsetMin = Vector2.zero;
        maskRect.offsetMax = Vector2.zero;

        Image maskBg = maskGO.AddComponent<Image>();
        maskBg.sprite = Ctx.Sprites.RoundedControl;
        maskBg.type = Image.Type.Sliced;
        maskBg.color = NormalColor;
        maskGO.AddComponent<Mask>().showMaskGraphic = true;

        var hLayout = maskGO.AddComponent<HorizontalLayoutGroup>();
        hLayout.padding = new RectOffset(0, 0, 0, 0);
        hLayout.spacing = 0;
        hLayout.childControlWidth = true;
        hLayout.childControlHeight = true;
        hLayout.childForceExpandWidth = true;
        hLayout.childForceExpandHeight = true;

        // Every segment has min and preferred width 0 and flexibleWidth 1, so the layout splits
        // the width evenly. For example, 3 options in a 300-wide control get 100 each.
        for (int i = 0; i < Options.Count; i++)
        {
            var option = Options[i];

            var segGO = new GameObject($"Segment_{i}_{option.Value}");
            segGO.transform.SetParent(maskRect, false);
            var segRect = segGO.AddComponent<RectTransform>();

            var segLayout = segGO.AddComponent<LayoutElement>();
            segLayout.minWidth = 0;
            segLayout.preferredWidth = 0;
            segLayout.flexibleWidth = 1f;

            Image segBg = segGO.AddComponent<Image>();
            segBg.color = NormalColor;
            segBg.raycastTarget = true;

            var labelGO = new GameObject("Text");
            labelGO.transform.SetParent(segGO.transform, false);
            var labelRect = labelGO.AddComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            // Text precedence is a non-empty LabelKey, then DynamicLabel, then StaticLabel, then
            // Value.ToString(), then an empty string.
            var label = labelGO.AddComponent<TextMeshProUGUI>();
            label.font = Ctx.Fonts.Regular;
            label.fontSize = Ctx.Theme.FontSizeBody;
            label.alignment = TextAlignmentOptions.Center;
            label.characterSpacing = -1f;
            // Keeps the text from taking the pointer events that the segment's Image must receive.
            label.raycastTarget = false;

            // Bind label text via LocalizedText
            if (!string.IsNullOrEmpty(option.LabelKey))
                LocalizedText.Bind(label, option.LabelKey);
            else if (option.DynamicLabel != null)
                LocalizedText.Bind(label, option.DynamicLabel);
            else
                label.text = option.StaticLabel ?? option.Value?.ToString() ?? string.Empty;

            // Declared inside the loop, so each set of handlers below captures its own segment.
            var item = new SegmentItem(option, segGO, segBg, label);
            _items.Add(item);

            // Press and click react only to the left button. PointerUp always reaches
            // OnSegmentPressExit, which ignores segments that were never marked pressed.
            var trigger = segGO.AddComponent<EventTrigger>();
            UnityUtils.AddEvents(trigger,
                (EventTriggerType.PointerEnter, (BaseEventData _) => OnSegmentHoverEnter(item)),
                (EventTriggerType.PointerExit, (BaseEventData _) => OnSegmentHoverExit(item)),
                (EventTriggerType.PointerDown, (BaseEventData e) => { if (IsLeftPress(e)) OnSegmentPressEnter(item); }),
                (EventTriggerType.PointerUp, (BaseEventData _) => OnSegmentPressExit(item)),
                (EventTriggerType.PointerClick, (BaseEventData e) => { if (IsLeftPress(e) && !_blocked) SelectOption(item.Option.Value); })
            );
        }

        // Added after the mask container so it renders on top of the segments; it does not catch
        // raycasts.
        var outlineGO = new GameObject("Outline");
        outlineGO.transform.SetParent(Rect, false);
        var outlineRect = outlineGO.AddComponent<RectTransform>();
        outlineRect.anchorMin = Vector2.zero;
        outlineRect.anchorMax = Vector2.one;
        outlineRect.offsetMin = Vector2.zero;
        outlineRect.offsetMax = Vector2.zero;

        Image outline = outlineGO.AddComponent<Image>();
        outline.sprite = Ctx.Sprites.RoundedOutline;
        outline.type = Image.Type.Sliced;
        outline.color = BorderColor;
        outline.raycastTarget = false;
    }

    /// <summary>
    /// Event data that is not PointerEventData counts as not left.
    /// </summary>
    private static bool IsLeftPress(BaseEventData e)
        => e is PointerEventData ped && ped.button == PointerEventData.InputButton.Left;

    private void OnSegmentHoverEnter(SegmentItem item)
    {
        if (IsDisposed || _blocked) return;
        item.Hovered = true;
        // While pressed, entering only records the hover; the press color stays until release.
        if (item.Pressed) return;

        // The active segment brightens on hover, while others take the generic button hover color.
        Color targetColor = EqualityComparer<T>.Default.Equals(item.Option.Value, _value)
            ? Ctx.Theme.ObjectActiveBright
            : Ctx.Theme.ButtonHover;

        item.Tint(Ctx, targetColor, 0.12f);
    }

    private void OnSegmentHoverExit(SegmentItem item)
    {
        if (IsDisposed) return;
        item.Hovered = false;
        if (item.Pressed) return;

        Color targetColor = EqualityComparer<T>.Default.Equals(item.Option.Value, _value)
            ? ActiveColor
            : NormalColor;

        item.Tint(Ctx, targetColor, 0.12f);
    }

    private void OnSegmentPressEnter(SegmentItem item)
    {
        if (IsDisposed || _blocked) return;
        item.Pressed = true;

        // Uses the same colors as hover but with a shorter 0.08 s tween.
        Color targetColor = EqualityComparer<T>.Default.Equals(item.Option.Value, _value)
            ? Ctx.Theme.ObjectActiveBright
            : Ctx.Theme.ButtonHover;
        item.Tint(Ctx, targetColor, 0.08f);
    }

    private void OnSegmentPressExit(SegmentItem item)
    {
        // Skips releases whose press was refused (blocked or not the left button), so they do not
        // retint.
        if (IsDisposed || !item.Pressed) return;
        item.Pressed = false;

        Color targetColor;
        // The resting color depends on whether the pointer is still over the segment.
        if (EqualityComparer<T>.Default.Equals(item.Option.Value, _value))
            targetColor = item.Hovered ? Ctx.Theme.ObjectActiveBright : ActiveColor;
        else
            targetColor = item.Hovered ? Ctx.Theme.ButtonHover : NormalColor;

        item.Tint(Ctx, targetColor, 0.12f);
    }

    public void SelectOption(T newValue, bool notify = true)
    {
        if (IsDisposed) return;
        // Reselecting the current value, such as clicking the active segment, neither repaints nor
        // notifies.
        if (EqualityComparer<T>.Default.Equals(_value, newValue)) return;

        _value = newValue;
        UpdateVisual();
        // Runs after UpdateVisual. Pass notify false to sync the control from code without a
        // callback.
        if (notify) OnChanged?.Invoke(_value);
    }

    public void Set(T value, bool notify = true)
    {
        if (IsDisposed) return;
        if (EqualityComparer<T>.Default.Equals(_value, value)) return;

        _value = value;
        UpdateVisual();
        if (notify) OnChanged?.Invoke(_value);
    }

    public void Reset(bool notify = true)
    {
        // Does nothing when the value already equals DefaultValue.
        Set(DefaultValue, notify);
    }

    public override void SetBlocked(bool blocked, bool noAnimate = false)
    {
        _blocked = blocked;
        base.SetBlocked(blocked, noAnimate);
    }

    public void UpdateVisual(bool noAnimate = false)
    {
        if (IsDisposed) return;

        foreach (var item in _items)
        {
            // Press flags are cleared, but hover flags are kept so a newly active segment under
            // the pointer shows its bright color.
            item.Pressed = false;

            Color targetColor;
            if (EqualityComparer<T>.Default.Equals(item.Option.Value, _value))
            {
                targetColor = item.Hovered ? Ctx.Theme.ObjectActiveBright : ActiveColor;
                item.Label.color = Ctx.Theme.Text;
                item.Label.fontStyle = FontStyles.Bold;
            }
            else
            {
                targetColor = item.Hovered ? Ctx.Theme.ButtonHover : NormalColor;
                item.Label.color = Ctx.Theme.TextDim;
                item.Label.fontStyle = FontStyles.Normal;
            }

            if (noAnimate)
            {
                // Killing the running tween keeps it from overwriting the color set directly here.
                item.HoverTween?.Kill(false);
                item.Background.color = targetColor;
            }
            else
            {
                item.Tint(Ctx, targetColor, 0.15f);
            }
        }
    }

    public override void Dispose()
    {
        // A repeated call returns here. Otherwise each segment's tween is stopped and OnChanged is
        // dropped before base disposal.
        if (IsDisposed) return;

        foreach (var item in _items)
        {
            item.HoverTween?.Kill(false);
            item.HoverTween = null;
        }

        OnChanged = null;

        base.Dispose();
    }

    private class SegmentItem
    {
        public SegmentOption<T> Option { get; }
        public GameObject RootObject { get; }
        public Image Background { get; }
        public TextMeshProUGUI Label { get; }
        public ITweenHandle HoverTween { get; set; }
        public bool Hovered { get; set; }
        public bool Pressed { get; set; }

        public SegmentItem(SegmentOption<T> option, GameObject root, Image bg, TextMeshProUGUI label)
        {
            Option = option;
            RootObject = root;
            Background = bg;
            Label = label;
        }

        /// <summary>
        /// Only one tween runs per segment. It starts from the current color and eases with
        /// OutCubic to the target over the given seconds.
        /// </summary>
        public void Tint(O5Context ctx, Color target, float duration)
        {
            HoverTween?.Kill(false);
            var bg = Background;
            HoverTween = ctx.Tween.TweenColor(
                () => bg.color,
                v => bg.color = v,
                target,
                duration,
                null,
                O5Ease.OutCubic);
        }
    }
}
