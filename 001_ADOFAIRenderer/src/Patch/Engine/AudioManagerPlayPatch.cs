using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Duplicates every non-scheduled sound effect host play into the offline mixer so it can be
///     rendered into the exported audio track.
/// </summary>
[HarmonyPatch(typeof(AudioManager), "_Play")]
public static class AudioManagerPlayPatch
{
    /// <summary>
    /// Caches the clip before the host plays it. Always returns true, so the host's _Play still
    /// runs.
    /// </summary>
    [HarmonyPrefix]
    public static bool Prefix(string snd, double time, AudioMixerGroup group, float volume, int priority)
    {
        if (RenderManager.IsCapturingActive && RenderManager.Instance.Configuration.AudioConfig.RenderAudio)
            RenderManager.Instance.AudioMixer?.CacheClip(snd);
        return true;
    }

    /// <summary>
    ///     Registers the host-created AudioSource with the offline mixer and queues it for deactivation at the
    ///     end of the frame.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(AudioSource __result, string snd, double time, AudioMixerGroup group, float volume, int priority)
    {
        if (!RenderManager.IsCapturingActive || !RenderManager.Instance.Configuration.AudioConfig.RenderAudio)
            return;
        if (__result == null)
            return;
        // Converts host DSP time to the offline timeline. For example, 105.2 with a dspTimeBase of
        // 100 gives 5.2.
        var start = time - RenderManager.Instance.dspTimeBase;
        var mixer = RenderManager.Instance.AudioMixer;
        if (mixer == null) return;
        // Passes -1 where PlayWithEndTime passes an end time.
        mixer.RegisterSoundEvent(__result, snd, start, -1, volume, 1, RenderManager.Instance.AudioTime);
        // The live Unity instance is switched off at frame end, and the mixer's copy is what gets
        // captured.
        EffectSource.DeactivateAtFrameEnd(__result);
    }
}
