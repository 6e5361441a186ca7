/*
 * Builds and runs the settings window as one static instance. Initialize creates two themed
 * contexts, a persistent root object, the window with its controls, and the hotkey that toggles
 * it. Controls write changes straight into AntiChatterConfig and save them. OnUpdate is called
 * every frame: it drives shortcuts, controls and tooltips, and refreshes the blocked-press
 * statistics only while the window is shown. Dispose reverses Initialize and clears every
 * reference, so Initialize can run again.
 */
using System;
using O5Kit.Control;
using O5Kit.Core;
using O5Kit.Factory;
using O5Kit.Input;
using UnityEngine;
using UnityEngine.UI;
using AntiChatter.Config;
using AntiChatter.Core;
using AntiChatter.Localization;

namespace AntiChatter.UI;

public static class AntiChatterUI
{
    /// <summary>
    /// The same id registers the hotkey in Initialize and removes it in Dispose.
    /// </summary>
    private const string ToggleShortcutId = "antichatter.toggle_ui";

    private static GameObject? _rootObject;
    private static O5Context? _ctx;
    private static O5Context? _sliderCtx;
    private static O5WindowManager? _windowManager;
    private static O5Window? _window;

    private static O5Toggle? _enableToggle;
    private static O5Slider? _thresholdSlider;
    private static O5Toggle? _holdBounceToggle;
    private static O5Button? _resetButton;

    private static TMPro.TextMeshProUGUI? _statsLabel;
    private static TMPro.TextMeshProUGUI? _footerText;
    /// <summary>
    /// These two fields cache what the stats label last showed, so non-forced refreshes can skip
    /// frames where nothing changed. -1 means nothing has been shown yet.
    /// </summary>
    private static int _lastDisplayedBlockedCount = -1;
    private static string _lastDisplayedKey = string.Empty;
    private static bool _visible;

    public static void Initialize()
    {
        // _rootObject is set during Initialize and cleared only by Dispose, so repeated calls do
        // nothing until the UI is disposed.
        if (_rootObject != null)
        {
            return;
        }

        _ctx = new O5Context(new O5Config
        {
            ToggleKey = AntiChatterConfig.ToggleKey,
        }, CreateSoftYellowTheme());
        // A second context used only by the threshold slider. It reuses the config, sprites, fonts
        // and tween, but copies the theme with a darker ObjectActive (110, 95, 43 instead of 245,
        // 222, 138).
        _sliderCtx = new O5Context(
            _ctx.Config,
            _ctx.Theme with
            {
                ObjectActive = new Color32(110, 95, 43, 255),
            },
            sprites: _ctx.Sprites,
            fonts: _ctx.Fonts,
            tween: _ctx.Tween
        );

        _rootObject = new GameObject("AntiChatter_UI");
        UnityEngine.Object.DontDestroyOnLoad(_rootObject);

        _windowManager = O5WindowManager.Create(_ctx, _rootObject.transform, "AntiChatterCanvas");
        _window = _windowManager.Create(new O5WindowOptions
        {
            Id = "antichatter_window",
            Title = LocalizationManager.Get("ui.window_title", AntiChatterConfig.ToggleKey),
            Size = new Vector2(480f, 415f),
            MinSize = new Vector2(420f, 385f),
            Draggable = true,
            Resizable = false,
            ShowCloseButton = true,
        });
        // Closing the window goes through SetVisible so that _visible stays in step with the
        // window's real state.
        _window.CloseRequested += (_) => SetVisible(false);

        BuildControls(_ctx, _window.Content);
        // The tooltip is set up on the canvas root after the controls exist, and before OnUpdate
        // starts ticking it.
        _ctx.Tooltip.Initialize(_windowManager.Canvas.Root.transform);
        LocalizationManager.OnLanguageChanged += OnLanguageChanged;

        O5ShortcutManager.Register(
            ToggleShortcutId,
            new O5KeyCombo(AntiChatterConfig.ToggleKey),
            onExecute: (_) => ToggleVisible()
        );
        // Starts hidden; this also sets _visible to false, so the first hotkey press opens the
        // window.
        SetVisible(false);
    }

    private static void BuildControls(O5Context ctx, RectTransform parent)
    {
        var (_, content) = O5Factory.ScrollView(ctx, parent, spacing: 10f);

        var toggleRow = O5Factory.Row(ctx, content);
        _enableToggle = O5Factory.Toggle(
            ctx,
            toggleRow,
            labelText: LocalizationManager.Get("ui.enable"),
            defaultOn: AntiChatterConfig.Enabled,
            onChanged: (val) =>
            {
                AntiChatterConfig.Enabled = val;
                AntiChatterConfig.Save();
                ctx.NotifyEnabledChanged(val);
            },
            elementId: "antichatter_enabled"
        );
        O5Factory.AddToolTip(_enableToggle.Rect, ctx, () => LocalizationManager.Get("ui.enable_tooltip"));

        var sliderRow = O5Factory.Row(ctx, content);
        _thresholdSlider = O5Factory.Slider(
            _sliderCtx ?? ctx,
            sliderRow,
            labelText: LocalizationManager.Get("ui.threshold"),
            defaultValue: AntiChatterConfig.ThresholdMs,
            minValue: 0.1,
            maxValue: 500,
            step: 0.1,
            suffix: "F1",
            valueLimitMode: O5Kit.Control.ClampMode.Both,
            displayQuantizer: (val) => Math.Round(val, 1),
            setQuantizer: (val) => Math.Round(val, 1),
            onChanged: (val) => AntiChatterConfig.ThresholdMs = val,
            onEndChanged: (val) =>
            {
                AntiChatterConfig.ThresholdMs = val;
                AntiChatterConfig.Save();
            },
            elementId: "antichatter_threshold_ms",
            labelOnTop: true
        );
        // The slider is enabled only while filtering is on; the hold-bounce toggle below follows
        // the same rule.
        _thresholdSlider.EnabledWhen = () => AntiChatterConfig.Enabled;
        O5Factory.AddToolTip(_thresholdSlider.Rect, ctx, () => LocalizationManager.Get("ui.threshold_tooltip"));

        var holdBounceRow = O5Factory.Row(ctx, content);
        _holdBounceToggle = O5Factory.Toggle(
            ctx,
            holdBounceRow,
            labelText: LocalizationManager.Get("ui.hold_bounce"),
            defaultOn: AntiChatterConfig.HoldBounceProtection,
            onChanged: (val) =>
            {
                AntiChatterConfig.HoldBounceProtection = val;
                AntiChatterConfig.Save();
            },
            elementId: "antichatter_hold_bounce"
        );
        _holdBounceToggle.EnabledWhen = () => AntiChatterConfig.Enabled;
        O5Factory.AddToolTip(_holdBounceToggle.Rect, ctx, () => LocalizationManager.Get("ui.hold_bounce_tooltip"));

        var statsRowFrame = O5Factory.ControlBackground(ctx, content);
        _statsLabel = O5Factory.ControlText(ctx, statsRowFrame, ctx.Theme.FontSizeBody, bold: false);
        // Forced so the label gets its first text even though the cache holds nothing yet.
        UpdateStatsLabelText(force: true);

        var statsRow = O5Factory.Row(ctx, content);
        _resetButton = O5Factory.Button(
            ctx,
            statsRow,
            onClick: () =>
            {
                // Statistics are cleared first, then the label is forced to redraw so it shows the
                // zero state at once.
                InputDebounceManager.ResetStats();
                UpdateStatsLabelText(force: true);
            },
            text: LocalizationManager.Get("ui.reset_stats"),
            elementId: "antichatter_reset_stats"
        );

        var footerRow = O5Factory.Row(ctx, content, height: 22f);
        _footerText = O5Factory.ControlText(ctx, footerRow, 13f, bold: true);
        _footerText.alignment = TMPro.TextAlignmentOptions.Center;
        _footerText.color = ctx.Theme.TextDim;
        _footerText.text = LocalizationManager.Get("ui.version", AntiChatterMod.ModVersion);
    }

    private static void OnLanguageChanged(SystemLanguage language)
    {
        RefreshLocalizedTexts();
    }

    /// <summary>
    /// Re-applies every localized string after a language change. The window title is passed the
    /// toggle key as a format argument. Null-conditional checks skip controls that were never built
    /// or were cleared by Dispose. The stats label is forced because its text depends on the
    /// language, not only on the counts.
    /// </summary>
    private static void RefreshLocalizedTexts()
    {
        _window?.SetTitle(LocalizationManager.Get("ui.window_title", AntiChatterConfig.ToggleKey));

        if (_enableToggle?.Label != null)
        {
            _enableToggle.Label.text = LocalizationManager.Get("ui.enable");
        }

        if (_thresholdSlider?.Label != null)
        {
            _thresholdSlider.Label.text = LocalizationManager.Get("ui.threshold");
        }

        if (_holdBounceToggle?.Label != null)
        {
            _holdBounceToggle.Label.text = LocalizationManager.Get("ui.hold_bounce");
        }

        if (_resetButton?.Label != null)
        {
            _resetButton.Label.text = LocalizationManager.Get("ui.reset_stats");
        }

        if (_footerText != null)
        {
            _footerText.text = LocalizationManager.Get("ui.version", AntiChatterMod.ModVersion);
        }

        UpdateStatsLabelText(force: true);
    }

    private static O5Theme CreateSoftYellowTheme()
    {
        return new O5Theme
        {
            PanelBG = new Color32(24, 23, 20, 255),
            TopBar = new Color32(36, 34, 27, 255),
            MenuBG = new Color32(42, 39, 30, 255),
            ObjectBG = new Color32(34, 32, 26, 255),
            ObjectButton = new Color32(58, 53, 38, 255),
            ButtonHover = new Color32(82, 74, 50, 255),
            ButtonPressed = new Color32(108, 97, 62, 255),
            ObjectActive = new Color32(245, 222, 138, 255),
            ObjectActiveBright = new Color32(255, 241, 184, 255),
            MenuHover = new Color32(245, 222, 138, 102),
            Text = new Color32(252, 249, 238, 255),
            Outline = new Color32(245, 222, 138, 64),
            ControlOutlineIdle = new Color32(255, 245, 210, 45),
            ControlOutlineHover = new Color32(245, 222, 138, 180),
            ControlHeight = 42f,
            FontSizeBody = 18f,
        };
    }

    public static void ToggleVisible()
    {
        SetVisible(!_visible);
    }

    /// <summary>
    /// _visible is updated even when the window does not exist yet. Showing the window brings it
    /// forward and refreshes stats right away, because OnUpdate only refreshes them while visible.
    /// Hiding it closes any open tooltip.
    /// </summary>
    public static void SetVisible(bool visible)
    {
        _visible = visible;
        if (_window != null && _window.Rect != null)
        {
            _window.Rect.gameObject.SetActive(visible);
            if (visible)
            {
                _window.BringToFront();
                UpdateStatsLabelText(force: true);
            }
            else if (_ctx != null)
            {
                _ctx.Tooltip.Hide();
            }
        }
    }

    public static void OnUpdate()
    {
        // _ctx is null before Initialize and after Dispose, so the frame loop does nothing then.
        if (_ctx == null)
        {
            return;
        }

        // Shortcuts, controls and tooltips tick even while the window is hidden, so the hotkey can
        // reopen it.
        O5ShortcutManager.HandleUpdate();
        O5Object.TickAll();
        _ctx.Tooltip.Tick();

        if (!_visible)
        {
            return;
        }

        UpdateStatsLabelText(force: false);
    }

    /// <summary>
    /// With force false, the text is rewritten only when the blocked count or last key differs from
    /// the cached pair. For example, a count of 5 with the same key as last frame returns early. A
    /// zero count uses its own message. Otherwise the count, key and last delta in milliseconds are
    /// filled into the format string.
    /// </summary>
    private static void UpdateStatsLabelText(bool force)
    {
        if (_statsLabel == null)
        {
            return;
        }

        var blockedCount = InputDebounceManager.BlockedCount;
        var key = InputDebounceManager.LastBlockedKey;
        if (!force && blockedCount == _lastDisplayedBlockedCount && key == _lastDisplayedKey)
        {
            return;
        }

        // The cache is updated before the text is chosen, so the zero-count path also records what
        // it showed.
        _lastDisplayedBlockedCount = blockedCount;
        _lastDisplayedKey = key;

        if (blockedCount == 0)
        {
            _statsLabel.text = LocalizationManager.Get("ui.blocked_zero");
            return;
        }

        _statsLabel.text = LocalizationManager.Get("ui.blocked_format", blockedCount, key, InputDebounceManager.LastBlockedDeltaMs);
    }

    /// <summary>
    /// Unsubscribing and unregistering come first, so nothing calls back into the UI while it is
    /// being torn down. The window manager is disposed before the contexts it was created with. The
    /// root object is destroyed and every reference nulled, which lets Initialize's guard pass
    /// again.
    /// </summary>
    public static void Dispose()
    {
        LocalizationManager.OnLanguageChanged -= OnLanguageChanged;
        O5ShortcutManager.Unregister(ToggleShortcutId);
        _windowManager?.Dispose();
        _sliderCtx?.Dispose();
        _ctx?.Dispose();
        if (_rootObject != null)
        {
            UnityEngine.Object.Destroy(_rootObject);
            _rootObject = null;
        }
        _window = null;
        _windowManager = null;
        _sliderCtx = null;
        _ctx = null;
        _enableToggle = null;
        _thresholdSlider = null;
        _holdBounceToggle = null;
        _resetButton = null;
        _statsLabel = null;
        _footerText = null;
    }
}
