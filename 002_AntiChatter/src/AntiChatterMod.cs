/*
 * Loads settings and translations when the mod starts, then builds the settings UI on the first
 * frame and forwards every later frame to it. When the game quits, settings are saved before the
 * UI is torn down.
 */
using System;
using AntiChatter.Config;
using AntiChatter.Localization;
using AntiChatter.UI;
using MelonLoader;

[assembly: MelonInfo(typeof(AntiChatter.AntiChatterMod), "AntiChatter", AntiChatter.AntiChatterMod.ModVersion, "AntiChatter")]

namespace AntiChatter;

public sealed class AntiChatterMod : MelonMod
{
    public const string ModVersion = "0.0.1";

    private bool _uiInitialized;

    public override void OnInitializeMelon()
    {
        AntiChatterConfig.Initialize();
        LocalizationManager.Initialize();
        LoggerInstance.Msg(
            $"AntiChatter initialized (Enabled={AntiChatterConfig.Enabled}, Threshold={AntiChatterConfig.ThresholdMs:F1}ms, HoldBounceProtection={AntiChatterConfig.HoldBounceProtection}, ToggleKey={AntiChatterConfig.ToggleKey})"
        );
    }

    public override void OnUpdate()
    {
        // The UI is built on the first update rather than in OnInitializeMelon, after config and
        // localization are loaded. AntiChatterUI.Initialize reads the toggle key and localized
        // strings.
        if (!_uiInitialized)
        {
            try
            {
                AntiChatterUI.Initialize();
                _uiInitialized = true;
            }
            catch (Exception e)
            {
                LoggerInstance.Error($"Failed to initialize AntiChatter UI: {e}");
                _uiInitialized = true; // mark initialized anyway to avoid endless retry loop every frame
            }
        }

        AntiChatterUI.OnUpdate();
    }

    public override void OnApplicationQuit()
    {
        // Saving comes first so the current settings are written even if disposing the UI throws.
        AntiChatterConfig.Save();
        AntiChatterUI.Dispose();
    }
}
