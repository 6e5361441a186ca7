/*
 * Runs before every other script's Update each frame and holds back the render manager until the
 * startup checks pass. First it keeps looking for FFmpeg, showing the download UI while FFmpeg is
 * missing. Then it offers one warning if a detected NVIDIA driver is older than 610. Only after
 * both checks pass does each Update go on to RenderManager.OnPreUpdate.
 */
using ADOFAIRenderer.Localization;
using ADOFAIRenderer.UI;
using ADOFAIRenderer.Util;
using UnityEngine;

namespace ADOFAIRenderer.Core {
    /// <summary>
    /// The lowest possible execution order makes this Update run before all other Update methods,
    /// so OnPreUpdate comes first in the frame.
    /// </summary>
    [DefaultExecutionOrder(int.MinValue)]
    internal class FirstUpdateHook : MonoBehaviour {
        private bool _checkedFFmpeg;
        private bool _checkedNvidiaDriver;

        void Update() {
            // 优先检测FFmpeg
            if (!_checkedFFmpeg) {
                // While the download UI is open, the whole frame is skipped and the flag stays
                // false, so FFmpeg is checked again after the UI closes.
                if (FFmpegDownloadUI.Instance != null) {
                    return;
                }

                if (!FFmpegDownloadUI.CheckFFmpegExists()) {
                    FFmpegDownloadUI.ShowDownloadUI();
                    return;
                }

                _checkedFFmpeg = true;
            }
            
            // 再检测NvidiaDriver
            if (!_checkedNvidiaDriver) {
                // Waits for any open warning dialog to close; the flag is set before the check, so
                // the driver warning is offered at most once.
                if (CommonWarningDialogUI.Instance != null) { return; }
                _checkedNvidiaDriver = true;
                CheckNvidiaDriverWarning();
            }
            
            if (RenderManager.Instance) {
                RenderManager.Instance.OnPreUpdate();
            }
        }

        private void CheckNvidiaDriverWarning()
        {
            var driverVersion = GPUUtil.GetNvidiaDriverVersion();
            // A null version means no driver was detected and nothing is shown; for example,
            // 560.94 is below 610.0, so it warns and shows "560.94" via F2.
            if (driverVersion.HasValue && driverVersion.Value < 610.0)
            {
                var body = LocalizationManager.Get("ui.driver_warning.body", driverVersion.Value.ToString("F2"));
                CommonWarningDialogUI.ShowDialog(
                    LocalizationManager.Get("ui.driver_warning.title"),
                    body,
                    new DialogButton(LocalizationManager.Get("ui.driver_warning.btn_update"), () =>
                    {
                        Application.OpenURL("https://www.nvidia.com/Download/index.aspx");
                        Application.Quit();
                    }, new Color(0f, 0.8f, 1f, 1f)),
                    new DialogButton(LocalizationManager.Get("ui.driver_warning.btn_disable"), () =>
                    {
                        RenderMod.IsFeatureDisabled = true; 
                    }), 
                    new DialogButton(LocalizationManager.Get("ui.driver_warning.btn_continue"), () => { })
                );
            }
        }
    }
}
