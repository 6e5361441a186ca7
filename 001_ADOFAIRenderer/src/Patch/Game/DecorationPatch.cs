using ADOFAIRenderer.Core;
using HarmonyLib;
using UnityEngine;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
/// Hides decorations that show the manager's default or not-found sprite. This applies only once
/// rendering is initialized and HideFailedDecorations is on.
/// </summary>
public static class DecorationPatch
{
	public static bool IsEnabled => RenderManager.Instance &&
	                                RenderManager.Instance.stage >= RenderStage.Initialized &&
	                                RenderManager.Instance.Configuration.AdvancedConfig.HideFailedDecorations;

	/// <summary>
	/// Returns false for a missing sprite or when no manager exists. It falls back to the global
	/// manager instance.
	/// </summary>
	public static bool IsPlaceholderSprite(Sprite sprite, scrDecorationManager manager = null)
	{
		if (!sprite) return false;
		manager ??= scrDecorationManager.instance;
		if (!manager) return false;

		return sprite == manager.defaultSprite ||
		       (manager.notFoundSprite && sprite == manager.notFoundSprite);
	}

	/// <summary>
	/// Hide placeholder and no-resource loading images.
	/// </summary>
	/// <remarks>
	/// Should be executed after decorations are loaded.
	/// </remarks>
	public static void ProcessDecorations()
	{
		if (!IsEnabled) return;

		var manager = scrDecorationManager.instance;
		if (!manager || manager.allDecorations == null) return;

		foreach (var decoration in manager.allDecorations)
		{
			// Only visual decorations with a sprite renderer have a sprite to check.
			if (decoration is not scrVisualDecoration visualDeco || !visualDeco.spriteRenderer)
				continue;

			if (IsPlaceholderSprite(visualDeco.spriteRenderer.sprite, manager))
				visualDeco.SetSprite(null);
		}
	}

	/// <summary>
	/// Clear placeholder and no-resource loading images when scrVisualDecoration.SetSprite is called.
	/// </summary>
	[HarmonyPatch(typeof(scrVisualDecoration), nameof(scrVisualDecoration.SetSprite), [typeof(Sprite)])]
	public static class VisualDecorationSetSpritePatch
	{
		[HarmonyPrefix]
		public static void Prefix(scrVisualDecoration __instance, ref Sprite sprite)
		{
			// A null sprite is passed through unchanged.
			if (!IsEnabled || !sprite) return;

			// Rewrites the argument so the original SetSprite receives null. This also covers
			// sprites set after ProcessDecorations has run.
			if (IsPlaceholderSprite(sprite, __instance.manager))
				sprite = null;
		}
	}

	/// <summary>
	/// Suppress the empty decorations notice while failed decorations are hidden.
	/// </summary>
	[HarmonyPatch(typeof(scrDecorationManager), nameof(scrDecorationManager.ShowEmptyDecorations))]
	public static class ShowEmptyDecorationsPatch
	{
		[HarmonyPrefix]
		public static bool Prefix(bool show)
		{
			// Only show calls are skipped; hide calls still run.
			if (show && IsEnabled) return false;
			return true;
		}
	}
}
