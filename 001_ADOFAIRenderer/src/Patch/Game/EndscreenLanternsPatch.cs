/*
 * While a render is active, the end-screen lantern Show is replaced by a call to Hide with a
 * result of 0. Every Hide first kills the lantern and chain tween sequences, which are found by
 * field name through reflection.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(EndscreenLanterns))]
public static class EndscreenLanternsPatch
{
	[HarmonyPrefix]
	[HarmonyPatch(nameof(EndscreenLanterns.Show))]
	public static bool ForceHide(EndscreenLanterns __instance, ref int __result)
	{
		if (!RenderManager.IsActive) return true;

		if (__instance != null)
		{
			__instance.Hide();
		}

		__result = 0;
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(nameof(EndscreenLanterns.Hide))]
	public static void PrefixHide(EndscreenLanterns __instance)
	{
		if (__instance == null) return;
		if (!RenderManager.IsActive) return;

		var traverse = Traverse.Create(__instance);

		// Kill lantern tweens.
		if (traverse.Field("lampSequences").GetValue() is System.Array lampSequences)
		{
			for (int i = 0; i < lampSequences.Length; i++)
			{
				var seq = lampSequences.GetValue(i);
				// Kill(false) is looked up by reflection and any exception it throws is swallowed,
				// so one failing sequence does not stop the rest; each slot is then cleared.
				try { seq.GetType().GetMethod("Kill", new[] { typeof(bool) })?.Invoke(seq, new object[] { false }); } catch { }
				lampSequences.SetValue(null, i);
			}
		}

		// Kill chain tween.
		var chainField = traverse.Field("chainSequence");
		var chain = chainField.GetValue();
		if (chain != null)
		{
			try { chain.GetType().GetMethod("Kill", new[] { typeof(bool) })?.Invoke(chain, new object[] { false }); } catch { }
			chainField.SetValue(null);
		}
	}
}
