// Starts the host with both mods in this process, on a level and input lines made by a test, and
// collects what it prints.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AntiChatter.Tests;

internal sealed class GameRun : IDisposable
{
    private readonly StringBuilder _output = new();
    private readonly TextWriter _console = Console.Out;
    private readonly Host.Program.Session _session;

    public string Root { get; }
    public string Output => _output.ToString();

    /// <param name="holdFloor">A floor with a hold of one extra rotation, or -1 for none.</param>
    public GameRun(IEnumerable<string> input, string root = null, string settings = null, int holdFloor = -1)
    {
        Root = root ?? Path.Combine(Path.GetTempPath(), "antichatter-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        if (settings != null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "UserData", "AntiChatter"));
            File.WriteAllText(Path.Combine(Root, "UserData", "AntiChatter", "Settings.json"), settings);
        }
        var level = Path.Combine(Root, "level.adofai");
        var holds = holdFloor < 0 ? "" : $"{{ \"floor\": {holdFloor}, \"eventType\": \"Hold\", \"duration\": 1 }}";
        File.WriteAllText(level, "{ \"angleData\": [0,0,0,0,0,0,0,0,0,0], \"settings\": { \"bpm\": 100, \"countdownTicks\": 0 }, " +
                                 $"\"actions\": [{holds}] }}");
        Console.SetOut(new StringWriter(_output));
        _session = Host.Program.Session.Start(Root, level, input);
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) _session.Step();
    }

    /// <summary>An async key event line at the first frame whose tick is at or after its time.</summary>
    public static string Async(double ms, string key, bool down) =>
        $"{Math.Max(1, (int)Math.Ceiling(ms * 60 / 1000 - 1e-9))} async {key} {(down ? "down" : "up")} {ms}";

    public int Count(string text)
    {
        int n = 0;
        foreach (var line in Output.Split('\n'))
            if (line.Contains(text)) n++;
        return n;
    }

    public void Dispose()
    {
        _session.Stop();
        Console.SetOut(_console);
    }
}
