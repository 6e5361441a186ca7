/*
 * With HidePlanetOrbit on and the manager at least Initialized, scrRing's Update and Switch are
 * both skipped and the ring's line is disabled instead, so neither call can show the orbit line
 * again.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrRing))]
public static class scrRingPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(scrRing.Update))]
    public static bool OnUpdate(scrRing __instance)
    {
        if (RenderManager.Instance &&
            RenderManager.Instance.stage >= RenderStage.Initialized &&
            RenderManager.Instance.Configuration.AdvancedConfig.HidePlanetOrbit)
        {
            // Checking enabled first avoids setting the property again on each Update call.
            if (__instance.line && __instance.line.enabled)
            {
                __instance.line.enabled = false;
            }

            // Returning false also skips whatever else the original Update would do with the ring.
            return false;
        }

        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(scrRing.Switch))]
    public static bool OnSwitch(scrRing __instance)
    {
        if (RenderManager.Instance &&
            RenderManager.Instance.stage >= RenderStage.Initialized &&
            RenderManager.Instance.Configuration.AdvancedConfig.HidePlanetOrbit)
        {
            if (__instance.line && __instance.line.enabled)
            {
                __instance.line.enabled = false;
            }

            return false;
        }

        return true;
    }
}
