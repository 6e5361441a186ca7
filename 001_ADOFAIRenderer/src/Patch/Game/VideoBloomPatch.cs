/*
 * Scales the bloom kernel size by the source texture height during each OnRenderImage call, but
 * only while rendering with the correction enabled. The finalizer then restores the original
 * value, which travels through Harmony's __state, and it runs even if the original method throws.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
///     Scales the effective bloom kernel size by source texture height when high-resolution bloom
///     correction is enabled.
/// </summary>
[HarmonyPatch(typeof(VideoBloom))]
public class VideoBloomPatch
{
    private const float ReferenceHeight = 720f;

    [HarmonyPrefix]
    [HarmonyPatch("OnRenderImage")]
    public static void ScaleKernelSize(VideoBloom __instance, RenderTexture source, out float? __state)
    {
        __state = null;

        if (!source || !RenderManager.IsActive ||
            !RenderManager.Instance.Configuration.AdvancedConfig.HighResBloomCorrection)
            return;
        
        __state = __instance.KernelSize;
        // Example: a 2160-pixel-high source gives 2160 / 720 = 3, so a kernel size of 2 becomes 6.
        __instance.KernelSize *= source.height / ReferenceHeight;
    }

    [HarmonyFinalizer]
    [HarmonyPatch("OnRenderImage")]
    public static void RestoreKernelSize(VideoBloom __instance, float? __state)
    {
        if (__state.HasValue) __instance.KernelSize = __state.Value;
    }
}
