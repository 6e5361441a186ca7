/*
 * While rendering with the FixCustomFrameRate option on, calls to
 * scrCamera.UpdateCustomFrameRateScreen are skipped and the camera that made the last call is
 * stored. A runner component, added to each camera at Start, replays that one stored call from
 * LateUpdate. A flag marks the replay so the prefix lets it run instead of deferring it again.
 */
using System;
using ADOFAIRenderer.Core;
using HarmonyLib;
using Unity;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

[HarmonyPatch]
public static class CustomFrameRateDeferPatch
{
    private static readonly Action<scrCamera> UpdateCustomFrameRateScreenInvoker =
        AccessTools.MethodDelegate<Action<scrCamera>>(
            AccessTools.Method(typeof(scrCamera), "UpdateCustomFrameRateScreen"));

    private static bool _isExecutingDeferred;
    private static scrCamera _pendingCamera;

    public static bool IsEnabled => RenderManager.IsActive && RenderManager.Instance.Configuration.AdvancedConfig.FixCustomFrameRate;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(scrCamera), "UpdateCustomFrameRateScreen")]
    static bool DeferManualRender(scrCamera __instance)
    {
        if (!IsEnabled)
            return true;

        if (_isExecutingDeferred)
            return true;

        // Only one camera is held, so several calls in one frame leave just the last camera to be
        // replayed.
        _pendingCamera = __instance;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(scrCamera), "Start")]
    static void AttachRunner(scrCamera __instance)
    {
        if (!(__instance)) return;

        if (!__instance.gameObject.GetComponent<CustomFrameRateDeferredRunner>())
            __instance.gameObject.AddComponent<CustomFrameRateDeferredRunner>();
    }

    internal static void ExecuteDeferredRender()
    {
        if (_pendingCamera == null)
            return;

        var camera = _pendingCamera;
        // The field is cleared before invoking, so each runner after the first in a frame finds
        // nothing and returns.
        _pendingCamera = null;

        if (!(camera))
            return;

        _isExecutingDeferred = true;
        try
        {
            UpdateCustomFrameRateScreenInvoker?.Invoke(camera);
        }
        finally
        {
            _isExecutingDeferred = false;
        }
    }
}

[DefaultExecutionOrder(int.MaxValue - 1)]
internal class CustomFrameRateDeferredRunner : MonoBehaviour
{
    void LateUpdate()
    {
        CustomFrameRateDeferPatch.ExecuteDeferredRender();
    }
}
