/*
 * When the manager's skipPressToStart flag is set, the next ShowText is skipped and the difficulty
 * container is shown in its place. The flag is cleared, so only one call is skipped.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch(typeof(scrPressToStart))]
public class scrPressToStartPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(scrPressToStart.ShowText))]
    private static bool PreventShowText()
    {
        if (!RenderManager.Instance || !RenderManager.Instance.skipPressToStart) return true;
        RenderManager.Instance.skipPressToStart = false;
        if (scrUIController.instance)
        {
            scrUIController.instance.ShowDifficultyContainer(DifficultyUIMode.VisibleIfNormal);
        }

        return false;
    }
}
