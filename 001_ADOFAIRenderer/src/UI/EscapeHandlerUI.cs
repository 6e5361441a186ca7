/*
 * Shows a hold-to-cancel countdown while a render is running and calls
 * RenderManager.Instance.CancelRender after Escape has been held for three seconds. Start builds a
 * hidden, centered panel. Each Update first destroys the whole object once no render at or past
 * the OnScene stage remains. It then drives the panel from _escapeStopwatch, whose null value
 * means no hold is in progress.
 */
using ADOFAIRenderer.Core;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ADOFAIRenderer.UI
{
	internal class EscapeHandlerUI : MonoBehaviour
	{
		/// <summary>
		/// These fields are assigned in Start, which Unity runs before the first Update that reads
		/// them.
		/// </summary>
		private GameObject _containerObj = null!;
		private TextMeshProUGUI _textComponent = null!;
		private System.Diagnostics.Stopwatch? _escapeStopwatch;

		void Start()
		{
			gameObject.layer = 5;
			var canvas = gameObject.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// This is one above the debug monitor's 9999, so the countdown draws over the monitor.
			canvas.sortingOrder = 10000;

			var scaler = gameObject.AddComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			scaler.matchWidthOrHeight = 0.5f;

			gameObject.AddComponent<GraphicRaycaster>();

			// Main container panel
			_containerObj = new GameObject("EscapeContainer");
			_containerObj.transform.SetParent(transform, false);
			_containerObj.layer = 5;

			var img = _containerObj.AddComponent<UnityEngine.UI.Image>();
			img.color = new Color(0.05f, 0.05f, 0.07f, 0.85f);

			var rt = _containerObj.GetComponent<RectTransform>();
			rt.anchorMin = new Vector2(0.5f, 0.5f);
			rt.anchorMax = new Vector2(0.5f, 0.5f);
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.anchoredPosition = Vector2.zero;
			rt.sizeDelta = new Vector2(460f, 160f);

			// Text element
			var textGO = new GameObject("EscapeText");
			textGO.transform.SetParent(_containerObj.transform, false);
			textGO.layer = 5;

			_textComponent = textGO.AddComponent<TextMeshProUGUI>();
			_textComponent.alignment = TextAlignmentOptions.Center;
			_textComponent.fontSize = 60;
			_textComponent.textWrappingMode = TextWrappingModes.NoWrap;
			_textComponent.richText = true;

			// The game's TextMeshPro font is used when it is loaded; otherwise the component keeps
			// its default font.
			if (RDString.fontData.fontTMP != null)
			{
				_textComponent.font = RDString.fontData.fontTMP;
			}

			var textRt = textGO.GetComponent<RectTransform>();
			textRt.anchorMin = Vector2.zero;
			textRt.anchorMax = Vector2.one;
			textRt.offsetMin = new Vector2(10, 10);
			textRt.offsetMax = new Vector2(-10, -10);

			// The panel stays hidden until Escape is held.
			_containerObj.SetActive(false);
		}

		void Update()
		{
			// Removes itself once rendering stops, so the countdown only exists while a render
			// runs, from the loaded game scene's countdown on.
			if (!RenderManager.Instance || RenderManager.Instance.stage < RenderStage.OnScene)
			{
				Destroy(gameObject);
				return;
			}

			if (Input.GetKey(KeyCode.Escape))
			{
				// The first held frame starts the clock and shows the panel, and later held frames
				// reuse the same stopwatch.
				if (_escapeStopwatch == null)
				{
					_escapeStopwatch = new System.Diagnostics.Stopwatch();
					_escapeStopwatch.Start();
					_containerObj.SetActive(true);
				}

				float elapsed = (float)_escapeStopwatch.Elapsed.TotalSeconds;
				// For example, after 1.2 s of holding, remaining is 1.8 (shown as "1.8s") and the
				// scale is 1 + 0.4 × 0.15 = 1.06.
				float remaining = Mathf.Max(0f, 3f - elapsed);

				_textComponent.text = $"<color=#FF5252>Cancelling in {remaining:F1}s..</color>\n" +
									  $"<size=40><color=#DDDDDD>Hold Esc to cancel render</color></size>";

				// Grows from 1.0 to 1.15 over the 3-second hold
				float scale = 1f + (elapsed / 3f) * 0.15f;
				_containerObj.transform.localScale = new Vector3(scale, scale, 1f);

				// This resets to the idle state before cancelling. If Escape is still held on the
				// next frame and the stage has not dropped below OnScene, a new three-second
				// countdown starts.
				if (elapsed >= 3f)
				{
					_escapeStopwatch.Stop();
					_escapeStopwatch = null;
					_containerObj.transform.localScale = Vector3.one;
					_containerObj.SetActive(false);

					if (RenderManager.Instance)
					{
						RenderManager.Instance.CancelRender();
					}
				}
			}
			else
			{
				// Releasing early discards the elapsed time, so the next hold counts down from 3.0
				// again.
				if (_escapeStopwatch != null)
				{
					_escapeStopwatch.Stop();
					_escapeStopwatch = null;
					_containerObj.transform.localScale = Vector3.one;
					_containerObj.SetActive(false);
				}
			}
		}

		void OnDestroy()
		{
			// This stops a countdown that is still running when the object is destroyed mid-hold.
			if (_escapeStopwatch != null)
			{
				_escapeStopwatch.Stop();
				_escapeStopwatch = null;
			}
		}
	}
}
