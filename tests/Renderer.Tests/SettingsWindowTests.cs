/*
 * Drives the renderer's settings window in the editor. It covers opening the window from its
 * toolbar button, going to level select when there is no saved level, and setting one control of
 * each group before checking the saved preset and global settings. It also covers the even-size
 * check made before a video render. Input lines are scheduled by frame, and the asserts run after
 * the Frames calls that reach them.
 */
using System;
using System.IO;
using ADOFAIRenderer.Core.Data;
using Tests;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Renderer.Tests.Ui;

namespace Renderer.Tests;

public class SettingsWindowTests
{
    [Fact]
    public void RenderButtonInTheEditorOpensTheSettingsWindow() => Isolated.Run(RenderButtonInTheEditorOpensTheSettingsWindowBody);

    private static void RenderButtonInTheEditorOpensTheSettingsWindowBody()
    {
        // The button is clicked at frame 5, so after four frames its icon is already set but the
        // window is not yet open; two frames later it is.
        using var run = new GameRun(new[] { "5 click buttonRender" }, Level, ffmpeg: true);
        run.Frames(4);
        Assert.Same(Resources.Load<Sprite>("LevelEditor/LevelEvents/MoveCamera"), Get<Image>("buttonRender/Icon").sprite);
        Assert.False(Shown("RendererMod_RenderConfig"));
        run.Frames(2);
        Assert.True(Shown("RendererMod_RenderConfig"));
    }

    [Fact]
    public void RenderButtonWithoutASavedLevelGoesToTheMenu() => Isolated.Run(RenderButtonWithoutASavedLevelGoesToTheMenuBody);

    private static void RenderButtonWithoutASavedLevelGoesToTheMenuBody()
    {
        // A null level means there is no saved level, so the click leads to the level select scene
        // instead of opening the window.
        using var run = new GameRun(new[] { "5 click buttonRender" }, null, ffmpeg: true);
        run.Frames(8);
        Assert.Contains("Scene loaded: scnLevelSelect", run.Output);
        Assert.False(Shown("RendererMod_RenderConfig"));
    }

    /// <summary>One control of each group is changed, then the config is saved as a preset and read back.</summary>
    [Fact]
    public void EachGroupOfControlsChangesItsPartOfTheConfig() => Isolated.Run(EachGroupOfControlsChangesItsPartOfTheConfigBody);

    private static void EachGroupOfControlsChangesItsPartOfTheConfigBody()
    {
        // A fake zenity script that prints /picked/folder is placed first on PATH, so the browse
        // button's folder picker returns that path; the finally block restores PATH.
        var picker = Path.Combine(Path.GetTempPath(), "mod-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(picker);
        File.WriteAllText(Path.Combine(picker, "zenity"), "#!/bin/sh\necho /picked/folder\n");
        File.SetUnixFileMode(Path.Combine(picker, "zenity"), (UnixFileMode)0x1ED);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", picker + ":" + path);
        try
        {
            // The codec is set to VP9 and then H265, and some values are set after their controls
            // are disabled: the bitrate under CQP, and channels after audio is turned off. The
            // preset is saved at frame 19, before the browse click at 22.
            using var run = new GameRun(new[]
            {
                "3 click buttonRender",
                "5 set slider_render_fps 144", "5 set slider_video_fps 30", "5 set slider_render_width 1280", "5 set slider_render_height 720",
                "6 set slider_delay_after_end_input 2.5", "6 set toggle_show_judgement true",
                "7 set dd_video_codec VP9", "8 set dd_video_codec H265",
                "9 set dd_rate_control CQP", "10 set input_qp 23", "10 set input_bitrate 999",
                "11 set toggle_force_software true", "11 set slider_keyframe_interval 5",
                "12 set dd_channels 1 (Mono)", "12 set slider_audio_bitrate 128", "12 set dd_sample_rate 44.1 kHz",
                "13 set toggle_render_audio false", "14 set dd_channels 2 (Stereo)",
                "15 set input_filename_format {level} {codec}", "15 set input_output_dir /typed/folder",
                "16 set dd_adv_file_extension mp4", "16 set toggle_process_audio false", "16 set toggle_non_tile true",
                "16 set toggle_high_res_bloom_correction true", "16 set toggle_fix_custom_frame_rate false",
                "16 set toggle_disable_tile_culling true", "16 set toggle_hide_planet_orbit true",
                "16 set toggle_hide_failed_decorations true", "16 set input_random_seed 42",
                "17 set toggle_fire_planet true", "17 set toggle_ice_planet true", "18 set cp_ice_planet #00FF00",
                "19 set input_preset_name Check", "19 click btn_preset_save",
                "22 click btn_browse_output",
            }, Level, ffmpeg: true);
            run.Frames(7);
            // With VP9 set, the sample rate list holds only 48 kHz; after H265 it offers three
            // rates again, and 44.1 kHz is picked at frame 12.
            Assert.Equal(new[] { "48 kHz" }, Dropdown("dd_sample_rate").Options);
            run.Frames(2);
            Assert.Equal(new[] { "44.1 kHz", "48 kHz", "96 kHz" }, Dropdown("dd_sample_rate").Options);
            run.Frames(11);
            // Setting a disabled control is logged as blocked rather than applied.
            Assert.Contains("'input_bitrate' is blocked", run.Output);
            Assert.Contains("'dd_channels' is blocked", run.Output);

            var c = PresetConfig(run, "Check");
            Assert.Equal((144.0, 30.0, 1280, 720, 2.5, true), ((double)c["RenderFPS"], (double)c["VideoFPS"], (int)c["RenderWidth"], (int)c["RenderHeight"], (double)c["DelayAfterEnd"], (bool)c["ShowJudgementText"]));
            var v = c["VideoConfig"];
            // The saved codec and rate control values match H265 and CQP as picked, and the QP
            // entered under CQP is kept.
            Assert.Equal((1, 2, 23, true, 5.0), ((int)v["Codec"], (int)v["RateControlMode"], (int)v["QP"], (bool)v["ForceSoftwareEncoder"], (double)v["KeyframeInterval"]));
            var a = c["AudioConfig"];
            // The audio bitrate is stored in bits per second, so 128 becomes 128000. Channels
            // stays 1 because the later stereo pick was blocked.
            Assert.Equal((false, 1, 128000, 44100), ((bool)a["RenderAudio"], (int)a["AudioChannels"], (int)a["AudioBitrate"], (int)a["AudioSampleRate"]));
            var adv = c["AdvancedConfig"];
            Assert.Equal(("mp4", false, true, true, false, true, true, true, 42),
                ((string)adv["FileExtension"], (bool)adv["ProcessAudio"], (bool)adv["NonTile"], (bool)adv["HighResBloomCorrection"], (bool)adv["FixCustomFrameRate"],
                    (bool)adv["DisableTileCulling"], (bool)adv["HidePlanetOrbit"], (bool)adv["HideFailedDecorations"], (int)adv["RandomSeed"]));
            // Only planets that were switched on get a colour: fire gets #FF0000FF without one
            // being set, ice takes the picked green, and wind, never switched on, is null.
            Assert.Equal(("#FF0000FF", "#00FF00FF", null), ((string)adv["firePlanetColor"], (string)adv["icePlanetColor"], (string)adv["windPlanetColor"]));
            // The output folder and name format are saved in the global settings, not in the
            // preset.
            Assert.Equal(("/typed/folder", "{level} {codec}"), (GlobalSettings.Current.OutputDirectory, GlobalSettings.Current.FileNameFormat));

            run.Frames(3);
            // The browse click at frame 22 replaced the typed folder with the script's output and
            // wrote it to Settings.json.
            Assert.Equal("/picked/folder", GlobalSettings.Current.OutputDirectory);
            Assert.Contains("\"OutputDirectory\": \"/picked/folder\"", File.ReadAllText(Path.Combine(run.Root, "UserData", "ADOFAIRenderer", "Settings.json")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void OddSizeInVideoModeGivesTheValidationDialogInsteadOfARender() => Isolated.Run(OddSizeInVideoModeGivesTheValidationDialogInsteadOfARenderBody);

    private static void OddSizeInVideoModeGivesTheValidationDialogInsteadOfARenderBody()
    {
        // Only the height is made odd; the width stays at the loaded preset's 2560, both appear in
        // the message, and no render starts.
        using var run = new GameRun(new[] { "3 click buttonRender", "5 set slider_render_height_input 181", "6 click btn_go_render" }, Level, ffmpeg: true);
        run.Frames(8);
        Assert.Equal("Video width and height must be even (2560 x 181).", Text("RendererMod_WarningDialog/Content/Text"));
        Assert.DoesNotContain("Render started", run.Output);
    }
}
