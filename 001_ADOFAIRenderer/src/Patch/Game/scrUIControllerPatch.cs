using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
///     Prevents the game from automatically activating the endscreen lanterns during render.
/// </summary>
[HarmonyPatch(typeof(scrUIController))]
public class scrUIControllerPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("ShowEndscreenLanterns")]
    public static void PreventEndscreenLanternsPostfix(scrUIController __instance)
    {
        // Hides the lanterns right after the game shows them, so they never stay visible in a
        // rendered frame.
        if (RenderManager.IsActive && __instance != null) __instance.HideEndscreenLanterns();
    }
}
