/*
 * Sets up one shared O5 UI context and window manager when the component wakes, ticks them every
 * frame and disposes both when it is destroyed. Awake stores the component in the static Instance,
 * so the static Context accessor works only after Awake has run. The context is built from a
 * config, a copy of the dark theme with custom colors and sizes, and a font provider. The window
 * manager's canvas, created under this transform, then gets a high sorting order.
 */
using O5Kit;
using O5Kit.Core;
using O5Kit.Input;
using TMPro;
using UnityEngine;

namespace ADOFAIRenderer.UI;

internal class RendererUIManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake; Context reads through it, so using Context before any Awake throws a
    /// NullReferenceException.
    /// </summary>
    public static RendererUIManager Instance;
    public static O5Context Context => Instance._context;

    private O5Context _context;
    private O5WindowManager _windowManager;
    public O5WindowManager WindowManager => _windowManager;
    /// <summary>
    /// Given to the window canvas so it draws above canvases with a lower sortingOrder.
    /// </summary>
    private const int WindowCanvasSortingOrder = 32000;

    private void Awake()
    {
        Instance = this;

        // The with expression copies O5Theme.Dark and replaces only the listed members, so every
        // other theme value stays as in Dark.
        _context = new O5Context(
            config: new O5Config
            {
                UIScale = 1.0f,
                MiddleClickToDefault = true,
                SliderSensitivity = 1.0
            },
            theme: O5Theme.Dark with
            {
				PanelBG = new Color(0.067f, 0.067f, 0.067f, 1f),
				TopBar = new Color(0f, 0f, 0f, 0.6f),
				MenuBG = new Color(0f, 0f, 0f, 0.6f),
				MenuHover = new Color(1f, 0.294f, 0.079f, 0.6f),
				ObjectBG = new Color(0f, 0f, 0f, 1f),
				ObjectButton = new Color(0f, 0f, 0f, 1f),
				ObjectActive = new Color(1f, 0.294f, 0.079f, 1f),
				ObjectActiveBright = new Color(1f, 0.294f, 0.079f, 1f),
				ControlOutlineIdle = new Color(1f, 1f, 1f, 0.4f),
				ButtonHover = new Color(0.133f, 0.133f, 0.133f, 1f),
				ButtonPressed = new Color(0.133f, 0.133f, 0.133f, 1f),
				ControlOutlineHover = new Color(1f, 1f, 1f, 0.4f),
				CardHeader = new Color(0.157f, 0f, 0f, 1f),
				CardPanel = new Color(0f, 0f, 0f, 0f),
				SoftRed = new Color(1f, 0.576f, 0.59f, 1f),
				MathOk = new Color(0.408f, 0.827f, 0.569f, 1f),
				MathWarn = new Color(0.964f, 0.647f, 0.315f, 1f),
				MathErr = new Color(1f, 0.576f, 0.59f, 1f),
				CornerRadius = 12f,
				OutlineWidth = 2f,
				ControlHeight = 40f,
				FontSizeBody = 18,
				FontSizeH1 = 48,
				Outline = new Color(1f, 1f, 1f, 0.2f),
				TextDimAlpha = 1f
            },
            fonts: new RendererFontProvider()
        );

        _windowManager = O5WindowManager.Create(_context, transform, "RendererMod_Canvas");

        // Looked up by the name passed to Create; if that child is missing or has no Canvas, the
        // sorting order keeps its default.
        var canvas = transform.Find("RendererMod_Canvas")?.GetComponent<Canvas>();
        if (canvas != null)
        {
            canvas.sortingOrder = WindowCanvasSortingOrder;
        }
    }

    private void Update()
    {
        O5Object.TickAll();
        Context.Tooltip.Tick();
        O5ShortcutManager.HandleUpdate();
    }

    private void OnDestroy()
    {
        // The window manager is disposed before the context it was created with.
        _windowManager.Dispose();
        _context.Dispose();
    }
}
