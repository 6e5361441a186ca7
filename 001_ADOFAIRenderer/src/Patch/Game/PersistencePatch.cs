/*
 * Adjusts two game settings reads while the renderer is running: the skip-intro getter and the
 * player color lookup.
 */
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Data;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(Persistence))]
public static class PersistencePatch
{
    // As the game start, the skip intro behavior will be reset to default.
    [HarmonyPatch(nameof(Persistence.skipIntroBehavior), MethodType.Getter)]
    [HarmonyPostfix]
    public static void LockSkipIntroBehavior(ref SkipIntroBehavior __result)
    {
        // Normal is forced only before the song has started; once it has started, the stored value
        // passes through.
        if (RenderManager.IsActive)
        {
            if (scrConductor.instance && !scrConductor.instance.hasSongStarted)
                __result = SkipIntroBehavior.Normal;
        }
    }

    [HarmonyPatch(nameof(Persistence.GetPlayerColor))]
    [HarmonyPostfix]
    public static void OverridePlayerColor(bool red, ref PlanetColor __result)
    {
        if (!RenderManager.Instance || RenderManager.Instance.stage == RenderStage.Start) return;
        AdvancedConfig config = RenderManager.Instance.Configuration.AdvancedConfig;
        // A configured fire (red) or ice color replaces the result; if that color is null, the
        // game's own color is kept.
        __result = (red ? config.firePlanetColor : config.icePlanetColor) is { } color ? new PlanetColor(color) : __result;
    }
}
