/*
 * After the level editor starts, a copy of its exit button is placed next to it, named
 * buttonRender, and its click listeners are replaced by one that calls RenderManager.StartRender.
 */
using ADOFAIRenderer.Core;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ADOFAIRenderer.Patch.Game;

/// <summary>
/// 创建启动按钮
/// </summary>
/// <remarks>
/// 利用移动摄像机的图标
/// </remarks>
[HarmonyPatch(typeof(scnEditor))]
public static class scnEditorPatch
{
	[HarmonyPostfix]
	[HarmonyPatch(nameof(scnEditor.Start))]
	public static void AddButtonRender(scnEditor __instance)
	{
		if (RenderMod.IsFeatureDisabled) return;

		if (!__instance || !__instance.buttonExit)
		{
			Melon<RenderMod>.Logger.Msg("Cannot create render button in scnEditor.");
			return;
		}

		GameObject exitButton = __instance.buttonExit.gameObject;
		Transform parent = exitButton.transform.parent;
		GameObject newButton = Object.Instantiate(exitButton, parent);
		newButton.name = "buttonRender";

		Button button = newButton.GetComponent<Button>();
		// A fresh event drops the exit listeners that were copied along with the button.
		button.onClick = new Button.ButtonClickedEvent();
		button.onClick.AddListener(RenderManager.StartRender);

		Image[] images = newButton.GetComponentsInChildren<Image>();
		// The icon is taken to be the second Image among the button and its children; with fewer
		// than two images, the copied exit icon stays.
		if (images.Length <= 1)
		{
			return;
		}

		Sprite newIconSprite = Resources.Load<Sprite>("LevelEditor/LevelEvents/MoveCamera");
		if (newIconSprite == null)
		{
			return;
		}

		Image iconImage = images[1];
		iconImage.sprite = newIconSprite;
		iconImage.rectTransform.sizeDelta = new Vector2(24, 24);
	}
}
