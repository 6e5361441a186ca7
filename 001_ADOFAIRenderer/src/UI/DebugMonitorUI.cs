/*
 * Builds a screen-space overlay of render statistics and a level progress bar, then refreshes both
 * every frame. Start creates the UI objects once and keeps the monitor text, bar fill and bar text
 * in fields. Update reads those fields and skips all work while _text is unset. Each statistic
 * comes from a RenderManager.Instance counter and falls back to 0 when no instance exists. The bar
 * is driven by the player's current floor against the loaded level's floor list, and nothing here
 * writes back to the render or the game.
 */
using System.Text;
using ADOFAIRenderer.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ADOFAIRenderer.UI
{
	internal class DebugMonitorUI : MonoBehaviour
	{
		/// <summary>
		/// Geometry is in reference-resolution units, and BarWidth sizes both the bar and the fill
		/// at full progress.
		/// </summary>
		const float BarWidth = 800f;
		const float BarHeight = 28f;
		const float BarPosX = 0f;
		/// <summary>
		/// The bar is anchored at screen center, so -420 puts its center 120 units above the bottom
		/// edge of the 1080-tall reference canvas.
		/// </summary>
		const float BarPosY = -420f;
		const int BarTextFontSize = 16;
		readonly static Color BarBackgroundColor = new Color(0.08f, 0.08f, 0.1f, 1f);
		readonly static Color BarFillColor = new Color(0f, 0.8f, 1f, 1f);
		readonly static Color BarTextColor = new Color(1f, 1f, 1f, 1f);
		readonly static Color BarOutlineColor = Color.white;
		/// <summary>
		/// A positive x and a negative y shift the outline copy right and down.
		/// </summary>
		readonly static Vector2 BarOutlineDistance = new Vector2(3f, -3f);

		TextMeshProUGUI _text;
		GameObject _progressBarObj;
		GameObject _progressBarFillObj;
		RectTransform _fillRect;
		TextMeshProUGUI _progressText;

		void Start()
		{
			gameObject.layer = 5;
			var canvas = gameObject.AddComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// This sits just below the Esc-cancel overlay, which uses sorting order 10000, so that
			// countdown draws over this monitor.
			canvas.sortingOrder = 9999;

			var scaler = gameObject.AddComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(1920, 1080);
			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			// A value of 0.5 weights width-based and height-based scaling equally, so on a screen
			// that is not 16:9 the UI scales between the two ratios.
			scaler.matchWidthOrHeight = 0.5f;

			gameObject.AddComponent<GraphicRaycaster>();

			// Background panel at the top-right corner
			var panelGO = new GameObject("BackgroundPanel");
			panelGO.transform.SetParent(transform, false);
			panelGO.layer = 5;

			var img = panelGO.AddComponent<Image>();
			img.color = new Color(0.08f, 0.08f, 0.1f, 0.88f);

			var panelRt = panelGO.GetComponent<RectTransform>();
			panelRt.anchorMin = new Vector2(1f, 1f);
			panelRt.anchorMax = new Vector2(1f, 1f);
			panelRt.pivot = new Vector2(1f, 1f);
			// With anchor and pivot both at the top-right corner, the offset (-30, -30) insets the
			// panel 30 units from both the right edge and the top edge.
			panelRt.anchoredPosition = new Vector2(-30f, -30f);
			panelRt.sizeDelta = new Vector2(360f, 220f);

			// Text element
			var textGO = new GameObject("MonitorText");
			textGO.transform.SetParent(panelGO.transform, false);
			textGO.layer = 5;

			_text = textGO.AddComponent<TextMeshProUGUI>();
			_text.richText = true;
			_text.fontSize = BarTextFontSize;
			_text.alignment = TextAlignmentOptions.TopLeft;
			_text.textWrappingMode = TextWrappingModes.Normal;
			// Overflow lets extra lines draw past the 220-unit panel instead of being cut off.
			_text.overflowMode = TextOverflowModes.Overflow;
			_text.font = ModAssets.NanumSquareNeoNormal;

			var textRt = textGO.GetComponent<RectTransform>();
			textRt.anchorMin = Vector2.zero;
			textRt.anchorMax = Vector2.one;
			// Padding of 20px inside the panel
			textRt.offsetMin = new Vector2(20f, 20f);
			textRt.offsetMax = new Vector2(-20f, -20f);

			// Render progress bar container
			_progressBarObj = new GameObject("ProgressBar");
			// The bar is parented to the canvas rather than the panel, so it keeps its own
			// bottom-center position.
			_progressBarObj.transform.SetParent(transform, false);
			_progressBarObj.layer = 5;

			var barImg = _progressBarObj.AddComponent<Image>();
			barImg.color = BarBackgroundColor;

			var barOutline = _progressBarObj.AddComponent<Outline>();
			barOutline.effectColor = BarOutlineColor;
			barOutline.effectDistance = BarOutlineDistance;

			var barRt = _progressBarObj.GetComponent<RectTransform>();
			barRt.anchorMin = new Vector2(0.5f, 0.5f);
			barRt.anchorMax = new Vector2(0.5f, 0.5f);
			barRt.pivot = new Vector2(0.5f, 0.5f);
			barRt.anchoredPosition = new Vector2(BarPosX, BarPosY);
			barRt.sizeDelta = new Vector2(BarWidth, BarHeight);

			// Fill element
			_progressBarFillObj = new GameObject("ProgressBarFill");
			_progressBarFillObj.transform.SetParent(_progressBarObj.transform, false);
			_progressBarFillObj.layer = 5;

			var fillImg = _progressBarFillObj.AddComponent<Image>();
			fillImg.color = BarFillColor;

			_fillRect = _progressBarFillObj.GetComponent<RectTransform>();
			_fillRect.anchorMin = new Vector2(0f, 0f);
			// Both x anchors sit at the left edge while y spans 0 to 1. As a result, sizeDelta.x
			// is the absolute fill width, a sizeDelta.y of 0 keeps the full bar height, and the
			// left pivot makes the fill grow rightward.
			_fillRect.anchorMax = new Vector2(0f, 1f);
			_fillRect.pivot = new Vector2(0f, 0.5f);
			_fillRect.anchoredPosition = Vector2.zero;
			// The fill starts empty, and Update sets its width each frame.
			_fillRect.sizeDelta = new Vector2(0f, 0f);

			// Bar Text element display song progress 
			var barTextGO = new GameObject("ProgressBarText");
			barTextGO.transform.SetParent(_progressBarObj.transform, false);
			barTextGO.layer = 5;

			_progressText = barTextGO.AddComponent<TextMeshProUGUI>();
			_progressText.richText = true;
			_progressText.fontSize = BarTextFontSize;
			_progressText.alignment = TextAlignmentOptions.Center;
			_progressText.font = ModAssets.NanumSquareNeoNormal;
			_progressText.color = BarTextColor;

			var barTextOutline = barTextGO.AddComponent<Outline>();
			barTextOutline.effectColor = new Color(0f, 0f, 0f, 0.9f);
			barTextOutline.effectDistance = new Vector2(1.5f, -1.5f);

			var barTextRt = barTextGO.GetComponent<RectTransform>();
			barTextRt.anchorMin = Vector2.zero;
			barTextRt.anchorMax = Vector2.one;
			barTextRt.offsetMin = Vector2.zero;
			barTextRt.offsetMax = Vector2.zero;
		}

		void Update()
		{
			// Unity's overloaded null check also returns early when the text object has been
			// destroyed.
			if (!_text) return;

			var sb = new StringBuilder();
			sb.AppendLine("<b><color=#00ccff>ADOFAI Renderer Realtime Monitor</color></b>");
			sb.AppendLine();

			int queueCount = 0;
			if (RenderManager.Instance)
			{
				// The count is read under a lock on the queue object itself.
				lock (RenderManager.Instance.ImageQueue)
					queueCount = RenderManager.Instance.ImageQueue.Count;
			}
			// With no RenderManager, MaxQueuedFrames is shown as the limit.
			sb.AppendLine($"• Queue: <b>{queueCount}</b> / {(RenderManager.Instance ? RenderManager.Instance.QueueFrameLimit : RenderManager.MaxQueuedFrames)} frames");
			sb.AppendLine($"• Rendered Frames: <b>{(RenderManager.Instance ? RenderManager.Instance.frameCount : 0)}</b>");
			// Interlocked.Read gives an untorn read of the 64-bit counter.
			sb.AppendLine($"• Frames Sent: <b>{(RenderManager.Instance ? System.Threading.Interlocked.Read(ref RenderManager.Instance.framesSent) : 0)}</b>");
			sb.AppendLine();
			sb.AppendLine($"• Throttling Controls: {(RenderManager.Instance ? RenderManager.Instance.throttleCount : 0)} times");
			sb.AppendLine($"• Readback Hard Failures: <color=#ff3333>{(RenderManager.Instance ? RenderManager.Instance.readbackFailureCount : 0)}</color> times");

			// Managed heap size without forcing a collection
			double memMB = System.GC.GetTotalMemory(false) / (1024.0 * 1024.0);
			// The value is bytes divided by 1048576; for example, 52428800 bytes shows as 50.00
			// MB.
			sb.AppendLine($"• Mono Heap Memory: {memMB:F2} MB");

			_text.text = sb.ToString();

			// Update progress bar from the current floor of the level
			float progress = 0f;
			int currentFloor = 0;
			int totalFloors = 0;

			if (scrController.instance && ADOBase.lm && ADOBase.lm.listFloors != null)
			{
				// A null currFloor counts as floor 0.
				currentFloor = scrController.instance.currFloor ? scrController.instance.currFloor.seqID : 0;
				// Count - 1 makes the last floor's seqID map to 100%. For example, 201 floors and
				// seqID 50 give 50/200 = 0.25, a 200-unit fill and the text "25.0% (50/200)".
				totalFloors = ADOBase.lm.listFloors.Count - 1;
				// With one floor or none the division is skipped and progress stays 0.
				if (totalFloors > 0)
				{
					// Clamp01 keeps a seqID above totalFloors from overfilling the bar.
					progress = Mathf.Clamp01((float)currentFloor / totalFloors);
				}
			}

			if (_fillRect)
			{
				_fillRect.sizeDelta = new Vector2(BarWidth * progress, 0f);
			}

			if (_progressText)
			{
				_progressText.text = $"{(progress * 100f):F1}% ({currentFloor}/{totalFloors})";
			}
		}
	}
}
