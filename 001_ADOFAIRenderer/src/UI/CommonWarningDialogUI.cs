using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UI;
using ADOFAIRenderer.UI;

using O5Kit.Core;
using O5Kit.Factory;
using O5Kit.Control;
using TMPro;
using System.Collections.Generic;

namespace ADOFAIRenderer.UI
{
	/// <summary>
	/// One GameObject per shown dialog. Clicking any button destroys it, and OnDestroy restores the
	/// input it took away.
	/// </summary>
	internal class CommonWarningDialogUI : MonoBehaviour
	{
		public static CommonWarningDialogUI Instance { get; private set; }

		O5Window _window;

		void Awake()
		{
			// Instance points at the most recently shown dialog; an earlier one stays alive but is
			// no longer referenced.
			Instance = this;
		}

		void OnDestroy()
		{
			_window?.Dispose();
			_window = null;
			// Re-enables only the roots this dialog disabled.
			foreach (var el in _disabledElements)
				if (el != null) el.SetEnabled(true);
			_disabledElements.Clear();

			// Leaves Instance alone if a newer dialog has replaced it.
			if (Instance == this)
				Instance = null;
		}

		public static void ShowDialog(string title, string description, params DialogButton[] buttons)
		{
			// Without buttons the dialog could never close, so nothing is shown.
			if (buttons.Length == 0) return;

			var go = new GameObject("CommonWarningDialogUI");
			// Kept across scene loads so the dialog survives until a button is clicked.
			Object.DontDestroyOnLoad(go);
			go.AddComponent<CommonWarningDialogUI>().Initialize(title, description, buttons);
		}

		private void Initialize(string title, string description, DialogButton[] buttons)
		{
			// GraphicRaycaster needs an EventSystem to deliver clicks. A missing one is created as
			// a child, so it is destroyed with the dialog.
			if (!UnityEngine.EventSystems.EventSystem.current)
			{
				var eventSystemGO = new GameObject("EventSystem");
				eventSystemGO.transform.SetParent(transform);
				eventSystemGO.AddComponent<UnityEngine.EventSystems.EventSystem>();
				eventSystemGO.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
			}

			// Disable other VisualElements so they don't take input while the dialog is up
			foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
			{
				if (doc == null) continue;
				var root = doc.rootVisualElement;
				if (root == null) continue;
				// Roots already disabled are skipped, so OnDestroy never enables something this
				// dialog did not disable.
				if (!root.enabledSelf) continue;
				doc.rootVisualElement.SetEnabled(false);
				_disabledElements.Add(doc.rootVisualElement);
			}

			// Canvas
			gameObject.layer = 5;
			var canvas = gameObject.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// 32766 is one below the maximum sorting order. It draws above the escape countdown
			// (10000) and the debug monitor (9999).
			canvas.sortingOrder = 32766;

			var scaler = gameObject.AddComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			scaler.matchWidthOrHeight = 0.5f;
			gameObject.AddComponent<GraphicRaycaster>();

			var ctx = RendererUIManager.Context;

			// Backdrop dims the ADOFAI menu behind the dialog and
			// absorbs stray clicks so nothing leaks through to the
			// main-menu buttons while the warning is up.
			var backdropGO = new GameObject("Backdrop");
			backdropGO.transform.SetParent(transform, false);
			backdropGO.layer = 5;
			var backdropImg = backdropGO.AddComponent<UnityEngine.UI.Image>();
			backdropImg.color = new Color(0f, 0f, 0f, 0.65f);
			backdropImg.raycastTarget = true;
			var backdropRt = backdropGO.GetComponent<RectTransform>();
			backdropRt.anchorMin = Vector2.zero;
			backdropRt.anchorMax = Vector2.one;
			backdropRt.offsetMin = Vector2.zero;
			backdropRt.offsetMax = Vector2.zero;

			// O5Window so the warning matches every other mod window.
			// Draggable so the player can park the dialog out of the way
			// without dismissing it, and ShowCloseButton gets disabled
			// because the action buttons below already cover the decision.
			_window = O5Window.Create(
				ctx,
				backdropGO.transform,
				new O5WindowOptions
				{
					Id = "RendererMod_WarningDialog",
					Title = title,
					Size = new Vector2(540f, 240f),
					Draggable = true,
					Resizable = false,
					ShowCloseButton = false,
					ShowOutline = true,
					Padding = new RectOffset(16, 16, 16, 16)
				});

			var windowContent = _window.Content;

			// VerticalLayoutGroup on the content splits the window body
			// into two rows: a flexible text block on top and a fixed
			// button row pinned to the bottom. The Text RT stretches to
			// fill the content area above the buttons.
			var contentLayout = windowContent.gameObject.AddComponent<VerticalLayoutGroup>();
			contentLayout.spacing = 16f;
			contentLayout.padding = new RectOffset(16, 16, 12, 12);
			contentLayout.childControlWidth = true;
			contentLayout.childControlHeight = true;
			contentLayout.childForceExpandWidth = true;
			contentLayout.childForceExpandHeight = false;

			var descText = O5Factory.ControlText(ctx, windowContent, 18f, true);
			descText.text = description;
			descText.alignment = TextAlignmentOptions.Center;
			descText.textWrappingMode = TextWrappingModes.Normal;
			descText.lineSpacing = 6f;
			descText.color = new Color(0.88f, 0.88f, 0.88f, 1f);

			var descLayout = descText.gameObject.AddComponent<LayoutElement>();
			descLayout.flexibleWidth = 1f;
			descLayout.flexibleHeight = 1f;

			// Explicit action row with a HorizontalLayoutGroup so the
			// buttons stay pinned to the bottom and distribute evenly
			// across the window width.
			var buttonRowGO = new GameObject("ButtonRow");
			buttonRowGO.transform.SetParent(windowContent, false);
			var buttonRowRT = buttonRowGO.AddComponent<RectTransform>();

			var rowLayout = buttonRowGO.AddComponent<LayoutElement>();
			rowLayout.preferredHeight = 40f;
			rowLayout.flexibleWidth = 1f;

			var hLayout = buttonRowGO.AddComponent<HorizontalLayoutGroup>();
			hLayout.spacing = 10f;
			hLayout.childAlignment = TextAnchor.MiddleCenter;
			hLayout.childControlWidth = true;
			hLayout.childControlHeight = true;
			hLayout.childForceExpandWidth = true;
			hLayout.childForceExpandHeight = true;

			for (int i = 0; i < buttons.Length; i += 1)
			{
				// Copied to a local per iteration so each click handler calls its own button.
				var btnData = buttons[i];
				var btn = O5Factory.Button(ctx, buttonRowRT,
					() =>
					{
						try
						{
							// Exceptions are logged, not rethrown, so the dialog still closes
							// below.
							btnData.OnClick();
						}
						catch (System.Exception exception)
						{
							MelonLoader.Melon<RenderMod>.Logger.Error($"Dialog Button Click Event Error: {exception}");
						}

						// Self close
						Destroy(gameObject);
					},
					btnData.Text,
					$"btn_dialog_{i}",
					40f);

				if (btnData.BackgroundColor.HasValue)
				{
					btn.NormalColor = btnData.BackgroundColor.Value;
					btn.UpdateVisual(false);
				}

				var btnLayout = btn.Rect.gameObject.AddComponent<LayoutElement>();
				btnLayout.flexibleWidth = 1f;
				btnLayout.preferredHeight = 40f;
			}
		}

		private readonly List<VisualElement> _disabledElements = new List<VisualElement>();
	}
}
