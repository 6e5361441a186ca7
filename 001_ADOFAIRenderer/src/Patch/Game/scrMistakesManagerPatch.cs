/*
 * While a render is active, scrMistakesManager.SaveCustom is skipped, so playing during the render
 * saves nothing through it.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrMistakesManager))]
public static class scrMistakesManagerPatch
{
    /// <summary>
    /// 阻止渲染时保存DLC
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("SaveCustom")]
    public static bool PreventSaveCustom() => !RenderManager.IsActive;
}
