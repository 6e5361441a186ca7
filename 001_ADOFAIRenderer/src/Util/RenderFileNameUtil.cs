using System;
using System.Globalization;
using System.IO;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Data;

namespace ADOFAIRenderer.Util
{
    /// <summary>Names render outputs from the file-name format and keeps them from overwriting older ones.</summary>
    internal static class RenderFileNameUtil
    {
        /// <summary>
        /// Fills the format's placeholders: {date} (yyyy-MM-dd), {time} (HH-mm-ss), {level} (the
        /// level file's name), {preset}, {width}, {height}, {fps} (the video frame rate) and {codec}.
        /// Characters a file name can't hold become '_'; an empty result becomes "render".
        /// </summary>
        public static string FormatFileName(string format, DateTime now, RenderConfig config, string presetName, string levelPath)
        {
            string name = format
                .Replace("{date}", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Replace("{time}", now.ToString("HH-mm-ss", CultureInfo.InvariantCulture))
                .Replace("{level}", Path.GetFileNameWithoutExtension(levelPath ?? ""))
                .Replace("{preset}", presetName ?? "")
                .Replace("{width}", config.RenderWidth.ToString(CultureInfo.InvariantCulture))
                .Replace("{height}", config.RenderHeight.ToString(CultureInfo.InvariantCulture))
                .Replace("{fps}", Math.Min(config.VideoFPS, config.RenderFPS).ToString("0.###", CultureInfo.InvariantCulture))
                .Replace("{codec}", config.VideoConfig.Codec.ToString());
            name = PresetManager.GetSafeFileName(name).Trim();
            return name.Length == 0 ? "render" : name;
        }

        /// <summary>A folder path in directory that does not exist yet: name, then "name (2)", "name (3)" and so on.</summary>
        public static string GetUniqueDirectoryPath(string directory, string name) =>
            Unique(n => Path.Combine(directory, n), name);

        /// <summary>A file path in directory that does not exist yet; extension comes without its dot.</summary>
        public static string GetUniqueFilePath(string directory, string name, string extension) =>
            Unique(n => Path.Combine(directory, n + "." + extension), name);

        private static string Unique(Func<string, string> pathOf, string name)
        {
            string path = pathOf(name);
            for (int i = 2; File.Exists(path) || Directory.Exists(path); i++)
                path = pathOf($"{name} ({i})");
            return path;
        }
    }
}
