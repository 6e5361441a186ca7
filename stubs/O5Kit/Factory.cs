// Replacement of O5Kit's factory: builds layout containers, texts and controls as GameObjects
// under a parent. A control's root object carries its element id as its name.
using System;
using System.Collections.Generic;
using O5Kit.Control;
using O5Kit.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace O5Kit.Factory
{
    public static class O5Factory
    {
        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static void SetHeight(Component c, float height)
        {
            var le = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = height;
            le.minHeight = height;
        }

        public static (RectTransform, RectTransform) ScrollView(O5Context ctx, Transform parent, float spacing = 10f, float padding = 8f, bool horizontal = false,
            string id = null, Color? background = null, Sprite backgroundSprite = null)
        {
            var root = NewRect(id ?? "ScrollView", parent);
            var image = root.gameObject.AddComponent<Image>();
            image.color = background ?? Color.clear;
            image.sprite = backgroundSprite;
            var scroll = root.gameObject.AddComponent<ScrollRect>();
            var viewport = NewRect("Viewport", root);
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var content = NewRect("Content", viewport);
            HorizontalOrVerticalLayoutGroup layout = horizontal
                ? content.gameObject.AddComponent<HorizontalLayoutGroup>()
                : content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            int p = (int)padding;
            layout.padding = new RectOffset(p, p, p, p);
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            (scroll.viewport, scroll.content, scroll.horizontal, scroll.vertical) = (viewport, content, horizontal, !horizontal);
            return (root, content);
        }

        public static RectTransform Row(O5Context ctx, Transform parent, float height = -1f)
        {
            var row = NewRect("Row", parent);
            row.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 8f;
            SetHeight(row, height > 0 ? height : ctx.Theme.ControlHeight);
            return row;
        }

        /// <summary>A card: a header whose title collapses the body when clicked, with an optional active toggle and delete button.</summary>
        public static (RectTransform, RectTransform) Card(O5Context ctx, Transform parent, string title, bool activeValue = true, Action<bool> onActiveChanged = null,
            Action onDeleteClick = null, bool showDeleteButton = false, bool showActiveToggle = false)
        {
            var card = NewRect("Card", parent);
            card.gameObject.AddComponent<Image>().color = ctx.Theme.CardPanel;
            card.gameObject.AddComponent<VerticalLayoutGroup>();
            var header = NewRect("Header", card);
            header.gameObject.AddComponent<Image>().color = ctx.Theme.CardHeader;
            header.gameObject.AddComponent<HorizontalLayoutGroup>();
            var trigger = NewRect("TitleTrigger", header);
            var titleText = ControlText(ctx, trigger, ctx.Theme.FontSizeBody, true);
            titleText.gameObject.name = "TitleText";
            titleText.text = title;
            var body = NewRect("Body", card);
            body.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 8f;
            trigger.gameObject.AddComponent<Button>().onClick.AddListener(() => body.gameObject.SetActive(!body.gameObject.activeSelf));
            if (showActiveToggle) Toggle(ctx, header, null, activeValue, onActiveChanged, "", "ActiveToggle");
            if (showDeleteButton) Button(ctx, header, onDeleteClick, "X", "DeleteButton");
            return (card, body);
        }

        public static TextMeshProUGUI ControlText(O5Context ctx, Transform parent, float fontSize, bool bold = false)
        {
            var text = NewRect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = bold ? ctx.Fonts.Bold : ctx.Fonts.Regular;
            text.fontSize = fontSize;
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.color = ctx.Theme.Text;
            return text;
        }

        public static RectTransform ControlBackground(O5Context ctx, Transform parent)
        {
            var rect = NewRect("ControlBackground", parent);
            var image = rect.gameObject.AddComponent<Image>();
            image.color = ctx.Theme.ObjectBG;
            image.sprite = ctx.Sprites.RoundedControl;
            SetHeight(rect, ctx.Theme.ControlHeight);
            return rect;
        }

        /// <summary>Shows the text in the context's tooltip while the pointer is over target.</summary>
        public static void AddToolTip(RectTransform target, O5Context ctx, Func<string> text)
        {
            var trigger = target.GetComponent<EventTrigger>() ?? target.gameObject.AddComponent<EventTrigger>();
            UnityUtils.AddEvents(trigger,
                (EventTriggerType.PointerEnter, _ => ctx.Tooltip.Show(text)),
                (EventTriggerType.PointerExit, _ => ctx.Tooltip.Hide()));
        }

        public static O5Button Button(O5Context ctx, Transform parent, Action onClick, string text, string elementId, float? height = null)
        {
            var rect = NewRect(elementId ?? "Button", parent);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = ctx.Sprites.RoundedControl;
            rect.gameObject.AddComponent<Button>().targetGraphic = image;
            var label = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            label.gameObject.name = "Label";
            label.text = text;
            label.alignment = TextAlignmentOptions.Center;
            SetHeight(rect, height ?? ctx.Theme.ControlHeight);
            return new O5Button(ctx, elementId, rect, onClick, label);
        }

        public static O5Toggle Toggle(O5Context ctx, Transform parent, bool? defaultValue = null, bool defaultOn = false, Action<bool> onChanged = null,
            string labelText = "", string elementId = null)
        {
            var rect = NewRect(elementId ?? "Toggle", parent);
            rect.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 8f;
            var box = NewRect("Box", rect).gameObject.AddComponent<Image>();
            box.color = ctx.Theme.ObjectBG;
            rect.gameObject.AddComponent<Toggle>().targetGraphic = box;
            var label = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            label.gameObject.name = "Label";
            label.text = labelText;
            SetHeight(rect, ctx.Theme.ControlHeight);
            return new O5Toggle(ctx, elementId, rect, defaultOn, onChanged, label);
        }

        /// <summary>
        /// A slider named elementId with a number field named elementId + "_input" that shows the
        /// value in the suffix format (such as "F1").
        /// </summary>
        public static O5Slider Slider(O5Context ctx, Transform parent, double defaultValue, double minValue, double maxValue, double? value = null,
            string suffix = "F0", ClampMode valueLimitMode = ClampMode.Both, Func<double, double> displayQuantizer = null, Func<double, double> setQuantizer = null,
            Action<double> onChanged = null, Action<double> onEndChanged = null, string labelText = "", string elementId = null, bool showFill = true,
            double? step = null, Func<double, string> formatter = null, string tooltip = null, bool labelOnTop = false, Color? fillColor = null, float? height = null)
        {
            var rect = NewRect(elementId ?? "Slider", parent);
            if (labelOnTop) rect.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 4f;
            else rect.gameObject.AddComponent<HorizontalLayoutGroup>().spacing = 8f;
            var label = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            label.gameObject.name = "Label";
            label.text = labelText;
            rect.gameObject.AddComponent<Slider>();
            if (showFill) NewRect("Fill", rect).gameObject.AddComponent<Image>().color = fillColor ?? ctx.Theme.ObjectActive;
            var input = InputObject(ctx, rect, (elementId ?? "Slider") + "_input");
            SetHeight(rect, height ?? ctx.Theme.ControlHeight * (labelOnTop ? 2 : 1));
            var slider = new O5Slider(ctx, elementId, rect, value ?? defaultValue, minValue, maxValue, step ?? 0, suffix, formatter, valueLimitMode,
                displayQuantizer, setQuantizer, onChanged, onEndChanged, label, input);
            if (tooltip != null) AddToolTip(rect, ctx, () => tooltip);
            return slider;
        }

        private static TMP_InputField InputObject(O5Context ctx, Transform parent, string name)
        {
            var rect = NewRect(name, parent);
            rect.gameObject.AddComponent<Image>().color = ctx.Theme.ObjectBG;
            var input = rect.gameObject.AddComponent<TMP_InputField>();
            input.textComponent = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            return input;
        }

        public static O5InputField Input(O5Context ctx, Transform parent, string defaultValue = "", string value = "", Action<string> onChanged = null,
            string placeholder = "", Action<string> onEndEdit = null, string elementId = null, string tooltip = null, bool readOnly = false,
            bool multiLine = false, float? height = null)
        {
            var input = InputObject(ctx, parent, elementId ?? "Input");
            var rect = (RectTransform)input.transform;
            input.interactable = !readOnly;
            input.textComponent.textWrappingMode = multiLine ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            var placeholderText = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            placeholderText.gameObject.name = "Placeholder";
            placeholderText.text = placeholder;
            placeholderText.color = ctx.Theme.TextDim;
            input.placeholder = placeholderText;
            if (onEndEdit != null) input.onEndEdit.AddListener(v => onEndEdit(v));
            if (tooltip != null) AddToolTip(rect, ctx, () => tooltip);
            SetHeight(rect, height ?? ctx.Theme.ControlHeight);
            return new O5InputField(ctx, elementId, rect, value ?? defaultValue, onChanged, input, placeholderText);
        }

        public static O5Dropdown<T> DropDown<T>(O5Context ctx, Transform parent, T defaultValue, T value, IReadOnlyList<T> values, Func<T, string> display,
            Action<T> onChanged, string elementId)
        {
            var rect = NewRect(elementId ?? "DropDown", parent);
            rect.gameObject.AddComponent<Image>().color = ctx.Theme.ObjectButton;
            var dropdown = rect.gameObject.AddComponent<TMP_Dropdown>();
            dropdown.captionText = ControlText(ctx, rect, ctx.Theme.FontSizeBody);
            SetHeight(rect, ctx.Theme.ControlHeight);
            return new O5Dropdown<T>(ctx, elementId, rect, value, values, display, onChanged);
        }

        /// <summary>A colour picker named elementId, with Header/Preview, Header/ToggleArea, Header/HexInput and a Body.</summary>
        public static O5ColorPicker ColorPicker(O5Context ctx, Transform parent, RectTransform canvasRoot, string labelText, Color? defaultValue, Color value,
            Action<Color> onChanged, Action<Color> onEndChanged, string elementId, float? height = null)
        {
            var rect = NewRect(elementId ?? "ColorPicker", parent);
            rect.gameObject.AddComponent<VerticalLayoutGroup>();
            var header = NewRect("Header", rect);
            var preview = NewRect("Preview", header).gameObject.AddComponent<Image>();
            var toggleArea = NewRect("ToggleArea", header).gameObject.AddComponent<Button>();
            var hex = InputObject(ctx, header, "HexInput");
            var body = NewRect("Body", rect).gameObject;
            if (!string.IsNullOrEmpty(labelText)) ControlText(ctx, body.transform, ctx.Theme.FontSizeBody).text = labelText;
            SetHeight(header, height ?? ctx.Theme.ControlHeight);
            var picker = new O5ColorPicker(ctx, elementId, rect, value, onChanged, onEndChanged, preview, hex, body);
            toggleArea.onClick.AddListener(picker.ToggleExpanded);
            return picker;
        }
    }
}
