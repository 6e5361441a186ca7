/*
 * Once the render manager is at least Initialized, every particle system under a portal particles
 * object, inactive ones included, is switched to scaled time when it starts, so it follows the
 * game's time scale rather than real time.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrPortalParticles))]
public static class scrPortalParticlesPatch
{
    // ReSharper disable once UnusedMember.Global
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    public static void ForceScaledTime(scrPortalParticles __instance)
    {
        if (!RenderManager.Instance || RenderManager.Instance.stage < RenderStage.Initialized) return;

        if (__instance == null) return;
        foreach (var ps in __instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (ps == null) continue;
            var main = ps.main;
            main.useUnscaledTime = false;
        }
    }
}
