/*
 * During a render, player input is replaced: AnyValidInputWasTriggered reports true only when the
 * manager's frameCount and countdown are both zero, and false otherwise.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrPlayerManager))]
public static class scrPlayerManagerPatch
{
	// ReSharper disable once UnusedMember.Local
	[HarmonyPrefix]
	[HarmonyPatch(nameof(scrPlayerManager.AnyValidInputWasTriggered))]
	private static bool IgnoreInput(ref bool __result)
	{
		if (!RenderManager.IsActive) return true;
		__result = RenderManager.Instance &&
		           RenderManager.Instance.frameCount == 0 &&
		           RenderManager.Instance.countdown == 0;
		return false;
	}
}
