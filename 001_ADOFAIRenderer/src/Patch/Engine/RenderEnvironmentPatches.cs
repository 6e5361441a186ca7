using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Replaces the global Unity clocks and display state with values derived from the render timeline.
/// </summary>
public static class RenderEnvironmentPatches
{
    /// <summary>
    /// Seconds rendered so far. For example, 120 frames at a RenderFPS of 60 read as 2 seconds,
    /// however long rendering actually takes.
    /// </summary>
    private static double TimeSpent =>
        RenderManager.Instance.frameCount / RenderManager.Instance.Configuration.RenderFPS;

    /// <summary>
    ///     Presents render-relative Unity time so advanced scripts observe a consistent timeline.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.time), MethodType.Getter)]
    public static class TimePatch
    {
        /// <summary>
        /// All clock patches apply only while capturing with RenderContext.TimePatch set. Otherwise
        /// Unity's real value is returned.
        /// </summary>
        public static bool Prefix(ref float __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            // Offset by timeBase so the clock continues from that base instead of restarting at
            // zero.
            __result = (float)(TimeSpent + RenderManager.Instance.timeBase);
            return false;
        }
    }

    /// <summary>
    ///     Presents render-relative double Unity time.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.timeAsDouble), MethodType.Getter)]
    public static class TimeAsDoublePatch
    {
        public static bool Prefix(ref double __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            __result = TimeSpent + RenderManager.Instance.timeBase;
            return false;
        }
    }

    /// <summary>
    ///     Presents render-relative unscaled Unity time.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.unscaledTime), MethodType.Getter)]
    public static class UnscaledTimePatch
    {
        public static bool Prefix(ref float __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            __result = (float)(TimeSpent + RenderManager.Instance.unscaledTimeBase);
            return false;
        }
    }

    /// <summary>
    ///     Presents render-relative double unscaled Unity time.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.unscaledTimeAsDouble), MethodType.Getter)]
    public static class UnscaledTimeAsDoublePatch
    {
        public static bool Prefix(ref double __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            __result = TimeSpent + RenderManager.Instance.unscaledTimeBase;
            return false;
        }
    }

    /// <summary>
    ///     Presents the render timeline through Unity's DSP clock used by rhythm scheduling.
    /// </summary>
    [HarmonyPatch(typeof(AudioSettings), nameof(AudioSettings.dspTime), MethodType.Getter)]
    public static class DspTimePatch
    {
        public static bool Prefix(ref double __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            // Uses the same dspTimeBase that the audio patches subtract, so scheduled DSP times
            // map onto offline seconds.
            __result = TimeSpent + RenderManager.Instance.dspTimeBase;
            return false;
        }
    }

    /// <summary>
    ///     Disables Unity's wall-clock <see cref="AudioSource.PlayScheduled" /> so rendered sounds can never start in
    ///     real time while rendering. The host's <c>PlayWithEndTime</c> is mirrored into the offline
    ///     mixer by <see cref="PlayWithEndTimePatch" />; this silently drops the original Unity AudioSource path.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.PlayScheduled))]
    public static class PlayScheduledPatch
    {
        /// <summary>
        /// Gated on IsActive, not IsCapturingActive, so scheduled Unity playback is blocked for the
        /// whole render.
        /// </summary>
        public static bool Prefix(AudioSource __instance, double time)
        {
            return !RenderManager.IsActive;
        }
    }

    /// <summary>
    ///     Presents the render frame count to the host.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.frameCount), MethodType.Getter)]
    public static class FrameCountPatch
    {
        public static bool Prefix(ref int __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            // Offset by frameCountBase so the frame count continues from that base instead of
            // restarting at zero.
            __result = (int)(RenderManager.Instance.frameCount + RenderManager.Instance.frameCountBase);
            return false;
        }
    }

    /// <summary>
    ///     Presents a fixed frame delta equal to the render frame interval.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.deltaTime), MethodType.Getter)]
    public static class DeltaTimePatch
    {
        public static bool Prefix(ref float __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            // A fixed step, for example about 0.0167 s at a RenderFPS of 60, keeps frame-based
            // motion in step with the frame counter.
            __result = (float)(1.0 / RenderManager.Instance.Configuration.RenderFPS);
            return false;
        }
    }

    /// <summary>
    ///     Presents a fixed unscaled frame delta equal to the render frame interval.
    /// </summary>
    [HarmonyPatch(typeof(Time), nameof(Time.unscaledDeltaTime), MethodType.Getter)]
    public static class UnscaledDeltaTimePatch
    {
        public static bool Prefix(ref float __result)
        {
            if (!RenderManager.IsCapturingActive || !RenderContext.TimePatch) return true;
            __result = (float)(1.0 / RenderManager.Instance.Configuration.RenderFPS);
            return false;
        }
    }

    /// <summary>
    ///     Presents the configured render width to the host.
    /// </summary>
    [HarmonyPatch(typeof(Screen), nameof(Screen.width), MethodType.Getter)]
    public static class ScreenWidthPatch
    {
        public static bool Prefix(ref int __result)
        {
            // Gated on IsActive, so the host sees the render size for the whole render, not only
            // during capture.
            if (!RenderManager.IsActive || !RenderContext.ScreenPatch || !RenderManager.Instance) return true;
            __result = RenderManager.Instance.Configuration.RenderWidth;
            return false;
        }
    }

    /// <summary>
    ///     Presents the configured render height to the host.
    /// </summary>
    [HarmonyPatch(typeof(Screen), nameof(Screen.height), MethodType.Getter)]
    public static class ScreenHeightPatch
    {
        public static bool Prefix(ref int __result)
        {
            if (!RenderManager.IsActive || !RenderContext.ScreenPatch || !RenderManager.Instance) return true;
            __result = RenderManager.Instance.Configuration.RenderHeight;
            return false;
        }
    }

    /// <summary>
    ///     Provides spectrum data generated from the offline audio while capturing with audio processing enabled.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.GetSpectrumData), typeof(float[]), typeof(int), typeof(FFTWindow))]
    public static class GetSpectrumDataPatch
    {
        /// <summary>
        /// The calling source is ignored, so every AudioSource returns the same offline spectrum.
        /// </summary>
        public static bool Prefix(AudioSource __instance, float[] samples, int channel, FFTWindow window)
        {
            if (!RenderManager.IsCapturingActive || !RenderManager.Instance.Configuration.AdvancedConfig.ProcessAudio)
                return true;
            AudioSpectrumGenerator.GetSpectrumData(samples, channel, window);
            return false;
        }
    }

    /// <summary>
    ///     Forces uncompressed in-memory loading for external clips when audio is being processed, so the offline
    ///     mixer can decode them without depending on the streaming playback path.
    /// </summary>
    [HarmonyPatch(typeof(AudioManager), "FindOrLoadAudioClipExternal", typeof(string), typeof(bool), typeof(float), typeof(bool))]
    public static class FindOrLoadAudioClipExternalPatch
    {
        public static void Prefix(ref bool stream)
        {
            // Relies on the Stage enum order: every stage from PreRender onward forces
            // non-streamed loading.
            if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.PreRender &&
                RenderManager.Instance.Configuration.AdvancedConfig.ProcessAudio)
                stream = false;
        }
    }

    /// <summary>
    ///     Disables the per-frame audio output update while rendering.
    /// </summary>
    [HarmonyPatch(typeof(scrConductor), "UpdateCurrentAudioOutput")]
    public static class UpdateCurrentAudioOutputPatch
    {
        public static bool Prefix()
        {
            // Skips the host's per-frame audio output update for the whole render.
            return !RenderManager.IsActive;
        }
    }
}
