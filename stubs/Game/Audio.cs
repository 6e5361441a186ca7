// Stand-in for the game's audio manager: the built-in sounds (a short click for hits and a low
// thump for countdown ticks, synthesized here as placeholders for the game's sound assets), the
// loading of a level's song file into a clip (WAV files are decoded; other formats give a clip
// without samples), and sounds scheduled on the DSP clock through pooled audio sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance;
    public Dictionary<string, AudioClip> audioLib = new();
    private readonly List<AudioSource> _sources = new();

    private void Awake()
    {
        Instance = this;
        audioLib["sndHit"] = Tone("sndHit", 2000, 0.03);
        audioLib["sndKick"] = Tone("sndKick", 110, 0.08);
    }

    /// <summary>A decaying sine: the stand-in's built-in sound.</summary>
    private static AudioClip Tone(string name, double frequency, double seconds)
    {
        const int rate = 44100;
        int n = (int)(rate * seconds);
        var data = new float[n];
        for (int i = 0; i < n; i++)
            data[i] = (float)(0.8 * Math.Sin(2 * Math.PI * frequency * i / rate) * (1 - (double)i / n));
        var clip = AudioClip.Create(name, n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>A built-in sound by name, or a file from a folder.</summary>
    public AudioClip FindOrLoadAudioClip(string name, string folder, bool stream)
    {
        if (audioLib.TryGetValue(name, out var clip)) return clip;
        return folder == null ? null : FindOrLoadAudioClipExternal(Path.Combine(folder, name), stream, 1f, false);
    }

    /// <summary>
    /// Loads a sound file into a clip named after the file with "*external" appended; with cache
    /// it is kept in the library until the scene changes. A streamed clip's samples can't be read.
    /// </summary>
    public AudioClip FindOrLoadAudioClipExternal(string path, bool stream, float volume, bool cache)
    {
        string key = Path.GetFileName(path) + ExternalSuffix;
        if (audioLib.TryGetValue(key, out var cached)) return cached;
        var clip = LoadFile(path, stream, volume);
        clip.name = key;
        if (cache) audioLib[key] = clip;
        return clip;
    }

    private const string ExternalSuffix = "*external";

    /// <summary>Forgets the clips loaded from files; a new scene loads its level's sounds again.</summary>
    internal void ClearExternalClips()
    {
        foreach (var key in new List<string>(audioLib.Keys))
            if (key.EndsWith(ExternalSuffix)) audioLib.Remove(key);
    }

    private static AudioClip LoadFile(string path, bool stream, float volume)
    {
        if (File.Exists(path) && ReadWav(File.ReadAllBytes(path), out var samples, out var channels, out var rate))
        {
            for (int i = 0; i < samples.Length; i++) samples[i] *= volume;
            var wav = AudioClip.Create("", samples.Length / channels, channels, rate, stream);
            wav.SetData(samples, 0);
            return wav;
        }
        return AudioClip.Create("", 0, 2, 44100, stream);
    }

    /// <summary>Reads a RIFF WAVE file of 8, 16 or 24-bit integer or 32-bit float PCM.</summary>
    private static bool ReadWav(byte[] b, out float[] samples, out int channels, out int rate)
    {
        samples = null;
        channels = rate = 0;
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return false;
        int format = 0, bits = 0;
        for (int p = 12; p + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = BitConverter.ToInt32(b, p + 4);
            int body = p + 8;
            if (id == "fmt ")
            {
                format = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
            }
            else if (id == "data" && channels > 0)
            {
                int bytes = bits / 8, n = Math.Min(size, b.Length - body) / bytes;
                samples = new float[n - n % channels];
                for (int i = 0; i < samples.Length; i++)
                {
                    int at = body + i * bytes;
                    samples[i] = (format, bits) switch
                    {
                        (3, 32) => BitConverter.ToSingle(b, at),
                        (1, 8) => (b[at] - 128) / 128f,
                        (1, 16) => BitConverter.ToInt16(b, at) / 32768f,
                        (1, 24) => ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608f,
                        _ => throw new NotSupportedException($"WAV format {format} with {bits} bits"),
                    };
                }
                return true;
            }
            p = body + size + (size & 1);
        }
        return false;
    }

    /// <summary>Plays a sound at a DSP time.</summary>
    public AudioSource Play(string snd, double time, float volume) => _Play(snd, time, null, volume, 128);

    private AudioSource _Play(string snd, double time, AudioMixerGroup group, float volume, int priority)
    {
        var source = MakeSource(FindOrLoadAudioClip(snd, null, false), priority);
        source.outputAudioMixerGroup = group;
        source.volume = volume;
        source.PlayScheduled(time);
        return source;
    }

    /// <summary>A pooled source for a clip: a finished one is reused, else a new one is made.</summary>
    internal AudioSource MakeSource(AudioClip clip, int priority)
    {
        var source = _sources.Find(s => s && !s.isPlaying);
        if (source == null)
        {
            source = Make.Child<AudioSource>(transform, "Sound");
            _sources.Add(source);
        }
        source.gameObject.SetActive(true);
        source.clip = clip;
        source.priority = priority;
        source.loop = false;
        source.SetScheduledEndTime(double.MaxValue);
        return source;
    }

    public void StopAllSounds()
    {
        foreach (var s in _sources)
            if (s) s.Stop();
    }
}
