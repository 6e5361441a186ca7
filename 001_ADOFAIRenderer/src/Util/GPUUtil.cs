using System;
using System.Diagnostics;
using System.Globalization;

namespace ADOFAIRenderer.Util
{
    internal static class GPUUtil
    {
        /// <summary>
        /// The NVIDIA driver version as nvidia-smi reports it (such as 566.36), or null when there is
        /// no NVIDIA driver or it can't be asked.
        /// </summary>
        public static double? GetNvidiaDriverVersion()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("nvidia-smi", "--query-gpu=driver_version --format=csv,noheader")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                });
                if (process == null) return null;
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(5000)) return null;
                string first = output.Split('\n')[0].Trim();
                return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var version) ? version : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
