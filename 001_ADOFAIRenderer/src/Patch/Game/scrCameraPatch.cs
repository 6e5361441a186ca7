/*
 * When SetCustomFrameRate is asked to disable custom FPS that is already off, the two fields are
 * set directly and the original is skipped; every other call runs unchanged.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrCamera))]
public class scrCameraPatch
{
	[HarmonyPrefix]
	[HarmonyPatch(nameof(scrCamera.SetCustomFrameRate))]
	private static bool FixCamRT(scrCamera __instance, bool enable, float frame)
	{
		if (enable || __instance.enableCustomFPS != enable) return true;
		__instance.enableCustomFPS = enable;
		__instance.frameRate = frame;
		return false;
	}
}
