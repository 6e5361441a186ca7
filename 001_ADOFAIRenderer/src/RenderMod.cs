using System;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Core.Data;
using ADOFAIRenderer.Localization;
using ADOFAIRenderer.UI;
using FFmpeg.AutoGen;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(ADOFAIRenderer.RenderMod), "ADOFAI Renderer", ADOFAIRenderer.RenderMod.ModVersion, "ADOFAIRenderer")]

namespace ADOFAIRenderer;

/// <summary>
/// The mod's entry point. At start it points FFmpeg at the UserLibs folder, loads the settings and
/// creates the persistent object that carries the UI manager, the render manager and the
/// first-update hook; at quit it saves the settings.
/// </summary>
public class RenderMod : MelonMod
{
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// The day this build stops being current; the settings window marks the version as expired
    /// from then on.
    /// </summary>
    public static readonly DateTime ExpirationTime = new(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Set by the driver warning's "disable" button; the editor then gets no Render button.
    /// </summary>
    public static bool IsFeatureDisabled { get; set; }

    public override void OnInitializeMelon()
    {
        ffmpeg.RootPath = MelonEnvironment.UserLibsDirectory;
        LocalizationManager.Initialize();
        var settings = GlobalSettings.Current;

        var host = new GameObject("ADOFAIRenderer");
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<RendererUIManager>();
        RendererUIManager.Context.Tooltip.Initialize(RendererUIManager.Instance.WindowManager.Canvas.Root.transform);
        host.AddComponent<RenderManager>();
        host.AddComponent<FirstUpdateHook>();

        LoggerInstance.Msg($"ADOFAI Renderer v{ModVersion} initialized (FFmpeg: {ffmpeg.RootPath}, last preset: '{settings.LastPresetName}')");
    }

    public override void OnApplicationQuit()
    {
        GlobalSettings.Save();
    }
}
