using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Data;
using ADOFAIRenderer.Util;
using ADOFAIRenderer.Util.FFmpeg;
using Tests;
using UnityEngine;
using Xunit;
using static Renderer.Tests.Renders;

namespace Renderer.Tests;

public class BackgroundVideoTests
{
    /// <summary>Four floors at 120 bpm with a background video: the render lasts 3 s from the song's start.</summary>
    private static string Level(string video, bool loop) =>
        "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0, " +
        $"\"bgVideo\": \"{video}\", \"loopVideo\": {(loop ? "true" : "false")} }} }}";

    /// <summary>A 2 s, 10 fps video: red for the first second, green for the second.</summary>
    private static void WriteVideo(string path)
    {
        using var encoder = new FFmpegNativeEncoder(new FFmpegNativeEncoder.EncoderSettings
        {
            Width = 64, Height = 36, FPS = 10, Codec = Codec.H264, Mode = RateControlMode.CQP, QualityValue = 10, GopSize = 1,
        });
        encoder.Start(path);
        var pixels = new byte[64 * 36 * 4];
        for (int frame = 0; frame < 20; frame++)
        {
            for (int i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 3]) = frame < 10 ? ((byte)255, (byte)0, (byte)255) : ((byte)0, (byte)255, (byte)255);
            encoder.SendDataFromBuffer(pixels, pixels.Length, false);
        }
        encoder.End();
    }

    /// <summary>
    /// The target texture's colour at each captured frame, by the song's time, away from the
    /// seconds' edges: red in the first second, green in the second, and then red again when the
    /// video loops and still green when it does not.
    /// </summary>
    [Fact]
    public void TheTargetTextureHoldsTheVideoAtTheRendersTimeLoopingOrHeld() => Isolated.Run(TheTargetTextureHoldsTheVideoBody);

    private static void TheTargetTextureHoldsTheVideoBody()
    {
        foreach (var loop in new[] { true, false })
        {
            using var run = new GameRun(new string[0], Level("bg.mp4", loop), ffmpeg: true);
            run.Frames(3);
            WriteVideo(Path.Combine(run.Root, "bg.mp4"));
            var seen = new List<(double Time, byte Red, byte Green)>();
            var session = new RenderSession { OutputPath = Path.Combine(run.Root, "out.mkv") };
            session.FrameHooks.Add(ctx =>
            {
                var pixel = Ui.Pixel(scnGame.instance.videoBG.targetTexture);
                seen.Add((AudioSettings.dspTime - scrConductor.instance.dspTimeSong, pixel.r, pixel.g));
            });
            Assert.True(RenderAndReturn(run, session, Config()).Success);
            var checkedFrames = seen.Where(s => s.Time % 1 > 0.1 && s.Time % 1 < 0.9).ToList();
            Assert.Contains(checkedFrames, s => s.Time > 2);
            foreach (var (time, red, green) in checkedFrames)
            {
                bool isRed = loop ? (int)time % 2 == 0 : time < 1;
                Assert.True(isRed ? red > 200 && green < 50 : green > 200 && red < 50, $"loop {loop}, {time:0.000} s: {red}, {green}");
            }
        }
    }

    [Fact]
    public void ALevelWhoseVideoIsMissingRendersWithoutIt() => Isolated.Run(ALevelWhoseVideoIsMissingBody);

    private static void ALevelWhoseVideoIsMissingBody()
    {
        using var run = new GameRun(new string[0], Level("missing.mp4", true), ffmpeg: true);
        run.Frames(3);
        var result = Render(run, new RenderSession { OutputPath = Path.Combine(run.Root, "out.mkv") }, Config());
        Assert.True(result.Success);
        Assert.True(scnGame.instance.videoBG.enabled);
        Assert.Null(scnGame.instance.videoBG.GetComponent<VideoBGPlayer>());
    }
}
