/*
 * Filters async (SkyHook) keyboard input through InputDebounceManager before the game's controller
 * sees it, and keeps held notes from ending on filtered releases. The UpdateInput prefix pulls the
 * sorted simulation steps and flushes any pending releases that fall due before each step. It
 * queues the first step that still has valid events into keyQueue for the game's own update and
 * passes the later steps to the postfix through __state. The postfix replays those steps one at a
 * time by writing the masks and calling ProcessKeyInputs at each step's tick, then flushes
 * releases up to the current frame tick. The ValidInputWasReleased and UpdateHoldBehavior
 * prefix/postfix pairs snapshot state in __state and then restore hold keys or hold completion.
 */
using System;
using System.Collections.Generic;
using AntiChatter.Config;
using AntiChatter.Core;
using HarmonyLib;
using SkyHook;
using UnityEngine;

namespace AntiChatter.Patch;

[HarmonyPatch]
internal static class AsyncInputPatch
{
    /// <summary>
    /// Accessor for the controller's private frameOnAsyncInputDetected field; both UpdateInput
    /// patches write Time.frameCount to it when any step triggered input.
    /// </summary>
    private static readonly AccessTools.FieldRef<scrController, int> FrameOnAsyncInputDetectedRef =
        AccessTools.FieldRefAccess<scrController, int>("frameOnAsyncInputDetected");

    /// <summary>
    /// Bound once to the private ProcessKeyInputs(long); it stays null if that method is not found,
    /// and then flushing and postfix replay are both skipped.
    /// </summary>
    private static readonly Action<scrController, long>? ProcessKeyInputsDelegate =
        AccessTools.Method(typeof(scrController), "ProcessKeyInputs", parameters: new[] { typeof(long) }) is { } processKeyInputsInfo
            ? (Action<scrController, long>)Delegate.CreateDelegate(typeof(Action<scrController, long>), processKeyInputsInfo)
            : null;

    /// <summary>
    /// Both UpdateInput patches return early unless at least one of the three async keyboards
    /// exists and is active.
    /// </summary>
    private static bool IsAnyAsyncKeyboardActive()
    {
        return (RDInput.asyncKeyboard != null && RDInput.asyncKeyboard.isActive) ||
               (RDInput.asyncKeyboardLeft != null && RDInput.asyncKeyboardLeft.isActive) ||
               (RDInput.asyncKeyboardRight != null && RDInput.asyncKeyboardRight.isActive);
    }

    /// <summary>
    /// A press is added to the held and down masks only if the key is not already held, so a
    /// repeated press adds no second down edge. A release is removed from the held masks and added
    /// to the up masks every time.
    /// </summary>
    private static void ApplyEventsToAsyncMasks(List<SkyHookEvent> events)
    {
        for (var i = 0; i < events.Count; i++)
        {
            var evt = events[i];
            // A key's identity is its Key and Label pair, so the same key with another label
            // counts as a separate key.
            var keyCode = new AsyncKeyCode(evt.Key, evt.Label);

            if (evt.Type == SkyHook.EventType.KeyPressed)
            {
                if (!AsyncInputManager.keyMask.Contains(keyCode))
                {
                    AsyncInputManager.keyMask.Add(keyCode);
                    AsyncInputManager.keyDownMask.Add(keyCode);
                    AsyncInputManager.frameDependentKeyMask.Add(keyCode);
                    AsyncInputManager.frameDependentKeyDownMask.Add(keyCode);
                }
            }
            else if (evt.Type == SkyHook.EventType.KeyReleased)
            {
                AsyncInputManager.keyMask.Remove(keyCode);
                AsyncInputManager.keyUpMask.Add(keyCode);
                AsyncInputManager.frameDependentKeyMask.Remove(keyCode);
                AsyncInputManager.frameDependentKeyUpMask.Add(keyCode);
            }
        }
    }

    /// <summary>
    /// Finds the earliest pending release whose bounce window has ended by
    /// <paramref name="upToTick"/>, processes it at the tick where that window ends, and repeats
    /// (at most eight times) while further pending releases are due within the current simulation
    /// window. This preserves correct ordering between multiple overlapping pending releases and
    /// the incoming async input events.
    /// </summary>
    private static void FlushExpiredPendingReleasesUpTo(scrController controller, long upToTick)
    {
        // Without the delegate nothing is processed, and pending releases stay where they are.
        if (ProcessKeyInputsDelegate == null) return;

        // At most eight releases are handled per call; any further due releases are left for a
        // later call.
        const int safetyLimit = 8;
        for (var i = 0; i < safetyLimit; i++)
        {
            if (!InputDebounceManager.TryGetEarliestExpiredPendingReleaseTick(upToTick, out var expiredTick))
                break;

            // Clearing the edge masks stops the previous step's down and up edges from being
            // processed again at the release tick.
            AsyncInputManager.keyDownMask.Clear();
            AsyncInputManager.keyUpMask.Clear();
            ProcessKeyInputsDelegate(controller, expiredTick);
            InputDebounceManager.RestoreReconnectedAsyncHoldKeys();
        }
    }

    [HarmonyPatch(typeof(scrController), nameof(scrController.UpdateInput))]
    [HarmonyPrefix]
    private static void UpdateInputPrefix(scrController __instance, out (bool AnyAsyncInputTriggered, List<List<SkyHookEvent>>? DeferredSimulationSteps) __state)
    {
        // The default (false, null) is what the postfix receives on every early return, so it has
        // no steps to replay.
        __state = (false, null);
        if (!IsAnyAsyncKeyboardActive()) return;

        if (!Application.isFocused)
        {
            // Clearing keys also triggers ClearKeysPostfix, which resets the debounce state.
            AsyncInputManager.ClearKeys();
            return;
        }

        if (!InputDebounceManager.ExtractSortedSimulationSteps(out var steps) || steps == null || steps.Count == 0) return;

        var anyAsyncInputTriggered = false;
        var queuedIndex = -1;

        // Steps are walked in tick order, and releases due before each step are flushed first.
        // Earlier steps that filter down to nothing are consumed here and keep only their
        // triggered flag. Example: for steps A, B and C where A yields no valid events and B does,
        // A is dropped, B is queued and C goes to the postfix.
        for (var stepIdx = 0; stepIdx < steps.Count; stepIdx++)
        {
            var step = steps[stepIdx];
            // A step's tick is taken from its first event.
            var stepTick = step[0].GetTimeInTicks();

            FlushExpiredPendingReleasesUpTo(__instance, stepTick);

            InputDebounceManager.FilterAsyncSimulationStep(step, out var validEvents, out var anyTriggered);
            if (anyTriggered)
                anyAsyncInputTriggered = true;

            if (validEvents.Count > 0)
            {
                for (var i = 0; i < validEvents.Count; i++)
                    AsyncInputManager.keyQueue.Enqueue(validEvents[i]);

                queuedIndex = stepIdx;
                break; // Remaining steps will be applied in the postfix loop
            }
        }

        // This stays null when no step had valid events or the queued step was the last one.
        List<List<SkyHookEvent>>? remainingSteps = null;
        if (queuedIndex >= 0 && queuedIndex + 1 < steps.Count)
        {
            remainingSteps = new List<List<SkyHookEvent>>(steps.Count - (queuedIndex + 1));
            for (var i = queuedIndex + 1; i < steps.Count; i++)
                remainingSteps.Add(steps[i]);
        }

        if (anyAsyncInputTriggered && AsyncInputManager.isActive)
            FrameOnAsyncInputDetectedRef(__instance) = Time.frameCount;

        __state = (anyAsyncInputTriggered, remainingSteps);
    }

    [HarmonyPatch(typeof(scrController), nameof(scrController.UpdateInput))]
    [HarmonyPostfix]
    private static void UpdateInputPostfix(scrController __instance, (bool AnyAsyncInputTriggered, List<List<SkyHookEvent>>? DeferredSimulationSteps) __state)
    {
        // If AsyncInputManager is inactive, the steps deferred by the prefix are discarded.
        if (!AsyncInputManager.isActive || !IsAnyAsyncKeyboardActive()) return;

        var anyAsyncInputTriggered = __state.AnyAsyncInputTriggered;

        // This runs after the original UpdateInput has consumed the queued step, and before the
        // deferred steps are replayed.
        InputDebounceManager.RestoreReconnectedAsyncHoldKeys();

        if (__state.DeferredSimulationSteps != null && ProcessKeyInputsDelegate != null)
        {
            for (var i = 0; i < __state.DeferredSimulationSteps.Count; i++)
            {
                var step = __state.DeferredSimulationSteps[i];
                var stepTick = step[0].GetTimeInTicks();

                // Process any pending releases that fall before this step
                FlushExpiredPendingReleasesUpTo(__instance, stepTick);

                // Filter this step against the now-updated pending releases
                InputDebounceManager.FilterAsyncSimulationStep(step, out var validEvents, out var anyTriggered);
                if (anyTriggered)
                    anyAsyncInputTriggered = true;

                if (validEvents.Count > 0)
                {
                    // Each replayed step reports only its own edges: the masks are cleared, set
                    // from this step's events, and then processed at its tick.
                    AsyncInputManager.keyDownMask.Clear();
                    AsyncInputManager.keyUpMask.Clear();
                    ApplyEventsToAsyncMasks(validEvents);
                    ProcessKeyInputsDelegate(__instance, stepTick);
                }

                InputDebounceManager.RestoreReconnectedAsyncHoldKeys();
            }
        }

        // Process any remaining pending releases up to the current tick
        FlushExpiredPendingReleasesUpTo(__instance, AsyncInputManager.currFrameTick);

        // This covers triggers found in the prefix as well as in the replayed steps.
        if (anyAsyncInputTriggered)
            FrameOnAsyncInputDetectedRef(__instance) = Time.frameCount;
    }

    [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.Simulated_PlayerControl_Update))]
    [HarmonyPrefix]
    private static void SimulatedPlayerControlUpdatePrefix(long? targetTick)
    {
        // The tick is targetTick when given, otherwise the current frame tick while async input is
        // active, otherwise 0.
        InputDebounceManager.CurrentAsyncSimulationTick = targetTick ?? (AsyncInputManager.isActive ? AsyncInputManager.currFrameTick : 0);
    }

    [HarmonyPatch(typeof(AsyncInputManager), nameof(AsyncInputManager.ClearKeys))]
    [HarmonyPostfix]
    private static void ClearKeysPostfix()
    {
        InputDebounceManager.ClearAsyncState();
    }

    [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.ValidInputWasReleased))]
    [HarmonyPrefix]
    private static void ValidInputWasReleasedPrefix(scrPlayer __instance, out (List<AnyKeyCode> HoldKeys, bool PlayerInRange)? __state)
    {
        __state = null;
        // The stale cleanup runs on every call, even when protection is disabled.
        InputDebounceManager.CleanupStaleEarlyReleases(__instance);

        if (!AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection) return;

        if (AsyncInputManager.isActive)
            InputDebounceManager.RestoreReconnectedAsyncHoldKeys();

        if (__instance.holdKeys == null || __instance.holdKeys.Count == 0) return;

        var playerInRange = InputDebounceManager.IsPlayerInProtectedHoldBody(__instance);
        var hasPendingEarlyRelease = InputDebounceManager.HasPendingEarlyHoldRelease(__instance);
        if (!playerInRange && !hasPendingEarlyRelease) return;

        // The copy of holdKeys lets the postfix find which keys the original method removed; it is
        // taken only when the player is in a protected hold body or an early release is pending.
        __state = (new List<AnyKeyCode>(__instance.holdKeys), playerInRange);
    }

    [HarmonyPatch(typeof(scrPlayer), nameof(scrPlayer.ValidInputWasReleased))]
    [HarmonyPostfix]
    private static void ValidInputWasReleasedPostfix(scrPlayer __instance, (List<AnyKeyCode> HoldKeys, bool PlayerInRange)? __state, ref bool __result)
    {
        // Nothing changes unless the original method reported a release.
        if (__state == null || __instance.holdKeys == null || !__result) return;
        var (heldKeys, playerInRange) = __state.Value;
        if (heldKeys.Count == 0) return;

        // All keys checked in this call share one timestamp.
        var ticks = InputDebounceManager.GetStopwatchTicks();

        var anyKeyReleased = false;

        for (var i = 0; i < heldKeys.Count; i++)
        {
            var key = heldKeys[i];
            // Only keys the original method removed, with a non-null value, are checked. A true
            // result from HandleHoldKeyReleaseCheck puts the key back, and false counts it as a
            // release.
            if (key.value != null && !__instance.holdKeys.Contains(key))
            {
                if (InputDebounceManager.HandleHoldKeyReleaseCheck(__instance, key, playerInRange, ticks))
                {
                    __instance.holdKeys.Add(key);
                }
                else
                {
                    anyKeyReleased = true;
                }
            }
        }

        // Example: while holding A and B, both are removed and only A is restored, so the result
        // is true. If both are restored the result becomes false and the release is hidden.
        __result = anyKeyReleased;
    }

    [HarmonyPatch(typeof(scrPlayer), "UpdateHoldBehavior")]
    [HarmonyPrefix]
    private static void UpdateHoldBehaviorPrefix(scrPlayer __instance, out (scrFloor Floor, float OriginalCompletion)? __state)
    {
        __state = null;
        // Completion is only ever lowered. Example: completion 0.8 with rewindFraction 0.5 gives
        // 0.5 during UpdateHoldBehavior, and 0.8 is saved for the postfix.
        if (InputDebounceManager.TryConsumeConfirmedEarlyRelease(__instance, out var rewindFraction) && __instance.currFloor != null)
        {
            var floor = __instance.currFloor;
            if (floor.holdCompletion > rewindFraction)
            {
                __state = (floor, floor.holdCompletion);
                floor.holdCompletion = rewindFraction;
            }
        }
    }

    [HarmonyPatch(typeof(scrPlayer), "UpdateHoldBehavior")]
    [HarmonyPostfix]
    private static void UpdateHoldBehaviorPostfix((scrFloor Floor, float OriginalCompletion)? __state)
    {
        if (__state is not { } state)
        {
            return;
        }

        var (floor, originalCompletion) = state;
        // The saved value is restored only if completion ended between 0 (exclusive) and the saved
        // value. Example: saved 0.8 and left at 0.55 restores 0.8, but a result of 0 stays 0.
        if (floor != null && floor.holdCompletion > 0f && floor.holdCompletion < originalCompletion)
        {
            floor.holdCompletion = originalCompletion;
        }
    }
}
