using ADOFAIRenderer.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Tests;

namespace Renderer.Tests;

public class StartTests
{
    private const string Level = "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0 } }";
    private static int _preUpdates;

    static StartTests() =>
        new Harmony("renderer-tests.start").Patch(AccessTools.Method(typeof(RenderManager), nameof(RenderManager.OnPreUpdate)),
            postfix: new HarmonyMethod(typeof(StartTests), nameof(CountPreUpdate)));

    private static void CountPreUpdate() => _preUpdates++;

    [Fact]
    public void WithoutFFmpegTheDialogNamesUserLibsAndRenderFramesWait() => Isolated.Run(WithoutFFmpegTheDialogNamesUserLibsAndRenderFramesWaitBody);

    private static void WithoutFFmpegTheDialogNamesUserLibsAndRenderFramesWaitBody()
    {
        using var run = new GameRun(new string[0], Level);
        _preUpdates = 0;
        run.Frames(10);
        Assert.Contains("ADOFAI Renderer v1.0.0 initialized", run.Output);
        var dialog = GameObject.Find("RendererMod_WarningDialog");
        Assert.NotNull(dialog);
        Assert.Equal("FFmpeg not found", dialog.transform.Find("TopBar/Title").GetComponent<TextMeshProUGUI>().text);
        Assert.Contains(System.IO.Path.Combine(run.Root, "UserLibs"), dialog.transform.Find("Content/Text").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(0, _preUpdates);
    }

    [Fact]
    public void WithFFmpegNoDialogShowsAndRenderFramesRun() => Isolated.Run(WithFFmpegNoDialogShowsAndRenderFramesRunBody);

    private static void WithFFmpegNoDialogShowsAndRenderFramesRunBody()
    {
        using var run = new GameRun(new string[0], Level, ffmpeg: true);
        _preUpdates = 0;
        run.Frames(10);
        Assert.Null(GameObject.Find("RendererMod_WarningDialog"));
        Assert.Equal(10, _preUpdates);
    }
}
