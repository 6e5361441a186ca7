/*
 * ShowHitText runs as usual outside a render; during a render it runs only when ShowJudgementText
 * is true, and a missing configuration counts as false.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrHitTextManager), nameof(scrHitTextManager.ShowHitText))]
public class scrHitTextManagerPatch
{
	// ReSharper disable once UnusedMember.Global
	public static bool Prefix() => RenderManager.IsActive
		? RenderManager.Instance?.Configuration?.ShowJudgementText is true
		: true;
}
