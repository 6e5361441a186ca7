/*
 * Maps a clip key, made of a file name plus the external suffix, to the full path recorded for it.
 * A lock guards the map so threads can record and look up at the same time.
 */
using System.Collections.Generic;
using MelonLoader;
using System.IO;

namespace ADOFAIRenderer.Util.Audio.Clip
{
    /// <summary>
    /// `AudioClipStore` 키의 **외부 오디오 입력 경로** 등록 레지스트리.
    /// 키(`"{파일명}*external"`)→절대 경로.
    /// </summary>
    static class AudioClipPaths
    {
        public const string ExternalSuffix = "*external";

        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>();

        /// <summary>
        /// Only the file name is kept, so two paths with one file name share a key and the later
        /// Record overwrites the earlier path.
        /// </summary>
        public static string KeyOf(string path) => Path.GetFileName(path) + ExternalSuffix;

        public static void Record(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (Paths) Paths[KeyOf(path)] = path;
        }

        public static bool TryGetPath(string key, out string path)
        {
            lock (Paths) return Paths.TryGetValue(key, out path);
        }
    }
}
