using System;
using System.Collections.Generic;
using ADOFAIRenderer.Localization;
using TMPro;
using UnityEngine;

namespace ADOFAIRenderer.UI
{
    /// <summary>
    /// Keeps labels in the current language: a bound label gets its text now and again after every
    /// language change. Binding a label again replaces its earlier binding; destroyed labels are
    /// dropped.
    /// </summary>
    internal static class LocalizedText
    {
        private static readonly Dictionary<TMP_Text, Func<string>> Bindings = new();
        private static bool _subscribed;

        /// <summary>An empty key gives an empty text.</summary>
        public static void Bind(TMP_Text label, string key) =>
            Bind(label, () => string.IsNullOrEmpty(key) ? "" : LocalizationManager.Get(key));

        public static void Bind(TMP_Text label, Func<string> text)
        {
            if (!label) return;
            if (!_subscribed)
            {
                LocalizationManager.OnLanguageChanged += Refresh;
                _subscribed = true;
            }
            Bindings[label] = text;
            label.text = text();
        }

        private static void Refresh(SystemLanguage language)
        {
            foreach (var (label, text) in new List<KeyValuePair<TMP_Text, Func<string>>>(Bindings))
            {
                if (label) label.text = text();
                else Bindings.Remove(label);
            }
        }
    }
}
