using System.Linq;
using AntiChatter.Core;
using Xunit;
using static AntiChatter.Tests.Play;

namespace AntiChatter.Tests;

/// <summary>
/// Floor 2 holds for three beats: 1.8 s at 100 bpm. X lands on it at 400 ms, so the hold's
/// completion at a time t is (t - 400 ms) / 1800 ms.
/// </summary>
public class HoldBounceTests
{
    private static string[] HoldInput(params string[] more) =>
        new[] { Async(50, "Space", true), Async(60, "Space", false), Async(200, "Z", true), Async(250, "Z", false), Async(400, "X", true) }
            .Concat(more).ToArray();

    [Fact]
    public void AsyncReleaseAndRepressWithinThresholdKeepTheHold()
    {
        InputDebounceManager.ResetStats();
        using var run = Start(HoldInput(Async(600, "X", false), Async(610, "X", true)), holdFloor: 2);
        run.Frames(60);
        Assert.Equal(2, run.Count("Hit floor"));
        Assert.Equal(0, run.Count("ended at completion"));
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void AsyncReleaseWithoutRepressEndsTheHoldAtTheCompletionOfTheRealRelease()
    {
        using var run = Start(HoldInput(Async(900, "X", false)), holdFloor: 2);
        run.Frames(54);
        Assert.Equal(0, run.Count("ended at completion"));
        run.Frames(6);
        Assert.Contains("Hold on floor 2 ended at completion 0.278", run.Output);
    }

    [Fact]
    public void AsyncReleaseNearTheEndOfTheHoldIsNotHeldBack()
    {
        using var run = Start(HoldInput(Async(2150, "X", false)), holdFloor: 2);
        run.Frames(129);
        Assert.Contains("Hold on floor 2 ended at completion 0.972", run.Output);
    }

    [Fact]
    public void SyncReleaseAndRepressWithinThresholdKeepTheHold()
    {
        InputDebounceManager.ResetStats();
        using var run = Start(new[]
        {
            "3 key Space down", "4 key Space up",
            "10 key Z down", "11 key Z up",
            "20 key X down",
            "40 key X up", "42 key X down",
        }, settings: "{ \"ThresholdMs\": 100 }", holdFloor: 2);
        run.Frames(60);
        Assert.Equal(2, run.Count("Hit floor"));
        Assert.Equal(0, run.Count("ended at completion"));
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }
}
