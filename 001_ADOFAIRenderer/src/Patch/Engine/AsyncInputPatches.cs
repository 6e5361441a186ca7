using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Recalculates ADOFAI's async input offset from the current frame tick and the conductor's DSP time
///     while rendering.
/// </summary>
[HarmonyPatch(typeof(AsyncInputUtils), "UpdateOffsetTime")]
public static class AsyncInputPatches
{
    [HarmonyPrefix]
    public static bool Prefix()
    {
        if (!RenderManager.IsActive) return true;
        // dspTime is in seconds and ticks are 100 ns, hence the factor 1e7. For example, 0.5 s
        // becomes 5,000,000 ticks.
        AsyncInputManager.offsetTick = AsyncInputManager.currFrameTick -
                                       (long)(scrConductor.instance.dspTime * 1e7);
        AsyncInputManager.offsetTickUpdated = true;
        // Skips the original so the offset follows the render clock instead of wall-clock input
        // timing.
        return false;
    }
}
