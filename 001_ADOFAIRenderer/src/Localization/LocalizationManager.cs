using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using Newtonsoft.Json;
using UnityEngine;

namespace ADOFAIRenderer.Localization;

/// <summary>
///     Provides a lightweight i18n system.
///     Locale JSON files are embedded as assembly resources and loaded at startup.
///     The active language is detected from the game's language setting automatically.
/// </summary>
internal static class LocalizationManager
{
    /// <summary>
    ///     Fired after the active language has been resolved. Used by UI components to refresh their text labels.
    ///     The argument is the newly active <see cref="SystemLanguage" />.
    /// </summary>
    public static event Action<SystemLanguage> OnLanguageChanged;

    /// <summary>
    /// Set before any loading work so that re-entrant calls to Initialize or Get return at once.
    /// </summary>
    private static bool _initialized;

    /// <summary>Maps locale code (e.g. "en", "ko") to its loaded translation dictionary.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Locales =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fallback locale code when no matching translation is available.</summary>
    private static readonly string FallbackLocaleCode = "en";

    /// <summary>Active language.</summary>
    public static SystemLanguage CurrentLanguage { get; private set; } = SystemLanguage.English;

    /// <summary>Active locale code, e.g. "en" or "ko".</summary>
    public static string CurrentLocaleCode { get; private set; } = FallbackLocaleCode;

    /// <summary>
    /// The static constructor guarantees locales are loaded before the first member is used.
    /// </summary>
    static LocalizationManager()
    {
        Initialize();
    }

    /// <summary>
    ///     Loads embedded locale files and resolves the initial language from the game settings.
    ///     Safe to call multiple times; work is only performed once.
    /// </summary>
    public static void Initialize()
    {
        // Every call after the first one does nothing.
        if (_initialized) return;
        _initialized = true;

        LoadEmbeddedLocales();
        SetLanguage(DetectGameLanguage(), false);
        LogMsg($"[Localization] Initialized. Active language: {CurrentLanguage} ({CurrentLocaleCode})");
    }

    /// <summary>Writes an info log that survives even before the mod logger is ready.</summary>
    /// <param name="msg">Message to log.</param>
    private static void LogMsg(string msg)
    {
        try
        {
            // Fetching the mod logger can throw before the mod is registered. The console then
            // receives the message instead.
            Melon<RenderMod>.Logger.Msg(msg);
        }
        catch
        {
            Console.WriteLine(msg);
        }
    }

    /// <summary>Writes an error log that survives even before the mod logger is ready.</summary>
    /// <param name="msg">Message to log.</param>
    private static void LogError(string msg)
    {
        try
        {
            Melon<RenderMod>.Logger.Error(msg);
        }
        catch
        {
            Console.Error.WriteLine(msg);
        }
    }

    /// <summary>Scans this assembly's embedded resources and registers every locale JSON file found.</summary>
    private static void LoadEmbeddedLocales()
    {
        var asm = typeof(LocalizationManager).Assembly;
        var names = asm.GetManifestResourceNames();

        foreach (var resourceName in names)
        {
            // Only JSON resources whose names contain Localization.Locale are treated as locales.
            if (!resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
            if (!resourceName.Contains("Localization.Locale")) continue;

            try
            {
                using var stream = asm.GetManifestResourceStream(resourceName);
                if (stream == null) continue;

                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                // Each locale file must be a flat object of string keys and string values. Any
                // other shape throws and is logged below.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (dict == null) continue;

                // resource name pattern: <Namespace>.Localization.Locale.<Code>.json
                var parts = resourceName.Split('.');
                if (parts.Length < 2) continue;

                // "Locale.en.json" leaves code at [^2]
                var localeCode = parts[^2].ToLowerInvariant();
                // A later resource with the same code, compared without regard to case, replaces
                // the earlier one.
                Locales[localeCode] = dict;
                LogMsg($"[Localization] Loaded locale '{localeCode}' ({dict.Count} keys).");
            }
            catch (Exception ex)
            {
                LogError($"[Localization] Failed to load locale resource '{resourceName}': {ex.Message}");
            }
        }
    }

    /// <summary>Switches the active language, triggering the change event if the language or resolved code actually differs.</summary>
    /// <param name="language">Target language.</param>
    /// <param name="notify">When <c>true</c>, <see cref="OnLanguageChanged" /> fires after the language changes.</param>
    public static void SetLanguage(SystemLanguage language, bool notify = true)
    {
        var code = LanguageToLocaleCode(language);
        // Falls back to "en" even when no "en" locale was loaded. Get then returns the keys
        // themselves.
        if (!Locales.ContainsKey(code)) code = FallbackLocaleCode;

        // Computed before assignment so that a language whose code resolves the same way still
        // counts as a change.
        var changed = language != CurrentLanguage || code != CurrentLocaleCode;
        CurrentLanguage = language;
        CurrentLocaleCode = code;

        // Initialize passes notify false, so no handler fires at startup.
        if (changed && notify)
        {
            LogMsg($"[Localization] Language changed to: {CurrentLanguage} ({CurrentLocaleCode})");
            try
            {
                // If one handler throws, the handlers after it are not invoked. SetLanguage itself
                // still completes.
                OnLanguageChanged?.Invoke(CurrentLanguage);
            }
            catch (Exception ex)
            {
                LogError($"[Localization] Error during OnLanguageChanged notification: {ex.Message}");
            }
        }
    }

    /// <summary>Looks up the translation for <paramref name="key" /> in the active locale, falling back to English then to the key itself.</summary>
    /// <param name="key">Translation key.</param>
    /// <returns>Localized string, or the key when no translation exists.</returns>
    public static string Get(string key)
    {
        // A null or empty key returns an empty string, not the key.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        if (!_initialized) Initialize();

        if (Locales.TryGetValue(CurrentLocaleCode, out var dict) && dict.TryGetValue(key, out var value))
            return value;

        // try fallback locale
        if (CurrentLocaleCode != FallbackLocaleCode &&
            Locales.TryGetValue(FallbackLocaleCode, out var fallbackDict) &&
            fallbackDict.TryGetValue(key, out var fallbackValue))
            return fallbackValue;

        // return the key itself as a last resort so missing keys are visible in the UI
        return key;
    }

    /// <summary>
    ///     Retrieves a translation and substitutes <c>{0}</c>, <c>{1}</c>, ... placeholders with the supplied
    ///     arguments via <see cref="string.Format(string,object[])" />.
    /// </summary>
    /// <param name="key">Translation key.</param>
    /// <param name="args">Values to substitute into the localized template.</param>
    /// <returns>Formatted localized string, or the template unchanged when formatting fails.</returns>
    public static string Get(string key, params object[] args)
    {
        var template = Get(key);
        // With no arguments the template is returned unformatted, so literal braces survive.
        if (args.Length == 0) return template;
        try
        {
            // Formatting uses the current culture.
            return string.Format(template, args);
        }
        catch (FormatException)
        {
            // If the template is malformed or references more placeholders than were passed,
            // just return the template as-is rather than crashing.
            return template;
        }
    }

    private static string LanguageToLocaleCode(SystemLanguage language)
    {
        // Only Korean maps to its own code. Every other language uses "en".
        return language switch
        {
            SystemLanguage.Korean => "ko",
            _ => FallbackLocaleCode
        };
    }

    private static SystemLanguage DetectGameLanguage()
    {
        try
        {
            // RDString may not be ready this early. Persistence is tried next, then English.
            return RDString.language;
        }
        catch
        {
            // Fall through to the persistence-backed value when RDString is not ready.
        }

        try
        {
            return Persistence.language;
        }
        catch
        {
            return SystemLanguage.English;
        }
    }
}
