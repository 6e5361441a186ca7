using System;
using System.IO;
using MelonLoader;
using Newtonsoft.Json;

namespace ADOFAIRenderer.Core.Data
{
    /// <summary>
    /// Settings that belong to the install rather than to a preset: the last preset picked, the
    /// output folder and the file-name format. They live in UserData/ADOFAIRenderer/Settings.json,
    /// beside the Presets folder, and are loaded on first use. A null folder or format means the
    /// default.
    /// </summary>
    public class GlobalSettings
    {
        private const string DefaultFileNameFormat = "{date} {time}";

        private static GlobalSettings _current;

        public string LastPresetName { get; set; } = "";
        public string? OutputDirectory { get; set; }
        public string? FileNameFormat { get; set; }
        public bool DefaultPresetsInitialized { get; set; }

        public static GlobalSettings Current => _current ??= Load();

        /// <summary>Renders go into a Renders folder in the game folder unless another is set.</summary>
        public static string DefaultOutputDirectory => Path.Combine(GameRoot, "Renders");

        public static string EffectiveOutputDirectory =>
            string.IsNullOrWhiteSpace(Current.OutputDirectory) ? DefaultOutputDirectory : Current.OutputDirectory;

        public static string EffectiveFileNameFormat =>
            string.IsNullOrWhiteSpace(Current.FileNameFormat) ? DefaultFileNameFormat : Current.FileNameFormat;

        /// <summary>The MelonLoader game root, or the AppDomain base directory when it is unavailable.</summary>
        private static string GameRoot
        {
            get
            {
                string root = null;
                try
                {
                    root = MelonLoader.Utils.MelonEnvironment.GameRootDirectory;
                }
                catch { }
                return string.IsNullOrEmpty(root) ? AppDomain.CurrentDomain.BaseDirectory : root;
            }
        }

        private static string FilePath => Path.Combine(GameRoot, "UserData", "ADOFAIRenderer", "Settings.json");

        /// <summary>A missing file gives the defaults; an unreadable one is logged and also gives them.</summary>
        private static GlobalSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonConvert.DeserializeObject<GlobalSettings>(File.ReadAllText(FilePath)) ?? new GlobalSettings();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("Error loading renderer settings: " + ex.Message);
            }
            return new GlobalSettings();
        }

        /// <summary>Writes the current settings; a failure is logged rather than thrown.</summary>
        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(Current, Formatting.Indented));
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Error saving renderer settings: " + ex.Message);
            }
        }
    }
}
