using System.IO;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Data;
using Tests;
using Xunit;

namespace Renderer.Tests;

/// <summary>Renders started through the API from the editor.</summary>
internal static class Renders
{
    /// <summary>A 320x180 render at 60 fps into 30 fps video with a 1 s delay after the end.</summary>
    public static RenderConfig Config(Codec codec = Codec.H264, RateControlMode mode = RateControlMode.CBR, string extension = "mkv")
    {
        var c = new RenderConfig { RenderWidth = 320, RenderHeight = 180, RenderFPS = 60, VideoFPS = 30, DelayAfterEnd = 1 };
        (c.VideoConfig.Codec, c.VideoConfig.RateControlMode, c.VideoConfig.Bitrate, c.VideoConfig.MaxBitrate) = (codec, mode, 1000, 2000);
        c.AdvancedConfig.FileExtension = extension;
        return c;
    }

    /// <summary>Starts a session from the editor and runs frames until it has ended; its result.</summary>
    public static RenderResult Render(GameRun run, RenderSession session, RenderConfig config)
    {
        RenderResult result = null;
        session.OnComplete = r => result = r;
        Assert.True(session.Start(config, Path.Combine(run.Root, "level.adofai")));
        Assert.True(run.FramesUntil(() => result != null, 200000));
        return result;
    }

    /// <summary>Renders and waits for the editor to be back.</summary>
    public static RenderResult RenderAndReturn(GameRun run, RenderSession session, RenderConfig config)
    {
        var result = Render(run, session, config);
        Assert.True(run.FramesUntil(() => !ADOBase.loader.isLoading && scnEditor.instance, 100));
        return result;
    }
}
