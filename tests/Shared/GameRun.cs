// Starts the host with both mods in this process, on a game folder, a level and input lines made
// by a test, and collects what it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal sealed class GameRun : IDisposable
{
    private readonly StringBuilder _output = new();
    private readonly TextWriter _console = Console.Out;
    private readonly Host.Program.Session _session;

    public string Root { get; }
    public string Output => _output.ToString();

    /// <param name="level">The level file's JSON, written as level.adofai in the game folder; null opens no level.</param>
    /// <param name="files">Files to write into the game folder first, by path relative to it.</param>
    public GameRun(IEnumerable<string> input, string level, string root = null, IDictionary<string, string> files = null, bool ffmpeg = false)
    {
        Root = root ?? NewRoot();
        foreach (var (path, content) in files ?? new Dictionary<string, string>())
        {
            var full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, content);
        }
        if (ffmpeg) LinkFFmpeg(Path.Combine(Root, "UserLibs"));
        var levelPath = level == null ? null : Path.Combine(Root, "level.adofai");
        if (level != null) File.WriteAllText(levelPath, level);
        Console.SetOut(new StringWriter(_output));
        _session = Host.Program.Session.Start(Root, levelPath, input);
    }

    /// <summary>A new, empty game folder.</summary>
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "mod-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Links the FFmpeg 7.1 libraries (from FFMPEG_LIBS, else the repository's .ffmpeg folder that
    /// .ci/ffmpeg.sh fills) into a game folder's UserLibs.
    /// </summary>
    private static void LinkFFmpeg(string userLibs)
    {
        var source = Environment.GetEnvironmentVariable("FFMPEG_LIBS");
        if (string.IsNullOrEmpty(source))
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Mods.slnx"))) dir = dir.Parent;
            source = Path.Combine(dir?.FullName ?? ".", ".ffmpeg");
        }
        Directory.CreateDirectory(userLibs);
        foreach (var lib in Directory.GetFiles(source, "lib*.so*"))
            if (!File.Exists(Path.Combine(userLibs, Path.GetFileName(lib))))
                File.CreateSymbolicLink(Path.Combine(userLibs, Path.GetFileName(lib)), Path.GetFullPath(lib));
    }

    /// <summary>Applies an input event (a line of the input file without its frame) now.</summary>
    public void Input(string e) => _session.Input(e);

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) _session.Step();
    }

    /// <summary>Runs frames until the condition holds, at most limit of them; false when it never did.</summary>
    public bool FramesUntil(Func<bool> condition, int limit)
    {
        for (int i = 0; i < limit && !condition(); i++)
            if (!_session.Step()) return condition();
        return condition();
    }

    public int Count(string text) => Output.Split('\n').Count(line => line.Contains(text));

    /// <summary>Stops the game and passes what it printed on to the console.</summary>
    public void Dispose()
    {
        _session.Stop();
        Console.SetOut(_console);
        _console.Write(Output);
    }
}
