/*
 * Keeps LocalizationManager on the game's language after a language change and after setup;
 * without force, repeating the same language raises no change event.
 */
using HarmonyLib;
using UnityEngine;
using AntiChatter.Localization;

namespace AntiChatter.Patch;

[HarmonyPatch(typeof(RDString))]
internal static class LanguageSyncPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(RDString.ChangeLanguage), new[] { typeof(SystemLanguage) })]
    private static void ChangeLanguagePostfix(SystemLanguage language)
    {
        LocalizationManager.SetLanguage(language, force: false);
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(RDString.Setup), new System.Type[] { })]
    private static void SetupPostfix()
    {
        LocalizationManager.SetLanguage(RDString.language, force: false);
    }
}
