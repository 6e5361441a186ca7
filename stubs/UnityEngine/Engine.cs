// Stand-in for the engine's player loop and its static services: Time, Input, Application,
// Screen, Cursor, Debug, Random, Resources and SystemInfo. Engine is the part the host drives: it
// runs one frame at a time (Start, Update, coroutines, LateUpdate, camera rendering, end of frame)
// and feeds the keyboard, the focus flag and the quit request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Game time a frame advances while Time.captureDeltaTime is 0: 60 frames a second.</summary>
        public const float FrameStep = 1f / 60f;

        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>Set by Application.Quit; the host stops its loop when it is true.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Raised at the start of each frame and at its render; the rendering stand-in joins here.</summary>
        internal static event Action FrameStart, RenderPhase;

        public static void SetKey(KeyCode key, bool down) => Input.Queue(key, down);

        public static void SetFocused(bool focused) => Application.Focused = focused;

        public static void SetScreenSize(int width, int height)
        {
            Screen.Width = width;
            Screen.Height = height;
        }

        /// <summary>Runs one frame in the engine's order.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            AudioSettings.Advance(Time.unscaledDeltaTimeInternal);
            Input.BeginFrame();
            FrameStart?.Invoke();

            foreach (var mb in Ordered())
                if (!mb.Started && mb.isActiveAndEnabled)
                {
                    mb.Started = true;
                    mb.SendMessageNow("Start");
                }
            foreach (var mb in Ordered())
                if (mb.Started && mb.isActiveAndEnabled) mb.SendMessageNow("Update");
            Object.ProcessPendingDestroys();

            Coroutines.Resume(endOfFrame: false);
            Object.ProcessPendingDestroys();

            foreach (var mb in Ordered())
                if (mb.Started && mb.isActiveAndEnabled) mb.SendMessageNow("LateUpdate");
            Object.ProcessPendingDestroys();

            RenderPhase?.Invoke();

            Coroutines.Resume(endOfFrame: true);
            Object.ProcessPendingDestroys();
        }

        private static List<MonoBehaviour> Ordered() =>
            MonoBehaviour.Live.ToList().OrderBy(mb => mb.ExecutionOrder).ThenBy(mb => mb.Sequence).ToList();

        /// <summary>Destroys every object, persistent ones included, and resets clocks and input.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go && go.transform.parent == null) Object.DestroyImmediate(go);
            Object.PendingDestroy.Clear();
            Coroutines.Clear();
            Time.ResetClock();
            AudioSettings.Advance(-AudioSettings.dspTime);
            Input.Clear();
            Application.Focused = true;
            QuitRequested = false;
        }

        /// <summary>Destroys every root object not kept by DontDestroyOnLoad, as a scene change does.</summary>
        public static void UnloadSceneObjects()
        {
            foreach (var go in GameObject.All.ToArray())
                if (go && go.transform.parent == null && !go.Persistent) Object.DestroyImmediate(go);
        }
    }

    public static class Time
    {
        private static int _frameCount;
        private static double _time, _unscaledTime;
        private static float _deltaTime, _unscaledDeltaTime;

        /// <summary>The unpatched frame counter that the engine itself uses.</summary>
        internal static int FrameCountInternal => _frameCount;
        internal static double TimeInternal => _time;
        internal static float unscaledDeltaTimeInternal => _unscaledDeltaTime;

        public static int frameCount => _frameCount;
        public static float time => (float)_time;
        public static double timeAsDouble => _time;
        public static float unscaledTime => (float)_unscaledTime;
        public static double unscaledTimeAsDouble => _unscaledTime;
        public static float deltaTime => _deltaTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        /// <summary>
        /// Returns the raw frame delta with no smoothing, unlike Unity, which smooths it over
        /// recent frames.
        /// </summary>
        public static float smoothDeltaTime => _deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>When above 0, each frame advances game time by exactly this much.</summary>
        public static float captureDeltaTime { get; set; }

        public static int captureFramerate
        {
            get => captureDeltaTime > 0 ? (int)Math.Round(1 / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }

        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            _frameCount++;
            // Without a capture delta, each frame counts as exactly FrameStep of game time
            // whatever the wall clock did, where Unity measures the real frame time.
            _unscaledDeltaTime = captureDeltaTime > 0 ? captureDeltaTime : Engine.FrameStep;
            _deltaTime = _unscaledDeltaTime * timeScale;
            _unscaledTime += _unscaledDeltaTime;
            _time += _deltaTime;
        }

        internal static void ResetClock()
        {
            _frameCount = 0;
            _time = _unscaledTime = 0;
            _deltaTime = _unscaledDeltaTime = 0;
            timeScale = 1f;
            captureDeltaTime = 0f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Down = new(), Up = new();
        private static readonly List<(KeyCode key, bool down)> Pending = new();

        internal static void Queue(KeyCode key, bool down) => Pending.Add((key, down));

        internal static void BeginFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (var (key, down) in Pending)
            {
                if (down && Held.Add(key)) Down.Add(key);
                else if (!down && Held.Remove(key)) Up.Add(key);
            }
            Pending.Clear();
        }

        internal static void Clear()
        {
            Held.Clear();
            Down.Clear();
            Up.Clear();
            Pending.Clear();
        }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Down.Count > 0;
        /// <summary>
        /// The mouse position is always the origin, where Unity reports the cursor; only mouse
        /// buttons are fed, as keys from Mouse0 on.
        /// </summary>
        public static Vector3 mousePosition => Vector3.zero;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        internal static bool Focused = true;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;

        public static bool isFocused => Focused;
        public static bool isPlaying => true;
        public static bool isBatchMode => false;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string unityVersion => "2022.3";
        /// <summary>
        /// The platform is always LinuxPlayer and both paths are the program's base folder,
        /// whatever the host system, where Unity reports the real platform and a per-user data
        /// folder.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static string dataPath => AppContext.BaseDirectory;
        public static string persistentDataPath => AppContext.BaseDirectory;

        /// <summary>Asks every wantsToQuit handler; the quit goes ahead only if none refuses.</summary>
        public static void Quit()
        {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(h => !h()))
                return;
            quitting?.Invoke();
            Engine.QuitRequested = true;
        }

        /// <summary>No browser is opened; the request is written to the log.</summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        internal static void Log(string message, LogType type)
        {
            // Listeners get an empty stack trace, where Unity passes the captured one, and the
            // console copy is written only when no listener is attached.
            if (logMessageReceived != null) logMessageReceived(message, "", type);
            else Console.WriteLine(message);
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, OSXPlayer = 1, LinuxPlayer = 13 }

    public static class Screen
    {
        internal static int Width = 1920, Height = 1080;
        public static int width => Width;
        public static int height => Height;
        public static bool fullScreen { get; set; }
        public static float dpi => 96f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.ToString(), LogType.Exception);
    }

    /// <summary>The engine's random generator, reproducible after InitState.</summary>
    public static class Random
    {
        private static System.Random _rng = new();

        public static void InitState(int seed) => _rng = new System.Random(seed);
        /// <summary>
        /// Both values come from NextDouble, which never yields 1, so max is never returned, while
        /// Unity's float Range and value can return their upper bound.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
    }

    /// <summary>The game's built-in resources, registered by the game by path.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new();

        public static void Register(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var a) ? a as T : null;
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => false;
        public static bool SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat format) => false;
        public static string graphicsDeviceName => "Stand-in graphics device";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
    }
}
