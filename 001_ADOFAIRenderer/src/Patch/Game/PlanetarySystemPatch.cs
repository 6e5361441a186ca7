/*
 * After PlanetarySystem.Init and after ApplyMultiplanetColors, a configured wind planet color is
 * applied to the green planet's renderer, so it is set again each time the game assigns
 * multiplanet colors.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;
using ADOFAIRenderer.Data;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(PlanetarySystem))]
public static class PlanetarySystemPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlanetarySystem.Init))]
    public static void OnInit(PlanetarySystem __instance)
    {
        ApplyWindPlanetColor(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(PlanetarySystem.ApplyMultiplanetColors))]
    public static void OnApplyMultiplanetColors(PlanetarySystem __instance)
    {
        ApplyWindPlanetColor(__instance);
    }

    private static void ApplyWindPlanetColor(PlanetarySystem planetarySystem)
    {
        // Nothing is changed until the manager has left the Start stage, nor when no wind color is
        // set or the system has no green planet.
        if (RenderManager.Instance == null || RenderManager.Instance.stage == RenderStage.Start) return;

        AdvancedConfig config = RenderManager.Instance.Configuration.AdvancedConfig;
        if (!config.windPlanetColor.HasValue) return;
        if (!planetarySystem.planetGreen) return;

        var planetRenderer = planetarySystem.planetGreen.planetRenderer;
        planetRenderer.SetColor(new PlanetColor(config.windPlanetColor.Value), true);
    }
}
