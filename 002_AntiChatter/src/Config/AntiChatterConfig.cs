/*
 * Holds the mod's settings in memory and stores them as JSON in UserData/AntiChatter. Until
 * Initialize has read the file the getters give the defaults. Setters change only memory, so a
 * slider can set the threshold on every drag step; Save writes the current values.
 */
using System;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using UnityEngine;

namespace AntiChatter.Config;

public static class AntiChatterConfig
{
    /// <summary>
    /// The stored values with their defaults. A threshold of 0 or less turns filtering off; the
    /// window's slider only offers 0.1 to 500 ms, but the file may hold any value.
    /// </summary>
    private sealed class Settings
    {
        public bool Enabled = true;
        public double ThresholdMs = 30.0;
        public bool HoldBounceProtection = true;
        public KeyCode ToggleKey = KeyCode.F8;
    }

    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new StringEnumConverter() },
    };

    private static Settings _settings = new();

    private static string FilePath => Path.Combine(MelonEnvironment.GameRootDirectory, "UserData", "AntiChatter", "Settings.json");

    public static bool Enabled
    {
        get => _settings.Enabled;
        set => _settings.Enabled = value;
    }

    public static double ThresholdMs
    {
        get => _settings.ThresholdMs;
        set => _settings.ThresholdMs = value;
    }

    public static bool HoldBounceProtection
    {
        get => _settings.HoldBounceProtection;
        set => _settings.HoldBounceProtection = value;
    }

    public static KeyCode ToggleKey => _settings.ToggleKey;

    /// <summary>
    /// Reads the settings file. A missing file keeps the defaults; an unreadable one is reported
    /// and also keeps them. Values missing from the file keep their defaults.
    /// </summary>
    public static void Initialize()
    {
        _settings = new Settings();
        if (!File.Exists(FilePath)) return;
        try
        {
            JsonConvert.PopulateObject(File.ReadAllText(FilePath), _settings, SerializerSettings);
        }
        catch (Exception e)
        {
            _settings = new Settings();
            Melon<AntiChatterMod>.Logger.Warning($"Failed to read settings '{FilePath}', using defaults: {e.Message}");
        }
    }

    /// <summary>Writes the current values; a failure is reported instead of thrown.</summary>
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_settings, SerializerSettings));
        }
        catch (Exception e)
        {
            Melon<AntiChatterMod>.Logger.Error($"Failed to save settings '{FilePath}': {e.Message}");
        }
    }
}
