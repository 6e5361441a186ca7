using System.IO;
using AntiChatter.Config;
using AntiChatter.Core;
using TMPro;
using UnityEngine;
using Xunit;
using static AntiChatter.Tests.Play;

namespace AntiChatter.Tests;

public class SettingsWindowTests
{
    private static string Text(string path) => GameObject.Find(path).GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void HotkeyAndControlsChangeAndSaveTheSettingsWhichTheNextStartReads()
    {
        string root;
        using (var run = Start(new[]
               {
                   "3 key F8 down", "4 key F8 up",
                   "6 set antichatter_threshold_ms 12.3",
                   "7 set antichatter_hold_bounce false",
                   "8 set antichatter_enabled false",
                   "9 screen",
                   "10 set antichatter_threshold_ms 40",
                   "12 key F8 down", "13 key F8 up",
               }))
        {
            root = run.Root;
            run.Frames(2);
            Assert.Null(GameObject.Find("antichatter_window"));
            run.Frames(1);
            Assert.NotNull(GameObject.Find("antichatter_window"));
            run.Frames(9);
            Assert.False(AntiChatterConfig.Enabled);
            Assert.Equal(12.3, AntiChatterConfig.ThresholdMs);
            Assert.False(AntiChatterConfig.HoldBounceProtection);
            Assert.Contains("'antichatter_threshold_ms' is blocked", run.Output);
            Assert.Contains(string.Join("\n", "[Screen] antichatter_enabled: toggle off", "[Screen] Label: text \"Filter key chatter\"",
                "[Screen] antichatter_threshold_ms: slider 12.3 (blocked)", "[Screen] Label: text \"Threshold (ms)\"",
                "[Screen] antichatter_threshold_ms_input: field \"12.3\" (blocked)", "[Screen] antichatter_hold_bounce: toggle off"), run.Output);
            Assert.Contains("\"ThresholdMs\": 12.3", File.ReadAllText(Path.Combine(root, "UserData", "AntiChatter", "Settings.json")));
            Assert.Null(GameObject.Find("antichatter_window"));
        }
        using (var again = Start(new string[0], root))
            Assert.Contains("(Enabled=False, Threshold=12.3ms, HoldBounceProtection=False, ToggleKey=F8)", again.Output);
    }

    [Fact]
    public void ResetStatsZeroesTheBlockedCount()
    {
        using var run = Start(new[]
        {
            Async(50, "Space", true), Async(60, "Space", false),
            Async(200, "Z", true), Async(210, "Z", false), Async(220, "Z", true), Async(230, "Z", false),
            "16 key F8 down", "17 key F8 up",
            "20 click antichatter_reset_stats",
        });
        InputDebounceManager.ResetStats();
        run.Frames(19);
        Assert.Equal(1, InputDebounceManager.BlockedCount);
        Assert.StartsWith("Blocked presses: 1 (last: Z, 20.0 ms", Text("antichatter_window/Content/ScrollView/Viewport/Content/ControlBackground/Text"));
        run.Frames(1);
        Assert.Equal(0, InputDebounceManager.BlockedCount);
        Assert.Equal("No presses blocked yet.", Text("antichatter_window/Content/ScrollView/Viewport/Content/ControlBackground/Text"));
    }

    [Fact]
    public void WindowTextsFollowTheGameLanguage()
    {
        using var run = Start(new[] { "3 key F8 down", "4 key F8 up" });
        run.Frames(5);
        Assert.Equal("Filter key chatter", Text("antichatter_enabled/Label"));
        run.Input("language Korean");
        Assert.Equal("키 채터링 걸러내기", Text("antichatter_enabled/Label"));
        Assert.Equal("AntiChatter (F8 키로 열기/닫기)", Text("antichatter_window/TopBar/Title"));
        run.Input("language English");
        Assert.Equal("Filter key chatter", Text("antichatter_enabled/Label"));
    }

    [Fact]
    public void UnreadableSettingsFileIsReportedAndDefaultsAreUsed()
    {
        using var run = Start(new string[0], settings: "{ not json");
        Assert.Contains("[Warning] Failed to read settings", run.Output);
        Assert.Contains("(Enabled=True, Threshold=30.0ms, HoldBounceProtection=True, ToggleKey=F8)", run.Output);
    }
}
