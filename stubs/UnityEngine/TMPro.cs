// Stand-in for TextMeshPro: text components, font assets, the input field and the dropdown as data
// holders with their events. Nothing is laid out or drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    /// <summary>A font asset; the stand-in holds a name only.</summary>
    public class TMP_FontAsset : Object
    {
        public static TMP_FontAsset CreateFontAsset(string familyName) => new() { name = familyName };
    }

    public class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Typing changes text and raises onValueChanged; ending the edit raises onEndEdit.</summary>
    public class TMP_InputField : Selectable
    {
        public enum CharacterValidation { None, Integer, Decimal, Alphanumeric }
        public enum ContentType { Standard, IntegerNumber, DecimalNumber }

        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public CharacterValidation characterValidation { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }

        public string text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            if (textComponent != null) textComponent.text = _text;
        }

        /// <summary>Ends the edit as leaving the field does, raising onEndEdit with the text.</summary>
        public void DeactivateInputField() => onEndEdit.Invoke(_text);
    }

    /// <summary>Holds its option texts and the picked index; a new index raises onValueChanged.</summary>
    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int _value;
        public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new();
        public TMP_Text captionText { get; set; }

        public int value
        {
            get => _value;
            set
            {
                // With no options this stub still stores 0 and raises onValueChanged when the new
                // value is nonzero, whereas the TextMeshPro dropdown ignores a set while its
                // option list is empty.
                if (value == _value) return;
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(_value);
            }
        }

        public void SetValueWithoutNotify(int v)
        {
            _value = options.Count == 0 ? 0 : Mathf.Clamp(v, 0, options.Count - 1);
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > _value ? options[_value].text : "";
        }
    }
}
