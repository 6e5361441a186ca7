/*
 * While a render is active, this blocks pausing, portal travel, both fail actions and player death
 * in scrController. After the player lands on the end portal, it clears and hides the
 * congratulation texts and the detailed results panel. Each prefix returns the inverse of
 * RenderManager.IsActive, so outside a render the game behaves as normal.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrController))]
public static class scrControllerPatch
{
    /// <summary>
    /// 阻止渲染时暂停游戏
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(nameof(scrController.TogglePauseGame))]
    public static bool PreventPause() => !RenderManager.IsActive;

    /// <summary>
    /// 阻止渲染时传送
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("PortalTravelAction")]
    public static bool PreventPortalTravel() => !RenderManager.IsActive;

    /// <summary>
    /// 阻止渲染时死
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("FailAction")]
    public static bool PreventFailAction() => !RenderManager.IsActive;

    /// <summary>
    /// 阻止渲染时死
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("Fail2Action")]
    public static bool PreventFail2Action() => !RenderManager.IsActive;

    /// <summary>
    /// 阻止渲染时死
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch("OnPlayerDied")]
    public static bool PreventPlayerDied() => !RenderManager.IsActive;

    /// <summary>
    /// 阻止显示通关文本和结算面板
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("OnLandOnPortal")]
    public static void PreventWinTextsPostfix(scrController __instance)
    {
        // This runs after the original, so it undoes whatever texts and panel OnLandOnPortal has
        // just shown.
        if (!RenderManager.IsActive || __instance == null)
        {
            return;
        }

        // Each text is emptied as well as deactivated, so it stays blank if something reactivates
        // the object.
        if (__instance.txtCongrats)
        {
            __instance.txtCongrats.text = string.Empty;
            __instance.txtCongrats.gameObject.SetActive(false);
        }

        if (__instance.txtAprilCongrats)
        {
            __instance.txtAprilCongrats.text = string.Empty;
            __instance.txtAprilCongrats.gameObject.SetActive(false);
        }

        if (__instance.txtAllStrictClear)
        {
            __instance.txtAllStrictClear.text = string.Empty;
            __instance.txtAllStrictClear.gameObject.SetActive(false);
        }

        // The component is disabled first, then its GameObject, in the same way as in
        // DetailedResultsPatch.
        if (__instance.detailedResults)
        {
            __instance.detailedResults.enabled = false;
            if (__instance.detailedResults.gameObject != null)
            {
                __instance.detailedResults.gameObject.SetActive(false);
            }
        }
    }
}
