using AntiChatter.Core;
using Xunit;
using static AntiChatter.Tests.Play;

namespace AntiChatter.Tests;

public class ChatterFilterTests
{
    /// <summary>Space starts the level; the presses after it are hits.</summary>
    private static readonly string[] StartAsync = { Async(50, "Space", true), Async(60, "Space", false) };

    [Fact]
    public void AsyncPressWithinThresholdIsBlockedAndCounted()
    {
        InputDebounceManager.ResetStats();
        using (var run = Start(new[]
               {
                   StartAsync[0], StartAsync[1],
                   Async(200, "Z", true), Async(210, "Z", false),
                   Async(220, "Z", true), Async(230, "Z", false),
                   Async(260, "Z", true), Async(270, "Z", false),
               }))
        {
            run.Frames(20);
            Assert.Equal(2, run.Count("Hit floor"));
            Assert.Contains("key Z at 260.0 ms", run.Output);
        }
        Assert.Equal(1, InputDebounceManager.BlockedCount);
        Assert.Equal("Z", InputDebounceManager.LastBlockedKey);
        Assert.Equal(20.0, InputDebounceManager.LastBlockedDeltaMs, 3);
    }

    [Fact]
    public void ZeroThresholdInTheSettingsFileFiltersNothing()
    {
        InputDebounceManager.ResetStats();
        using var run = Start(new[]
        {
            StartAsync[0], StartAsync[1],
            Async(200, "Z", true), Async(210, "Z", false),
            Async(220, "Z", true), Async(230, "Z", false),
        }, settings: "{ \"ThresholdMs\": 0 }");
        run.Frames(20);
        Assert.Equal(2, run.Count("Hit floor"));
        Assert.Equal(0, InputDebounceManager.BlockedCount);
    }

    [Fact]
    public void SyncPressWithinThresholdIsBlocked()
    {
        InputDebounceManager.ResetStats();
        using (var run = Start(new[]
               {
                   "3 key Space down", "4 key Space up",
                   "10 key Z down", "11 key Z up",
                   "12 key Z down", "13 key Z up",
                   "22 key Z down", "23 key Z up",
               }, settings: "{ \"ThresholdMs\": 100 }"))
        {
            run.Frames(25);
            Assert.Equal(2, run.Count("Hit floor"));
        }
        Assert.Equal(1, InputDebounceManager.BlockedCount);
        Assert.Equal("Z", InputDebounceManager.LastBlockedKey);
        Assert.InRange(InputDebounceManager.LastBlockedDeltaMs, 30, 100);
    }

    /// <summary>
    /// A focus loss, or the game clearing its keys, forgets that Z is still physically down, so a
    /// second Z press without a release is judged as a new press (and blocked as chatter) instead
    /// of being passed on as the keyboard's auto-repeat.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AsyncStateIsResetWhenFocusIsLostOrKeysAreCleared(bool loseFocus)
    {
        InputDebounceManager.ResetStats();
        using var run = Start(new[]
        {
            StartAsync[0], StartAsync[1],
            Async(200, "Z", true),
            Async(225, "Z", true),
        });
        run.Frames(12);
        if (loseFocus)
        {
            run.Input("focus false");
            run.Frames(1);
            run.Input("focus true");
        }
        else
        {
            AsyncInputManager.ClearKeys();
            run.Frames(1);
        }
        run.Frames(2);
        Assert.Equal(1, run.Count("Hit floor"));
        Assert.Equal(1, InputDebounceManager.BlockedCount);
    }
}
