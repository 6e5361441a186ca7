/*
 * Wraps three O5Kit controls, each paired with a TextMeshPro label handed to UIWrapperBase, so
 * callers read and set values through one uniform surface that forwards every call to the wrapped
 * control.
 */
using System.Collections.Generic;
using TMPro;
using O5Kit.Control;

namespace ADOFAIRenderer.Util.UI
{
    record O5InputFieldWrapper(O5InputField component, TextMeshProUGUI label) : UIWrapperBase(label)
    {
        /// <summary>
        /// This explicit field takes the place of the positional property the record would
        /// otherwise generate for component.
        /// </summary>
        public readonly O5InputField component = component;
        public string Value => component.Value;
        public void Set(string value, bool invoke = true) => component.Set(value, invoke);
    }
    record O5ToggleWrapper(O5Toggle component, TextMeshProUGUI label) : UIWrapperBase(label)
    {
        public readonly O5Toggle component = component;
        public bool Value => component.Value;
        public void Set(bool value, bool invoke = true) => component.Set(value, invoke);
    }
    record O5DropdownWrapper<T>(O5Dropdown<T> component, TextMeshProUGUI label) : UIWrapperBase(label)
    {
        public readonly O5Dropdown<T> component = component;
        public T Value => component.Value;
        public IReadOnlyList<T> Values => component.Values;
        /// <summary>
        /// invoke defaults to true and is passed through unchanged, since the wrapper keeps no
        /// value of its own.
        /// </summary>
        public void Set(T value, bool invoke = true) => component.Set(value, invoke);
        public void SetValues(IReadOnlyList<T> values) => component.SetValues(values);
    }
}
