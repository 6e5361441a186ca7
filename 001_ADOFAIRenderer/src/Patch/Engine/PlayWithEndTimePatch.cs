using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Mirrors scheduled sound playback requests into the offline mixer. The host-created
///     AudioSource is then bound to the pending state in <see cref="AudioManagerMakeSourcePatch" />.
/// </summary>
[HarmonyPatch(typeof(scrConductor), "PlayWithEndTime")]
public static class PlayWithEndTimePatch
{
    /// <summary>
    /// Set in this prefix and consumed by the next MakeSource postfix, so at most one scheduled
    /// play is pending at a time.
    /// </summary>
    internal static SourceState PendingState;

    /// <summary>
    /// Clears the state after PlayWithEndTime returns or throws, so it can never bind to a source
    /// made by a later, unrelated call.
    /// </summary>
    [HarmonyFinalizer]
    public static void Finalizer()
    {
        PendingState = null;
    }

    [HarmonyPrefix]
    public static bool Prefix(string snd, double time, double endTime, float volume, int priority)
    {
        if (!RenderManager.IsCapturingActive || !RenderManager.Instance.Configuration.AudioConfig.RenderAudio)
            return true;
        var mixer = RenderManager.Instance.AudioMixer;
        if (mixer == null) return true;
        mixer.CacheClip(snd);
        var start = time - RenderManager.Instance.dspTimeBase;
        var end = endTime - RenderManager.Instance.dspTimeBase;
        // No source is passed yet because the host creates it later in MakeSource.
        PendingState = mixer.RegisterSoundEvent(null, snd, start, end, volume, 1, RenderManager.Instance.AudioTime);
        return true;
    }
}
