using System;
using UnityEngine;

namespace ADOFAIRenderer.Localization;

/// <summary>
///     Thin facade over <see cref="LocalizationManager" /> exposing <see cref="Get(string)" />/<see cref="Get(string, object[])" />
///     shortcuts and the language-changed event. UI components subscribe to <see cref="OnLanguageChanged" />
///     so their labels update whenever the game language setting changes.
/// </summary>
internal static class I18n
{
    /// <summary>Returns the localized string for <paramref name="key" />.</summary>
    /// <param name="key">Translation key.</param>
    public static string Get(string key)
    {
        // Forwards to LocalizationManager. First use triggers its static constructor and loads the
        // locales.
        return LocalizationManager.Get(key);
    }

    /// <summary>Returns the localized string for <paramref name="key" /> with placeholders formatted from <paramref name="args" />.</summary>
    /// <param name="key">Translation key.</param>
    /// <param name="args">Format arguments.</param>
    public static string Get(string key, params object[] args)
    {
        // Calls with no extra arguments bind to the single-key overload and skip formatting.
        return LocalizationManager.Get(key, args);
    }

    /// <summary>Current active language.</summary>
    public static SystemLanguage CurrentLanguage => LocalizationManager.CurrentLanguage;

    /// <summary>Current active locale code, e.g. <c>"en"</c> or <c>"ko"</c>.</summary>
    public static string CurrentLocaleCode => LocalizationManager.CurrentLocaleCode;

    /// <summary>Forwards to <see cref="LocalizationManager.OnLanguageChanged" />.</summary>
    public static event Action<SystemLanguage> OnLanguageChanged
    {
        // Subscribers are stored on LocalizationManager's event, so removing a handler through
        // either class detaches it.
        add => LocalizationManager.OnLanguageChanged += value;
        remove => LocalizationManager.OnLanguageChanged -= value;
    }
}
