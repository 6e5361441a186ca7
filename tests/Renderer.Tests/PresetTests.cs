/*
 * Exercises the renderer's presets through the settings window. It covers the default preset files
 * written into the presets folder, a picked preset that is loaded and then remembered across two
 * runs sharing one root, and saving with its name and overwrite dialogs. It also covers the
 * two-click delete, the modified marker and reading a file in the older layout. Each body runs
 * through Isolated.Run with an input script whose leading numbers the Frames calls are timed
 * against. It then asserts on controls looked up by name, on preset files read back through
 * PresetConfig, and on GlobalSettings.
 */
using System.IO;
using System.Linq;
using ADOFAIRenderer.Core.Data;
using Tests;
using Xunit;
using static Renderer.Tests.Ui;

namespace Renderer.Tests;

public class PresetTests
{
    /// <summary>
    /// The four default preset file names in the order Files sorts them, so the two can be compared
    /// as sequences; StartAgain skips the first to match the file deleted in the first run.
    /// </summary>
    private static readonly string[] Defaults = { "4K 60fps (4x).json", "FHD 60fps (1x).json", "FHD 60fps (4x).json", "QHD 60fps (4x).json" };

    /// <summary>
    /// Bare file names in the presets folder, sorted so Assert.Equal compares them element by
    /// element with Defaults regardless of the order the directory returns them.
    /// </summary>
    private static string[] Files(GameRun run) => Directory.GetFiles(PresetsFolder(run)).Select(Path.GetFileName).OrderBy(f => f).ToArray();

    [Fact]
    public void DefaultPresetsAreWrittenOnceAndAPickedPresetIsLoadedAndRemembered()
    {
        // Both runs share one root, passed as args[0], so the second run sees the files and the
        // last preset name that the first run left behind.
        var root = GameRun.NewRoot();
        Isolated.Run(PickAPresetAndDeleteADefault, root);
        Isolated.Run(StartAgain, root);
    }

    private static void PickAPresetAndDeleteADefault(string[] args)
    {
        // The window opens at frame 3 and the preset is switched at frame 5. Four frames in, the
        // defaults are already written and the QHD preset at 2560 wide still shows; two frames
        // later the picked FHD preset has loaded its width and render fps.
        using var run = new GameRun(new[] { "3 click buttonRender", "5 set dd_presets FHD 60fps (4x)" }, Level, args[0], ffmpeg: true);
        run.Frames(4);
        Assert.Equal(Defaults, Files(run));
        Assert.Equal("QHD 60fps (4x)", Dropdown("dd_presets").Shown);
        Assert.Equal(2560, Get<UnityEngine.UI.Slider>("slider_render_width").value);
        run.Frames(2);
        Assert.Equal(1920, Get<UnityEngine.UI.Slider>("slider_render_width").value);
        Assert.Equal(240, Get<UnityEngine.UI.Slider>("slider_render_fps").value);
        // Removing a default file lets StartAgain check that defaults are written only once and
        // not recreated on the next start.
        File.Delete(Path.Combine(PresetsFolder(run), Defaults[0]));
    }

    private static void StartAgain(string[] args)
    {
        using var run = new GameRun(new[] { "3 click buttonRender" }, Level, args[0], ffmpeg: true);
        run.Frames(4);
        // Skip(1) drops the 4K file deleted in the first run, so a default written again at
        // startup would fail this assert.
        Assert.Equal(Defaults.Skip(1), Files(run));
        // The preset picked in the first run was kept in the global settings and is selected again
        // when the window opens.
        Assert.Equal("FHD 60fps (4x)", GlobalSettings.Current.LastPresetName);
        Assert.Equal("FHD 60fps (4x)", Dropdown("dd_presets").Shown);
    }

    [Fact]
    public void SavingAsksForANameAndBeforeOverwritingAnotherPreset() => Isolated.Run(SavingAsksForANameAndBeforeOverwritingAnotherPresetBody);

    private static void SavingAsksForANameAndBeforeOverwritingAnotherPresetBody()
    {
        // An empty name at frame 4 brings the name warning, which btn_dialog_0 closes. The
        // overwrite prompt from frame 8 is answered with btn_dialog_1 at frame 10, and the one
        // from the repeated save at frame 11 with btn_dialog_0 at frame 12.
        using var run = new GameRun(new[]
        {
            "3 click buttonRender",
            "4 set input_preset_name", "4 click btn_preset_save",
            "6 click btn_dialog_0",
            "7 set slider_render_fps 60", "7 set input_preset_name Mine", "7 click btn_preset_save",
            "8 set input_preset_name FHD 60fps (1x)", "8 click btn_preset_save",
            "10 click btn_dialog_1",
            "11 click btn_preset_save",
            "12 click btn_dialog_0",
        }, Level, ffmpeg: true);
        run.Frames(5);
        Assert.Equal("Enter a name for the preset.", Text("RendererMod_WarningDialog/Content/Text"));
        run.Frames(2);
        Assert.False(Shown("RendererMod_WarningDialog"));
        // Mine was saved with the render fps set just before it, and the dropdown switched to the
        // new preset.
        Assert.Equal(60.0, (double)PresetConfig(run, "Mine")["RenderFPS"]);
        Assert.Equal("Mine", Dropdown("dd_presets").Shown);
        run.Frames(2);
        Assert.Equal("A preset named 'FHD 60fps (1x)' already exists. Overwrite it?", Text("RendererMod_WarningDialog/Content/Text"));
        run.Frames(2);
        // After btn_dialog_1 the existing file still holds its own bitrate, so that button
        // declined the overwrite.
        Assert.Equal(20000, (int)PresetConfig(run, "FHD 60fps (1x)")["VideoConfig"]["Bitrate"]);
        run.Frames(2);
        // After btn_dialog_0 the file holds the bitrate from the window's current config instead,
        // so that button confirmed it.
        Assert.Equal(35000, (int)PresetConfig(run, "FHD 60fps (1x)")["VideoConfig"]["Bitrate"]);
    }

    [Fact]
    public void DeleteNeedsASecondClickWithinThreeSeconds() => Isolated.Run(DeleteNeedsASecondClickWithinThreeSecondsBody);

    private static void DeleteNeedsASecondClickWithinThreeSecondsBody()
    {
        // The first click at frame 4 only arms the button. The click at frame 200 comes after the
        // armed state has run out, so it arms it again rather than deleting, and the click at 201
        // confirms.
        using var run = new GameRun(new[]
        {
            "3 click buttonRender",
            "4 click btn_preset_delete", "200 click btn_preset_delete",
            "201 click btn_preset_delete",
        }, Level, ffmpeg: true);
        run.Frames(5);
        Assert.Equal("Confirm?", Text("btn_preset_delete/Label"));
        // At frame 199 the armed state from frame 4 has expired: the label is back and all four
        // files are still there.
        run.Frames(194);
        Assert.Equal("Delete", Text("btn_preset_delete/Label"));
        Assert.Equal(4, Files(run).Length);
        run.Frames(3);
        // The preset shown when the delete was confirmed is the one removed, and the dropdown
        // moves on to the 4K preset.
        Assert.DoesNotContain("QHD 60fps (4x).json", Files(run));
        Assert.Equal("4K 60fps (4x)", Dropdown("dd_presets").Shown);
    }

    [Fact]
    public void AChangedValueMarksThePresetModified() => Isolated.Run(AChangedValueMarksThePresetModifiedBody);

    private static void AChangedValueMarksThePresetModifiedBody()
    {
        // Moving the video fps slider at frame 5 away from the loaded preset's value is the only
        // change made.
        using var run = new GameRun(new[] { "3 click buttonRender", "5 set slider_video_fps 30" }, Level, ffmpeg: true);
        run.Frames(5);
        // The dropdown shows a modified entry, inserted as its first option, instead of the
        // preset's name.
        Assert.Equal("(Modified)", Dropdown("dd_presets").Shown);
        Assert.Equal("(Modified)", Dropdown("dd_presets").Options[0]);
    }

    /// <summary>Older files keep their settings flat or under EncodingConfig; they are read into the current layout.</summary>
    [Fact]
    public void APresetFileInTheOlderLayoutIsStillRead() => Isolated.Run(APresetFileInTheOlderLayoutIsStillReadBody);

    private static void APresetFileInTheOlderLayoutIsStillReadBody()
    {
        // The settings sit directly under Config with the older names DelayAfterLevelEnd, Codec,
        // AudioSampleRate and NonTile, and the bitrate sits under EncodingConfig. The files
        // argument writes this text into the presets folder before the game starts.
        const string old = "{ \"Name\": \"Old\", \"Config\": { \"RenderFPS\": 120, \"VideoFPS\": 60, \"RenderWidth\": 1280, \"RenderHeight\": 720, " +
                           "\"DelayAfterLevelEnd\": 3, \"Codec\": 1, \"EncodingConfig\": { \"Bitrate\": 8000 }, \"AudioSampleRate\": 44100, \"NonTile\": true } }";
        using var run = new GameRun(new[] { "3 click buttonRender", "5 set dd_presets Old" }, Level, ffmpeg: true,
            files: new System.Collections.Generic.Dictionary<string, string> { ["UserData/ADOFAIRenderer/Presets/Old.json"] = old });
        // Selecting Old at frame 5 loads it. Each assert below checks that one older field reached
        // its current control: the delay, the bitrate, codec value 1 shown as H265, the sample
        // rate and NonTile.
        run.Frames(6);
        Assert.Equal(3, Get<UnityEngine.UI.Slider>("slider_delay_after_end").value);
        Assert.Equal("8000", Get<TMPro.TMP_InputField>("input_bitrate").text);
        Assert.Equal("H265", Dropdown("dd_video_codec").Shown);
        Assert.Equal("44.1 kHz", Dropdown("dd_sample_rate").Shown);
        Assert.True(Get<UnityEngine.UI.Toggle>("toggle_non_tile").isOn);
    }
}
