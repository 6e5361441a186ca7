/*
 * Passes each keyboard CheckKeyState result to InputDebounceManager.FilterSyncKeyState, which may
 * overwrite the returned bool by reference.
 */
using AntiChatter.Core;
using HarmonyLib;
using SkyHook;
using UnityEngine;

namespace AntiChatter.Patch;

[HarmonyPatch(typeof(RDInputType_Keyboard), "CheckKeyState")]
internal static class SyncInputPatch
{
    [HarmonyPostfix]
    private static void Postfix(KeyCode key, ButtonState state, ref bool __result)
    {
        InputDebounceManager.FilterSyncKeyState(key, state, ref __result);
    }
}
