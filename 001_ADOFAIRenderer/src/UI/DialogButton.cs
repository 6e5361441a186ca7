/*
 * Carries one warning-dialog button: its label, its click callback, and an optional background
 * color that leaves the default when null.
 */
using UnityEngine;

namespace ADOFAIRenderer.UI
{
	internal class DialogButton
	{
		public string Text;
		public System.Action OnClick;
		public Color? BackgroundColor;

		public DialogButton(string text, System.Action onClick, Color? backgroundColor = null)
		{
			Text = text;
			OnClick = onClick;
			BackgroundColor = backgroundColor;
		}
	}
}
