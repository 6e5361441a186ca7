using System;
using System.IO;
using System.Linq;
using ADOFAIRenderer.Core;
using FFmpeg.AutoGen;
using Tests;
using Xunit;

namespace Renderer.Tests;

public class RenderTests
{
    /// <summary>
    /// Four straight floors at 120 bpm, landed on every half second from the song's start: the
    /// level lasts 2 s, with a 3 s 440 Hz song.
    /// </summary>
    private static string SongLevel(string root)
    {
        Media.WriteWav(Path.Combine(root, "song.wav"), 44100, 1, 3, (i, c) => Media.Sine(i, 44100, 440));
        return "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0, \"songFilename\": \"song.wav\" } }";
    }

    /// <summary>Input that opens the window, sets a 320x180 render at 60 fps into 30 fps video with a 1 s delay after the end, and more.</summary>
    private static string[] Window(params string[] more) =>
        new[] { "3 click buttonRender", "4 set dd_presets FHD 60fps (1x)", "5 set slider_render_width_input 320", "5 set slider_render_height_input 180",
                "5 set slider_video_fps 30", "5 set slider_delay_after_end_input 1" }.Concat(more).ToArray();

    private static bool BackInTheEditor(GameRun run) => run.Output.Contains("Scene loaded: scnGame") && run.Output.TrimEnd().EndsWith("Scene loaded: scnEditor");

    [Fact]
    public void TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudio() => Isolated.Run(TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudioBody);

    private static void TheGoRenderButtonRendersTheLevelToAVideoFileWithItsAudioBody()
    {
        var root = GameRun.NewRoot();
        using var run = new GameRun(Window("5 set dd_adv_file_extension mp4", "5 set input_filename_format {level} {width}x{height}", "6 click btn_go_render"),
            SongLevel(root), root, ffmpeg: true);
        Assert.True(run.FramesUntil(() => BackInTheEditor(run), 200000));
        var file = Path.Combine(root, "Renders", "level 320x180.mp4");
        Assert.Contains("[Notification] Rendering Complete! 'level 320x180.mp4' saved successfully.", run.Output);
        var streams = Media.Probe(file);
        var video = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_VIDEO);
        var audio = streams.Single(s => s.Type == AVMediaType.AVMEDIA_TYPE_AUDIO);
        // The level ends 2 s after the song starts; the render goes on for the 1 s delay after it.
        Assert.Equal(("h264", 320, 180, 30.0), (video.Codec, video.Width, video.Height, video.Fps));
        Assert.InRange(video.Packets, 89, 92);
        Assert.Equal("aac", audio.Codec);
        Assert.InRange(audio.Seconds, video.Packets / 30.0 - 0.05, video.Packets / 30.0 + 0.05);
    }
}
