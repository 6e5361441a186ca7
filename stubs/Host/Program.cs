// The start, standing in for the mod loader and the game's main loop: loads every melon assembly
// beside it, applies each one's Harmony patches as the loader does, calls the melon lifecycle,
// opens the editor scene (with --level), replays an input file as keyboard and mouse, and runs
// the frames. It prints the mods' log lines and the game's events.
//
//   Host --game-root DIR [--level FILE] [--input FILE] [--frames N]
//
// Input file, one event a line, "<frame> <event>":
//   key <KeyCode> down|up          engine key state
//   async <KeyCode> down|up <ms>   a SkyHook event with its time
//   click <name>                   click the UI object with that GameObject name or element id
//   set <name> <value>             set that control's value as a user would (no value: empty text)
//   language <SystemLanguage>      change the game's language as its settings do
//   focus false|true               the game window loses or gets back focus
//   screen                         print each active UI text and each control's shown state
//   quit                           Application.Quit
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host;

public static class Program
{
    private static readonly HashSet<Assembly> Patched = new();

    public static int Main(string[] args)
    {
        string gameRoot = null, level = null, input = null;
        int frames = -1;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--game-root": gameRoot = args[i + 1]; break;
                case "--level": level = args[i + 1]; break;
                case "--input": input = args[i + 1]; break;
                case "--frames": frames = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
            }
        }
        if (gameRoot == null)
        {
            Console.Error.WriteLine("Usage: Host --game-root DIR [--level FILE] [--input FILE] [--frames N]");
            return 2;
        }
        Run(gameRoot, level, input == null ? new List<string>() : File.ReadAllLines(input).ToList(), frames);
        return 0;
    }

    /// <summary>One start of the game with the mods, until the frame limit or a quit.</summary>
    public static void Run(string gameRoot, string level, IList<string> inputLines, int frames)
    {
        var session = Session.Start(gameRoot, level, inputLines);
        while ((frames < 0 || session.Frame < frames) && session.Step()) { }
        session.Stop();
    }

    /// <summary>
    /// A started game: Step runs the next frame, first applying that frame's input events; frames
    /// are paced to 60 a second unless Time.captureDeltaTime is set.
    /// </summary>
    public sealed class Session
    {
        private readonly Dictionary<int, List<string>> _events;
        private readonly List<MelonBase> _melons;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _next;

        private Session(Dictionary<int, List<string>> events, List<MelonBase> melons)
        {
            _events = events;
            _melons = melons;
        }

        public int Frame { get; private set; }

        public static Session Start(string gameRoot, string level, IEnumerable<string> inputLines)
        {
            Engine.Reset();
            MelonEnvironment.GameRootDirectory = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Path.Combine(MelonEnvironment.GameRootDirectory, "UserData"));
            Directory.CreateDirectory(MelonEnvironment.UserLibsDirectory);
            Application.logMessageReceived -= Print;
            Application.logMessageReceived += Print;

            var events = inputLines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#'))
                .Select(l => l.Split(' ', 2)).GroupBy(p => int.Parse(p[0], CultureInfo.InvariantCulture))
                .ToDictionary(g => g.Key, g => g.Select(p => p[1]).ToList());

            SceneLoader.Boot();
            AsyncInputManager.isActive = events.Values.Any(list => list.Any(e => e.StartsWith("async ")));
            ADOBase.levelPath = level == null ? "" : Path.GetFullPath(level);
            ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnEditor");

            var melons = LoadMelons();
            foreach (var m in melons) m.OnInitializeMelon();
            var loop = new GameObject("MelonLoaderHost");
            UnityEngine.Object.DontDestroyOnLoad(loop);
            loop.AddComponent<MelonCaller>().Melons = melons;
            foreach (var m in melons) m.OnLateInitializeMelon();
            return new Session(events, melons);
        }

        /// <summary>Runs one frame; false once the game has quit.</summary>
        public bool Step()
        {
            if (Engine.QuitRequested) return false;
            Frame++;
            if (_events.TryGetValue(Frame, out var list))
                foreach (var e in list) Apply(e);
            if (Engine.QuitRequested) return false;
            // A frame starts a frame step after the previous one, or later when that one ran late.
            if (Time.captureDeltaTime <= 0 && _next > _clock.Elapsed) System.Threading.Thread.Sleep(_next - _clock.Elapsed);
            _next = (_next > _clock.Elapsed ? _next : _clock.Elapsed) + TimeSpan.FromSeconds(Engine.FrameStep);
            Engine.RunFrame();
            return !Engine.QuitRequested;
        }

        /// <summary>Applies one input event now, as a line of the input file would.</summary>
        public void Input(string e) => Apply(e);

        /// <summary>Quits the game: the melons get OnApplicationQuit.</summary>
        public void Stop()
        {
            foreach (var m in _melons) m.OnApplicationQuit();
            Console.WriteLine($"[Host] Stopped after {Frame} frames");
        }
    }

    private static void Print(string message, string stackTrace, LogType type) =>
        Console.WriteLine(type switch { LogType.Log => message, LogType.Warning => "[Warning] " + message, _ => "[Error] " + message });

    /// <summary>Registers the melon of every assembly beside the host that declares one, and patches it.</summary>
    private static List<MelonBase> LoadMelons()
    {
        var melons = new List<MelonBase>();
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
        {
            Assembly asm;
            try { asm = Assembly.LoadFrom(file); }
            catch (BadImageFormatException) { continue; }
            var info = asm.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) continue;

            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            melon.HarmonyInstance = new Harmony(asm.GetName().Name);
            typeof(Melon<>).MakeGenericType(info.SystemType).GetProperty("Instance").SetValue(null, melon);
            if (Patched.Add(asm))
                melon.HarmonyInstance.PatchAll(asm);
            Console.WriteLine($"[Host] Loaded {info.Name} v{info.Version}");
            melons.Add(melon);
        }
        return melons;
    }

    /// <summary>Applies one input event, as the keyboard, the SkyHook hook or a user at the UI would.</summary>
    private static void Apply(string e)
    {
        var p = e.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (p[0])
            {
                case "key":
                    Engine.SetKey(Enum.Parse<KeyCode>(p[1]), p[2] == "down");
                    break;
                case "async":
                    var key = Enum.Parse<KeyCode>(p[1]);
                    AsyncInputManager.keyQueue.Enqueue(new SkyHook.SkyHookEvent
                    {
                        Type = p[2] == "down" ? SkyHook.EventType.KeyPressed : SkyHook.EventType.KeyReleased,
                        Key = (ushort)key,
                        Label = key,
                        Ticks = SceneLoader.BootTick + (long)(double.Parse(p[3], CultureInfo.InvariantCulture) * TimeSpan.TicksPerMillisecond),
                    });
                    break;
                case "click":
                    Click(Find(p[1]));
                    break;
                case "set":
                    var setParts = e.Split(' ', 3);
                    Set(Find(p[1]), setParts.Length > 2 ? setParts[2] : "");
                    break;
                case "language":
                    RDString.ChangeLanguage(Enum.Parse<SystemLanguage>(p[1]));
                    break;
                case "focus":
                    Engine.SetFocused(bool.Parse(p[1]));
                    break;
                case "screen":
                    foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
                        PrintScreen(root, new HashSet<TMP_Text>());
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    throw new FormatException("unknown event");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Host] Input '{e}' failed: {ex.Message}");
        }
    }

    private static GameObject Find(string name) =>
        GameObject.Find(name) ?? throw new InvalidOperationException($"no active object named '{name}'");

    private static void Click(GameObject go)
    {
        var selectable = go.GetComponent<Selectable>();
        if (selectable != null && !selectable.interactable) throw new InvalidOperationException($"'{go.name}' is blocked");
        var data = new PointerEventData { button = PointerEventData.InputButton.Left };
        foreach (var h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
        foreach (var h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
        foreach (var h in go.GetComponents<IPointerClickHandler>()) h.OnPointerClick(data);
    }

    /// <summary>
    /// Sets a control found on the object or, failing that, under it: a toggle is clicked when its
    /// state differs, a slider is dragged to the value and let go, an input field is typed into and
    /// left, a dropdown entry is picked by its text.
    /// </summary>
    private static void Set(GameObject go, string value)
    {
        var target = go.GetComponents<Selectable>().FirstOrDefault(IsSettable)
                     ?? go.GetComponentsInChildren<Selectable>().FirstOrDefault(IsSettable)
                     ?? throw new InvalidOperationException($"'{go.name}' holds no settable control");
        if (!target.interactable) throw new InvalidOperationException($"'{target.gameObject.name}' is blocked");
        switch (target)
        {
            case Toggle toggle:
                if (toggle.isOn != bool.Parse(value)) Click(toggle.gameObject);
                break;
            case Slider slider:
                var data = new PointerEventData { button = PointerEventData.InputButton.Left };
                foreach (var h in slider.GetComponents<IPointerDownHandler>()) h.OnPointerDown(data);
                slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                foreach (var h in slider.GetComponents<IPointerUpHandler>()) h.OnPointerUp(data);
                break;
            case TMP_InputField field:
                field.text = value;
                field.DeactivateInputField();
                break;
            case TMP_Dropdown dropdown:
                int index = dropdown.options.FindIndex(o => o.text == value);
                if (index < 0) throw new InvalidOperationException($"'{go.name}' has no entry '{value}'");
                dropdown.value = index;
                break;
        }
    }

    /// <summary>
    /// Prints, in hierarchy order, each active text and each control's shown state (toggle on/off,
    /// slider value, input field text, dropdown caption), one line each with its object's name. A
    /// text that a control shows as its state is not printed again, nor a field's placeholder once
    /// the field holds text.
    /// </summary>
    private static void PrintScreen(Transform t, HashSet<TMP_Text> controlTexts)
    {
        if (!t.gameObject.activeSelf) return;
        foreach (var c in t.GetComponents<Behaviour>().Where(c => c.isActiveAndEnabled))
        {
            if (c is TMP_InputField f)
            {
                controlTexts.Add(f.textComponent);
                if (f.text.Length > 0 && f.placeholder is TMP_Text placeholder) controlTexts.Add(placeholder);
            }
            if (c is TMP_Dropdown d) controlTexts.Add(d.captionText);
            string shown = c switch
            {
                Toggle toggle => toggle.isOn ? "toggle on" : "toggle off",
                Slider slider => "slider " + slider.value.ToString(CultureInfo.InvariantCulture),
                TMP_InputField field => "field " + Quote(field.text),
                TMP_Dropdown dropdown => "dropdown " + Quote(dropdown.captionText?.text ?? ""),
                TMP_Text text when text.text.Length > 0 && !controlTexts.Contains(text) => "text " + Quote(text.text),
                Text text when text.text.Length > 0 => "text " + Quote(text.text),
                _ => null,
            };
            if (shown != null)
                Console.WriteLine($"[Screen] {t.gameObject.name}: {shown}{(c is Selectable { interactable: false } ? " (blocked)" : "")}");
        }
        foreach (Transform child in t) PrintScreen(child, controlTexts);
    }

    private static string Quote(string text) => "\"" + text.Replace("\n", "\\n") + "\"";

    private static bool IsSettable(Selectable s) => s is Toggle or Slider or TMP_InputField or TMP_Dropdown;

    /// <summary>Calls the melons' per-frame callbacks from the engine's Update and LateUpdate.</summary>
    private sealed class MelonCaller : MonoBehaviour
    {
        public List<MelonBase> Melons;

        private void Update()
        {
            foreach (var m in Melons) m.OnUpdate();
        }

        private void LateUpdate()
        {
            foreach (var m in Melons) m.OnLateUpdate();
        }
    }
}
