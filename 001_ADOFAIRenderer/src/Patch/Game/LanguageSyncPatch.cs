/*
 * Keeps the mod's LocalizationManager language in step with the game's RDString. After
 * ChangeLanguage it takes the passed language, and after Setup it reads RDString.language,
 * notifying listeners both times.
 */
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
/// Syncs ADOFAIRenderer localization with RDString.language.
/// </summary>
[HarmonyPatch(typeof(RDString))]
internal static class LanguageSyncPatch
{
	[HarmonyPatch("ChangeLanguage")]
	[HarmonyPostfix]
	public static void OnChangeLanguage(SystemLanguage language)
	{
		Localization.LocalizationManager.SetLanguage(language, notify: true);
	}

	[HarmonyPatch("Setup")]
	[HarmonyPostfix]
	public static void OnSetup()
	{
		Localization.LocalizationManager.SetLanguage(RDString.language, notify: true);
	}
}
