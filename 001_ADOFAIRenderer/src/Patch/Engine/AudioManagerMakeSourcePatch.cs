using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Binds host-created AudioSource objects to offline sound placeholders after the game schedules them.
/// </summary>
[HarmonyPatch(typeof(AudioManager), "MakeSource")]
public static class AudioManagerMakeSourcePatch
{
    [HarmonyPostfix]
    public static void Postfix(AudioSource __result)
    {
        var state = PlayWithEndTimePatch.PendingState;
        // MakeSource calls made outside PlayWithEndTime find no pending state and pass through
        // unchanged.
        if (state == null || !__result) return;
        // Cleared at once, so only the first source created during that PlayWithEndTime is bound.
        PlayWithEndTimePatch.PendingState = null;
        var mixer = RenderManager.Instance.AudioMixer;
        if (mixer == null) return;
        mixer.MapSource(__result, state);
        EffectSource.DeactivateAtFrameEnd(__result);
    }
}
