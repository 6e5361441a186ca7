using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using Tests;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer.Tests;

/// <summary>Reads what the game's UI and textures and the renderer's files hold.</summary>
internal static class Ui
{
    /// <summary>A straight level of four floors at 120 bpm that starts without a countdown.</summary>
    public const string Level = "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"countdownTicks\": 0 } }";

    public static T Get<T>(string path) => GameObject.Find(path).GetComponent<T>();

    public static string Text(string path) => Get<TMP_Text>(path).text;

    public static bool Shown(string path) => GameObject.Find(path) != null;

    /// <summary>The entries of a dropdown and the one shown.</summary>
    public static (string[] Options, string Shown) Dropdown(string id)
    {
        var d = Get<TMP_Dropdown>(id);
        return (d.options.Select(o => o.text).ToArray(), d.captionText.text);
    }

    public static string PresetsFolder(GameRun run) => Path.Combine(run.Root, "UserData", "ADOFAIRenderer", "Presets");

    /// <summary>The Config object of a saved preset file.</summary>
    public static JObject PresetConfig(GameRun run, string name) =>
        (JObject)JObject.Parse(File.ReadAllText(Path.Combine(PresetsFolder(run), name + ".json")))["Config"];

    /// <summary>A texture's bottom-left pixel.</summary>
    public static unsafe Color32 Pixel(Texture texture)
    {
        var buffer = new NativeArray<byte>(texture.width * texture.height * 4, Allocator.Persistent);
        AsyncGPUReadback.RequestIntoNativeArray(ref buffer, texture, 0, TextureFormat.RGBA32, null);
        AsyncGPUReadback.WaitAllRequests();
        var p = (byte*)buffer.GetUnsafePtr();
        var pixel = new Color32(p[0], p[1], p[2], p[3]);
        buffer.Dispose();
        return pixel;
    }
}
