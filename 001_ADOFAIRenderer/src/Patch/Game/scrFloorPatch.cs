/*
 * Applies floor-related options. Under NonTile, portal particles are not spawned for floors in the
 * level's floor list. Under DisableTileCulling, floors are enabled at Start and OnBecameInvisible
 * is skipped, so they stay enabled off screen.
 */
using HarmonyLib;
using ADOFAIRenderer.Core;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrFloor))]
public class scrFloorPatch
{
	[HarmonyPrefix]
	[HarmonyPatch("SpawnPortalParticles")]
	public static bool SkipPortalSpawn(scrFloor __instance)
	{
		var floors = scrLevelMaker.instance.listFloors;
		// Floors outside scrLevelMaker's list always spawn their particles.
		if (!floors.Contains(__instance)) return true;
		// Spawning proceeds unless the manager exists, is at least Initialized and has NonTile on.
		return !RenderManager.Instance || RenderManager.Instance.stage < RenderStage.Initialized || !RenderManager.Instance.Configuration.AdvancedConfig.NonTile;
	}

	[HarmonyPostfix]
	[HarmonyPatch("Start")]
	public static void ForceEnableOnStart(scrFloor __instance)
	{
		if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.Initialized &&
		    RenderManager.Instance.Configuration.AdvancedConfig.DisableTileCulling)
		{
			__instance.enabled = true;
		}
	}

	/// <summary>
	/// 阻止视场剔除
	/// </summary>
	[HarmonyPrefix]
	[HarmonyPatch(nameof(scrFloor.OnBecameInvisible))]
	public static bool PreventTileCulling(scrFloor __instance)
	{
		if (RenderManager.Instance && RenderManager.Instance.stage >= RenderStage.Initialized &&
		    RenderManager.Instance.Configuration.AdvancedConfig.DisableTileCulling)
		{
			return false;
		}

		return true;
	}
}
