/*
 * While rendering, a postfix on the debug text's Update rewrites the label every frame. It shows a
 * countdown before capture and, once an end frame is set, the time left in the post-end delay,
 * clamped at zero. It also forces the label visible and resets its color.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
///     Hijacks the game's debug text to display the render status, countdown and progress.
/// </summary>
[HarmonyPatch(typeof(scrShowIfDebug))]
public static class scrShowIfDebugPatch
{
    [HarmonyPostfix]
    [HarmonyPatch("Update")]
    private static void ShowRenderStatus(Text ___txt, Color ___defaultColor)
    {
        if (!RenderManager.IsActive) return;

        ___txt.enabled = true;
        ___txt.text = "Render";

        if (RenderManager.Instance && RenderManager.Instance.countdown > 0)
            ___txt.text = string.Format("Render in {0}s..", RenderManager.Instance.countdown);

        if (RenderManager.Instance && RenderManager.Instance.endFrame != -1)
        {
            var framesPastEnd = RenderManager.Instance.frameCount - RenderManager.Instance.endFrame;
            // Example: at 60 FPS with a 3-second delay and 120 frames past the end, 3 − 120 / 60
            // leaves 1.0 second.
            var secondsRemaining = RenderManager.Instance.Configuration.DelayAfterEnd -
                                   framesPastEnd / RenderManager.Instance.Configuration.RenderFPS;
            if (secondsRemaining < 0) secondsRemaining = 0;

            ___txt.text += string.Format("\nWaiting for {0:F1}s..", secondsRemaining);
        }

        ___txt.color = ___defaultColor;
    }
}
