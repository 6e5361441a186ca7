/*
 * Opens the system's folder picker as a child process on a worker thread and hands the result back
 * on Unity's main thread. OpenFolderBrowser starts Pick through Task.Run, and a coroutine on the
 * UI manager checks the task each frame until it finishes, then calls the callback. Pick builds
 * the command for the current OS and reads the chosen path from standard output. A non-zero exit,
 * empty output or a failure to start the process all give null.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ADOFAIRenderer.UI;
using MelonLoader;
using UnityEngine;

namespace ADOFAIRenderer.Util.OS
{
    internal static class FolderDialogUtil
    {
        /// <summary>
        /// Opens the system's folder picker (zenity on Linux, osascript on macOS, PowerShell on
        /// Windows) without blocking the game, and calls onSelected on the main thread with the
        /// chosen folder, or null when it was cancelled or no picker is available.
        /// </summary>
        public static void OpenFolderBrowser(string startPath, Action<string> onSelected)
        {
            // Pick runs off the main thread because reading the picker's output blocks until the
            // dialog closes.
            var pick = Task.Run(() => Pick(startPath));
            RendererUIManager.Instance.StartCoroutine(Deliver(pick, onSelected));
        }

        private static IEnumerator Deliver(Task<string> pick, Action<string> onSelected)
        {
            // WaitUntil checks once per frame, so onSelected runs on the main thread, where Unity
            // objects may be touched.
            yield return new WaitUntil(() => pick.IsCompleted);
            // Pick catches its own exceptions, so Result yields a path or null instead of
            // throwing.
            onSelected(pick.Result);
        }

        private static string Pick(string startPath)
        {
            try
            {
                ProcessStartInfo info;
                // Linux and any other OS fall through to zenity. For PowerShell, single quotes in
                // startPath are doubled so the path stays inside its quoted literal.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    info = Command("osascript", "-e", $"POSIX path of (choose folder default location POSIX file \"{startPath}\")");
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    info = Command("powershell", "-NoProfile", "-STA", "-Command",
                        "Add-Type -AssemblyName System.Windows.Forms; $d = New-Object System.Windows.Forms.FolderBrowserDialog; " +
                        $"$d.SelectedPath = '{startPath.Replace("'", "''")}'; if ($d.ShowDialog() -eq 'OK') {{ $d.SelectedPath }}");
                else
                    info = Command("zenity", "--file-selection", "--directory", "--filename=" + startPath.TrimEnd('/') + "/");

                using var process = Process.Start(info);
                if (process == null) return null;
                // The output is read before WaitForExit so that a full pipe cannot stall the
                // child. A cancelled dialog either exits non-zero or prints nothing, and both
                // cases give null.
                string selected = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode == 0 && selected.Length > 0 ? selected : null;
            }
            catch (Exception e)
            {
                // Process.Start throws when the picker program is missing, so that case ends here.
                Melon<RenderMod>.Logger.Warning("[FolderDialog] No folder picker is available: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Each argument goes into ArgumentList, which quotes it for the platform, so a path with
        /// spaces reaches the program as one argument.
        /// </summary>
        private static ProcessStartInfo Command(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            foreach (var a in args) info.ArgumentList.Add(a);
            return info;
        }
    }
}
