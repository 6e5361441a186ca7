/*
 * When the HidePlanetOrbit option is on and the render manager has reached at least Initialized,
 * the planet's orbit ring renderer is switched off after both Revive and Destroy, so those calls
 * cannot leave the ring showing.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(PlanetRenderer))]
public static class PlanetRendererPatch
{
	[HarmonyPostfix]
	[HarmonyPatch(nameof(PlanetRenderer.Revive))]
	public static void OnRevive(PlanetRenderer __instance)
	{
		if (RenderManager.Instance &&
		    RenderManager.Instance.stage >= RenderStage.Initialized &&
		    RenderManager.Instance.Configuration.AdvancedConfig.HidePlanetOrbit &&
		    __instance.ring)
		{
			__instance.ring.enabled = false;
		}
	}

	[HarmonyPostfix]
	[HarmonyPatch(nameof(PlanetRenderer.Destroy))]
	public static void OnDestroy(PlanetRenderer __instance)
	{
		if (RenderManager.Instance &&
		    RenderManager.Instance.stage >= RenderStage.Initialized &&
		    RenderManager.Instance.Configuration.AdvancedConfig.HidePlanetOrbit &&
		    __instance.ring)
		{
			__instance.ring.enabled = false;
		}
	}
}
