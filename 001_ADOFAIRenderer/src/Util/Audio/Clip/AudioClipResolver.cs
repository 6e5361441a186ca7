/*
 * Resolves a clip key to one cached AudioClipSource. A cached entry comes first, then a recorded
 * external file opened through FFmpeg, then the Unity clip. The FFmpeg branch also gives the store
 * a factory that opens the same file again for extra decode streams. If the first open throws, a
 * warning is logged and the Unity clip is used instead.
 */
using System;
using MelonLoader;
using UnityEngine;
using System.IO;

namespace ADOFAIRenderer.Util.Audio.Clip
{
    /// <summary>
    /// 키 → 청크 디코더 `IPCMReader` 해석과 `AudioClipSource` 생성.
    /// 등록된 외부 경로가 있는 키는 FFmpeg 디코더(`FFmpegPCMReader`)와 추가 스트림용
    /// 디코더 팩토리를 제공하고, 디코더 열기에 실패하면 Unity clip 경로로 폴백한다.
    /// 모노 MP3는 `MP3MonoLayoutReader`로 감싼다. 외부 오디오 경로 등록은 AudioClipPaths 담당.
    /// </summary>
    internal static class AudioClipResolver
    {
        public static AudioClipSource GetOrAdd(AudioClipStore store, string key, AudioClip clip)
        {
            if (store.TryGet(key, out AudioClipSource existing))
            {
                return existing;
            }

            if (AudioClipPaths.TryGetPath(key, out string path) && File.Exists(path))
            {
                IPCMReader fileReader = null;
                try
                {
                    fileReader = OpenFile(path);
                    if (fileReader is MP3MonoLayoutReader)
                        Melon<RenderMod>.Logger.Warning(
                            "[AudioClipResolver] Mono MP3 '" + path + "' is rendered like the game: half speed, one octave lower.");
                }
                catch (Exception e)
                {
                    Melon<RenderMod>.Logger.Warning(
                        "[AudioClipResolver] FFmpeg could not open '" + path + "' for '" + key
                        + "', using the Unity clip: " + e.Message);
                }
                if (fileReader != null)
                {
                    // When the store hands back null, the reader opened above was not taken, so it
                    // is disposed here.
                    var source = store.GetOrAdd(key, () => fileReader, () => OpenFile(path));
                    if (source == null) fileReader.Dispose();
                    return source;
                }
            }

            // A null or destroyed Unity clip still gets an entry, built from a factory that
            // returns a null reader.
            if (!clip) return store.GetOrAdd(key, () => null, null);
            return store.GetOrAdd(key, () => UnityClipLoader.Load(clip, store), null);
        }

        static IPCMReader OpenFile(string path)
        {
            var f = new FFmpegPCMReader(path);
            // Only mono MP3 gets the MP3MonoLayoutReader wrapper. Every other file comes back as
            // the bare FFmpeg reader.
            return f.IsMP3 && f.Channels == 1 ? new MP3MonoLayoutReader(f) : (IPCMReader)f;
        }
    }
}
