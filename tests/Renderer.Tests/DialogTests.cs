/*
 * Drives the mod's dialogs through a scripted game run and reads UI state back by object path: a
 * custom dialog's texts and button action, the driver-version warning and what disabling does,
 * language switching in the render settings window, and the version label. Each body runs through
 * Isolated.Run and advances the game by counted frames, so every assert relies on the scripted
 * inputs having run by that frame.
 */
using System;
using ADOFAIRenderer;
using ADOFAIRenderer.UI;
using Tests;
using UnityEngine;
using Xunit;
using static Renderer.Tests.Ui;

namespace Renderer.Tests;

public class DialogTests
{
    [Fact]
    public void ADialogShowsItsTextsRunsTheClickedButtonAndCloses() => Isolated.Run(ADialogShowsItsTextsRunsTheClickedButtonAndClosesBody);

    private static void ADialogShowsItsTextsRunsTheClickedButtonAndClosesBody()
    {
        using var run = new GameRun(new[] { "4 click btn_dialog_1" }, Level, ffmpeg: true);
        run.Frames(2);
        string clicked = null;
        // Both actions write the same local, so after the scripted click its value names the
        // button whose action ran.
        CommonWarningDialogUI.ShowDialog("Title", "Text", new DialogButton("A", () => clicked = "A"), new DialogButton("B", () => clicked = "B"));
        run.Frames(1);
        // Button objects are named btn_dialog_0 and btn_dialog_1 in the order the buttons were
        // passed, which is why the script's click on btn_dialog_1 must pick B.
        Assert.Equal(("Title", "Text", "A", "B"), (Text("RendererMod_WarningDialog/TopBar/Title"), Text("RendererMod_WarningDialog/Content/Text"),
            Text("btn_dialog_0/Label"), Text("btn_dialog_1/Label")));
        run.Frames(2);
        Assert.Equal("B", clicked);
        Assert.False(Shown("RendererMod_WarningDialog"));
    }

    /// <summary>The nvidia-smi stand-in reports 566.36, older than the 610 the encoders need.</summary>
    [Fact]
    public void AnOldNvidiaDriverIsWarnedAboutOnceAndDisablingRemovesTheRenderButton() => Isolated.Run(AnOldNvidiaDriverIsWarnedAboutOnceBody);

    private static void AnOldNvidiaDriverIsWarnedAboutOnceBody()
    {
        var stubs = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "NvidiaSmi");
        // The stubs folder is put ahead of the existing PATH, joined with a colon, so its
        // nvidia-smi is found before any other when the mod reads the driver version.
        Environment.SetEnvironmentVariable("PATH", System.IO.Path.GetFullPath(stubs) + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var run = new GameRun(new[] { "4 click btn_dialog_1" }, Level, ffmpeg: true);
        run.Frames(3);
        Assert.StartsWith("Your NVIDIA driver is version 566.36.", Text("RendererMod_WarningDialog/Content/Text"));
        Assert.True(Shown("buttonRender"));
        // The scripted click on btn_dialog_1 is the warning's disabling choice; the asserts after
        // it check both its effects.
        run.Frames(2);
        Assert.True(RenderMod.IsFeatureDisabled);
        Assert.False(Shown("RendererMod_WarningDialog"));
        // Loading the editor scene again checks that the warning does not come back and the render
        // button stays gone, while buttonExit showing proves the editor itself loaded.
        ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnEditor");
        run.Frames(4);
        Assert.True(Shown("buttonExit"));
        Assert.False(Shown("buttonRender"));
        Assert.False(Shown("RendererMod_WarningDialog"));
    }

    [Fact]
    public void WindowTextsFollowTheGameLanguage() => Isolated.Run(WindowTextsFollowTheGameLanguageBody);

    private static void WindowTextsFollowTheGameLanguageBody()
    {
        using var run = new GameRun(new[] { "3 click buttonRender", "5 set slider_video_fps 30" }, Level, ffmpeg: true);
        run.Frames(5);
        // The language is switched while the window is open, so its texts must update in place;
        // the presets dropdown shows its modified label because the scripted slider change set the
        // FPS away from the preset's.
        run.Input("language Korean");
        Assert.Equal(("렌더 설정", "영상 FPS", "(수정됨)"), (Text("RendererMod_RenderConfig/TopBar/Title"), Text("slider_video_fps/Label"), Dropdown("dd_presets").Shown));
        run.Input("language English");
        Assert.Equal(("Render Settings", "Video FPS", "(Modified)"), (Text("RendererMod_RenderConfig/TopBar/Title"), Text("slider_video_fps/Label"), Dropdown("dd_presets").Shown));
    }

    /// <summary>The build's expiry date has passed, so the version label says so.</summary>
    [Fact]
    public void TheVersionLabelShowsTheVersionAndThatItExpired() => Isolated.Run(TheVersionLabelShowsTheVersionAndThatItExpiredBody);

    private static void TheVersionLabelShowsTheVersionAndThatItExpiredBody()
    {
        using var run = new GameRun(new[] { "3 click buttonRender" }, Level, ffmpeg: true);
        run.Frames(4);
        // Asserting the expiry first ties the label check to an expired build, so the expected
        // text carries the expired suffix.
        Assert.True(DateTime.UtcNow >= RenderMod.ExpirationTime);
        Assert.Contains(GameObject.Find("RendererMod_RenderConfig").GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "ADOFAI Renderer v1.0.0 (expired)");
    }
}
