// Replacement of the O5Kit UI toolkit's core: the context (config, theme, sprites, fonts, tweens,
// tooltip), the base of every control with its blocked state, windows and the window manager.
// Windows and controls are GameObjects with uGUI components; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using O5Kit.Factory;

namespace O5Kit.Core
{
    public sealed class O5Config
    {
        public KeyCode ToggleKey { get; set; } = KeyCode.None;
        public float UIScale { get; set; } = 1f;
        /// <summary>A middle click on a control puts back its default value.</summary>
        public bool MiddleClickToDefault { get; set; }
        public double SliderSensitivity { get; set; } = 1.0;
    }

    public record O5Theme
    {
        public Color PanelBG { get; init; } = new(0.1f, 0.1f, 0.1f, 1f);
        public Color TopBar { get; init; } = new(0.05f, 0.05f, 0.05f, 1f);
        public Color MenuBG { get; init; } = new(0.12f, 0.12f, 0.12f, 1f);
        public Color MenuHover { get; init; } = new(0.3f, 0.3f, 0.3f, 1f);
        public Color ObjectBG { get; init; } = new(0.15f, 0.15f, 0.15f, 1f);
        public Color ObjectButton { get; init; } = new(0.2f, 0.2f, 0.2f, 1f);
        public Color ObjectActive { get; init; } = new(0.25f, 0.55f, 1f, 1f);
        public Color ObjectActiveBright { get; init; } = new(0.45f, 0.7f, 1f, 1f);
        public Color ControlOutlineIdle { get; init; } = new(1f, 1f, 1f, 0.2f);
        public Color ControlOutlineHover { get; init; } = new(1f, 1f, 1f, 0.5f);
        public Color ButtonHover { get; init; } = new(0.28f, 0.28f, 0.28f, 1f);
        public Color ButtonPressed { get; init; } = new(0.35f, 0.35f, 0.35f, 1f);
        public Color CardHeader { get; init; } = new(0.18f, 0.18f, 0.18f, 1f);
        public Color CardPanel { get; init; } = new(0.12f, 0.12f, 0.12f, 1f);
        public Color SoftRed { get; init; } = new(1f, 0.45f, 0.45f, 1f);
        public Color MathOk { get; init; } = new(0.4f, 0.8f, 0.5f, 1f);
        public Color MathWarn { get; init; } = new(1f, 0.7f, 0.3f, 1f);
        public Color MathErr { get; init; } = new(1f, 0.45f, 0.45f, 1f);
        public Color Outline { get; init; } = new(1f, 1f, 1f, 0.15f);
        public Color Text { get; init; } = Color.white;
        public float TextDimAlpha { get; init; } = 0.6f;
        public float CornerRadius { get; init; } = 8f;
        public float OutlineWidth { get; init; } = 1f;
        public float ControlHeight { get; init; } = 36f;
        public float FontSizeBody { get; init; } = 16f;
        public float FontSizeH1 { get; init; } = 32f;

        /// <summary>The text colour at TextDimAlpha.</summary>
        public Color TextDim => new(Text.r, Text.g, Text.b, Text.a * TextDimAlpha);

        public static O5Theme Dark { get; } = new();

        /// <summary>The control height for a font size, scaled from the body size.</summary>
        public float ControlHeightFor(float fontSize) => Mathf.Max(ControlHeight, ControlHeight * fontSize / FontSizeBody);
    }

    /// <summary>The sprites controls are drawn with; blank placeholders here.</summary>
    public sealed class O5Sprites
    {
        public Sprite RoundedControl { get; } = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        public Sprite RoundedOutline { get; } = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
    }

    /// <summary>Supplies the fonts controls use.</summary>
    public interface IO5FontProvider
    {
        TMP_FontAsset Regular { get; }
        TMP_FontAsset Bold { get; }
    }

    internal sealed class DefaultFonts : IO5FontProvider
    {
        public TMP_FontAsset Regular { get; } = TMP_FontAsset.CreateFontAsset("O5 Regular");
        public TMP_FontAsset Bold { get; } = TMP_FontAsset.CreateFontAsset("O5 Bold");
    }

    public enum O5Ease { Linear, OutQuad, OutCubic }

    public interface ITweenHandle
    {
        bool IsActive { get; }
        void Kill(bool complete);
    }

    /// <summary>Colour tweens, advanced with the unscaled frame time by O5Object.TickAll.</summary>
    public sealed class O5Tween
    {
        private static readonly List<O5Tween> Services = new();
        private readonly List<ColorTween> _running = new();

        public O5Tween() => Services.Add(this);

        private sealed class ColorTween : ITweenHandle
        {
            public Func<Color> Getter;
            public Action<Color> Setter;
            public Color From, To;
            public float Duration, Elapsed;
            public Action OnComplete;
            public O5Ease Ease;
            public O5Tween Owner;
            public bool IsActive { get; set; } = true;

            public void Kill(bool complete)
            {
                if (!IsActive) return;
                IsActive = false;
                Owner._running.Remove(this);
                if (complete) Finish();
            }

            public void Finish()
            {
                Setter(To);
                OnComplete?.Invoke();
            }
        }

        public ITweenHandle TweenColor(Func<Color> getter, Action<Color> setter, Color target, float duration, Action onComplete = null, O5Ease ease = O5Ease.OutQuad)
        {
            var t = new ColorTween { Getter = getter, Setter = setter, From = getter(), To = target, Duration = duration, OnComplete = onComplete, Ease = ease, Owner = this };
            if (duration <= 0)
            {
                t.IsActive = false;
                t.Finish();
                return t;
            }
            _running.Add(t);
            return t;
        }

        public ITweenHandle TweenColor(Graphic target, Color color, float duration, Action onComplete = null, O5Ease ease = O5Ease.OutQuad) =>
            TweenColor(() => target.color, c => { if (target) target.color = c; }, color, duration, onComplete, ease);

        internal static void TickAll(float dt)
        {
            foreach (var service in Services.ToArray())
                foreach (var t in service._running.ToArray())
                {
                    t.Elapsed += dt;
                    float k = Mathf.Clamp01(t.Elapsed / t.Duration);
                    float e = t.Ease switch { O5Ease.OutQuad => 1 - (1 - k) * (1 - k), O5Ease.OutCubic => 1 - (1 - k) * (1 - k) * (1 - k), _ => k };
                    t.Setter(Color.Lerp(t.From, t.To, e));
                    if (k >= 1f) t.Kill(true);
                }
        }

        internal void KillAll()
        {
            foreach (var t in _running.ToArray()) t.Kill(false);
            Services.Remove(this);
        }
    }

    /// <summary>One tooltip line shown for the control under the pointer.</summary>
    public sealed class O5Tooltip
    {
        private readonly O5Context _ctx;
        private TextMeshProUGUI _text;
        private Func<string> _current;

        internal O5Tooltip(O5Context ctx) { _ctx = ctx; }

        public void Initialize(Transform root)
        {
            var go = new GameObject("O5Tooltip", typeof(RectTransform));
            go.transform.SetParent(root, false);
            _text = O5Factory.ControlText(_ctx, go.transform, _ctx.Theme.FontSizeBody * 0.8f);
            go.SetActive(false);
        }

        internal void Show(Func<string> text) => _current = text;

        public void Tick()
        {
            if (_text == null || _current == null) return;
            _text.text = _current();
            _text.transform.parent.gameObject.SetActive(true);
        }

        public void Hide()
        {
            _current = null;
            if (_text) _text.transform.parent.gameObject.SetActive(false);
        }

        internal void Dispose()
        {
            if (_text) UnityEngine.Object.Destroy(_text.transform.parent.gameObject);
        }
    }

    public sealed class O5Context : IDisposable
    {
        private readonly bool _ownsTween;

        public O5Context(O5Config config, O5Theme theme, O5Sprites sprites = null, Material material = null, IO5FontProvider fonts = null, O5Tween tween = null)
        {
            Config = config ?? new O5Config();
            Theme = theme ?? O5Theme.Dark;
            Sprites = sprites ?? new O5Sprites();
            Material = material;
            Fonts = fonts ?? new DefaultFonts();
            _ownsTween = tween == null;
            Tween = tween ?? new O5Tween();
            Tooltip = new O5Tooltip(this);
        }

        public O5Config Config { get; }
        public O5Theme Theme { get; }
        public O5Sprites Sprites { get; }
        /// <summary>The material every image of the context is drawn with; null for the default.</summary>
        public Material Material { get; }
        public IO5FontProvider Fonts { get; }
        public O5Tween Tween { get; }
        public O5Tooltip Tooltip { get; }

        /// <summary>Re-evaluates EnabledWhen of this context's objects at once.</summary>
        public void NotifyEnabledChanged(bool enabled)
        {
            foreach (var o in O5Object.Live.Where(o => o.Ctx == this).ToArray()) o.Tick();
        }

        public void Dispose()
        {
            Tooltip.Dispose();
            if (_ownsTween) Tween.KillAll();
        }
    }

    /// <summary>
    /// The base of every control: its context, id and root rect, a blocked state that stops user
    /// input to its uGUI selectables, and an optional EnabledWhen checked on every tick.
    /// </summary>
    public abstract class O5Object : IDisposable
    {
        internal static readonly List<O5Object> Live = new();
        private static int _tickedFrame = -1;

        protected O5Object(O5Context ctx, string id, RectTransform rect)
        {
            Ctx = ctx;
            Id = id;
            Rect = rect;
            Live.Add(this);
        }

        public O5Context Ctx { get; }
        public string Id { get; }
        public RectTransform Rect { get; }
        public bool IsDisposed { get; private set; }
        public bool IsBlocked { get; private set; }
        public Func<bool> EnabledWhen { get; set; }

        public virtual void SetBlocked(bool blocked, bool noAnimate = false)
        {
            IsBlocked = blocked;
            if (!Rect) return;
            foreach (var s in Rect.GetComponentsInChildren<Selectable>(true)) s.interactable = !blocked;
        }

        internal void Tick()
        {
            if (EnabledWhen == null) return;
            bool blocked = !EnabledWhen();
            if (blocked != IsBlocked) SetBlocked(blocked);
        }

        /// <summary>
        /// Ticks every live object and advances the tweens by the frame's unscaled time, once a
        /// frame however many hosts call it.
        /// </summary>
        public static void TickAll()
        {
            if (Time.frameCount == _tickedFrame) return;
            _tickedFrame = Time.frameCount;
            foreach (var o in Live.ToArray())
            {
                if (!o.Rect) o.Dispose();
                else o.Tick();
            }
            O5Tween.TickAll(Time.unscaledDeltaTime);
        }

        public virtual void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            Live.Remove(this);
            if (Rect) UnityEngine.Object.Destroy(Rect.gameObject);
        }
    }

    public sealed class O5WindowOptions
    {
        public string Id { get; set; } = "O5Window";
        public string Title { get; set; } = "";
        public Vector2 Size { get; set; } = new(400, 300);
        public Vector2 MinSize { get; set; } = new(200, 150);
        public bool Draggable { get; set; } = true;
        public bool Resizable { get; set; }
        public bool ShowCloseButton { get; set; } = true;
        public bool ShowOutline { get; set; }
        public RectOffset Padding { get; set; } = new(10, 10, 10, 10);
    }

    /// <summary>A panel with a title bar (title and close button) and a content area.</summary>
    public sealed class O5Window : IDisposable
    {
        private O5Window(RectTransform rect, RectTransform content, TextMeshProUGUI title)
        {
            Rect = rect;
            Content = content;
            TitleText = title;
        }

        public RectTransform Rect { get; }
        public RectTransform Content { get; }
        public TextMeshProUGUI TitleText { get; }
        public event Action<O5Window> CloseRequested;

        public static O5Window Create(O5Context ctx, Transform parent, O5WindowOptions options)
        {
            var root = new GameObject(options.Id, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rect = (RectTransform)root.transform;
            rect.sizeDelta = options.Size;
            root.AddComponent<Image>().color = ctx.Theme.PanelBG;
            if (options.ShowOutline) root.AddComponent<Outline>().effectColor = ctx.Theme.Outline;

            var bar = new GameObject("TopBar", typeof(RectTransform));
            bar.transform.SetParent(rect, false);
            bar.AddComponent<Image>().color = ctx.Theme.TopBar;
            var title = O5Factory.ControlText(ctx, bar.transform, ctx.Theme.FontSizeBody, true);
            title.gameObject.name = "Title";
            title.text = options.Title;

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(rect, false);
            var contentRect = (RectTransform)content.transform;
            contentRect.offsetMin = new Vector2(options.Padding.left, options.Padding.bottom);
            contentRect.offsetMax = new Vector2(-options.Padding.right, -options.Padding.top);

            var window = new O5Window(rect, contentRect, title);
            if (options.ShowCloseButton)
                O5Factory.Button(ctx, bar.transform, () => window.CloseRequested?.Invoke(window), "X", options.Id + "_close");
            return window;
        }

        public void SetTitle(string title) => TitleText.text = title;
        public void BringToFront() => Rect.SetAsLastSibling();

        public void Dispose()
        {
            if (Rect) UnityEngine.Object.Destroy(Rect.gameObject);
        }
    }

    /// <summary>The canvas a window manager puts its windows on.</summary>
    public sealed class O5Canvas
    {
        internal O5Canvas(GameObject root) { Root = root; }
        public GameObject Root { get; }
    }

    public sealed class O5WindowManager : IDisposable
    {
        private readonly O5Context _ctx;
        private readonly List<O5Window> _windows = new();

        private O5WindowManager(O5Context ctx, O5Canvas canvas)
        {
            _ctx = ctx;
            Canvas = canvas;
        }

        public O5Canvas Canvas { get; }

        /// <summary>Creates a screen-overlay canvas named canvasName under parent.</summary>
        public static O5WindowManager Create(O5Context ctx, Transform parent, string canvasName)
        {
            var go = new GameObject(canvasName, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080) / ctx.Config.UIScale;
            go.AddComponent<GraphicRaycaster>();
            return new O5WindowManager(ctx, new O5Canvas(go));
        }

        public O5Window Create(O5WindowOptions options)
        {
            var w = O5Window.Create(_ctx, Canvas.Root.transform, options);
            _windows.Add(w);
            return w;
        }

        public void Dispose()
        {
            foreach (var w in _windows) w.Dispose();
            _windows.Clear();
            if (Canvas.Root) UnityEngine.Object.Destroy(Canvas.Root);
        }
    }
}
