using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// An output the render thread feeds: video frames in index order, each followed by its audio.
/// Frames arrive either as RGBA32 (w*h*4 bytes) or, when colour-converted, tightly packed in
/// SelectedPixelFormat, which is fixed once Start has returned.
/// </summary>
internal interface IRenderEncoder : IDisposable
{
    AVPixelFormat SelectedPixelFormat { get; }
    void Start(string outputPath);
    void SendDataFromBuffer(byte[] buffer, int length, bool isColorConverted, bool flipVertically = false);
    void SendDataFromNativeBuffer(IntPtr pointer, int length, bool isColorConverted, bool flipVertically = false);
    /// <summary>numSamples is the count per channel; the samples are interleaved floats.</summary>
    void WriteAudioSamples(float[] samples, int numSamples);
    void End();
}
