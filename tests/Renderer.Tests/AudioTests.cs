using System;
using System.IO;
using System.Linq;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Util.Audio;
using Tests;
using UnityEngine;
using Xunit;
using static Renderer.Tests.Renders;

namespace Renderer.Tests;

public class AudioTests
{
    /// <summary>
    /// Four floors at 120 bpm whose first beat is 250 ms into the song: the floors are landed on
    /// 0.75, 1.25, 1.75 and 2.25 s after the song starts, as the render starts.
    /// </summary>
    private static string Level(string song, double volume = 100) =>
        "{ \"angleData\": [0,0,0,0], \"settings\": { \"bpm\": 120, \"offset\": 250, \"countdownTicks\": 0, " +
        $"\"volume\": {volume}, \"songFilename\": \"{song}\" }} }}";

    private static string Data(string file) => Path.Combine(AppContext.BaseDirectory, "Data", file);

    private static float[] RenderAudio(GameRun run, out int rate, out int channels, Action<ADOFAIRenderer.Data.RenderConfig> configure = null)
    {
        var config = Config();
        configure?.Invoke(config);
        var result = RenderAndReturn(run, new RenderSession { OutputPath = Path.Combine(run.Root, Guid.NewGuid().ToString("N") + ".mkv") }, config);
        Assert.True(result.Success, result.ErrorMessage);
        return Media.DecodeAudio(result.OutputPath, out rate, out channels);
    }

    /// <summary>The samples from 0.8 to 1.2 s, between the first two floors' hit sounds.</summary>
    private static float[] Between(float[] audio, int rate, int channels) =>
        audio.Skip((int)(0.8 * rate) * channels).Take((int)(0.4 * rate) * channels).ToArray();

    /// <summary>
    /// The songs hold 2.5 s of silence but for a 1 kHz burst from 1.25 s, on the second beat, to
    /// 1.5 s; the Ogg Vorbis song's burst runs to its last sample. The burst lands at 1.25 s of the
    /// video to the millisecond, and for the MP3 one header frame (1152 samples of silence, which
    /// the game plays too) later.
    /// </summary>
    [Fact]
    public void TheSongIsInTheOutputInTimeWithTheVideo() => Isolated.Run(TheSongIsInTheOutputInTimeWithTheVideoBody);

    private static void TheSongIsInTheOutputInTimeWithTheVideoBody()
    {
        var root = GameRun.NewRoot();
        Media.WriteWav(Path.Combine(root, "burst.wav"), 44100, 2, 2.5, (i, c) => i >= 55125 && i < 66150 ? Media.Sine(i, 44100, 1000) : 0);
        File.Copy(Data("burst.ogg"), Path.Combine(root, "burst.ogg"));
        File.Copy(Data("burst.mp3"), Path.Combine(root, "burst.mp3"));
        foreach (var (song, start, end) in new[] { ("burst.wav", 1.25, 1.5), ("burst.ogg", 1.25, 2.5), ("burst.mp3", 1.25 + 1152 / 44100.0, 1.5 + 1152 / 44100.0) })
        {
            File.WriteAllText(Path.Combine(root, "level.adofai"), Level(song));
            using var run = new GameRun(new string[0], Level(song), root, ffmpeg: true);
            run.Frames(3);
            var audio = RenderAudio(run, out int rate, out int channels);
            var bursts = Media.Bursts(audio, rate, channels, 1000);
            Assert.True(bursts.Count == 1 && Math.Abs(bursts[0].Start - start) < 0.001 && Math.Abs(bursts[0].End - end) < 0.001, $"{song}: {string.Join(", ", bursts)}");
        }
    }

    [Fact]
    public void EachFloorsHitSoundIsAtThatFloorsTime() => Isolated.Run(EachFloorsHitSoundIsAtThatFloorsTimeBody);

    private static void EachFloorsHitSoundIsAtThatFloorsTimeBody()
    {
        var root = GameRun.NewRoot();
        Media.WriteWav(Path.Combine(root, "silence.wav"), 44100, 1, 2.5, (i, c) => 0);
        using var run = new GameRun(new string[0], Level("silence.wav"), root, ffmpeg: true);
        run.Frames(3);
        var audio = RenderAudio(run, out int rate, out int channels);
        var onsets = Media.Bursts(audio, rate, channels, 2000).Select(b => b.Start).ToList();
        Assert.Equal(4, onsets.Count);
        foreach (var (onset, floor) in onsets.Zip(new[] { 0.75, 1.25, 1.75, 2.25 }))
            Assert.InRange(onset, floor - 0.004, floor + 0.004);
    }

    [Fact]
    public void OtherSampleRatesAndChannelsKeepTheSongsPitchAndLength() => Isolated.Run(OtherSampleRatesAndChannelsBody);

    private static void OtherSampleRatesAndChannelsBody()
    {
        var root = GameRun.NewRoot();
        Media.WriteWav(Path.Combine(root, "tone.wav"), 44100, 1, 4, (i, c) => Media.Sine(i, 44100, 1000));
        using var run = new GameRun(new string[0], Level("tone.wav"), root, ffmpeg: true);
        run.Frames(3);
        foreach (var (rate, channels) in new[] { (44100, 1), (48000, 2) })
        {
            var audio = RenderAudio(run, out int outRate, out int outChannels, c => (c.AudioConfig.AudioSampleRate, c.AudioConfig.AudioChannels) = (rate, channels));
            Assert.Equal((rate, channels), (outRate, outChannels));
            Assert.InRange(Media.Frequency(Between(audio, rate, channels), channels, rate), 999, 1001);
            // The level ends 2.25 s after the song starts and the render goes on for 1 s more.
            Assert.InRange(audio.Length / (double)channels / rate, 3.25, 3.35);
        }
    }

    /// <summary>44100 Hz at 144 fps is 306.25 samples a frame: three of 306 and one of 307, exactly 44100 a second.</summary>
    [Fact]
    public void SamplesPerVideoFrameAddUpWithoutDrift()
    {
        var sync = new AudioSyncCalculator(44100, 144);
        var counts = Enumerable.Range(0, 144 * 60).Select(_ => sync.GetNextFrameSamples()).ToArray();
        Assert.Equal(new[] { 306, 306, 306, 307 }, counts.Take(4));
        Assert.Equal(44100L * 60, counts.Sum(c => (long)c));
        var ntsc = new AudioSyncCalculator(48000, 30000.0 / 1001);
        Assert.Equal(48048L * 1000, Enumerable.Range(0, 30000).Sum(_ => (long)ntsc.GetNextFrameSamples()));
    }

    /// <summary>
    /// A full-scale square wave at a level volume of 400% is held under full scale. The first 0.2 s
    /// are left out: there the AAC encoder's own ringing on the sudden start overshoots.
    /// </summary>
    [Fact]
    public void LoudInputStaysUnderFullScale() => Isolated.Run(LoudInputStaysUnderFullScaleBody);

    private static void LoudInputStaysUnderFullScaleBody()
    {
        var root = GameRun.NewRoot();
        Media.WriteWav(Path.Combine(root, "loud.wav"), 44100, 2, 3, (i, c) => i / 22 % 2 == 0 ? 1 : -1);
        using var run = new GameRun(new string[0], Level("loud.wav", volume: 400), root, ffmpeg: true);
        run.Frames(3);
        var audio = RenderAudio(run, out int rate, out int channels);
        Assert.InRange(audio.Skip(rate * channels / 5).Max(Math.Abs), 0.5f, 0.95f);
    }

    /// <summary>With ProcessAudio the song's spectrum is computed from its samples; without it the engine's (silent) answer stays.</summary>
    [Fact]
    public void SpectrumDuringARenderPeaksAtTheSongsTone() => Isolated.Run(SpectrumDuringARenderPeaksAtTheSongsToneBody);

    private static void SpectrumDuringARenderPeaksAtTheSongsToneBody()
    {
        var root = GameRun.NewRoot();
        Media.WriteWav(Path.Combine(root, "tone.wav"), 44100, 1, 4, (i, c) => Media.Sine(i, 44100, 1000));
        using var run = new GameRun(new string[0], Level("tone.wav"), root, ffmpeg: true);
        run.Frames(3);
        foreach (var processAudio in new[] { true, false })
        {
            var config = Config();
            config.AdvancedConfig.ProcessAudio = processAudio;
            Assert.True(new RenderSession { OutputPath = Path.Combine(root, $"spectrum-{processAudio}.mkv") }.Start(config, Path.Combine(root, "level.adofai")));
            Assert.True(run.FramesUntil(() => RenderManager.IsCapturingActive && RenderManager.Instance.frameCount > 30, 200000));
            var spectrum = new float[1024];
            scrConductor.instance.song.GetSpectrumData(spectrum, 0, FFTWindow.Blackman);
            if (processAudio)
                Assert.InRange(Array.IndexOf(spectrum, spectrum.Max()), 42, 43);
            else
                Assert.All(spectrum, v => Assert.Equal(0f, v));
            Assert.True(run.FramesUntil(() => !RenderManager.IsActive && scnEditor.instance && !ADOBase.loader.isLoading, 200000));
        }
    }

    /// <summary>FFmpeg here has no 8-bit PCM decoder, so the song is taken from the engine's clip.</summary>
    [Fact]
    public void ASongFileFFmpegCannotDecodeFallsBackToTheEnginesClip() => Isolated.Run(ASongFileFFmpegCannotDecodeBody);

    private static void ASongFileFFmpegCannotDecodeBody()
    {
        var root = GameRun.NewRoot();
        var frames = 44100 * 3;
        using (var w = new BinaryWriter(File.Create(Path.Combine(root, "u8.wav"))))
        {
            w.Write("RIFF"u8); w.Write(36 + frames); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100); w.Write((short)1); w.Write((short)8);
            w.Write("data"u8); w.Write(frames);
            for (int i = 0; i < frames; i++) w.Write((byte)(128 + 60 * Math.Sin(2 * Math.PI * 1000 * i / 44100)));
        }
        using var run = new GameRun(new string[0], Level("u8.wav"), root, ffmpeg: true);
        run.Frames(3);
        var audio = RenderAudio(run, out int rate, out int channels);
        Assert.Contains("FFmpeg could not open", run.Output);
        Assert.InRange(Media.Frequency(Between(audio, rate, channels), channels, rate), 999, 1001);
    }
}
