using ADOFAIRenderer.Util.Audio.Clip;
using HarmonyLib;

namespace ADOFAIRenderer.Patch.Engine;

/// <summary>
///     Records every external audio path that the host loads and has not cached yet.
/// </summary>
[HarmonyPatch(typeof(AudioManager), "FindOrLoadAudioClipExternal")]
public static class AudioManagerFindOrLoadAudioClipExternalPatch
{
    [HarmonyPrefix]
    public static void Prefix(AudioManager __instance, string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        // Clips already in audioLib are skipped, so only paths loaded for the first time are
        // recorded.
        if (__instance.audioLib.ContainsKey(AudioClipPaths.KeyOf(path))) return;
        AudioClipPaths.Record(path);
    }
}
