/*
 * Builds and runs the render settings window. On first open it lays out cards of sliders, toggles,
 * dropdowns, inputs and color pickers inside a scroll view, and seeds one shared RenderConfig from
 * the saved or default preset. Every control writes straight back into that config. Any user edit
 * calls MarkConfigModified, which switches the preset dropdown to a localized custom label.
 * Picking a preset copies its config and pushes it into every widget through ApplyConfigToUI,
 * while saving and two-click deleting go through PresetManager and record the chosen name in
 * GlobalSettings. Rendering first re-reads every widget with SyncUItoConfig, checks size and
 * output folder, saves global settings, hides the window and starts a RenderSession.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using O5Kit.Core;
using O5Kit.Control;
using O5Kit.Factory;
using TMPro;
using Newtonsoft.Json;
using MelonLoader;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Core.Data;
using ADOFAIRenderer.Data;
using ADOFAIRenderer.Localization;
using ADOFAIRenderer.Util.UI;
using ADOFAIRenderer.Util.OS;


namespace ADOFAIRenderer.UI.Window
{
    /// <summary>
    /// All state lives in static fields, so there is one window and one working config per process.
    /// Widget fields stay null until BuildUI runs, which is why most readers below use
    /// null-conditional calls or explicit null checks.
    /// </summary>
    internal static class RenderConfigWindow
    {
        // Default planet colors
        private static readonly Color DefaultFirePlanetColor = new(1f, 0f, 0f, 1f);
        /// <summary>
        /// Planet colors shown in each picker when the config holds no override, and passed as the
        /// picker's default. A null color in the config stays null; it only becomes a value when
        /// the matching toggle is turned on and copies the picker's current color.
        /// </summary>
        private static readonly Color DefaultIcePlanetColor = new(0f, 0f, 1f, 1f);
        private static readonly Color DefaultWindPlanetColor = new(0.3f, 0.7f, 0f, 1f);

        /// <summary>
        /// Counts as having no custom format. Entering exactly this text, or blank text, stores
        /// null in GlobalSettings, so EffectiveFileNameFormat falls back to its own default.
        /// </summary>
        private const string DefaultFileNameFormat = "{date} {time}";

        /// <summary>
        /// Created once by CreateWindow and then only shown or hidden, never destroyed. A non-null
        /// value means the widgets below have been built and their callbacks are live.
        /// </summary>
        private static O5Window? _configWindow;

        // Preset
        private static O5DropdownWrapper<string>? _presetDropdown;
        private static O5InputField? _presetNameInput;
        private static O5Button? _savePresetButton;
        private static O5Button? _deletePresetButton;
        private static LayoutElement? _deletePresetButtonLE;
        /// <summary>
        /// Two-click delete state. It is true from the first click on the delete button until the
        /// second click, and the 3 second timeout, a preset selection, a dropdown reload or the
        /// window closing clears it.
        /// </summary>
        private static bool _isDeletePending = false;
        /// <summary>
        /// Handle of the pending delete timeout. It is kept so that a repeated first click or an
        /// early reset can stop the coroutine before it fires.
        /// </summary>
        private static Coroutine? _deleteResetCoroutine = null;
        /// <summary>
        /// Name of the preset whose values were last copied into the config or saved. While the
        /// dropdown shows the custom label, this is the delete target and the base that
        /// UpdatePresetLabel compares against.
        /// </summary>
        private static string? _lastLoadedPresetName = null;
        /// <summary>
        /// Backing field for UIConfig, which creates it on first access. The same instance is
        /// captured by every control callback and kept across window openings, so edits carry over
        /// when the window is reopened.
        /// </summary>
        private static RenderConfig _uiConfig = null!;

        // Private static UI
        private static RenderConfig UIConfig => _uiConfig ??= new RenderConfig();

        // Video Resolution & Frame Rate
        private static O5Slider? _renderFpsSlider;
        private static O5Slider? _videoFPSSlider;
        private static O5Slider? _renderWidthSlider;
        private static O5Slider? _renderHeightSlider;

        // Quick Render
        private static O5Slider? _delayAfterEndSlider;
        private static O5ToggleWrapper? _showJudgementToggle;

        // Output Mode
        private static SegmentedControl<RenderConfig.RenderOutputMode>? _outputModeControl;

        // Video Encoder Setting
        private static O5DropdownWrapper<Codec>? _codecDropdown;
        /// <summary>
        /// The wrapper types pair a control with its label and a tween handle. This lets
        /// UpdateUIBlock dim the label together with the control when a field does not apply.
        /// </summary>
        private static O5DropdownWrapper<RateControlMode>? _rateControlDropdown;
        private static O5InputFieldWrapper? _bitrateInput;
        private static O5InputFieldWrapper? _maxBitrateInput;
        private static O5InputFieldWrapper? _qpInput;
        private static O5ToggleWrapper? _forceSoftwareToggle;
        private static O5Slider? _keyframeIntervalSlider;

        // Audio Encoder Setting
        private static O5ToggleWrapper? _renderAudioToggle;
        /// <summary>
        /// This dropdown's option list is replaced whenever the video codec changes, because the
        /// allowed sample rates depend on the audio codec paired with it.
        /// </summary>
        private static O5DropdownWrapper<int>? _sampleRateDropdown;
        private static O5DropdownWrapper<int>? _channelsDropdown;
        private static O5Slider? _audioBitrateSlider;

        // Global Settings
        private static O5InputField? _outputDirInput;
        /// <summary>
        /// Both global inputs edit GlobalSettings rather than the RenderConfig, so presets never
        /// carry an output folder or file name format.
        /// </summary>
        private static O5InputField? _fileNameFormatInput;

        // Advanced Settings
        // File Extension
        private static O5DropdownWrapper<string>? _fileExtensionDropdown;
        // Random Seed
        private static O5InputFieldWrapper? _randomSeedInput;
        // Toggles
        private static O5ToggleWrapper? _processAudioToggle;
        private static O5ToggleWrapper? _nonTileToggle;
        private static O5ToggleWrapper? _highResBloomCorrectionToggle;
        private static O5ToggleWrapper? _fixCustomFrameRateToggle;
        private static O5ToggleWrapper? _disableTileCullingToggle;
        private static O5ToggleWrapper? _hidePlanetOrbitToggle;
        private static O5ToggleWrapper? _hideFailedDecorationsToggle;
        // Planet Colors
        // Fire Planet
        private static O5ToggleWrapper? _firePlanetToggle;
        /// <summary>
        /// Each planet has a toggle that decides whether an override color is stored and a picker
        /// that stays blocked while the toggle is off.
        /// </summary>
        private static O5ColorPicker? _firePlanetPicker;
        // Ice Planet
        private static O5ToggleWrapper? _icePlanetToggle;
        private static O5ColorPicker? _icePlanetPicker;
        // Wind Planet
        private static O5ToggleWrapper? _windPlanetToggle;
        private static O5ColorPicker? _windPlanetPicker;

        // Collapse all color pickers.
        private static void CloseAllPickers()
        {
            // Called before the window is hidden so that no picker stays expanded. Pickers that
            // were never built are skipped.
            _firePlanetPicker?.SetExpanded(false, true);
            _icePlanetPicker?.SetExpanded(false, true);
            _windPlanetPicker?.SetExpanded(false, true);
        }

        // Create window
        public static void CreateWindow()
        {
            // The first call builds the window and all widgets. Later calls only rebuild the
            // preset list, because the set of presets may have changed while the window was
            // hidden.
            if (_configWindow == null)
            {
                _configWindow = RendererUIManager.Instance.WindowManager.Create(new O5WindowOptions
                {
                    Id = "RendererMod_RenderConfig",
                    Title = LocalizationManager.Get("ui.render_config.window_title"),
                    Size = new Vector2(900, 600),
                    Draggable = true,
                    Resizable = true,
                    ShowCloseButton = true
                });
                if (_configWindow.TitleText != null) LocalizedText.Bind(_configWindow.TitleText, "ui.render_config.window_title");
                // Closing hides the window instead of destroying it, so the widget fields and
                // their callbacks stay valid for the next CreateWindow call. Pickers and any armed
                // delete confirmation are reset first so the window reopens in a neutral state.
                _configWindow.CloseRequested += (win) => 
                {
                    CloseAllPickers();
                    ResetDeletePendingState();
                    win.Rect.gameObject.SetActive(false);
                };

                // BuildUI also seeds UIConfig from a preset when the config looks unset. It must
                // therefore run before the ApplyConfigToUI call below, or the widgets would show
                // an empty config.
                BuildUI(_configWindow.Content);

                // Register language-changed event handler
                LocalizationManager.OnLanguageChanged += OnLanguageChanged;
            }
            else
            {
                // This also resets _lastLoadedPresetName to the saved name, or to the first preset
                // if that name is gone. ApplyConfigToUI then compares the config against that
                // preset.
                ReloadPresetDropdown(GlobalSettings.Current.LastPresetName);
            }

            // Runs on every open so the widgets reflect the shared config. At its end
            // UpdatePresetLabel decides whether the dropdown shows a preset name or the custom
            // label.
            ApplyConfigToUI(UIConfig);

            SetWindowActive(true);
            // Brought to the front after activation so a reopened window is not hidden behind
            // other windows.
            _configWindow.BringToFront();
        }

        /// <summary>
        /// Builds every card in scroll order: presets, resolution and frame rate, output mode,
        /// video encoding, audio encoding, global settings, advanced settings, then the render
        /// button and version line. Each widget callback writes into the config captured here,
        /// which is the shared UIConfig instance.
        /// </summary>
        private static void BuildUI(RectTransform content)
        {
            O5Context ctx = RendererUIManager.Context;
            RectTransform scrollContent = O5Factory.ScrollView(ctx, content, 10f, 8f, false, null, null, null).Item2;
            RenderConfig config = UIConfig;

            // Snap lists for the sliders. They are not sorted, which does no harm because
            // FindNearest picks by distance and not by position. On an exact tie the entry listed
            // earlier wins.
            double[] renderFpsSnap = { 23.976, 24, 29.97, 30, 59.94, 60, 144, 120, 240, 360, 480, 600, 720, 288, 576, 864, 1152, 1440, 1728, 3000 };
            double[] videoFpsSnap = { 23.976, 24, 29.97, 30, 59.94, 60, 72, 120, 180, 240, 300, 360, 420, 480, 540, 144, 216, 288, 432, 504, 576, 600 };
            double[] audioBitrateSnap = { 64, 96, 128, 192, 256, 320, 384 };
            double[] renderWidthSnap =
            {
                256, 426, 640, 854, 960, 1280, 1366, 1600, 1920, 2048, 2560, 3200, 3840, 4096, 5120, 5760, 6016, 7680, 10240, 15360,
                230, 384, 576, 768, 1152, 1440, 1680, 2880, 3072, 192, 320, 480, 800, 1024, 1400, 2732, 6400, 11520
            };
            double[] renderHeightSnap =
            {
                144, 240, 360, 480, 540, 720, 768, 900, 1080, 1152, 1440, 1800, 2160, 2304, 2880, 3240, 3384, 4320, 5760, 8640,
                400, 600, 800, 1050, 1200, 1600, 1920, 2400, 3200, 4800, 9600, 864, 960, 1536, 2048, 3072
            };

            // Presets
            RectTransform presetCard = CreateCard(ctx, scrollContent, "ui.render_config.presets").Item2;
            // The preset choice falls back in order: the last saved name if it is still an exact
            // member of the list, else the first name starting with QHD ignoring case, else the
            // first preset, else an empty string. Example: the names [FHD 60, QHD 60] with no
            // saved name give QHD 60.
            List<RenderPreset> presets = PresetManager.GetPresets();
            List<string> presetNames = presets.Select(p => p.Name).ToList();
            string initialPresetName = GlobalSettings.Current.LastPresetName;
            if (string.IsNullOrEmpty(initialPresetName) || !presetNames.Contains(initialPresetName))
            {
                initialPresetName = presetNames.FirstOrDefault(n => n.StartsWith("QHD", StringComparison.OrdinalIgnoreCase))
                    ?? (presetNames.Count > 0 ? presetNames[0] : "");
            }
            _lastLoadedPresetName = initialPresetName;

            // A RenderFPS of zero or less is taken to mean the config was never filled. In that
            // case it is seeded from the chosen preset, matched ignoring case, or from the first
            // preset. EnsureDefaultConfig then fills any value that is still out of range,
            // including when there are no presets at all.
            if (config.RenderFPS <= 0)
            {
                RenderPreset? initialPreset = presets.FirstOrDefault(p => string.Equals(p.Name, initialPresetName, StringComparison.OrdinalIgnoreCase))
                    ?? presets.FirstOrDefault();
                if (initialPreset != null)
                {
                    config.CopyFrom(initialPreset.Config);
                }
            }
            EnsureDefaultConfig(config);

            // The dropdown values are the raw preset names. Choosing one loads it through
            // OnPresetSelected into the shared config.
            _presetDropdown = CreateDropdownField(ctx, presetCard, "ui.render_config.preset_select", initialPresetName, initialPresetName, presetNames,
                p => p, "dd_presets", selectedName => OnPresetSelected(selectedName, config));

            // Row holding the preset name box and the save and delete buttons. The name box takes
            // the spare width and both buttons are fixed at 90 px; the delete button widens to 110
            // px while armed.
            GameObject actionsRow = new GameObject("PresetActionsRow");
            actionsRow.transform.SetParent(presetCard, false);
            RectTransform actionsRect = actionsRow.AddComponent<RectTransform>();
            HorizontalLayoutGroup actionsLayout = actionsRow.AddComponent<HorizontalLayoutGroup>();
            actionsLayout.spacing = 8f;
            actionsLayout.childAlignment = TextAnchor.MiddleCenter;
            actionsLayout.childControlWidth = true;
            actionsLayout.childControlHeight = true;
            actionsLayout.childForceExpandWidth = false;
            actionsLayout.childForceExpandHeight = false;
            LayoutElement actionsLE = actionsRow.AddComponent<LayoutElement>();
            actionsLE.preferredHeight = 40f;
            actionsLE.flexibleWidth = 1f;

            // The name box starts with the initial preset name, so pressing save at once targets
            // the loaded preset and skips the overwrite prompt.
            _presetNameInput = O5Factory.Input(ctx, actionsRect, "", initialPresetName, null,
                LocalizationManager.Get("ui.render_config.preset_name_placeholder"), null, "input_preset_name", null, false, false, null);
            if (_presetNameInput.Placeholder != null) LocalizedText.Bind(_presetNameInput.Placeholder, "ui.render_config.preset_name_placeholder");
            LayoutElement nameLE = _presetNameInput.Rect.GetComponent<LayoutElement>() ?? _presetNameInput.Rect.gameObject.AddComponent<LayoutElement>();
            nameLE.flexibleWidth = 1f;
            nameLE.preferredHeight = 40f;

            _savePresetButton = CreateButton(ctx, actionsRect, "ui.render_config.preset_save", "btn_preset_save", () => OnSavePresetClicked(config), 40f);
            LayoutElement saveLE = _savePresetButton.Rect.GetComponent<LayoutElement>() ?? _savePresetButton.Rect.gameObject.AddComponent<LayoutElement>();
            saveLE.preferredWidth = 90f;
            saveLE.flexibleWidth = 0f;
            saveLE.preferredHeight = 40f;

            // The delete button gets its own context with a copy of the theme whose button colors
            // are SoftRed. Hover and pressed are SoftRed multiplied by 0.8 on all four channels,
            // alpha included. The shared theme is left unchanged.
            O5Theme deleteTheme = ctx.Theme with
            {
                ObjectButton = ctx.Theme.SoftRed,
                ButtonHover = ctx.Theme.SoftRed * 0.8f,
                ButtonPressed = ctx.Theme.SoftRed * 0.8f
            };
            O5Context deleteCtx = new O5Context(ctx.Config, deleteTheme, null, null, ctx.Fonts, ctx.Tween);
            _deletePresetButton = CreateButton(deleteCtx, actionsRect, "ui.render_config.preset_delete", "btn_preset_delete", () => OnDeletePresetClicked(config), 40f);
            if (_deletePresetButton.Label != null)
            {
                // Bound to a function and not a fixed key, so a language switch shows the confirm
                // text or the normal text depending on _isDeletePending at that moment.
                LocalizedText.Bind(_deletePresetButton.Label, () => _isDeletePending
                    ? LocalizationManager.Get("ui.render_config.preset_delete_confirm")
                    : LocalizationManager.Get("ui.render_config.preset_delete"));
            }
            _deletePresetButtonLE = _deletePresetButton.Rect.GetComponent<LayoutElement>() ?? _deletePresetButton.Rect.gameObject.AddComponent<LayoutElement>();
            _deletePresetButtonLE.preferredWidth = 90f;
            _deletePresetButtonLE.flexibleWidth = 0f;
            _deletePresetButtonLE.preferredHeight = 40f;
            // Blocks the delete button at once if the initial name is not an existing preset, for
            // example when no presets exist.
            UpdateDeleteButtonState();

            // Video Resolution & Frame Rate
            var (leftColumn, rightColumn) = CreateTwoColumnPanel(scrollContent, 8f, 10f);

            // Render FPS ranges from 0 to 3000 and shows three decimals. Dragging snaps to the
            // nearest list entry, and typed values below 0.001 are raised to 0.001. Example:
            // dragging to 100 snaps to 120, since its distance of 20 beats 60's distance of 40 and
            // 144's of 44.
            _renderFpsSlider = CreateSlider(ctx, CreateFieldSlot(leftColumn), "ui.render_config.render_fps", "slider_render_fps", 60, 0, 3000, 60, "F3", ClampMode.Both,
                value => FindNearest(renderFpsSnap, value),
                value => Math.Max(value, 0.001),
                val =>
                {
                    config.RenderFPS = val;
                    MarkConfigModified();
                });
            // Video FPS works the same way with a range of 0 to 600 and its own snap list. Render
            // FPS and video FPS are stored separately and are not forced to match here.
            _videoFPSSlider = CreateSlider(ctx, CreateFieldSlot(rightColumn), "ui.render_config.video_fps", "slider_video_fps", 60, 0, 600, 60, "F3", ClampMode.Both,
                value => FindNearest(videoFpsSnap, value),
                value => Math.Max(value, 0.001),
                val =>
                {
                    config.VideoFPS = val;
                    MarkConfigModified();
                });
            // Width and height are stored as rounded ints and kept at 2 or more. Odd values are
            // allowed here and rejected only for video output in TryGoRender. Example: dragging
            // the width to 1900 snaps to 1920, which is 20 away, closer than 2048.
            _renderWidthSlider = CreateSlider(ctx, CreateFieldSlot(leftColumn), "ui.render_config.render_width", "slider_render_width", 2560, 0, 15360, 2560, "F0", ClampMode.Both,
                value => FindNearest(renderWidthSnap, value),
                value => Math.Max(value, 2),
                val =>
                {
                    config.RenderWidth = (int)Math.Round(val);
                    MarkConfigModified();
                });
            _renderHeightSlider = CreateSlider(ctx, CreateFieldSlot(rightColumn), "ui.render_config.render_height", "slider_render_height", 1440, 0, 8640, 1440, "F0", ClampMode.Both,
                value => FindNearest(renderHeightSnap, value),
                value => Math.Max(value, 2),
                val =>
                {
                    config.RenderHeight = (int)Math.Round(val);
                    MarkConfigModified();
                });

            // Quick Render
            _delayAfterEndSlider = CreateSlider(ctx, CreateFieldSlot(leftColumn), "ui.render_config.delay_after_end", "slider_delay_after_end", 15, 0, 9999.999, 15, "F3", ClampMode.Slider,
                null,
                value => Math.Max(value, 0),
                val =>
                {
                    // The delay after the end has no snap list and uses ClampMode.Slider, unlike
                    // the other sliders. A negative typed value becomes 0, and the upper end is
                    // 9999.999.
                    config.DelayAfterEnd = val;
                    MarkConfigModified();
                });
            // generateLabel is false, so no label row is made and the toggle shows only its own
            // text. The label key passed is empty for the same reason.
            _showJudgementToggle = CreateToggleField(ctx, CreateFieldSlot(rightColumn), "", false, config.ShowJudgementText, "ui.render_config.show_judgement", "toggle_show_judgement", val =>
            {
                config.ShowJudgementText = val;
                MarkConfigModified();
            }, false);

            // Output Mode
            _outputModeControl = CreateSegmentedField(ctx, scrollContent, "ui.render_config.output_mode", RenderConfig.RenderOutputMode.Video, config.OutputMode,
                new[]
                {
                    new SegmentOption<RenderConfig.RenderOutputMode>(RenderConfig.RenderOutputMode.Video, "ui.render_config.output_mode_video"),
                    new SegmentOption<RenderConfig.RenderOutputMode>(RenderConfig.RenderOutputMode.PNGSequence, "ui.render_config.output_mode_png_sequence")
                },
                "seg_output_mode", val =>
                {
                    // Changing the output mode re-runs the blocking rules. A PNG sequence blocks
                    // every video encoder control and the file extension.
                    config.OutputMode = val;
                    UpdateUIBlock(config, false);
                    MarkConfigModified();
                });

            // Video Encoder Setting
            RectTransform videoCard = CreateCard(ctx, scrollContent, "ui.render_config.video_encoding").Item2;
            // The video card is split into two columns. The keyframe slider is added after them
            // directly to the card, so it spans the full width.
            var (videoLeft, videoRight) = CreateTwoColumnPanel(videoCard, 8f, 8f);

            // Offers every value of the Codec enum, in declaration order, using its enum name as
            // the label.
            Codec[] codecs = (Codec[])Enum.GetValues(typeof(Codec));
            _codecDropdown = CreateDropdownField(ctx, CreateFieldSlot(videoLeft), "ui.render_config.codec", Codec.H264, config.VideoConfig.Codec, codecs,
                c => c.ToString(), "dd_video_codec", c =>
                {
                    config.VideoConfig.Codec = c;
                    // The codec decides which audio codec applies, and so which sample rates are
                    // offered. The sample-rate list is swapped, and the config's rate updated,
                    // before the edit is marked.
                    UpdateSampleRateUI(c, config);
                    MarkConfigModified();
                });
            _bitrateInput = CreateInputField(ctx, CreateFieldSlot(videoLeft), "ui.render_config.bitrate", "30000", config.VideoConfig.Bitrate.ToString(), "input_bitrate",
                TMP_InputField.CharacterValidation.Integer, val =>
                {
                    // Text that is not a number, or is zero or less, leaves the previous bitrate
                    // in the config but still marks the config as modified. QP and max bitrate
                    // follow the same pattern, except that QP allows 0.
                    if (int.TryParse(val, out int bitrate) && bitrate > 0)
                    {
                        config.VideoConfig.Bitrate = bitrate;
                    }
                    MarkConfigModified();
                });
            _qpInput = CreateInputField(ctx, CreateFieldSlot(videoLeft), "ui.render_config.qp", "18", config.VideoConfig.QP.ToString(), "input_qp",
                TMP_InputField.CharacterValidation.Integer, val =>
                {
                    if (int.TryParse(val, out int qp) && qp >= 0)
                    {
                        config.VideoConfig.QP = qp;
                    }
                    MarkConfigModified();
                });

            RateControlMode[] rateControlModes = (RateControlMode[])Enum.GetValues(typeof(RateControlMode));
            _rateControlDropdown = CreateDropdownField(ctx, CreateFieldSlot(videoRight), "ui.render_config.rate_control", RateControlMode.CBR, config.VideoConfig.RateControlMode, rateControlModes,
                m => m.ToString(), "dd_rate_control", m =>
                {
                    config.VideoConfig.RateControlMode = m;
                    // The rate control mode picks which of bitrate, max bitrate and QP stay
                    // editable. See UpdateUIBlock for the rules.
                    UpdateUIBlock(config, false);
                    MarkConfigModified();
                });
            _maxBitrateInput = CreateInputField(ctx, CreateFieldSlot(videoRight), "ui.render_config.max_bitrate", "50000", config.VideoConfig.MaxBitrate.ToString(), "input_max_bitrate",
                TMP_InputField.CharacterValidation.Integer, val =>
                {
                    if (int.TryParse(val, out int maxBitrate) && maxBitrate > 0)
                    {
                        config.VideoConfig.MaxBitrate = maxBitrate;
                    }
                    MarkConfigModified();
                });
            _forceSoftwareToggle = CreateToggleField(ctx, CreateFieldSlot(videoRight), "", false, config.VideoConfig.ForceSoftwareEncoder, "ui.render_config.force_software", "toggle_force_software", val =>
            {
                config.VideoConfig.ForceSoftwareEncoder = val;
                MarkConfigModified();
            }, true);

            // The keyframe interval goes from 0.1 to 10 with one decimal and has no snap or input
            // filter. It is placed on the card itself, so it spans the full width.
            _keyframeIntervalSlider = CreateSlider(ctx, videoCard, "ui.render_config.keyframe_interval", "slider_keyframe_interval", 2, 0.1, 10, 2, "F1", ClampMode.Both,
                null, null, val =>
                {
                    config.VideoConfig.KeyframeInterval = val;
                    MarkConfigModified();
                });

            // Audio Encoder Setting
            var (audioLeft, audioRight) = CreateTwoColumnPanel(CreateCard(ctx, scrollContent, "ui.render_config.audio_encoding").Item2, 8f, 8f);

            // Turning audio off blocks the audio bitrate, channels and sample rate controls
            // through UpdateUIBlock, but leaves their values in the config.
            _renderAudioToggle = CreateToggleField(ctx, CreateFieldSlot(audioLeft), "", true, config.AudioConfig.RenderAudio, "ui.render_config.render_audio", "toggle_render_audio", val =>
            {
                config.AudioConfig.RenderAudio = val;
                UpdateUIBlock(config, false);
                MarkConfigModified();
            }, false);
            // The slider works in kbps from 64 to 384 and snaps to the list, while the config
            // stores bits per second. Example: a value of 191.6 rounds to 192 and is stored as
            // 192000.
            _audioBitrateSlider = CreateSlider(ctx, CreateFieldSlot(audioRight), "ui.render_config.audio_bitrate", "slider_audio_bitrate", 256, 64, 384, 256, "F0", ClampMode.Both,
                value => FindNearest(audioBitrateSnap, value),
                null,
                val =>
                {
                    config.AudioConfig.AudioBitrate = (int)Math.Round(val) * 1000;
                    MarkConfigModified();
                });

            // Only mono and stereo are offered. The display text is fixed English and is not
            // localized.
            int[] channelOptions = { 1, 2 };
            _channelsDropdown = CreateDropdownField(ctx, CreateFieldSlot(audioLeft), "ui.render_config.channels", 2, config.AudioConfig.AudioChannels, channelOptions,
                c => c == 1 ? "1 (Mono)" : "2 (Stereo)", "dd_channels", c =>
                {
                    config.AudioConfig.AudioChannels = c;
                    MarkConfigModified();
                });
            // The first option list comes from the current codec through AudioCodecMatch and then
            // AvailableSampleRate, and UpdateSampleRateUI repeats this lookup when the codec
            // changes. Labels divide by 1000, so 44100 shows as 44.1 kHz, with the decimal
            // separator following the current culture.
            _sampleRateDropdown = CreateDropdownField(ctx, CreateFieldSlot(audioRight), "ui.render_config.sample_rate", 48000, config.AudioConfig.AudioSampleRate,
                CodecUtil.AvailableSampleRate[CodecUtil.AudioCodecMatch[config.VideoConfig.Codec]],
                r => string.Format("{0} kHz", r / 1000d), "dd_sample_rate", r =>
                {
                    config.AudioConfig.AudioSampleRate = r;
                    MarkConfigModified();
                });

            // Global Settings
            RectTransform globalCard = CreateCard(ctx, scrollContent, "ui.render_config.global_settings").Item2;

            // Edits to the output directory change GlobalSettings in memory only. Blank text or
            // the default path stores null, so EffectiveOutputDirectory falls back to the default.
            // The settings are written by browse, reset or render.
            _outputDirInput = CreateFullWidthInputField(ctx, globalCard, "ui.render_config.output_dir", GlobalSettings.DefaultOutputDirectory, GlobalSettings.EffectiveOutputDirectory, "input_output_dir", val =>
            {
                string trimmed = val?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, GlobalSettings.DefaultOutputDirectory, StringComparison.Ordinal))
                {
                    GlobalSettings.Current.OutputDirectory = null;
                    return;
                }
                GlobalSettings.Current.OutputDirectory = trimmed;
            });

            var (outputDirLeft, outputDirRight) = CreateTwoColumnPanel(globalCard, 8f, 8f);
            // Browse starts from the typed path, or from the default when the box is blank. A
            // non-blank selection updates the input and the setting and saves at once; a blank or
            // cancelled selection changes nothing beyond the log line.
            CreateButton(ctx, outputDirLeft, "ui.render_config.browse", "btn_browse_output", () =>
            {
                string startPath = string.IsNullOrWhiteSpace(_outputDirInput.Value) ? GlobalSettings.DefaultOutputDirectory : _outputDirInput.Value;
                FolderDialogUtil.OpenFolderBrowser(startPath, selected =>
                {
                    Melon<RenderMod>.Logger.Msg("Output Directory Selected: " + selected);
                    if (!string.IsNullOrWhiteSpace(selected))
                    {
                        _outputDirInput.Set(selected, true);
                        GlobalSettings.Current.OutputDirectory = selected;
                        GlobalSettings.Save();
                    }
                });
            });
            // Resets to the default by storing null, which is the same state that typing the
            // default path produces, and saves at once.
            CreateButton(ctx, outputDirRight, "ui.render_config.reset_default", "btn_reset_output", () =>
            {
                _outputDirInput.Set(GlobalSettings.DefaultOutputDirectory, true);
                GlobalSettings.Current.OutputDirectory = null;
                GlobalSettings.Save();
            });

            // The file name format follows the same null-means-default rule as the output
            // directory, with DefaultFileNameFormat as the default text.
            _fileNameFormatInput = CreateFullWidthInputField(ctx, globalCard, "ui.render_config.filename_format", DefaultFileNameFormat, GlobalSettings.EffectiveFileNameFormat, "input_filename_format", val =>
            {
                string trimmed = val?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(trimmed) || string.Equals(trimmed, DefaultFileNameFormat, StringComparison.Ordinal))
                {
                    GlobalSettings.Current.FileNameFormat = null;
                    return;
                }
                GlobalSettings.Current.FileNameFormat = trimmed;
            });

            Color hintColor = ctx.Theme.TextDim;
            // The hint label uses 70% of the theme's dim text alpha, so it reads as secondary to
            // the field labels.
            CreateLabel(ctx, globalCard, "ui.render_config.filename_format_hint", 11f, true).color = new Color(hintColor.r, hintColor.g, hintColor.b, hintColor.a * 0.7f);

            // Resets the format by storing null and saves at once.
            CreateButton(ctx, globalCard, "ui.render_config.reset_filename_default", "btn_reset_filename_format", () =>
            {
                _fileNameFormatInput.Set(DefaultFileNameFormat, true);
                GlobalSettings.Current.FileNameFormat = null;
                GlobalSettings.Save();
            });

            // Advanced Settings
            RectTransform advancedCard = CreateCard(ctx, scrollContent, "ui.render_config.advanced_settings").Item2;
            var (advancedLeft, advancedRight) = CreateTwoColumnPanel(advancedCard, 8f, 8f);

            // A fixed list of container extensions. The value has no use for PNG sequence output,
            // so UpdateUIBlock blocks this dropdown in that mode.
            string[] fileExtensions = { "mkv", "mp4", "mov", "webm", "avi" };
            _fileExtensionDropdown = CreateDropdownField(ctx, CreateFieldSlot(advancedLeft), "ui.render_config.file_extension", "mkv", config.AdvancedConfig.FileExtension, fileExtensions,
                e => e, "dd_adv_file_extension", e =>
                {
                    // An empty selection keeps the previous extension and still marks the config
                    // as modified.
                    if (!string.IsNullOrEmpty(e))
                    {
                        config.AdvancedConfig.FileExtension = e;
                    }
                    MarkConfigModified();
                });
            _processAudioToggle = CreateToggleField(ctx, CreateFieldSlot(advancedLeft), "", true, config.AdvancedConfig.ProcessAudio, "ui.render_config.process_audio", "toggle_process_audio", val =>
            {
                config.AdvancedConfig.ProcessAudio = val;
                MarkConfigModified();
            }, false);
            _highResBloomCorrectionToggle = CreateToggleField(ctx, CreateFieldSlot(advancedLeft), "", false, config.AdvancedConfig.HighResBloomCorrection, "ui.render_config.high_res_bloom_correction", "toggle_high_res_bloom_correction", val =>
            {
                config.AdvancedConfig.HighResBloomCorrection = val;
                MarkConfigModified();
            }, false);
            _disableTileCullingToggle = CreateToggleField(ctx, CreateFieldSlot(advancedLeft), "", false, config.AdvancedConfig.DisableTileCulling, "ui.render_config.disable_tile_culling", "toggle_disable_tile_culling", val =>
            {
                config.AdvancedConfig.DisableTileCulling = val;
                MarkConfigModified();
            }, false);
            _hidePlanetOrbitToggle = CreateToggleField(ctx, CreateFieldSlot(advancedLeft), "", false, config.AdvancedConfig.HidePlanetOrbit, "ui.render_config.hide_planet_orbit", "toggle_hide_planet_orbit", val =>
            {
                config.AdvancedConfig.HidePlanetOrbit = val;
                MarkConfigModified();
            }, false);

            // For the seed, an integer sets it and blank text clears it to null. Any other text,
            // such as a lone minus sign that integer validation lets through, keeps the previous
            // seed.
            _randomSeedInput = CreateInputField(ctx, CreateFieldSlot(advancedRight), "ui.render_config.random_seed", "", config.AdvancedConfig.RandomSeed?.ToString() ?? "", "input_random_seed",
                TMP_InputField.CharacterValidation.Integer, val =>
                {
                    if (int.TryParse(val, out int seed))
                    {
                        config.AdvancedConfig.RandomSeed = seed;
                    }
                    else if (string.IsNullOrWhiteSpace(val))
                    {
                        config.AdvancedConfig.RandomSeed = null;
                    }
                    MarkConfigModified();
                });
            _nonTileToggle = CreateToggleField(ctx, CreateFieldSlot(advancedRight), "", false, config.AdvancedConfig.NonTile, "ui.render_config.non_tile", "toggle_non_tile", val =>
            {
                config.AdvancedConfig.NonTile = val;
                MarkConfigModified();
            }, false);
            _fixCustomFrameRateToggle = CreateToggleField(ctx, CreateFieldSlot(advancedRight), "", true, config.AdvancedConfig.FixCustomFrameRate, "ui.render_config.fix_custom_frame_rate", "toggle_fix_custom_frame_rate", val =>
            {
                config.AdvancedConfig.FixCustomFrameRate = val;
                MarkConfigModified();
            }, false);
            _hideFailedDecorationsToggle = CreateToggleField(ctx, CreateFieldSlot(advancedRight), "", false, config.AdvancedConfig.HideFailedDecorations, "ui.render_config.hide_failed_decorations", "toggle_hide_failed_decorations", val =>
            {
                config.AdvancedConfig.HideFailedDecorations = val;
                MarkConfigModified();
            }, false);

            // Planet Colors
            LayoutElement planetLabelLE = CreateLabel(ctx, advancedCard, "ui.render_config.planet_colors", 13f, true).gameObject.AddComponent<LayoutElement>();
            // The planet section title gets a fixed 18 px row so it does not collapse inside the
            // card's layout.
            planetLabelLE.preferredHeight = 18f;
            planetLabelLE.minHeight = 18f;

            // Three equal columns, one per planet, each holding a toggle above its picker.
            RectTransform[] planetColumns = CreateMultiColumnPanel(advancedCard, 3, 8f, 8f);

            // Fire Planet
            RectTransform fireSlot = CreateFieldSlot(planetColumns[0]);
            // Turning the toggle on copies the picker's current color into the config and unblocks
            // the picker. Turning it off stores null, blocks the picker and collapses it. The ice
            // and wind planets below follow the same pattern.
            _firePlanetToggle = CreateToggleField(ctx, fireSlot, "", false, config.AdvancedConfig.firePlanetColor.HasValue, "ui.render_config.fire_planet", "toggle_fire_planet", val =>
            {
                _firePlanetPicker?.SetBlocked(!val, false);
                config.AdvancedConfig.firePlanetColor = val ? _firePlanetPicker?.Value : null;
                if (!val)
                {
                    _firePlanetPicker?.SetExpanded(false, false);
                }
                MarkConfigModified();
            }, false);
            // Picker changes reach the config only while the toggle is on, so browsing colors with
            // it off creates no override. The picker starts on the stored color, or on the default
            // when there is none.
            _firePlanetPicker = CreateColorPickerField(ctx, fireSlot, DefaultFirePlanetColor, config.AdvancedConfig.firePlanetColor ?? DefaultFirePlanetColor, "cp_fire_planet", val =>
            {
                if (_firePlanetToggle?.Value ?? false)
                {
                    config.AdvancedConfig.firePlanetColor = val;
                    MarkConfigModified();
                }
            });
            // Blocked without animation at build time when no override is stored, matching the
            // toggle's off state.
            if (!config.AdvancedConfig.firePlanetColor.HasValue)
            {
                _firePlanetPicker.SetBlocked(true, true);
            }

            // Ice Planet
            RectTransform iceSlot = CreateFieldSlot(planetColumns[1]);
            _icePlanetToggle = CreateToggleField(ctx, iceSlot, "", false, config.AdvancedConfig.icePlanetColor.HasValue, "ui.render_config.ice_planet", "toggle_ice_planet", val =>
            {
                _icePlanetPicker?.SetBlocked(!val, false);
                config.AdvancedConfig.icePlanetColor = val ? _icePlanetPicker?.Value : null;
                if (!val)
                {
                    _icePlanetPicker?.SetExpanded(false, false);
                }
                MarkConfigModified();
            }, false);
            _icePlanetPicker = CreateColorPickerField(ctx, iceSlot, DefaultIcePlanetColor, config.AdvancedConfig.icePlanetColor ?? DefaultIcePlanetColor, "cp_ice_planet", val =>
            {
                if (_icePlanetToggle?.Value ?? false)
                {
                    config.AdvancedConfig.icePlanetColor = val;
                    MarkConfigModified();
                }
            });
            if (!config.AdvancedConfig.icePlanetColor.HasValue)
            {
                _icePlanetPicker.SetBlocked(true, true);
            }

            // Wind Planet
            RectTransform windSlot = CreateFieldSlot(planetColumns[2]);
            _windPlanetToggle = CreateToggleField(ctx, windSlot, "", false, config.AdvancedConfig.windPlanetColor.HasValue, "ui.render_config.wind_planet", "toggle_wind_planet", val =>
            {
                _windPlanetPicker?.SetBlocked(!val, false);
                config.AdvancedConfig.windPlanetColor = val ? _windPlanetPicker?.Value : null;
                if (!val)
                {
                    _windPlanetPicker?.SetExpanded(false, false);
                }
                MarkConfigModified();
            }, false);
            _windPlanetPicker = CreateColorPickerField(ctx, windSlot, DefaultWindPlanetColor, config.AdvancedConfig.windPlanetColor ?? DefaultWindPlanetColor, "cp_wind_planet", val =>
            {
                if (_windPlanetToggle?.Value ?? false)
                {
                    config.AdvancedConfig.windPlanetColor = val;
                    MarkConfigModified();
                }
            });
            if (!config.AdvancedConfig.windPlanetColor.HasValue)
            {
                _windPlanetPicker.SetBlocked(true, true);
            }

            // The render button is taller, at 48 px, and runs TryGoRender, which re-reads every
            // widget before it checks anything.
            CreateButton(ctx, scrollContent, "ui.render_config.go_render", "btn_go_render", TryGoRender, 48f);

            // The version line is bound to GetVersionText so its text can be rebuilt, dimmed and
            // centered under the render button.
            TextMeshProUGUI versionText = O5Factory.ControlText(ctx, scrollContent, 12f, true);
            LocalizedText.Bind(versionText, GetVersionText);
            versionText.alignment = TextAlignmentOptions.Center;
            versionText.color = ctx.Theme.TextDim;
            LayoutElement versionLE = versionText.gameObject.AddComponent<LayoutElement>();
            versionLE.preferredHeight = 18f;
            versionLE.minHeight = 18f;
        }

        /// <summary>
        /// Fills only out-of-range values. A width, height or frame rate that is not positive
        /// becomes 2560, 1440 or 60, and a negative delay becomes 15, while a delay of zero is
        /// kept. Example: RenderWidth 0 and RenderFPS 24 become 2560 and 24.
        /// </summary>
        private static void EnsureDefaultConfig(RenderConfig config)
        {
            if (config.RenderWidth <= 0) config.RenderWidth = 2560;
            if (config.RenderHeight <= 0) config.RenderHeight = 1440;
            if (config.RenderFPS <= 0) config.RenderFPS = 60;
            if (config.VideoFPS <= 0) config.VideoFPS = 60;
            if (config.DelayAfterEnd < 0) config.DelayAfterEnd = 15;
        }

        /// <summary>
        /// Pushes every config value into its widget. The output folder and file name format come
        /// from GlobalSettings and not from the config. The last three steps are ordered:
        /// sample-rate options are rebuilt for the codec, blocking is applied without animation,
        /// then UpdatePresetLabel compares the result against the loaded preset.
        /// </summary>
        private static void ApplyConfigToUI(RenderConfig config)
        {
            EnsureDefaultConfig(config);

            _renderFpsSlider?.Set(config.RenderFPS, false, true);
            _videoFPSSlider?.Set(config.VideoFPS, false, true);
            _renderWidthSlider?.Set(config.RenderWidth, false, true);
            _renderHeightSlider?.Set(config.RenderHeight, false, true);
            _delayAfterEndSlider?.Set(config.DelayAfterEnd, false, true);
            _showJudgementToggle?.Set(config.ShowJudgementText, false);
            _outputModeControl?.Set(config.OutputMode, false);

            _codecDropdown?.Set(config.VideoConfig.Codec, false);
            _rateControlDropdown?.Set(config.VideoConfig.RateControlMode, false);
            _bitrateInput?.component.Set(config.VideoConfig.Bitrate.ToString(), false);
            _maxBitrateInput?.Set(config.VideoConfig.MaxBitrate.ToString(), false);
            _qpInput?.Set(config.VideoConfig.QP.ToString(), false);
            _keyframeIntervalSlider?.Set(config.VideoConfig.KeyframeInterval, false, true);
            _forceSoftwareToggle?.Set(config.VideoConfig.ForceSoftwareEncoder, false);

            _renderAudioToggle?.Set(config.AudioConfig.RenderAudio, false);
            _sampleRateDropdown?.Set(config.AudioConfig.AudioSampleRate, false);
            _channelsDropdown?.Set(config.AudioConfig.AudioChannels, false);
            // The config stores bits per second and the slider shows kbps, so 256000 shows as 256.
            _audioBitrateSlider?.Set(config.AudioConfig.AudioBitrate / 1000d, false, true);

            _outputDirInput?.Set(GlobalSettings.EffectiveOutputDirectory, false);
            _fileNameFormatInput?.Set(GlobalSettings.EffectiveFileNameFormat, false);

            _fileExtensionDropdown?.Set(config.AdvancedConfig.FileExtension, false);
            _randomSeedInput?.Set(config.AdvancedConfig.RandomSeed?.ToString() ?? "", false);
            _processAudioToggle?.Set(config.AdvancedConfig.ProcessAudio, false);
            _nonTileToggle?.Set(config.AdvancedConfig.NonTile, false);
            _highResBloomCorrectionToggle?.Set(config.AdvancedConfig.HighResBloomCorrection, false);
            _fixCustomFrameRateToggle?.Set(config.AdvancedConfig.FixCustomFrameRate, false);
            _disableTileCullingToggle?.Set(config.AdvancedConfig.DisableTileCulling, false);
            _hidePlanetOrbitToggle?.Set(config.AdvancedConfig.HidePlanetOrbit, false);
            _hideFailedDecorationsToggle?.Set(config.AdvancedConfig.HideFailedDecorations, false);

            // A null color shows the default color in the picker but leaves the toggle off and the
            // picker blocked.
            Color? fireColor = config.AdvancedConfig.firePlanetColor;
            _firePlanetToggle?.Set(fireColor.HasValue, false);
            _firePlanetPicker?.Set(fireColor ?? DefaultFirePlanetColor, false);
            _firePlanetPicker?.SetBlocked(!fireColor.HasValue, true);

            Color? iceColor = config.AdvancedConfig.icePlanetColor;
            _icePlanetToggle?.Set(iceColor.HasValue, false);
            _icePlanetPicker?.Set(iceColor ?? DefaultIcePlanetColor, false);
            _icePlanetPicker?.SetBlocked(!iceColor.HasValue, true);

            Color? windColor = config.AdvancedConfig.windPlanetColor;
            _windPlanetToggle?.Set(windColor.HasValue, false);
            _windPlanetPicker?.Set(windColor ?? DefaultWindPlanetColor, false);
            _windPlanetPicker?.SetBlocked(!windColor.HasValue, true);

            // UpdateSampleRateUI also writes the dropdown's resulting value back into
            // AudioSampleRate, so the config can change here if its rate is not in the codec's
            // list.
            UpdateSampleRateUI(config.VideoConfig.Codec, config);
            UpdateUIBlock(config, true);
            UpdatePresetLabel(config);
        }

        /// <summary>
        /// Shows the loaded preset's name only when the config serializes to the same JSON as that
        /// preset. Any difference, a deleted preset or no loaded name switches to the custom label
        /// instead. On a match, a leftover custom entry is removed from the list before the name is
        /// selected.
        /// </summary>
        private static void UpdatePresetLabel(RenderConfig config)
        {
            if (_presetDropdown == null) return;

            string? presetName = _lastLoadedPresetName;
            RenderPreset? preset = string.IsNullOrEmpty(presetName)
                ? null
                : PresetManager.GetPresets().FirstOrDefault(p => string.Equals(p.Name, presetName, StringComparison.OrdinalIgnoreCase));

            if (preset == null || !ConfigValuesEqual(config, preset.Config))
            {
                MarkConfigModified();
                return;
            }

            if (_presetDropdown.Values.Contains(CustomPresetLabel))
            {
                _presetDropdown.SetValues(_presetDropdown.Values.Where(v => v != CustomPresetLabel).ToList());
            }
            _presetDropdown.Set(preset.Name, false);
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Compares the Json.NET output of both configs, with ColorJsonConverter added so Color
        /// fields serialize the same way. Any property that differs, even by a tiny floating-point
        /// amount, counts as not equal.
        /// </summary>
        private static bool ConfigValuesEqual(RenderConfig a, RenderConfig b)
        {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new ColorJsonConverter());
            return JsonConvert.SerializeObject(a, settings) == JsonConvert.SerializeObject(b, settings);
        }

        /// <summary>
        /// Reads the widgets into the config first so the checks see what is on screen. Any failed
        /// check shows a dialog and returns with the window still open and nothing saved.
        /// </summary>
        private static void TryGoRender()
        {
            RenderConfig config = UIConfig;
            SyncUItoConfig(config);

            if (config.OutputMode == RenderConfig.RenderOutputMode.Video)
            {
                // Only video output needs even dimensions. Example: 1921x1080 is rejected with
                // both numbers in the message, while a PNG sequence accepts it.
                if (config.RenderWidth % 2 != 0 || config.RenderHeight % 2 != 0)
                {
                    ShowValidationError(LocalizationManager.Get("ui.render_config.validation_even_size", new object[] { config.RenderWidth, config.RenderHeight }));
                    return;
                }
            }

            // Relative paths are resolved against the process working directory by
            // Path.GetFullPath, and the folder is created if it is missing. Blank text or the
            // default path stores null instead. An invalid path or a failed creation aborts the
            // render with the exception message.
            if (_outputDirInput != null)
            {
                string outputDir = _outputDirInput.Value.Trim();
                if (string.IsNullOrWhiteSpace(outputDir) || string.Equals(outputDir, GlobalSettings.DefaultOutputDirectory, StringComparison.Ordinal))
                {
                    GlobalSettings.Current.OutputDirectory = null;
                }
                else
                {
                    try
                    {
                        string fullPath = Path.GetFullPath(outputDir);
                        if (!Directory.Exists(fullPath))
                        {
                            Directory.CreateDirectory(fullPath);
                        }
                        GlobalSettings.Current.OutputDirectory = fullPath;
                    }
                    catch (Exception e)
                    {
                        ShowValidationError("Output directory path is invalid:\n" + e.Message);
                        return;
                    }
                }
            }

            // The file name format is stored with the same rule as on edit: blank text or the
            // default format stores null.
            if (_fileNameFormatInput != null)
            {
                string fileNameFormat = _fileNameFormatInput.Value.Trim();
                if (string.IsNullOrWhiteSpace(fileNameFormat) || string.Equals(fileNameFormat, DefaultFileNameFormat, StringComparison.Ordinal))
                {
                    GlobalSettings.Current.FileNameFormat = null;
                }
                else
                {
                    GlobalSettings.Current.FileNameFormat = fileNameFormat;
                }
            }

            // Settings are saved only after every check has passed. The window is hidden, which
            // also closes the pickers, before the session starts with the level path held by
            // RenderManager.
            GlobalSettings.Save();
            SetWindowActive(false);
            new RenderSession().Start(config, RenderManager.Instance.levelPath);
        }

        /// <summary>
        /// Copies every widget value into target, skipping any widget that does not exist, so it
        /// also works before the UI is built. Text fields that cannot be parsed, or are out of
        /// range, leave the target's previous value.
        /// </summary>
        private static void SyncUItoConfig(RenderConfig target)
        {
            // Replaces rounded NTSC rates with their exact ratios when within 0.001. 29.97 becomes
            // 30000/1001, about 29.97003; 59.94 becomes 60000/1001; and 23.976 or 23.98 become
            // 24000/1001. Any other rate passes through unchanged.
            double AlignNTSCFramerate(double framerate)
            {
                if (Math.Abs(framerate - 29.97) < 0.001)
                {
                    framerate = 30000.0 / 1001.0;
                }
                else if (Math.Abs(framerate - 59.94) < 0.001)
                {
                    framerate = 60000.0 / 1001.0;
                }
                else if (Math.Abs(framerate - 23.976) < 0.001 || Math.Abs(framerate - 23.98) < 0.001)
                {
                    framerate = 24000.0 / 1001.0;
                }
                return framerate;
            }

            if (_renderFpsSlider != null) target.RenderFPS = _renderFpsSlider.Value;
            if (_videoFPSSlider != null) target.VideoFPS = _videoFPSSlider.Value;
            // Applied to the config values even when a slider is missing, so a stored 29.97 is
            // still converted.
            target.RenderFPS = AlignNTSCFramerate(target.RenderFPS);
            target.VideoFPS = AlignNTSCFramerate(target.VideoFPS);
            // Sliders hold doubles, so width and height are rounded to the nearest int here,
            // matching what the slider callbacks store.
            if (_renderWidthSlider != null) target.RenderWidth = (int)Math.Round(_renderWidthSlider.Value);
            if (_renderHeightSlider != null) target.RenderHeight = (int)Math.Round(_renderHeightSlider.Value);
            if (_delayAfterEndSlider != null) target.DelayAfterEnd = _delayAfterEndSlider.Value;
            if (_showJudgementToggle != null) target.ShowJudgementText = _showJudgementToggle.Value;
            if (_outputModeControl != null) target.OutputMode = _outputModeControl.Value;

            if (_codecDropdown != null) target.VideoConfig.Codec = _codecDropdown.Value;
            if (_rateControlDropdown != null) target.VideoConfig.RateControlMode = _rateControlDropdown.Value;
            if (_bitrateInput != null && int.TryParse(_bitrateInput.Value, out int bitrate) && bitrate > 0)
            {
                target.VideoConfig.Bitrate = bitrate;
            }
            if (_maxBitrateInput != null && int.TryParse(_maxBitrateInput.Value, out int maxBitrate) && maxBitrate > 0)
            {
                target.VideoConfig.MaxBitrate = maxBitrate;
            }
            if (_qpInput != null && int.TryParse(_qpInput.Value, out int qp) && qp >= 0)
            {
                target.VideoConfig.QP = qp;
            }
            if (_keyframeIntervalSlider != null) target.VideoConfig.KeyframeInterval = _keyframeIntervalSlider.Value;
            if (_forceSoftwareToggle != null) target.VideoConfig.ForceSoftwareEncoder = _forceSoftwareToggle.Value;

            if (_renderAudioToggle != null) target.AudioConfig.RenderAudio = _renderAudioToggle.Value;
            if (_sampleRateDropdown != null) target.AudioConfig.AudioSampleRate = _sampleRateDropdown.Value;
            if (_channelsDropdown != null) target.AudioConfig.AudioChannels = _channelsDropdown.Value;
            // Converted from kbps to bits per second the same way as in the slider callback.
            if (_audioBitrateSlider != null) target.AudioConfig.AudioBitrate = (int)Math.Round(_audioBitrateSlider.Value) * 1000;

            if (_fileExtensionDropdown != null && !string.IsNullOrEmpty(_fileExtensionDropdown.Value))
            {
                target.AdvancedConfig.FileExtension = _fileExtensionDropdown.Value;
            }
            // Same three-way rule as the seed input's callback: an integer sets the seed, blank
            // clears it, and other text keeps the previous value.
            if (_randomSeedInput != null)
            {
                if (int.TryParse(_randomSeedInput.Value, out int seed))
                {
                    target.AdvancedConfig.RandomSeed = seed;
                }
                else if (string.IsNullOrWhiteSpace(_randomSeedInput.Value))
                {
                    target.AdvancedConfig.RandomSeed = null;
                }
            }
            if (_processAudioToggle != null) target.AdvancedConfig.ProcessAudio = _processAudioToggle.Value;
            if (_nonTileToggle != null) target.AdvancedConfig.NonTile = _nonTileToggle.Value;
            if (_highResBloomCorrectionToggle != null) target.AdvancedConfig.HighResBloomCorrection = _highResBloomCorrectionToggle.Value;
            if (_fixCustomFrameRateToggle != null) target.AdvancedConfig.FixCustomFrameRate = _fixCustomFrameRateToggle.Value;
            if (_disableTileCullingToggle != null) target.AdvancedConfig.DisableTileCulling = _disableTileCullingToggle.Value;
            if (_hidePlanetOrbitToggle != null) target.AdvancedConfig.HidePlanetOrbit = _hidePlanetOrbitToggle.Value;
            if (_hideFailedDecorationsToggle != null) target.AdvancedConfig.HideFailedDecorations = _hideFailedDecorationsToggle.Value;

            // An override color is stored only when its toggle is on and the picker exists.
            // Otherwise the config gets null, which clears any earlier override.
            target.AdvancedConfig.firePlanetColor = (_firePlanetToggle?.Value ?? false) && _firePlanetPicker != null ? _firePlanetPicker.Value : null;
            target.AdvancedConfig.icePlanetColor = (_icePlanetToggle?.Value ?? false) && _icePlanetPicker != null ? _icePlanetPicker.Value : null;
            target.AdvancedConfig.windPlanetColor = (_windPlanetToggle?.Value ?? false) && _windPlanetPicker != null ? _windPlanetPicker.Value : null;
        }

        /// <summary>
        /// True for the custom label in the current language and for two fixed literal labels. This
        /// stops a preset from being saved under a name the dropdown uses as its modified marker.
        /// </summary>
        private static bool IsCustomPresetLabel(string text)
        {
            return text == CustomPresetLabel || text == "(Modified)" || text == "(수정됨)";
        }

        /// <summary>
        /// Looked up on every access so it follows the current language. Comparisons against it
        /// therefore match only the current language's text, which is why OnLanguageChanged
        /// rebuilds the list.
        /// </summary>
        private static string CustomPresetLabel => LocalizationManager.Get("ui.render_config.preset_custom");

        /// <summary>
        /// Switches the dropdown to the custom label, inserting it at the top of the list if it is
        /// absent. It returns early when that label is already selected, so repeated edits do no
        /// further work. The delete button is re-checked because its target then becomes
        /// _lastLoadedPresetName.
        /// </summary>
        private static void MarkConfigModified()
        {
            if (_presetDropdown == null) return;

            string customLabel = CustomPresetLabel;
            if (_presetDropdown.Value == customLabel) return;

            IReadOnlyList<string> values = _presetDropdown.Values;
            if (!values.Contains(customLabel))
            {
                var newValues = new List<string>(values);
                newValues.Insert(0, customLabel);
                _presetDropdown.SetValues(newValues);
            }
            _presetDropdown.Set(customLabel, false);
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Ignores the custom label and names that match no preset, so selecting the custom entry
        /// keeps the current edits. A real preset is recorded and saved as last used, copied into
        /// the shared config, pushed to the widgets, and its name is put in the name box; any
        /// custom entry is then dropped from the list.
        /// </summary>
        private static void OnPresetSelected(string selectedName, RenderConfig config)
        {
            ResetDeletePendingState();
            if (string.IsNullOrEmpty(selectedName) || selectedName == CustomPresetLabel) return;

            RenderPreset? preset = PresetManager.GetPresets().FirstOrDefault(p => string.Equals(p.Name, selectedName, StringComparison.OrdinalIgnoreCase));
            if (preset == null) return;

            GlobalSettings.Current.LastPresetName = preset.Name;
            GlobalSettings.Save();
            _lastLoadedPresetName = preset.Name;

            config.CopyFrom(preset.Config);
            ApplyConfigToUI(config);
            _presetNameInput?.Set(preset.Name, false);

            if (_presetDropdown != null && _presetDropdown.Values.Contains(CustomPresetLabel))
            {
                List<string> values = _presetDropdown.Values.Where(v => v != CustomPresetLabel).ToList();
                _presetDropdown.SetValues(values);
                _presetDropdown.Set(preset.Name, false);
            }
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Reads the widgets into the config before saving so the preset captures what is on
        /// screen. Blank names and names equal to a custom label are rejected with a dialog.
        /// </summary>
        private static void OnSavePresetClicked(RenderConfig config)
        {
            SyncUItoConfig(config);
            string? name = _presetNameInput?.Value.Trim();
            if (string.IsNullOrWhiteSpace(name) || IsCustomPresetLabel(name))
            {
                CommonWarningDialogUI.ShowDialog(
                    LocalizationManager.Get("ui.render_config.validation_title"),
                    LocalizationManager.Get("ui.render_config.preset_name_empty"),
                    new[]
                    {
                        new DialogButton(LocalizationManager.Get("ui.render_config.confirm"), () => { }, null)
                    });
                return;
            }

            // The overwrite prompt is skipped when the name equals the loaded preset, ignoring
            // case. Another preset collides if its name matches ignoring case, or if both names
            // give the same value from GetSafeFileName.
            bool isSameAsLoaded = !string.IsNullOrEmpty(_lastLoadedPresetName) && string.Equals(_lastLoadedPresetName, name, StringComparison.OrdinalIgnoreCase);
            string fileName = PresetManager.GetSafeFileName(name);
            RenderPreset? existing = PresetManager.GetPresets().FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(PresetManager.GetSafeFileName(p.Name), fileName, StringComparison.OrdinalIgnoreCase));

            // Confirm runs the same save as the direct path, and cancel leaves everything as it
            // was, including the custom label.
            if (existing != null && !isSameAsLoaded)
            {
                CommonWarningDialogUI.ShowDialog(
                    LocalizationManager.Get("ui.render_config.preset_overwrite_title"),
                    LocalizationManager.Get("ui.render_config.preset_overwrite_desc", new object[] { existing.Name }),
                    new[]
                    {
                        new DialogButton(LocalizationManager.Get("ui.render_config.confirm"), () => DoSavePreset(name, config), null),
                        new DialogButton(LocalizationManager.Get("ui.render_config.cancel"), () => { }, null)
                    });
                return;
            }

            DoSavePreset(name, config);
        }

        /// <summary>
        /// Stores the preset and records it as both the last-used and the loaded preset, then
        /// reloads the dropdown with it selected. The config is not re-applied, since it already
        /// holds the saved values.
        /// </summary>
        private static void DoSavePreset(string name, RenderConfig config)
        {
            PresetManager.SavePreset(name, config);
            GlobalSettings.Current.LastPresetName = name;
            GlobalSettings.Save();
            _lastLoadedPresetName = name;
            ReloadPresetDropdown(name);
        }

        /// <summary>
        /// The target is the dropdown's preset, or the last loaded preset while the custom label is
        /// shown; with neither, nothing happens. The first click arms a confirmation: a 110 px
        /// button, the confirm text, a brighter red and a 3 second timeout. A second click while
        /// armed deletes.
        /// </summary>
        private static void OnDeletePresetClicked(RenderConfig config)
        {
            string? targetName = _presetDropdown?.Value;
            if (string.IsNullOrWhiteSpace(targetName) || targetName == CustomPresetLabel)
            {
                targetName = _lastLoadedPresetName;
                if (string.IsNullOrWhiteSpace(targetName) || targetName == CustomPresetLabel) return;
            }

            if (!_isDeletePending)
            {
                _isDeletePending = true;
                if (_deletePresetButtonLE != null) _deletePresetButtonLE.preferredWidth = 110f;
                if (_deletePresetButton != null)
                {
                    if (_deletePresetButton.Label != null)
                    {
                        _deletePresetButton.Label.text = LocalizationManager.Get("ui.render_config.preset_delete_confirm");
                    }
                    _deletePresetButton.NormalColor = new Color(0.95f, 0.25f, 0.25f, 1f);
                    _deletePresetButton.UpdateVisual(false);
                }

                // Restarting the timeout keeps only one pending coroutine, so the 3 seconds count
                // from the latest first click.
                if (_deleteResetCoroutine != null)
                {
                    RendererUIManager.Instance.StopCoroutine(_deleteResetCoroutine);
                }
                _deleteResetCoroutine = RendererUIManager.Instance.StartCoroutine(ResetDeletePendingAfterDelay());
                return;
            }

            ResetDeletePendingState();
            DoDeletePreset(targetName, config);
        }

        /// <summary>
        /// After 3 seconds the armed state reverts by itself through the same reset used everywhere
        /// else.
        /// </summary>
        private static IEnumerator ResetDeletePendingAfterDelay()
        {
            yield return new WaitForSeconds(3f);
            ResetDeletePendingState();
        }

        /// <summary>
        /// Stops any timeout and restores the 90 px width, the normal text and SoftRed. When not
        /// armed, it returns early only if the label already shows the normal text; otherwise it
        /// still runs to restore the label.
        /// </summary>
        private static void ResetDeletePendingState()
        {
            if (_deleteResetCoroutine != null)
            {
                RendererUIManager.Instance.StopCoroutine(_deleteResetCoroutine);
                _deleteResetCoroutine = null;
            }

            if (!_isDeletePending)
            {
                if (_deletePresetButton == null || _deletePresetButton.Label?.text == LocalizationManager.Get("ui.render_config.preset_delete")) return;
            }

            _isDeletePending = false;
            // Uses Unity object truthiness, so the width step is skipped if the layout element is
            // missing or destroyed.
            if (_deletePresetButtonLE) _deletePresetButtonLE.preferredWidth = 90f;
            if (_deletePresetButton != null)
            {
                if (_deletePresetButton.Label != null)
                {
                    _deletePresetButton.Label.text = LocalizationManager.Get("ui.render_config.preset_delete");
                }
                _deletePresetButton.NormalColor = RendererUIManager.Context.Theme.SoftRed;
                _deletePresetButton.UpdateVisual(false);
            }
        }

        /// <summary>
        /// After the deletion, the first remaining preset becomes last used and is loaded into the
        /// config and widgets. With no presets left, the fallback name is empty, the dropdown shows
        /// only the custom label, and the config keeps its current values.
        /// </summary>
        private static void DoDeletePreset(string name, RenderConfig config)
        {
            PresetManager.DeletePreset(name);

            List<RenderPreset> presets = PresetManager.GetPresets();
            string fallbackName = presets.Count > 0 ? presets[0].Name : "";
            GlobalSettings.Current.LastPresetName = fallbackName;
            GlobalSettings.Save();
            _lastLoadedPresetName = fallbackName;
            ReloadPresetDropdown(fallbackName);

            RenderPreset? fallback = presets.FirstOrDefault(p => string.Equals(p.Name, fallbackName, StringComparison.OrdinalIgnoreCase));
            if (fallback != null)
            {
                config.CopyFrom(fallback.Config);
                ApplyConfigToUI(config);
                _presetNameInput?.Set(fallback.Name, false);
            }
        }

        /// <summary>
        /// Rebuilds the list from PresetManager and selects selectName only when it is an exact,
        /// case-sensitive member, else the first name. An empty preset list leaves only the custom
        /// label and clears _lastLoadedPresetName. Any armed delete is cancelled first because the
        /// list it referred to is replaced.
        /// </summary>
        private static void ReloadPresetDropdown(string? selectName = null)
        {
            ResetDeletePendingState();
            List<string> names = PresetManager.GetPresets().Select(p => p.Name).ToList();
            if (names.Count == 0)
            {
                _presetDropdown?.SetValues(new List<string> { CustomPresetLabel });
                _presetDropdown?.Set(CustomPresetLabel, false);
                _lastLoadedPresetName = null;
                UpdateDeleteButtonState();
                return;
            }

            _presetDropdown?.SetValues(names);
            string? target = selectName;
            if (string.IsNullOrEmpty(target) || !names.Contains(target))
            {
                target = names[0];
            }
            _presetDropdown?.Set(target, false);
            _lastLoadedPresetName = target;
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Deleting is allowed only when the target resolves to an existing preset, matched
        /// ignoring case. The custom label resolves through _lastLoadedPresetName, so a modified
        /// config can still delete the preset it came from.
        /// </summary>
        private static void UpdateDeleteButtonState(string? presetName = null)
        {
            string? targetName = presetName ?? _presetDropdown?.Value;
            if (targetName == CustomPresetLabel)
            {
                targetName = _lastLoadedPresetName;
            }

            bool canDelete = !string.IsNullOrEmpty(targetName)
                && targetName != CustomPresetLabel
                && PresetManager.GetPresets().Any(p => string.Equals(p.Name, targetName, StringComparison.OrdinalIgnoreCase));
            _deletePresetButton?.SetBlocked(!canDelete, false);
        }

        /// <summary>
        /// The custom label's text changes with the language, so the old entry can no longer be
        /// matched, and the list is rebuilt from preset names alone. If the previous selection was
        /// not a preset name, such as the old custom label, MarkConfigModified adds and selects the
        /// new one. Does nothing before the UI exists.
        /// </summary>
        private static void OnLanguageChanged(SystemLanguage language)
        {
            if (_configWindow == null || _presetDropdown == null) return;

            List<string> names = PresetManager.GetPresets().Select(p => p.Name).ToList();
            if (names.Count == 0)
            {
                _presetDropdown.SetValues(new List<string> { CustomPresetLabel });
                _presetDropdown.Set(CustomPresetLabel, false);
                UpdateDeleteButtonState();
                return;
            }

            string current = _presetDropdown.Value;
            bool wasCustom = string.IsNullOrEmpty(current) || !names.Contains(current);
            _presetDropdown.SetValues(names);
            if (wasCustom)
            {
                MarkConfigModified();
                return;
            }
            _presetDropdown.Set(current, false);
            UpdateDeleteButtonState();
        }

        /// <summary>
        /// Builds the mod version from the MelonLoader info. Once the current UTC time reaches
        /// RenderMod.ExpirationTime it adds a localized suffix, and being bound as a function lets
        /// that suffix follow the language.
        /// </summary>
        private static string GetVersionText()
        {
            string text = "ADOFAI Renderer v" + Melon<RenderMod>.Instance.Info.Version;
            if (DateTime.UtcNow >= RenderMod.ExpirationTime)
            {
                text += " " + LocalizationManager.Get("ui.render_config.expired");
            }
            return text;
        }

        /// <summary>
        /// Logs the message as an error and shows it in a warning dialog. The single OK button only
        /// closes the dialog.
        /// </summary>
        private static void ShowValidationError(string message)
        {
            Melon<RenderMod>.Logger.Error(message);
            CommonWarningDialogUI.ShowDialog(
                LocalizationManager.Get("ui.render_config.validation_title"),
                message,
                new[]
                {
                    new DialogButton("OK", () => { }, null)
                });
        }

        // Layout helpers
        private static RectTransform[] CreateMultiColumnPanel(Transform parent, int columnCount, float spacing = 8f, float fieldSpacing = 8f)
        {
            // Fewer than one column is a caller error and throws, before any GameObject is
            // created.
            if (columnCount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(columnCount), "Column count must be at least 1.");
            }

            // A row of equal columns. Force-expand width, plus each column's flexible width of 1
            // and preferred width of 0, splits the space evenly whatever the content.
            GameObject panel = new GameObject($"{columnCount}ColPanel");
            panel.transform.SetParent(parent, false);
            panel.AddComponent<RectTransform>();
            HorizontalLayoutGroup layout = panel.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            panel.AddComponent<LayoutElement>().flexibleWidth = 1f;

            var columns = new RectTransform[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                columns[i] = CreateColumn(panel.transform, $"Col{i + 1}", fieldSpacing);
            }
            return columns;
        }

        /// <summary>
        /// Convenience for the common two-column case, returning the columns as a tuple.
        /// </summary>
        private static (RectTransform, RectTransform) CreateTwoColumnPanel(Transform parent, float spacing = 8f, float fieldSpacing = 8f)
        {
            RectTransform[] columns = CreateMultiColumnPanel(parent, 2, spacing, fieldSpacing);
            return (columns[0], columns[1]);
        }

        /// <summary>
        /// A vertical stack for one column. Min and preferred width of 0 stop wide children from
        /// pushing neighbouring columns aside.
        /// </summary>
        private static RectTransform CreateColumn(Transform parent, string name, float spacing)
        {
            GameObject column = new GameObject(name);
            column.transform.SetParent(parent, false);
            RectTransform rect = column.AddComponent<RectTransform>();
            VerticalLayoutGroup layout = column.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            LayoutElement le = column.AddComponent<LayoutElement>();
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            le.flexibleWidth = 1f;
            return rect;
        }

        /// <summary>
        /// One field per slot, holding a label and a control stacked with 3 px spacing, so they
        /// move together inside the column.
        /// </summary>
        private static RectTransform CreateFieldSlot(Transform column)
        {
            GameObject slot = new GameObject("Field");
            slot.transform.SetParent(column, false);
            RectTransform rect = slot.AddComponent<RectTransform>();
            VerticalLayoutGroup layout = slot.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            slot.AddComponent<LayoutElement>().flexibleWidth = 1f;
            return rect;
        }

        /// <summary>
        /// Creates a card through O5Factory and restyles its title. The title is found by the known
        /// header path or, failing that, by a child named TitleText, then set to 18 pt and bound
        /// for relocalization. If neither search finds it, the card keeps the factory title.
        /// </summary>
        private static (RectTransform, RectTransform) CreateCard(O5Context ctx, Transform parent, string titleKey, bool activeValue = true,
            Action<bool>? onActiveChanged = null, Action? onDeleteClick = null, bool showDeleteButton = false, bool showActiveToggle = false)
        {
            var (card, body) = O5Factory.Card(ctx, parent, LocalizationManager.Get(titleKey), activeValue, onActiveChanged, onDeleteClick, showDeleteButton, showActiveToggle);

            TextMeshProUGUI? titleText = card.Find("Header/TitleTrigger/TitleText")?.GetComponent<TextMeshProUGUI>()
                ?? card.GetComponentsInChildren<TextMeshProUGUI>(true).FirstOrDefault(t => t.gameObject.name == "TitleText");
            if (titleText)
            {
                titleText.fontSize = 18f;
                LocalizedText.Bind(titleText, titleKey);
            }
            return (card, body);
        }

        /// <summary>
        /// The label color defaults to the theme's dim text color. The text is bound to its key, so
        /// it changes with the language.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(O5Context ctx, Transform parent, string textKey, float fontSize = 13f, bool bold = true, Color? color = default)
        {
            TextMeshProUGUI label = O5Factory.ControlText(ctx, parent, fontSize, bold);
            label.text = LocalizationManager.Get(textKey);
            label.color = color ?? ctx.Theme.TextDim;
            LocalizedText.Bind(label, textKey);
            return label;
        }

        /// <summary>
        /// A thin wrapper that adds the localized label and its binding. Filters, clamp mode and
        /// callbacks pass through to O5Factory.Slider unchanged.
        /// </summary>
        private static O5Slider CreateSlider(O5Context ctx, Transform parent, string labelKey, string id, double defaultValue, double min, double max, double value,
            string format = "F0", ClampMode clampMode = ClampMode.Both, Func<double, double>? sliderFilter = null, Func<double, double>? inputFilter = null,
            Action<double>? onChanged = null, Action<double>? onComplete = null, bool showFill = true)
        {
            O5Slider slider = O5Factory.Slider(ctx, parent, defaultValue, min, max, value, format, clampMode, sliderFilter, inputFilter, onChanged, onComplete,
                LocalizationManager.Get(labelKey), id, showFill, null, null, null, false, null, null);
            if (slider.Label != null) LocalizedText.Bind(slider.Label, labelKey);
            return slider;
        }

        /// <summary>
        /// Adds the localized label binding to a factory button. The height is left to the factory
        /// when none is given.
        /// </summary>
        private static O5Button CreateButton(O5Context ctx, Transform parent, string textKey, string id, Action onClick, float? height = default)
        {
            O5Button button = O5Factory.Button(ctx, parent, onClick, LocalizationManager.Get(textKey), id, height);
            if (button.Label != null) LocalizedText.Bind(button.Label, textKey);
            return button;
        }

        /// <summary>
        /// An 18 px label row above the input, with the same key used for the placeholder. The
        /// wrapper keeps the label so SetFieldBlocked can dim it.
        /// </summary>
        private static O5InputFieldWrapper CreateInputField(O5Context ctx, Transform colParent, string labelKey, string defaultValue, string value, string id,
            TMP_InputField.CharacterValidation characterValidation = TMP_InputField.CharacterValidation.None, Action<string>? onChanged = null)
        {
            TextMeshProUGUI label = O5Factory.ControlText(ctx, colParent, 13f, true);
            label.text = LocalizationManager.Get(labelKey);
            label.color = ctx.Theme.TextDim;
            LocalizedText.Bind(label, labelKey);
            LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
            labelLE.preferredHeight = 18f;
            labelLE.minHeight = 18f;

            O5InputField input = O5Factory.Input(ctx, colParent, defaultValue, value, onChanged, LocalizationManager.Get(labelKey), null, id, null, false, false, null);
            if (input.Placeholder != null) LocalizedText.Bind(input.Placeholder, labelKey);
            input.InputField.characterValidation = characterValidation;
            return new O5InputFieldWrapper(input, label);
        }

        /// <summary>
        /// Blocks the control and dims its label. The wrapper's tween field is passed by ref so
        /// UpdateLabelDim can replace it.
        /// </summary>
        private static void SetFieldBlocked(O5InputFieldWrapper? input, bool blocked, bool noAnimate = false)
        {
            input?.component.SetBlocked(blocked, noAnimate);
            if (input?.label == null) return;
            UpdateLabelDim(input.label, ref input.tween, blocked, noAnimate);
        }

        /// <summary>
        /// Blocks the toggle and dims its label when one exists. Toggles built without a label only
        /// get the control blocked.
        /// </summary>
        private static void SetToggleBlocked(O5ToggleWrapper? toggle, bool blocked, bool noAnimate = false)
        {
            toggle?.component.SetBlocked(blocked, noAnimate);
            if (toggle?.label == null) return;
            UpdateLabelDim(toggle.label, ref toggle.tween, blocked, noAnimate);
        }

        /// <summary>
        /// Same as SetFieldBlocked, for the generic dropdown wrapper.
        /// </summary>
        private static void SetDropdownBlocked<T>(O5DropdownWrapper<T>? dropdown, bool blocked, bool noAnimate = false)
        {
            dropdown?.component.SetBlocked(blocked, noAnimate);
            if (dropdown?.label == null) return;
            UpdateLabelDim(dropdown.label, ref dropdown.tween, blocked, noAnimate);
        }

        /// <summary>
        /// Kills any running dim tween first so an older animation cannot override the new target.
        /// Blocked labels get 40% of the theme's dim alpha, and unblocked ones return to full. With
        /// noAnimate the color is set at once; otherwise a 0.2 s OutQuad tween runs and its handle
        /// is stored back.
        /// </summary>
        private static void UpdateLabelDim(TextMeshProUGUI label, ref ITweenHandle tweenHandle, bool blocked, bool noAnimate = false)
        {
            tweenHandle?.Kill(false);
            O5Context ctx = RendererUIManager.Context;
            Color baseColor = ctx.Theme.TextDim;
            Color targetColor = blocked ? new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * 0.4f) : baseColor;
            if (noAnimate)
            {
                label.color = targetColor;
                return;
            }
            tweenHandle = ctx.Tween.TweenColor(label, targetColor, 0.2f, null, O5Ease.OutQuad);
        }

        /// <summary>
        /// Replaces the sample-rate options with the list for the audio codec paired with
        /// videoCodec. When a config is given, it copies whatever value the dropdown holds after
        /// the swap back into it, so the config follows the dropdown.
        /// </summary>
        private static void UpdateSampleRateUI(Codec videoCodec, RenderConfig? config = null)
        {
            if (_sampleRateDropdown == null) return;

            _sampleRateDropdown.SetValues(CodecUtil.AvailableSampleRate[CodecUtil.AudioCodecMatch[videoCodec]]);
            if (config != null)
            {
                config.AudioConfig.AudioSampleRate = _sampleRateDropdown.Value;
            }
        }

        /// <summary>
        /// For CBR, max bitrate and QP are blocked; for VBR only QP is blocked; for CQP, bitrate
        /// and max bitrate are blocked; any other mode leaves all three open. PNG sequence output
        /// blocks every video encoder control and the file extension. Audio off blocks bitrate,
        /// channels and sample rate, but never the audio toggle itself.
        /// </summary>
        private static void UpdateUIBlock(RenderConfig config, bool noAnimate = false)
        {
            RateControlMode rateControl = config.VideoConfig.RateControlMode;

            bool codecBlocked = false;
            bool rateControlBlocked = false;
            bool bitrateBlocked = rateControl == RateControlMode.CQP;
            bool maxBitrateBlocked = rateControl is RateControlMode.CBR or RateControlMode.CQP;
            bool qpBlocked = rateControl is RateControlMode.CBR or RateControlMode.VBR;
            bool forceSoftwareBlocked = false;
            bool keyframeBlocked = false;

            bool isPngSequence = config.OutputMode == RenderConfig.RenderOutputMode.PNGSequence;
            codecBlocked |= isPngSequence;
            rateControlBlocked |= isPngSequence;
            bitrateBlocked |= isPngSequence;
            maxBitrateBlocked |= isPngSequence;
            qpBlocked |= isPngSequence;
            forceSoftwareBlocked |= isPngSequence;
            keyframeBlocked |= isPngSequence;

            bool audioBlocked = !config.AudioConfig.RenderAudio;

            SetDropdownBlocked(_codecDropdown, codecBlocked, noAnimate);
            SetDropdownBlocked(_rateControlDropdown, rateControlBlocked, noAnimate);
            SetFieldBlocked(_bitrateInput, bitrateBlocked, noAnimate);
            SetFieldBlocked(_maxBitrateInput, maxBitrateBlocked, noAnimate);
            SetFieldBlocked(_qpInput, qpBlocked, noAnimate);
            SetToggleBlocked(_forceSoftwareToggle, forceSoftwareBlocked, noAnimate);
            _keyframeIntervalSlider?.SetBlocked(keyframeBlocked, noAnimate);
            _audioBitrateSlider?.SetBlocked(audioBlocked, noAnimate);
            SetDropdownBlocked(_channelsDropdown, audioBlocked, noAnimate);
            SetDropdownBlocked(_sampleRateDropdown, audioBlocked, noAnimate);
            SetDropdownBlocked(_fileExtensionDropdown, isPngSequence, noAnimate);
        }

        /// <summary>
        /// Puts a label and an input in a vertical container added directly to the parent at full
        /// width. It returns the raw input without a wrapper, so its label is never dimmed.
        /// </summary>
        private static O5InputField CreateFullWidthInputField(O5Context ctx, Transform parent, string labelKey, string defaultValue, string value, string id, Action<string>? onChanged = null)
        {
            GameObject container = new GameObject("FullWidth_" + id);
            container.transform.SetParent(parent, false);
            RectTransform rect = container.AddComponent<RectTransform>();
            VerticalLayoutGroup layout = container.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 3f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            TextMeshProUGUI label = O5Factory.ControlText(ctx, rect, 13f, true);
            label.text = LocalizationManager.Get(labelKey);
            label.color = ctx.Theme.TextDim;
            LocalizedText.Bind(label, labelKey);
            LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
            labelLE.preferredHeight = 18f;
            labelLE.minHeight = 18f;

            O5InputField input = O5Factory.Input(ctx, rect, defaultValue, value, onChanged, LocalizationManager.Get(labelKey), null, id, null, false, false, null);
            if (input.Placeholder != null) LocalizedText.Bind(input.Placeholder, labelKey);
            return input;
        }

        /// <summary>
        /// When generateLabel is true, a label row is made above the toggle, blank if labelKey is
        /// empty. Either way the toggle gets its own localized text, and the wrapper holds the
        /// label or null.
        /// </summary>
        private static O5ToggleWrapper CreateToggleField(O5Context ctx, Transform colParent, string labelKey, bool? defaultValue, bool value, string toggleTextKey, string id,
            Action<bool>? onChanged = null, bool generateLabel = true)
        {
            TextMeshProUGUI? label = null;
            if (generateLabel)
            {
                label = O5Factory.ControlText(ctx, colParent, 13f, true);
                label.text = string.IsNullOrEmpty(labelKey) ? "" : LocalizationManager.Get(labelKey);
                label.color = ctx.Theme.TextDim;
                LocalizedText.Bind(label, labelKey);
                LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
                labelLE.preferredHeight = 18f;
                labelLE.minHeight = 18f;
            }

            O5Toggle toggle = O5Factory.Toggle(ctx, colParent, defaultValue, value, onChanged,
                !string.IsNullOrEmpty(toggleTextKey) ? LocalizationManager.Get(toggleTextKey) : "", id);
            if (toggle.Label != null && !string.IsNullOrEmpty(toggleTextKey)) LocalizedText.Bind(toggle.Label, toggleTextKey);
            return new O5ToggleWrapper(toggle, label);
        }

        /// <summary>
        /// Builds a label, then a holder with a 50 px preferred height in which the factory builds
        /// the dropdown. Null selections are filtered out before onChanged is called.
        /// </summary>
        private static O5DropdownWrapper<T> CreateDropdownField<T>(O5Context ctx, Transform colParent, string labelKey, T defaultValue, T value, IReadOnlyList<T> values,
            Func<T, string> display, string id, Action<T>? onChanged = null)
        {
            TextMeshProUGUI label = O5Factory.ControlText(ctx, colParent, 13f, true);
            label.text = LocalizationManager.Get(labelKey);
            label.color = ctx.Theme.TextDim;
            LocalizedText.Bind(label, labelKey);
            LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
            labelLE.preferredHeight = 18f;
            labelLE.minHeight = 18f;

            GameObject holder = new GameObject("DD_" + id);
            holder.transform.SetParent(colParent, false);
            LayoutElement holderLE = holder.AddComponent<LayoutElement>();
            holderLE.preferredHeight = 50f;
            holderLE.minHeight = 0f;

            O5Dropdown<T> dropdown = O5Factory.DropDown(ctx, holder.transform, defaultValue, value, values, display, val =>
            {
                if (val != null) onChanged?.Invoke(val);
            }, id);
            return new O5DropdownWrapper<T>(dropdown, label);
        }

        /// <summary>
        /// The holder height follows the theme's control height for body text, and the canvas root
        /// is passed to the factory alongside the holder. Afterwards the header is laid out again:
        /// the preview goes up to 28% width, the toggle area to 30%, and the hex input starts at
        /// 32% with 15 pt text. Any missing child is skipped.
        /// </summary>
        private static O5ColorPicker CreateColorPickerField(O5Context ctx, Transform colParent, Color? defaultValue, Color value, string id, Action<Color>? onChanged = null)
        {
            GameObject holder = new GameObject("CP_" + id);
            holder.transform.SetParent(colParent, false);
            LayoutElement holderLE = holder.AddComponent<LayoutElement>();
            float height = ctx.Theme.ControlHeightFor(ctx.Theme.FontSizeBody);
            holderLE.preferredHeight = height;
            holderLE.minHeight = height;

            RectTransform canvasRoot = RendererUIManager.Instance.WindowManager.Canvas.Root.GetComponent<RectTransform>();
            O5ColorPicker picker = O5Factory.ColorPicker(ctx, holder.transform, canvasRoot, null, defaultValue, value, onChanged, onChanged, id, null);

            if (picker.Rect.Find("Header") is RectTransform header)
            {
                if (header.Find("Preview") is RectTransform preview)
                {
                    preview.anchorMax = new Vector2(0.28f, 1f);
                }
                if (header.Find("ToggleArea") is RectTransform toggleArea)
                {
                    toggleArea.anchorMax = new Vector2(0.3f, 1f);
                }
                if (header.Find("HexInput") is RectTransform hexInput)
                {
                    hexInput.anchorMin = new Vector2(0.32f, 0f);
                    TMP_InputField hexField = hexInput.GetComponentInChildren<TMP_InputField>();
                    if (hexField != null && hexField.textComponent != null)
                    {
                        hexField.textComponent.fontSize = 15f;
                    }
                }
            }
            return picker;
        }

        /// <summary>
        /// Horizontal mode puts a label sized to its text on the left and gives the control the
        /// rest of the row. Vertical mode stacks an 18 px label above a full-width control. The row
        /// height defaults to the theme's control height for body text.
        /// </summary>
        private static SegmentedControl<T> CreateSegmentedField<T>(O5Context ctx, Transform parent, string labelKey, T defaultValue, T value, IReadOnlyList<SegmentOption<T>> options,
            string id, Action<T>? onChanged = null, bool horizontal = true, float? height = default)
        {
            float rowHeight = height ?? ctx.Theme.ControlHeightFor(ctx.Theme.FontSizeBody);
            GameObject field = new GameObject("Field_Seg_" + id);
            field.transform.SetParent(parent, false);
            RectTransform rect = field.AddComponent<RectTransform>();

            if (horizontal)
            {
                HorizontalLayoutGroup hLayout = field.AddComponent<HorizontalLayoutGroup>();
                hLayout.spacing = 16f;
                hLayout.childAlignment = TextAnchor.MiddleLeft;
                hLayout.childControlWidth = true;
                hLayout.childControlHeight = true;
                hLayout.childForceExpandWidth = false;
                hLayout.childForceExpandHeight = false;
                LayoutElement fieldLE = field.AddComponent<LayoutElement>();
                fieldLE.preferredHeight = rowHeight;
                fieldLE.flexibleWidth = 1f;

                if (!string.IsNullOrEmpty(labelKey))
                {
                    TextMeshProUGUI label = O5Factory.ControlText(ctx, rect, ctx.Theme.FontSizeBody, true);
                    label.text = LocalizationManager.Get(labelKey);
                    label.color = ctx.Theme.TextDim;
                    LocalizedText.Bind(label, labelKey);
                    LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
                    ContentSizeFitter fitter = label.gameObject.AddComponent<ContentSizeFitter>();
                    fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                    fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                    labelLE.flexibleWidth = 0f;
                }

                SegmentedControl<T> hControl = SegmentedControl<T>.Create(ctx, rect, id, defaultValue, value, options, rowHeight, onChanged);
                LayoutElement hControlLE = hControl.Rect.GetComponent<LayoutElement>() ?? hControl.Rect.gameObject.AddComponent<LayoutElement>();
                hControlLE.flexibleWidth = 1f;
                hControlLE.preferredHeight = rowHeight;
                return hControl;
            }

            VerticalLayoutGroup vLayout = field.AddComponent<VerticalLayoutGroup>();
            vLayout.spacing = 3f;
            vLayout.childControlWidth = true;
            vLayout.childControlHeight = true;
            vLayout.childForceExpandWidth = true;
            vLayout.childForceExpandHeight = false;
            field.AddComponent<LayoutElement>().flexibleWidth = 1f;

            if (!string.IsNullOrEmpty(labelKey))
            {
                TextMeshProUGUI label = O5Factory.ControlText(ctx, rect, ctx.Theme.FontSizeBody, true);
                label.text = LocalizationManager.Get(labelKey);
                label.color = ctx.Theme.TextDim;
                LocalizedText.Bind(label, labelKey);
                LayoutElement labelLE = label.gameObject.AddComponent<LayoutElement>();
                labelLE.preferredHeight = 18f;
                labelLE.minHeight = 18f;
            }

            SegmentedControl<T> vControl = SegmentedControl<T>.Create(ctx, rect, id, defaultValue, value, options, rowHeight, onChanged);
            LayoutElement vControlLE = vControl.Rect.GetComponent<LayoutElement>() ?? vControl.Rect.gameObject.AddComponent<LayoutElement>();
            vControlLE.flexibleWidth = 1f;
            vControlLE.preferredHeight = rowHeight;
            return vControl;
        }

        /// <summary>
        /// Hiding closes the pickers first, while showing does not reopen them.
        /// </summary>
        private static void SetWindowActive(bool enabled)
        {
            if (!enabled) CloseAllPickers();
            _configWindow?.Rect.gameObject.SetActive(enabled);
        }

        // Snap to the nearest value in the list
        internal static double FindNearest(double[] array, double value)
        {
            // Returns the entry nearest by absolute distance. OrderBy is a stable sort, so on a
            // tie the earlier entry wins. Example: 160 in the audio list is 32 away from both 128
            // and 192 and returns 128. Throws on an empty array.
            return array.OrderBy(n => Math.Abs(n - value)).First();
        }
    }
}
