/*
 * While a render is active, DetailedResults.Show is skipped and the panel's component and
 * GameObject are turned off, so no results screen appears.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(DetailedResults))]
public static class DetailedResultsPatch
{
	[HarmonyPrefix]
	[HarmonyPatch(nameof(DetailedResults.Show))]
	public static bool PreventShow(DetailedResults __instance)
	{
		if (!RenderManager.IsActive) return true;

		if (__instance)
		{
			__instance.enabled = false;
			if (__instance.gameObject)
			{
				__instance.gameObject.SetActive(false);
			}
		}

		return false;
	}
}
