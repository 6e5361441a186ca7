using System;
using System.Collections.Generic;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Queues live host effect AudioSource instances for deactivation at the end of the host frame.
/// </summary>
internal static class EffectSource
{
    /// <summary>
    /// The same source may be added more than once. It is only acted on in DeactivateMappedSources.
    /// </summary>
    public static void DeactivateAtFrameEnd(AudioSource source)
    {
        PendingDeactivation.Add(source);
    }

    /// <summary>
    /// Disables GameObjects for AudioSources whose states were bound to the offline mixer. This intentionally
    /// stops only the discarded Unity playback instances; the offline session remains authoritative for capture.
    /// </summary>
    public static void DeactivateMappedSources(OfflineAudioMixer mixer)
    {
        // Destroyed sources fail Unity's bool check and are skipped. Sources without a mixer
        // mapping stay active.
        foreach (var source in PendingDeactivation)
            if (source && mixer.TryGetSourceState(source, out _))
                source.gameObject.SetActive(false);

        // The list is drained on every call, so an unmapped source is checked only once.
        PendingDeactivation.Clear();
    }

    private static readonly List<AudioSource> PendingDeactivation = new();

    /// <summary>
    ///     Returns the offline session state bound to the given AudioSource, along with the current offline time,
    ///     if one exists for the running render session. Used by the AudioSource patches below to make Unity's
    ///     playback properties reflect offline render progress instead of the live session.
    /// </summary>
    /// <param name="source">AudioSource requested by the game.</param>
    /// <param name="state">Offline state, or <c>null</c> when no mapping exists.</param>
    /// <param name="now">Current offline timeline in seconds.</param>
    /// <returns><c>true</c> when an offline state exists and should be used instead of the original source.</returns>
    public static bool TryGet(AudioSource source, out SourceState state, out double now)
    {
        state = null;
        now = 0;
        // Outside capture this returns false, so every AudioSource patch falls through to Unity's
        // own member.
        if (!RenderManager.IsCapturingActive) return false;
        var mixer = RenderManager.Instance.AudioMixer;
        if (mixer == null || !mixer.TryGetSourceState(source, out state)) return false;
        // All offline queries and changes use this one audio time, not the host's clocks.
        now = RenderManager.Instance.AudioTime;
        return true;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.isPlaying" /> backed by the bound offline effect state.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.isPlaying), MethodType.Getter)]
public static class AudioSourceIsPlayingPatch
{
    /// <summary>
    /// Returning false skips Unity's getter, so the host sees offline playback state for mapped
    /// sources.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, ref bool __result)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        __result = state.IsPlaying(now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.time" /> getter backed by the bound offline effect state.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.time), MethodType.Getter)]
public static class AudioSourceTimeGetterPatch
{
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, ref float __result)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        __result = state.GetTime(now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.time" /> setter backed by the bound offline effect state.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.time), MethodType.Setter)]
public static class AudioSourceTimePatch
{
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, float value)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        state.SetTime(value, now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.timeSamples" /> getter.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.timeSamples), MethodType.Getter)]
public static class AudioSourceTimeSamplesGetterPatch
{
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, ref int __result)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        __result = state.GetTimeSamples(now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.timeSamples" /> setter.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.timeSamples), MethodType.Setter)]
public static class AudioSourceTimeSamplesPatch
{
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, int value)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        state.SetTimeSamples(value, now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.pitch" /> getter.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.pitch), MethodType.Getter)]
public static class AudioSourcePitchGetterPatch
{
    /// <summary>
    /// Pitch does not depend on time, so the offline time value is unused here.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, ref float __result)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        __result = state.GetPitch();
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.pitch" /> setter.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.pitch), MethodType.Setter)]
public static class AudioSourcePitchPatch
{
    /// <summary>
    /// The current time is passed along so a pitch change can take effect from this point in the
    /// offline timeline.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, float value)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        state.SetPitch(value, now);
        return false;
    }
}

/// <summary>
///     Sample-accurate <see cref="AudioSource.SetScheduledEndTime" /> override that converts the host
///     timeline into the render session's offline timeline.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.SetScheduledEndTime), typeof(double))]
public static class AudioSourceSetScheduledEndTimePatch
{
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance, double time)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        // The host passes a DSP time, which is converted like start times. For example, 105.2 with
        // a base of 100 ends the sound at 5.2.
        state.SetEndTime(time - RenderManager.Instance.dspTimeBase, now);
        return false;
    }
}

/// <summary>
///     Stops a bound offline sound at the current offline time.
/// </summary>
[HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Stop), new Type[] { })]
public static class AudioSourceStopPatch
{
    // Patches only the parameterless Stop overload.
    [HarmonyPrefix]
    public static bool Prefix(AudioSource __instance)
    {
        if (!EffectSource.TryGet(__instance, out var state, out var now)) return true;
        state.Stop(now);
        return false;
    }
}

/// <summary>
///     Stops every active offline sound when the host stops all sounds.
/// </summary>
[HarmonyPatch(typeof(AudioManager), nameof(AudioManager.StopAllSounds))]
public static class AudioManagerStopAllSoundsPatch
{
    /// <summary>
    /// The prefix returns void, so the host still stops its own sources after the offline effects
    /// are stopped.
    /// </summary>
    [HarmonyPrefix]
    public static void Prefix()
    {
        if (!RenderManager.IsCapturingActive || !RenderManager.Instance.Configuration.AudioConfig.RenderAudio) return;
        RenderManager.Instance.AudioMixer?.StopAllEffects(RenderManager.Instance.AudioTime);
    }
}
