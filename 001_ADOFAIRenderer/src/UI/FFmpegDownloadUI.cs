using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ADOFAIRenderer.Localization;
using MelonLoader.Utils;
using UnityEngine;

namespace ADOFAIRenderer.UI
{
    /// <summary>
    /// Tells the user that the FFmpeg 7.1 shared libraries are missing from UserLibs, offers FFmpeg's
    /// download page, and goes away when its dialog is dismissed. While it is open, Instance is set.
    /// </summary>
    internal class FFmpegDownloadUI : MonoBehaviour
    {
        private const string DownloadPage = "https://ffmpeg.org/download.html";

        public static FFmpegDownloadUI Instance { get; private set; }

        /// <summary>The FFmpeg 7.1 libraries the bindings load: avcodec 61, avformat 61, avutil 59, swresample 5, swscale 8.</summary>
        private static string[] LibraryFiles()
        {
            var libs = new (string Name, int Major)[] { ("avcodec", 61), ("avformat", 61), ("avutil", 59), ("swresample", 5), ("swscale", 8) };
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return libs.Select(l => $"{l.Name}-{l.Major}.dll").ToArray();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return libs.Select(l => $"lib{l.Name}.{l.Major}.dylib").ToArray();
            return libs.Select(l => $"lib{l.Name}.so.{l.Major}").ToArray();
        }

        public static bool CheckFFmpegExists() =>
            LibraryFiles().All(f => File.Exists(Path.Combine(MelonEnvironment.UserLibsDirectory, f)));

        public static void ShowDownloadUI()
        {
            var go = new GameObject("FFmpegDownloadUI");
            DontDestroyOnLoad(go);
            go.AddComponent<FFmpegDownloadUI>();
        }

        private void Awake()
        {
            Instance = this;
            CommonWarningDialogUI.ShowDialog(
                LocalizationManager.Get("ui.ffmpeg.title"),
                LocalizationManager.Get("ui.ffmpeg.body", MelonEnvironment.UserLibsDirectory),
                new DialogButton(LocalizationManager.Get("ui.ffmpeg.btn_download"), () => Application.OpenURL(DownloadPage), new Color(0f, 0.8f, 1f, 1f)),
                new DialogButton(LocalizationManager.Get("ui.ffmpeg.btn_retry"), () => { }));
        }

        /// <summary>Once the dialog is closed, this goes too, and the next frame checks the folder again.</summary>
        private void Update()
        {
            if (!CommonWarningDialogUI.Instance) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
