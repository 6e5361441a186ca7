/*
 * Renders a small level through a RenderSession and inspects game state from frame hooks, checking
 * what a render changes while capturing and what it puts back afterwards: engine clocks and screen
 * size, the advanced toggles' effects on renderers, culling, bloom and the custom frame rate,
 * planet colours, the judgement, start and end screens, and seeded random values. RenderFrames is
 * the shared path; it builds a session that stops after a given count of captured frames and runs
 * one hook on each. Hooks only gather values into locals, which are asserted once the render has
 * returned, and several tests render more than once in one GameRun with a setting changed each
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Data;
using Tests;
using TMPro;
using UnityEngine;
using Xunit;
using static Renderer.Tests.Renders;

namespace Renderer.Tests;

public class GameAdjustmentTests
{
    /// <summary>Renders the level in run's folder for a number of frames, running the hook on each captured frame.</summary>
    private static RenderResult RenderFrames(GameRun run, RenderConfig config, int frames, Action<FrameHookContext> hook)
    {
        // A fresh GUID file name keeps repeated renders in one run from writing to the same
        // output, and the end condition stops capture once the render's frame counter reaches the
        // requested count.
        var session = new RenderSession { OutputPath = Path.Combine(run.Root, Guid.NewGuid().ToString("N") + ".mkv"), EndCondition = () => RenderManager.Instance.frameCount >= frames };
        session.FrameHooks.Add(hook);
        return RenderAndReturn(run, session, config);
    }

    /// <summary>While capturing, every frame is one render step of the clocks whatever it took, and the screen has the render's size.</summary>
    [Fact]
    public void ClocksAndScreenFollowTheRenderWhileCapturingAndReturnAfter() => Isolated.Run(ClocksAndScreenBody);

    private static void ClocksAndScreenBody()
    {
        using var run = new GameRun(new string[0], Ui.Level, ffmpeg: true);
        run.Frames(3);
        var seen = new List<(long Frame, double Time, double Unscaled, double Dsp, int FrameCount, float Delta, int Width, int Height)>();
        RenderFrames(run, Config(), 20, _ => seen.Add((RenderManager.Instance.frameCount, Time.timeAsDouble, Time.unscaledTimeAsDouble,
            AudioSettings.dspTime, Time.frameCount, Time.deltaTime, Screen.width, Screen.height)));
        Assert.True(seen.Count > 5);
        foreach (var (a, b) in seen.Zip(seen.Skip(1)))
        {
            // Clocks are expected to move 1/60 s per render frame: one frame apart gives
            // 0.016666667 after rounding, two frames 0.033333333; rounding to nine digits absorbs
            // floating-point error, and Time.frameCount must move by the same frame count.
            double step = Math.Round((b.Frame - a.Frame) / 60.0, 9);
            Assert.Equal((step, step, step, (int)(b.Frame - a.Frame)),
                (Math.Round(b.Time - a.Time, 9), Math.Round(b.Unscaled - a.Unscaled, 9), Math.Round(b.Dsp - a.Dsp, 9), b.FrameCount - a.FrameCount));
        }
        Assert.All(seen, s => Assert.Equal((1 / 60f, 320, 180), (s.Delta, s.Width, s.Height)));
        // Once the render returns, capture delta time is back to zero and the screen back to 1920
        // by 1080.
        Assert.Equal((0f, 1920, 1080), (Time.captureDeltaTime, Screen.width, Screen.height));
    }

    /// <summary>Makes the camera's background colour tell frames apart, in Update after the camera's.</summary>
    private class Painter : MonoBehaviour
    {
        private void Update() => scrCamera.instance.camobj.backgroundColor = Time.frameCount % 2 == 0 ? Color.red : Color.blue;
    }

    /// <summary>
    /// Twenty floors, the last ones culled at the start, and a decoration whose image is missing.
    /// With every advanced toggle on, the orbit rings, floor and planet renderers, portal particles
    /// and the not-found decoration are hidden, all floors stay enabled, the bloom kernel is sized
    /// for 180 lines, and a custom frame rate renders after the frame's updates; with them off the
    /// game's own state stays.
    /// </summary>
    [Fact]
    public void AdvancedTogglesChangeTheirObjectsOnlyWhenOn() => Isolated.Run(AdvancedTogglesBody);

    private static void AdvancedTogglesBody()
    {
        // Twenty floors so later ones start culled, and a decoration whose image file does not
        // exist.
        var level = "{ \"angleData\": [" + string.Join(",", Enumerable.Repeat("0", 20)) + "], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0 }, " +
            "\"decorations\": [ { \"decorationImage\": \"missing.png\" } ] }";
        using var run = new GameRun(new string[0], level, ffmpeg: true);
        run.Frames(3);
        foreach (var on in new[] { true, false })
        {
            var config = Config();
            var a = config.AdvancedConfig;
            (a.HidePlanetOrbit, a.DisableTileCulling, a.NonTile, a.HideFailedDecorations, a.HighResBloomCorrection, a.FixCustomFrameRate) = (on, on, on, on, on, on);
            var frames = new List<(int FrameCount, Color32 Pixel, float LastKernel, float Kernel)>();
            // Negative means the first captured frame has not been seen; that frame runs the state
            // checks once, then sets up painting and records the frame count.
            int painted = -1;
            RenderFrames(run, config, 16, ctx =>
            {
                if (painted < 0)
                {
                    var planets = scrPlayerManager.instance.players[0].planetarySystem.planetList;
                    var floors = scrLevelMaker.instance.listFloors;
                    var decoration = (scrVisualDecoration)scrDecorationManager.instance.allDecorations[0];
                    var portal = UnityEngine.Object.FindObjectOfType<scrPortalParticles>();
                    Assert.All(UnityEngine.Object.FindObjectsOfType<scrRing>(), r => Assert.Equal(!on, r.line.enabled));
                    Assert.Equal(on, floors.All(f => f.enabled));
                    Assert.All(floors, f => Assert.Equal(!on, f.floorRenderer.renderer.enabled));
                    Assert.All(planets, p => Assert.Equal(!on, p.planetRenderer.sprite.meshRenderer.enabled));
                    Assert.Equal(!on, decoration.spriteRenderer.enabled);
                    Assert.Equal(on, portal == null);
                    if (!on) Assert.False(portal.GetComponentInChildren<ParticleSystem>().main.useUnscaledTime);
                    // Turning the camera's custom frame rate on makes its extra render run, so the
                    // later pixels show whether that render is deferred after the frame's updates.
                    scrCamera.instance.SetCustomFrameRate(true, 1000f);
                    scrCamera.instance.gameObject.AddComponent<Painter>();
                    painted = Time.frameCount;
                    return;
                }
                var bloom = UnityEngine.Object.FindObjectOfType<VideoBloom>();
                // The frame right after painting starts is skipped, so every recorded frame has a
                // painted frame before it.
                if (Time.frameCount > painted + 1) frames.Add((Time.frameCount, Ui.Pixel(ctx.Source), bloom.lastKernelSize, bloom.KernelSize));
            });
            Assert.NotEmpty(frames);
            // The custom frame rate's render shows this frame's colour when it is deferred, the last frame's when not.
            Assert.All(frames, f => Assert.Equal((on ? f.FrameCount : f.FrameCount - 1) % 2 == 0 ? 255 : 0, f.Pixel.r));
            // The last kernel is 2 with the bloom correction and 8 without, while KernelSize stays
            // 8 in both passes.
            Assert.All(frames, f => Assert.Equal((on ? 2f : 8f, 8f), (f.LastKernel, f.Kernel)));
        }
    }

    [Fact]
    public void PlanetColoursFromTheSettingsReplaceThePlayersOnlyForTheRender() => Isolated.Run(PlanetColoursBody);

    private static void PlanetColoursBody()
    {
        using var run = new GameRun(new string[0], Ui.Level, ffmpeg: true);
        run.Frames(3);
        var config = Config();
        (config.AdvancedConfig.firePlanetColor, config.AdvancedConfig.icePlanetColor, config.AdvancedConfig.windPlanetColor) = (Color.yellow, Color.white, Color.green);
        var colours = new List<Color>();
        RenderFrames(run, config, 3, _ =>
        {
            var system = scrPlayerManager.instance.players[0].planetarySystem;
            // Overwritten on each hook, so it holds the last captured frame's colours: the planet
            // list's plus planetGreen's.
            colours = system.planetList.Select(p => p.planetRenderer.color.color).Append(system.planetGreen.planetRenderer.color.color).ToList();
        });
        Assert.Equal(new[] { Color.yellow, Color.white, Color.green }, colours);
        // The player's saved colours are still red and blue afterwards, so the render's colours
        // are not persisted.
        Assert.Equal((Color.red, Color.blue), (Persistence.GetPlayerColor(true).color, Persistence.GetPlayerColor(false).color));
    }

    /// <summary>
    /// The level is played to its end: no judgement text unless asked for, no press-to-start text
    /// but the difficulty, no failing, and no congratulations, results, lanterns or saved results.
    /// </summary>
    [Fact]
    public void TheRenderHidesTheJudgementTextUnlessAskedAndTheStartAndEndScreens() => Isolated.Run(TheRenderHidesTheScreensBody);

    private static void TheRenderHidesTheScreensBody()
    {
        using var run = new GameRun(new string[0], Ui.Level, ffmpeg: true);
        run.Frames(3);
        foreach (var judgement in new[] { false, true })
        {
            var config = Config();
            config.ShowJudgementText = judgement;
            // Most flags are ORed across frames so a single frame showing the object counts;
            // difficulty is assigned, so it holds the last frame's state.
            bool hitText = false, pressToStart = false, canFail = false, difficulty = false, endScreen = false;
            var session = new RenderSession { OutputPath = Path.Combine(run.Root, $"judgement-{judgement}.mkv") };
            session.FrameHooks.Add(_ =>
            {
                var controller = scrController.instance;
                hitText |= GameObject.Find("HitText") != null;
                pressToStart |= UnityEngine.Object.FindObjectOfType<scrPressToStart>().GetComponent<TextMeshProUGUI>().enabled;
                canFail |= !controller.noFail;
                difficulty = scrUIController.instance.difficultyContainer.activeSelf;
                endScreen |= controller.txtCongrats.gameObject.activeSelf || controller.detailedResults.gameObject.activeSelf ||
                    scrUIController.instance.lanterns.gameObject.activeSelf;
            });
            Assert.True(RenderAndReturn(run, session, config).Success);
            Assert.Equal((judgement, false, false, true, false), (hitText, pressToStart, canFail, difficulty, endScreen));
        }
        // The log shows the level reached its end, yet its results were not saved.
        Assert.Contains("[Game] Level end", run.Output);
        Assert.DoesNotContain("[Game] Results saved", run.Output);
    }

    [Fact]
    public void RendersWithTheSameSeedGetTheSameRandomValues() => Isolated.Run(TheSameSeedBody);

    private static void TheSameSeedBody()
    {
        using var run = new GameRun(new string[0], Ui.Level, ffmpeg: true);
        run.Frames(3);
        var values = new List<float>();
        foreach (var seed in new[] { 1234, 1234, 99 })
        {
            var config = Config();
            config.AdvancedConfig.RandomSeed = seed;
            // The count before this render lets the hook add only one value, on its first captured
            // frame.
            int count = values.Count;
            RenderFrames(run, config, 3, _ => { if (values.Count == count) values.Add(UnityEngine.Random.value); });
        }
        // Two renders with seed 1234 give the same first value, and seed 99 a different one.
        Assert.Equal(values[0], values[1]);
        Assert.NotEqual(values[0], values[2]);
    }
}
