// Replacement of the O5Kit controls: each holds its value, is driven through the uGUI component on
// its GameObject (Button, Toggle, Slider, TMP_InputField, TMP_Dropdown) and calls its callbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using O5Kit.Behaviour;
using O5Kit.Core;
using O5Kit.Factory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace O5Kit.Control
{
    /// <summary>How far values are kept in range: Both clamps dragged and typed values, Slider only dragged ones.</summary>
    public enum ClampMode { Slider, Both }

    public sealed class O5Button : O5Object
    {
        private readonly Image _background;
        private readonly O5PointerState _pointer;
        private ITweenHandle _tween;

        internal O5Button(O5Context ctx, string id, RectTransform rect, Action onClick, TextMeshProUGUI label) : base(ctx, id, rect)
        {
            Label = label;
            NormalColor = ctx.Theme.ObjectButton;
            _background = rect.GetComponent<Image>();
            rect.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!IsBlocked) onClick?.Invoke();
            });
            _pointer = rect.gameObject.AddComponent<O5PointerState>();
            _pointer.Changed = () => UpdateVisual(false);
            UpdateVisual(true);
        }

        public TextMeshProUGUI Label { get; }
        public Color NormalColor { get; set; }

        /// <summary>Tints the background for the current state: blocked, pressed, hovered or normal.</summary>
        public void UpdateVisual(bool noAnimate)
        {
            var t = Ctx.Theme;
            Color target = IsBlocked ? NormalColor * new Color(1, 1, 1, 0.4f)
                : _pointer.Pressed ? t.ButtonPressed
                : _pointer.Hovered ? t.ButtonHover
                : NormalColor;
            _tween?.Kill(false);
            if (noAnimate) _background.color = target;
            else _tween = Ctx.Tween.TweenColor(_background, target, 0.12f, null, O5Ease.OutQuad);
        }

        public override void SetBlocked(bool blocked, bool noAnimate = false)
        {
            base.SetBlocked(blocked, noAnimate);
            UpdateVisual(noAnimate);
        }
    }

    public sealed class O5Toggle : O5Object
    {
        private readonly Toggle _toggle;
        private readonly Action<bool> _onChanged;

        internal O5Toggle(O5Context ctx, string id, RectTransform rect, bool value, Action<bool> onChanged, TextMeshProUGUI label) : base(ctx, id, rect)
        {
            Label = label;
            _onChanged = onChanged;
            _toggle = rect.GetComponent<Toggle>();
            _toggle.SetIsOnWithoutNotify(value);
            _toggle.onValueChanged.AddListener(v => _onChanged?.Invoke(v));
        }

        public TextMeshProUGUI Label { get; }
        public bool Value => _toggle.isOn;

        public void Set(bool value, bool invoke = true)
        {
            _toggle.SetIsOnWithoutNotify(value);
            if (invoke) _onChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// A slider with a number field. Dragging passes the value through displayQuantizer, the step
    /// and the slider's range, and calls onChanged, then onEndChanged on release. A typed value
    /// passes through setQuantizer (and the range under ClampMode.Both) and calls both.
    /// </summary>
    public sealed class O5Slider : O5Object
    {
        private readonly Slider _slider;
        private readonly TMP_InputField _input;
        private readonly double _min, _max, _step;
        private readonly string _format;
        private readonly ClampMode _clampMode;
        private readonly Func<double, double> _displayQuantizer, _setQuantizer;
        private readonly Action<double> _onChanged, _onEndChanged;
        private readonly Func<double, string> _formatter;

        internal O5Slider(O5Context ctx, string id, RectTransform rect, double value, double min, double max, double step, string format,
            Func<double, string> formatter, ClampMode clampMode, Func<double, double> displayQuantizer, Func<double, double> setQuantizer,
            Action<double> onChanged, Action<double> onEndChanged, TextMeshProUGUI label, TMP_InputField input) : base(ctx, id, rect)
        {
            Label = label;
            (_min, _max, _step, _format, _formatter, _clampMode) = (min, max, step, format, formatter, clampMode);
            (_displayQuantizer, _setQuantizer, _onChanged, _onEndChanged) = (displayQuantizer, setQuantizer, onChanged, onEndChanged);
            _slider = rect.GetComponent<Slider>();
            _slider.minValue = (float)min;
            _slider.maxValue = (float)max;
            _input = input;
            Set(value, false, true);
            _slider.onValueChanged.AddListener(OnDragged);
            rect.gameObject.AddComponent<O5PointerState>().Released = () => _onEndChanged?.Invoke(Value);
            _input.onEndEdit.AddListener(OnTyped);
        }

        public TextMeshProUGUI Label { get; }
        public double Value { get; private set; }

        public void Set(double value, bool notify, bool noAnimate)
        {
            Value = value;
            _slider.SetValueWithoutNotify((float)value);
            _input.SetTextWithoutNotify(_formatter?.Invoke(value) ?? value.ToString(_format, CultureInfo.InvariantCulture));
            if (notify) _onChanged?.Invoke(value);
        }

        private double Quantize(double v) => _step > 0 ? Math.Round(Math.Round(v / _step) * _step, 10) : v;

        private void OnDragged(float raw)
        {
            double v = _displayQuantizer?.Invoke(raw) ?? raw;
            Set(Math.Clamp(Quantize(v), _min, _max), true, false);
        }

        private void OnTyped(string text)
        {
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            {
                Set(Value, false, true);
                return;
            }
            v = _setQuantizer?.Invoke(v) ?? v;
            if (_clampMode == ClampMode.Both) v = Math.Clamp(v, _min, _max);
            Set(v, true, false);
            _onEndChanged?.Invoke(v);
        }
    }

    public sealed class O5InputField : O5Object
    {
        private readonly Action<string> _onChanged;

        internal O5InputField(O5Context ctx, string id, RectTransform rect, string value, Action<string> onChanged, TMP_InputField input, TextMeshProUGUI placeholder) : base(ctx, id, rect)
        {
            InputField = input;
            Placeholder = placeholder;
            _onChanged = onChanged;
            input.SetTextWithoutNotify(value);
            input.onValueChanged.AddListener(v => _onChanged?.Invoke(v));
        }

        public TMP_InputField InputField { get; }
        public TextMeshProUGUI Placeholder { get; }
        public string Value => InputField.text;

        public void Set(string value, bool invoke = true)
        {
            InputField.SetTextWithoutNotify(value);
            if (invoke) _onChanged?.Invoke(Value);
        }
    }

    /// <summary>A list of values shown through display; picking an entry sets Value and calls onChanged.</summary>
    public sealed class O5Dropdown<T> : O5Object
    {
        private readonly TMP_Dropdown _dropdown;
        private readonly Func<T, string> _display;
        private readonly Action<T> _onChanged;
        private List<T> _values = new();

        internal O5Dropdown(O5Context ctx, string id, RectTransform rect, T value, IReadOnlyList<T> values, Func<T, string> display, Action<T> onChanged) : base(ctx, id, rect)
        {
            _dropdown = rect.GetComponent<TMP_Dropdown>();
            _display = display ?? (v => v?.ToString() ?? "");
            _onChanged = onChanged;
            SetValues(values);
            Set(value, false);
            _dropdown.onValueChanged.AddListener(i =>
            {
                Value = _values[i];
                _onChanged?.Invoke(Value);
            });
        }

        public T Value { get; private set; }
        public IReadOnlyList<T> Values => _values;

        /// <summary>Replaces the entries; a value that is no longer listed gives way to the first entry.</summary>
        public void SetValues(IReadOnlyList<T> values)
        {
            _values = values.ToList();
            _dropdown.options = _values.Select(v => new TMP_Dropdown.OptionData(_display(v))).ToList();
            if (_values.Count > 0 && !_values.Contains(Value)) Value = _values[0];
            Show();
        }

        public void Set(T value, bool invoke = true)
        {
            Value = value;
            Show();
            if (invoke) _onChanged?.Invoke(value);
        }

        private void Show()
        {
            int i = _values.IndexOf(Value);
            _dropdown.SetValueWithoutNotify(Math.Max(i, 0));
            if (_dropdown.captionText != null) _dropdown.captionText.text = _display(Value);
        }
    }

    /// <summary>
    /// A colour with a header (preview, expand toggle, hex field) and a body shown while expanded.
    /// A hex value typed into the field (#RRGGBB or #RRGGBBAA) sets the colour.
    /// </summary>
    public sealed class O5ColorPicker : O5Object
    {
        private readonly Image _preview;
        private readonly TMP_InputField _hex;
        private readonly GameObject _body;
        private readonly Action<Color> _onChanged, _onEndChanged;

        internal O5ColorPicker(O5Context ctx, string id, RectTransform rect, Color value, Action<Color> onChanged, Action<Color> onEndChanged,
            Image preview, TMP_InputField hex, GameObject body) : base(ctx, id, rect)
        {
            (_preview, _hex, _body, _onChanged, _onEndChanged) = (preview, hex, body, onChanged, onEndChanged);
            Set(value, false);
            hex.onEndEdit.AddListener(OnHexTyped);
            SetExpanded(false, true);
        }

        public Color Value { get; private set; }

        public void Set(Color value, bool invoke = true)
        {
            Value = value;
            _preview.color = value;
            Color32 c = value;
            _hex.SetTextWithoutNotify($"#{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}");
            if (invoke) _onChanged?.Invoke(value);
        }

        public void SetExpanded(bool expanded, bool noAnimate) => _body.SetActive(expanded && !IsBlocked);

        internal void ToggleExpanded() => SetExpanded(!_body.activeSelf, false);

        public override void SetBlocked(bool blocked, bool noAnimate = false)
        {
            base.SetBlocked(blocked, noAnimate);
            if (blocked) SetExpanded(false, noAnimate);
        }

        private void OnHexTyped(string text)
        {
            var hex = text.Trim().TrimStart('#');
            if ((hex.Length == 6 || hex.Length == 8) && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgba))
            {
                if (hex.Length == 6) rgba = (rgba << 8) | 0xFF;
                Set(new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba));
                _onEndChanged?.Invoke(Value);
            }
            else Set(Value, false);
        }
    }
}
