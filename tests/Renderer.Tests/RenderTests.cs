/*
 * End-to-end render tests: each runs the game on a generated level and starts a render from the
 * settings window or directly through RenderSession. It then runs frames until the session reports
 * its result or the editor scene is back, and probes or decodes the output with the Media helpers.
 * SongLevel supplies a level with a 3 s sine song and Window the shared window input, while
 * Config, Render and RenderAndReturn from Renders drive the API path. When one run holds several
 * renders, the editor must finish loading between them before the next session is started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Data;
using FFmpeg.AutoGen;
using Tests;
using UnityEngine;
using Xunit;
using static Renderer.Tests.Ui;
using static Renderer.Tests.Renders;

namespace Renderer.Tests;

public class RenderTests
{
    /// <summary>
    /// Four straight floors at 120 bpm, landed on every half second from the song's start: the
    /// level lasts 2 s, with a 3 s 440 Hz song.
    /// </summary>
    private static string SongLevel(string root)
    {
        // Writes a 3 s mono 44.1 kHz sine WAV into the run's root under the name the level's
        // songFilename points to; the returned JSON is the level text, not a path.
        Media.WriteWav(Path.Combine(root, "song.wav"), 44100, 1, 3, (i, c) => Media.Sine(i, 44100, 440));
        return "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0, \"songFilename\": \"song.wav\" } }";
    }

    /// <summary>Input that opens the window, sets a 320x180 render at 60 fps into 30 fps video with a 1 s delay after the end, and more.</summary>
    private static string[] Window(params string[] more) =>
        new[] { "3 click buttonRender", "4 set dd_presets FHD 60fps (1x)", "5 set slider_render_width_input 320", "5 set slider_render_height_input 180",
                "5 set slider_video_fps 30", "5 set slider_delay_after_end_input 1" }.Concat(more).ToArray();

    /// <summary>
    /// A render has finished and returned when the game scene was loaded at some point and the last
    /// output line is the editor scene load; TrimEnd removes the trailing newline before that
    /// check.
    /// </summary>
    private static bool BackInTheEditor(GameRun run) => run.Output.Contains("Scene loaded: scnGame") && run.Output.TrimEnd().EndsWith("Scene loaded: scnEditor");

    [Fact]
    public void TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudio() => Isolated.Run(TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudioBody);

    private static void TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudioBody()
    {
        var root = GameRun.NewRoot();
        // The mp4 extension and a format of {level} {width}x{height} produce the file name checked
        // below, level 320x180.mp4, in the Renders folder under the root.
        using var run = new GameRun(Window("5 set dd_adv_file_extension mp4", "5 set input_filename_format {level} {width}x{height}", "6 click btn_go_render"),
            SongLevel(root), root, ffmpeg: true);
        // The frame count is only an upper bound: FramesUntil stops as soon as the editor is back
        // and fails the assert if that never happens.
        Assert.True(run.FramesUntil(() => BackInTheEditor(run), 200000));
        var file = Path.Combine(root, "Renders", "level 320x180.mp4");
        Assert.Contains("[Notification] Rendering Complete! 'level 320x180.mp4' saved successfully.", run.Output);
        var streams = Media.Probe(file);
        var video = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_VIDEO);
        var audio = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_AUDIO);
        // The level ends 2 s after the song starts; the render goes on for the 1 s delay after it.
        Assert.Equal(("h264", 320, 180, 30.0), (video.Codec, video.Width, video.Height, video.Fps));
        // Two seconds of level plus the 1 s delay at 30 fps is 90 frames; the range allows one
        // frame fewer or two more.
        Assert.InRange(video.Packets, 89, 92);
        Assert.Equal("aac", audio.Codec);
        // The audio length must match the video length within 0.05 s, which is 2.95 to 3.05 s for
        // 90 packets.
        Assert.InRange(audio.Seconds, video.Packets / 30.0 - 0.05, video.Packets / 30.0 + 0.05);
    }

    [Fact]
    public void OtherCodecsAndContainersGiveFilesWithThoseCodecsAndTheRateControlAskedFor() => Isolated.Run(OtherCodecsAndContainersBody);

    private static void OtherCodecsAndContainersBody()
    {
        var root = GameRun.NewRoot();
        // No input script: this run only loads the level, then drives four renders through the API
        // one after another in the same editor session.
        using var run = new GameRun(new string[0], SongLevel(root), root, ffmpeg: true);
        run.Frames(3);
        foreach (var (codec, mode, extension, video, audio) in new[]
                 {
                     (Codec.H265, RateControlMode.VBR, "mkv", "hevc", "aac"),
                     (Codec.VP9, RateControlMode.CQP, "webm", "vp9", "opus"),
                     (Codec.AV1, RateControlMode.CBR, "mkv", "av1", "opus"),
                 })
        {
            // Each tuple pairs a codec, rate control mode and container with the codec names the
            // probe must report; the encoder-started line shows that the mode took effect.
            var result = RenderAndReturn(run, new RenderSession { OutputPath = Path.Combine(root, "out." + extension) }, Config(codec, mode, extension));
            Assert.True(result.Success, result.ErrorMessage);
            var streams = Media.Probe(result.OutputPath);
            Assert.Equal(video, streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_VIDEO).Codec);
            Assert.Equal(audio, streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_AUDIO).Codec);
            Assert.Contains($"Video encoder started: 320x180 @ 30 fps, {mode}", run.Output);
        }
        // The AV1 render logged this encoder name; the trailing space keeps a longer name that
        // merely starts with it from matching.
        Assert.Contains("Video encoder: libsvtav1 ", run.Output);
        var software = Config();
        // Forcing the software encoder on the H264 default must select libx264 with NV12 frames.
        // Carriage returns are stripped so the newline in the expected text matches on any line
        // ending.
        software.VideoConfig.ForceSoftwareEncoder = true;
        RenderAndReturn(run, new RenderSession { OutputPath = Path.Combine(root, "software.mkv") }, software);
        Assert.Contains("Video encoder: libx264 (AV_PIX_FMT_NV12)\n", run.Output.Replace("\r", ""));
    }

    [Fact]
    public void ACodecTheEncoderCannotServeFailsWithTheEncoderErrorDialogAndLeavesNoFile() => Isolated.Run(ACodecTheEncoderCannotServeBody);

    private static void ACodecTheEncoderCannotServeBody()
    {
        var root = GameRun.NewRoot();
        // VVC has no encoder available, so the render started from the window stops with the
        // encoder error dialog instead of producing a file.
        using var run = new GameRun(Window("6 set dd_video_codec VVC", "7 click btn_go_render"), SongLevel(root), root, ffmpeg: true);
        Assert.True(run.FramesUntil(() => Shown("RendererMod_WarningDialog"), 200000));
        Assert.Equal("Encoder Error", Text("RendererMod_WarningDialog/TopBar/Title"));
        Assert.StartsWith("Failed to initialize video encoder.\nError: No encoder available for VVC", Text("RendererMod_WarningDialog/Content/Text"));
        var renders = Path.Combine(root, "Renders");
        // The Renders folder exists but is empty, so the failed start left no partial file behind.
        Assert.Empty(Directory.GetFileSystemEntries(renders));
        // Closing the dialog returns to the editor, which must be fully loaded before the API
        // render below can start.
        run.Input("click btn_dialog_0");
        Assert.True(run.FramesUntil(() => !ADOBase.loader.isLoading && scnEditor.instance, 10));

        // A webm container with the default h264 codec is refused by a container check. That
        // message also appears in the warning dialog, and again nothing is written.
        var result = Render(run, new RenderSession(), Config(extension: "webm"));
        Assert.False(result.Success);
        Assert.Contains("The webm container cannot hold h264", Text("RendererMod_WarningDialog/Content/Text"));
        Assert.Empty(Directory.GetFileSystemEntries(renders));
    }

    /// <summary>A level of 200 floors lasts 100 s, far longer than the 3 s Escape is held.</summary>
    [Fact]
    public void HoldingEscapeForThreeSecondsCancelsAndDeletesThePartialFile() => Isolated.Run(HoldingEscapeCancelsBody);

    private static void HoldingEscapeCancelsBody()
    {
        var level = "{ \"angleData\": [" + string.Join(",", Enumerable.Repeat("0", 200)) + "], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0 } }";
        using var run = new GameRun(new string[0], level, ffmpeg: true);
        run.Frames(3);
        RenderResult result = null;
        var session = new RenderSession { OnComplete = r => result = r, OutputPath = Path.Combine(run.Root, "cancelled.mkv") };
        Assert.True(session.Start(Config(), Path.Combine(run.Root, "level.adofai")));
        // Waiting for capture to be active guarantees the output file has been created, so its
        // absence afterwards is the cancel's doing.
        Assert.True(run.FramesUntil(() => RenderManager.IsCapturingActive, 200000));
        Assert.True(File.Exists(session.OutputPath));
        // Escape stays held from here on; the two-million-frame cap only bounds how long the test
        // waits for the cancelled result.
        Engine.SetKey(KeyCode.Escape, true);
        Assert.True(run.FramesUntil(() => result != null, 2000000));
        Assert.False(result.Success);
        Assert.Equal("Rendering was cancelled by user.", result.ErrorMessage);
        Assert.False(File.Exists(session.OutputPath));
        // After the cancel the game still goes back to the editor.
        Assert.True(run.FramesUntil(() => scnEditor.instance, 10));
    }

    [Fact]
    public void TheDebugOverlayShowsTheQueueFrameAndSentCounts() => Isolated.Run(TheDebugOverlayShowsTheCountsBody);

    private static void TheDebugOverlayShowsTheCountsBody()
    {
        using var run = new GameRun(new string[0], SongLevel(GameRun.NewRoot()), ffmpeg: true);
        run.Frames(3);
        // The session is started without waiting for it to finish, so the overlay can be read
        // while capture is still running.
        Assert.True(new RenderSession { OutputPath = Path.Combine(run.Root, "overlay.mkv") }.Start(Config(), Path.Combine(run.Root, "level.adofai")));
        // At least ten frames sent makes the two-digit Frames Sent pattern below hold. The text is
        // read one frame later and must show the manager's current frame count.
        Assert.True(run.FramesUntil(() => RenderManager.IsCapturingActive && RenderManager.Instance.framesSent >= 10, 200000));
        run.Frames(1);
        var text = Text("DebugMonitorCanvas/BackgroundPanel/MonitorText");
        // The queue fill changes from frame to frame, so only its digits and the fixed 64 are
        // matched.
        Assert.Matches(@"• Queue: <b>\d+</b> / 64 frames", text);
        Assert.Contains($"• Rendered Frames: <b>{RenderManager.Instance.frameCount}</b>", text);
        Assert.Matches(@"• Frames Sent: <b>\d\d+</b>", text);
    }

    /// <summary>
    /// A session with its own output path, end condition and frame hook, and a global hook that
    /// runs in every session until it is removed.
    /// </summary>
    [Fact]
    public void TheApiRunsASessionWithItsOwnOptionsAndGlobalHooks() => Isolated.Run(TheApiRunsASessionBody);

    private static void TheApiRunsASessionBody()
    {
        using var run = new GameRun(new string[0], SongLevel(GameRun.NewRoot()), ffmpeg: true);
        run.Frames(3);
        // A solid red RGBA texture at the render size: in each 4-byte pixel the first and last
        // bytes are 255 and the middle two stay 0.
        var red = new Texture2D(320, 180);
        var pixels = new byte[320 * 180 * 4];
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 3]) = (255, 255);
        red.LoadRawTextureData(pixels);
        var globalFrames = new List<long>();
        // Records the index of every frame in every session while it is registered, so the list
        // shows across sessions how many frames ran.
        Action<FrameHookContext> global = ctx => globalFrames.Add(ctx.FrameIndex);
        RenderSession.AddGlobalFrameHook(global);

        // The end condition stops the render early. The result reports 45 frames, which the
        // decoded file and the global hook's indices 0 to 44 must both match.
        var session = new RenderSession { OutputPath = Path.Combine(run.Root, "api", "first.mkv"), EndCondition = () => RenderManager.Instance.frameCount >= 30 };
        session.FrameHooks.Add(ctx => ctx.Blit(red));
        var result = RenderAndReturn(run, session, Config());
        Assert.True(result.Success);
        Assert.Equal((session.OutputPath, 45L), (result.OutputPath, result.FrameCount));
        var frames = Media.DecodeVideo(result.OutputPath, out _, out _);
        Assert.Equal(45, frames.Count);
        // The blit replaced every frame with red, so lossy encoding must leave the first byte of
        // each decoded frame between 230 and 255.
        Assert.All(frames, f => Assert.InRange(f[0], 230, 255));
        Assert.Equal(Enumerable.Range(0, 45).Select(i => (long)i), globalFrames);

        var second = RenderAndReturn(run, new RenderSession { OutputPath = Path.Combine(run.Root, "api", "second.mkv"), EndCondition = () => RenderManager.Instance.frameCount >= 10 }, Config());
        // The global hook also ran in the second session, once per frame that session produced.
        Assert.Equal(45 + second.FrameCount, globalFrames.Count);
        Assert.True(RenderSession.RemoveGlobalFrameHook(global));
        RenderAndReturn(run, new RenderSession { OutputPath = Path.Combine(run.Root, "api", "third.mkv"), EndCondition = () => RenderManager.Instance.frameCount >= 10 }, Config());
        // After removal the third session adds nothing to the list.
        Assert.Equal(45 + second.FrameCount, globalFrames.Count);
    }

    /// <summary>
    /// A 321x181 PNG sequence of a session whose frame hook draws red over the bottom row and blue
    /// over the rest: each PNG has that size with the red row last, and the audio is beside them.
    /// </summary>
    [Fact]
    public void APngSequenceHoldsEveryFrameTheRightWayUpWithTheAudioBeside() => Isolated.Run(APngSequenceBody);

    private static void APngSequenceBody()
    {
        using var run = new GameRun(new string[0], SongLevel(GameRun.NewRoot()), ffmpeg: true);
        run.Frames(3);
        var texture = new Texture2D(321, 181);
        var pixels = new byte[321 * 181 * 4];
        // Unity reads raw texture data starting at the bottom row, so the first 321 pixels in the
        // buffer, which are red, form the bottom row and all the others are blue.
        for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2], pixels[i + 3]) = i < 321 * 4 ? ((byte)255, (byte)0, (byte)255) : ((byte)0, (byte)255, (byte)255);
        texture.LoadRawTextureData(pixels);
        var session = new RenderSession { OutputPath = Path.Combine(run.Root, "frames.mkv"), EndCondition = () => RenderManager.Instance.frameCount >= 20 };
        session.FrameHooks.Add(ctx => ctx.Blit(texture));
        var config = Config();
        (config.OutputMode, config.RenderWidth, config.RenderHeight) = (RenderConfig.RenderOutputMode.PNGSequence, 321, 181);
        var result = RenderAndReturn(run, session, config);
        Assert.True(result.Success, result.ErrorMessage);
        var folder = Path.Combine(run.Root, "frames");
        // The output path's extension is dropped: the frames go into a folder named after the rest
        // of the path.
        Assert.Equal(folder, result.OutputPath);
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray();
        // Frames are numbered with six digits from 000000, one per reported frame, and audio.m4a
        // sorts after them, which is why SkipLast(1) below leaves only PNGs.
        Assert.Equal(Enumerable.Range(0, (int)result.FrameCount).Select(i => $"{i:D6}.png").Append("audio.m4a"), files);
        foreach (var file in files.SkipLast(1))
        {
            var frame = Media.DecodePng(Path.Combine(folder, file), out int width, out int height);
            Assert.Equal((321, 181), (width, height));
            // PNG rows run top-down, so the first pixel, taken from the texture's top row, is blue
            // and the last, on its bottom row, is red; the slice skips the alpha byte.
            Assert.Equal(new byte[] { 0, 0, 255 }, frame[..3]);
            Assert.Equal(new byte[] { 255, 0, 0 }, frame[^4..^1]);
        }
        Assert.Equal("aac", Media.Probe(Path.Combine(folder, "audio.m4a")).Single().Codec);
    }

    /// <summary>Two renders from the window at an odd size, which this mode allows, into the same name.</summary>
    [Fact]
    public void ASecondPngSequenceWithTheSameNameGoesIntoANewFolder() => Isolated.Run(ASecondPngSequenceBody);

    private static void ASecondPngSequenceBody()
    {
        var root = GameRun.NewRoot();
        // A PNG sequence at an odd size through the window; a format of just {level} names the
        // output folder Renders/level.
        var render = Window("5 click Segment_1_PNGSequence", "5 set slider_render_width_input 321", "5 set slider_render_height_input 181",
            "5 set input_filename_format {level}", "6 click btn_go_render");
        using var run = new GameRun(render, SongLevel(root), root, ffmpeg: true);
        Assert.True(run.FramesUntil(() => BackInTheEditor(run), 200000));
        var first = Directory.GetFiles(Path.Combine(root, "Renders", "level"));
        Assert.Contains(first, f => f.EndsWith("000000.png"));
        // The window is opened again and a second render started with the same settings, so the
        // same folder name is asked for.
        run.Frames(2);
        run.Input("click buttonRender");
        run.Frames(1);
        run.Input("click btn_go_render");
        // BackInTheEditor is already true after the first render, so the count of three editor
        // loads is what shows that the second render has also returned.
        Assert.True(run.FramesUntil(() => run.Count("Scene loaded: scnEditor") == 3 && BackInTheEditor(run), 200000));
        // The first folder keeps exactly its files, and the second render went into level (2) with
        // the same number of files.
        Assert.Equal(first, Directory.GetFiles(Path.Combine(root, "Renders", "level")));
        Assert.Equal(first.Length, Directory.GetFiles(Path.Combine(root, "Renders", "level (2)")).Length);
    }

    /// <summary>
    /// A cancelled sequence's folder is deleted when the render made it; a folder that was there
    /// before keeps what it held.
    /// </summary>
    [Fact]
    public void CancellingDeletesOnlyTheFolderTheRenderCreated() => Isolated.Run(CancellingDeletesOnlyTheFolderBody);

    private static void CancellingDeletesOnlyTheFolderBody()
    {
        using var run = new GameRun(new string[0], SongLevel(GameRun.NewRoot()), ffmpeg: true);
        run.Frames(3);
        // A folder that already holds a file gives the existing case; the new case has no such
        // folder.
        var existing = Directory.CreateDirectory(Path.Combine(run.Root, "existing")).FullName;
        File.WriteAllText(Path.Combine(existing, "notes.txt"), "mine");
        var config = Config();
        config.OutputMode = RenderConfig.RenderOutputMode.PNGSequence;
        foreach (var name in new[] { "new", "existing" })
        {
            RenderResult result = null;
            // The .mkv name is given, but the sequence goes into the folder named without the
            // extension, new or existing.
            var session = new RenderSession { OnComplete = r => result = r, OutputPath = Path.Combine(run.Root, name + ".mkv") };
            Assert.True(session.Start(config, Path.Combine(run.Root, "level.adofai")));
            Assert.True(run.FramesUntil(() => RenderManager.IsCapturingActive && RenderManager.Instance.framesSent >= 5, 200000));
            // Cancels directly through the manager once five frames have been sent, rather than by
            // holding Escape.
            RenderManager.Instance.CancelRender();
            Assert.True(run.FramesUntil(() => result != null && scnEditor.instance, 200000));
            Assert.False(result.Success);
        }
        // Only the folder the render created is removed; the existing folder keeps its file.
        Assert.False(Directory.Exists(Path.Combine(run.Root, "new")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(existing, "notes.txt")));
    }
}
