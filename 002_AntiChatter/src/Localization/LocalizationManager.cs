/*
 * Loads JSON string tables embedded in the assembly into per-locale dictionaries and chooses the
 * locale from the game's language. Initialize must run before Get can find any text. Lookups try
 * the current locale first, then "en", then return the key itself. SetLanguage raises
 * OnLanguageChanged only when the language or locale actually changes, unless it is forced.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace AntiChatter.Localization;

public static class LocalizationManager
{
    private const string DefaultLocale = "en";

    /// <summary>
    /// Locale codes match regardless of case; text keys inside each table use the deserializer's
    /// default comparer.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

    public static SystemLanguage CurrentLanguage { get; private set; } = SystemLanguage.English;
    public static string CurrentLocale { get; private set; } = DefaultLocale;

    public static event Action<SystemLanguage>? OnLanguageChanged;

    public static void Initialize()
    {
        LoadEmbeddedLocales();
        SetLanguage(DetectGameLanguage(), force: true);
    }

    public static void SetLanguage(SystemLanguage language, bool force = false)
    {
        var locale = LanguageToLocaleCode(language);
        // Initialize passes force, so the event fires once at startup even when English is already
        // set.
        if (!force && CurrentLanguage == language && CurrentLocale == locale)
            return;

        CurrentLanguage = language;
        CurrentLocale = locale;
        OnLanguageChanged?.Invoke(language);
    }

    /// <summary>
    /// Example: text "Delay {0}ms" with argument 3 gives "Delay 3ms". A malformed format string
    /// returns the unformatted text instead of throwing.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        string? text = null;

        if (Tables.TryGetValue(CurrentLocale, out var table))
            table.TryGetValue(key, out text);

        if (text == null && Tables.TryGetValue(DefaultLocale, out var fallback))
            fallback.TryGetValue(key, out text);

        if (text == null)
            text = key;

        if (args.Length == 0)
            return text;

        try
        {
            return string.Format(text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>
    /// Only Korean maps to "ko"; every other language falls back to "en".
    /// </summary>
    private static string LanguageToLocaleCode(SystemLanguage language)
    {
        return language switch
        {
            SystemLanguage.Korean => "ko",
            _ => DefaultLocale
        };
    }

    /// <summary>
    /// If reading RDString.language throws, Persistence.language is tried, then English.
    /// </summary>
    private static SystemLanguage DetectGameLanguage()
    {
        try
        {
            return RDString.language;
        }
        catch
        {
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

    /// <summary>
    /// Example: a resource ending ".Locale.ko.json" has "ko.json" after the marker, which gives
    /// locale "ko". Names without the marker or the .json ending are skipped, a repeated code
    /// overwrites the earlier table, and a parse failure is logged and skipped.
    /// </summary>
    private static void LoadEmbeddedLocales()
    {
        Tables.Clear();

        var assembly = Assembly.GetExecutingAssembly();
        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            if (!resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                continue;
            var marker = ".Locale.";
            var idx = resourceName.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                continue;

            var localeCode = Path.GetFileNameWithoutExtension(resourceName.Substring(idx + marker.Length));

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                continue;
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();

            try
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                if (dict != null)
                    Tables[localeCode] = dict;
            }
            catch (Exception ex)
            {
                Melon<AntiChatterMod>.Logger.Error($"Failed to load locale resource '{resourceName}': {ex}");
            }
        }
    }
}
