using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Renderer.Tests;

/// <summary>Writes test sounds and reads rendered files back through the FFmpeg bindings.</summary>
internal static unsafe class Media
{
    /// <summary>A 16-bit PCM WAV file of a sample function of (frame, channel).</summary>
    public static void WriteWav(string path, int rate, int channels, double seconds, Func<int, int, double> sample)
    {
        int frames = (int)(rate * seconds);
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + frames * channels * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(frames * channels * 2);
        for (int i = 0; i < frames; i++)
            for (int c = 0; c < channels; c++)
                w.Write((short)Math.Round(Math.Clamp(sample(i, c), -1, 1) * 32767));
    }

    public static double Sine(int frame, int rate, double hz, double amplitude = 0.5) => amplitude * Math.Sin(2 * Math.PI * hz * frame / rate);

    public record Stream(string Codec, AVMediaType Type, int Width, int Height, double Fps, int SampleRate, int Channels, long Packets, double Seconds);

    /// <summary>Every stream of a file with its packet count and the end time of its last packet.</summary>
    public static List<Stream> Probe(string path)
    {
        AVFormatContext* fc = null;
        Check(ffmpeg.avformat_open_input(&fc, path, null, null));
        try
        {
            Check(ffmpeg.avformat_find_stream_info(fc, null));
            var packets = new long[fc->nb_streams];
            var ends = new double[fc->nb_streams];
            var pkt = ffmpeg.av_packet_alloc();
            while (ffmpeg.av_read_frame(fc, pkt) >= 0)
            {
                var s = fc->streams[pkt->stream_index];
                packets[pkt->stream_index]++;
                if (pkt->pts != ffmpeg.AV_NOPTS_VALUE)
                    ends[pkt->stream_index] = Math.Max(ends[pkt->stream_index], (pkt->pts + pkt->duration) * ffmpeg.av_q2d(s->time_base));
                ffmpeg.av_packet_unref(pkt);
            }
            ffmpeg.av_packet_free(&pkt);
            var list = new List<Stream>();
            for (int i = 0; i < fc->nb_streams; i++)
            {
                var p = fc->streams[i]->codecpar;
                list.Add(new Stream(ffmpeg.avcodec_get_name(p->codec_id), p->codec_type, p->width, p->height,
                    ffmpeg.av_q2d(fc->streams[i]->avg_frame_rate), p->sample_rate, p->ch_layout.nb_channels, packets[i], ends[i]));
            }
            return list;
        }
        finally
        {
            ffmpeg.avformat_close_input(&fc);
        }
    }

    /// <summary>The decoded frames of a file's first video stream, as RGBA rows top-down.</summary>
    public static List<byte[]> DecodeVideo(string path, out int width, out int height)
    {
        var frames = new List<byte[]>();
        SwsContext* sws = null;
        int w = 0, h = 0;
        Decode(path, AVMediaType.AVMEDIA_TYPE_VIDEO, cc => (w, h) = (((AVCodecContext*)cc)->width, ((AVCodecContext*)cc)->height), f =>
        {
            frames.Add(Rgba((AVFrame*)f, ref sws));
        });
        ffmpeg.sws_freeContext(sws);
        (width, height) = (w, h);
        return frames;
    }

    /// <summary>A PNG file's picture as RGBA rows top-down, through the PNG decoder (FFmpeg here reads no image files).</summary>
    public static byte[] DecodePng(string path, out int width, out int height)
    {
        var bytes = File.ReadAllBytes(path);
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_PNG);
        var cc = ffmpeg.avcodec_alloc_context3(codec);
        var pkt = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            Check(ffmpeg.avcodec_open2(cc, codec, null));
            Check(ffmpeg.av_new_packet(pkt, bytes.Length));
            Marshal.Copy(bytes, 0, (IntPtr)pkt->data, bytes.Length);
            Check(ffmpeg.avcodec_send_packet(cc, pkt));
            Check(ffmpeg.avcodec_receive_frame(cc, frame));
            (width, height) = (frame->width, frame->height);
            SwsContext* sws = null;
            var rgba = Rgba(frame, ref sws);
            ffmpeg.sws_freeContext(sws);
            return rgba;
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&pkt);
            ffmpeg.avcodec_free_context(&cc);
        }
    }

    /// <summary>A decoded picture as RGBA rows top-down, through a scaler context kept for the next picture.</summary>
    private static byte[] Rgba(AVFrame* frame, ref SwsContext* sws)
    {
        int w = frame->width, h = frame->height;
        sws = ffmpeg.sws_getCachedContext(sws, w, h, (AVPixelFormat)frame->format, w, h, AVPixelFormat.AV_PIX_FMT_RGBA,
            ffmpeg.SWS_BILINEAR | ffmpeg.SWS_ACCURATE_RND, null, null, null);
        var rgba = new byte[w * h * 4];
        fixed (byte* dst = rgba)
            ffmpeg.sws_scale(sws, frame->data, frame->linesize, 0, h, new[] { dst }, new[] { w * 4 });
        return rgba;
    }

    /// <summary>
    /// The decoded samples of a file's first audio stream, interleaved floats, from time 0 on: the
    /// encoder's priming samples before it, which a player drops, are dropped.
    /// </summary>
    public static float[] DecodeAudio(string path, out int rate, out int channels)
    {
        var samples = new List<float>();
        int r = 0, ch = 0;
        double timeBase = 0;
        Decode(path, AVMediaType.AVMEDIA_TYPE_AUDIO, c =>
        {
            var cc = (AVCodecContext*)c;
            (r, ch, timeBase) = (cc->sample_rate, cc->ch_layout.nb_channels, ffmpeg.av_q2d(cc->pkt_timebase));
        }, f =>
        {
            var frame = (AVFrame*)f;
            bool planar = ffmpeg.av_sample_fmt_is_planar((AVSampleFormat)frame->format) != 0;
            double start = frame->best_effort_timestamp * timeBase;
            for (int i = Math.Max(0, (int)Math.Round(-start * r)); i < frame->nb_samples; i++)
                for (int c = 0; c < ch; c++)
                    samples.Add(planar ? ((float*)frame->extended_data[c])[i] : ((float*)frame->extended_data[0])[i * ch + c]);
        });
        (rate, channels) = (r, ch);
        return samples.ToArray();
    }

    /// <summary>Decodes the best stream of a type, handing over the opened codec context, then each frame.</summary>
    private static void Decode(string path, AVMediaType type, Action<IntPtr> opened, Action<IntPtr> decoded)
    {
        AVFormatContext* fc = null;
        Check(ffmpeg.avformat_open_input(&fc, path, null, null));
        AVCodecContext* cc = null;
        var pkt = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            Check(ffmpeg.avformat_find_stream_info(fc, null));
            AVCodec* codec = null;
            int index = ffmpeg.av_find_best_stream(fc, type, -1, -1, &codec, 0);
            Check(index);
            cc = ffmpeg.avcodec_alloc_context3(codec);
            ffmpeg.avcodec_parameters_to_context(cc, fc->streams[index]->codecpar);
            cc->pkt_timebase = fc->streams[index]->time_base;
            Check(ffmpeg.avcodec_open2(cc, codec, null));
            opened((IntPtr)cc);
            bool more = true;
            while (more)
            {
                more = ffmpeg.av_read_frame(fc, pkt) >= 0;
                if (!more) ffmpeg.avcodec_send_packet(cc, null);
                else if (pkt->stream_index == index) ffmpeg.avcodec_send_packet(cc, pkt);
                ffmpeg.av_packet_unref(pkt);
                while (ffmpeg.avcodec_receive_frame(cc, frame) >= 0)
                {
                    decoded((IntPtr)frame);
                    ffmpeg.av_frame_unref(frame);
                }
            }
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&pkt);
            ffmpeg.avcodec_free_context(&cc);
            ffmpeg.avformat_close_input(&fc);
        }
    }

    /// <summary>
    /// The start and end times (s) of the bursts of a frequency in interleaved samples: the 2 ms
    /// windows where its level (Goertzel, channels mixed) rises past half the loudest window's, to
    /// the end of the last window before it falls back.
    /// </summary>
    public static List<(double Start, double End)> Bursts(float[] samples, int rate, int channels, double hz)
    {
        int window = rate / 500, count = samples.Length / channels / window;
        var levels = new double[count];
        double coefficient = 2 * Math.Cos(2 * Math.PI * hz / rate);
        for (int w = 0; w < count; w++)
        {
            double s1 = 0, s2 = 0;
            for (int i = 0; i < window; i++)
            {
                double x = 0;
                for (int c = 0; c < channels; c++) x += samples[((w * window) + i) * channels + c];
                (s1, s2) = (x / channels + coefficient * s1 - s2, s1);
            }
            levels[w] = Math.Sqrt(Math.Max(0, s1 * s1 + s2 * s2 - coefficient * s1 * s2));
        }
        double half = levels.Max() / 2;
        var bursts = new List<(double Start, double End)>();
        // One step past the last window, where a burst still going ends.
        for (int w = 0; w <= count; w++)
        {
            bool above = w < count && levels[w] > half, before = w > 0 && levels[w - 1] > half;
            if (above && !before) bursts.Add(((double)w * window / rate, 0));
            else if (!above && before) bursts[^1] = (bursts[^1].Start, (double)w * window / rate);
        }
        return bursts;
    }

    /// <summary>The frequency of a tone from its rising zero crossings, on channel 0.</summary>
    public static double Frequency(float[] samples, int channels, int rate)
    {
        int first = -1, last = -1, crossings = 0;
        for (int i = channels; i < samples.Length; i += channels)
            if (samples[i - channels] < 0 && samples[i] >= 0)
            {
                if (first < 0) first = i / channels;
                last = i / channels;
                crossings++;
            }
        return (crossings - 1) * (double)rate / (last - first);
    }

    private static void Check(int result)
    {
        if (result >= 0) return;
        var buffer = stackalloc byte[256];
        ffmpeg.av_strerror(result, buffer, 256);
        throw new InvalidOperationException(Marshal.PtrToStringAnsi((IntPtr)buffer));
    }
}
