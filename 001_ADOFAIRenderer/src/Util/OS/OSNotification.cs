using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using MelonLoader;

namespace ADOFAIRenderer.Util.OS
{
    internal static class OSNotification
    {
        /// <summary>
        /// Shows a desktop notification with what the system offers (notify-send on Linux, a
        /// notification through osascript on macOS, a tray balloon through PowerShell on Windows).
        /// The notification is logged either way, with the folder it is about; it never throws.
        /// </summary>
        public static void Show(string title, string message, string revealPath)
        {
            Melon<RenderMod>.Logger.Msg($"[Notification] {title} {message} ({revealPath})");
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    Run("notify-send", title, message);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    Run("osascript", "-e", $"display notification {Quote(message)} with title {Quote(title)}");
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    Run("powershell", "-NoProfile", "-Command",
                        "Add-Type -AssemblyName System.Windows.Forms; $n = New-Object System.Windows.Forms.NotifyIcon; " +
                        "$n.Icon = [System.Drawing.SystemIcons]::Information; $n.Visible = $true; " +
                        $"$n.ShowBalloonTip(5000, {Quote(title)}, {Quote(message)}, 'Info'); Start-Sleep 6; $n.Dispose()");
            }
            catch (Exception e)
            {
                Melon<RenderMod>.Logger.Warning("[Notification] Could not show the notification: " + e.Message);
            }
        }

        private static string Quote(string s) => "\"" + s.Replace("\"", "'") + "\"";

        private static void Run(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in args) info.ArgumentList.Add(a);
            Process.Start(info)?.Dispose();
        }
    }
}
