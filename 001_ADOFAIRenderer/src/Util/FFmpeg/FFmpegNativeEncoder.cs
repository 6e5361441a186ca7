using System;
using ADOFAIRenderer.Data;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

// SKELETON: to be written.
internal sealed unsafe class FFmpegNativeEncoder : IRenderEncoder
{
    public struct AudioSettings
    {
        public int SampleRate;
        public int Channels;
        public AVSampleFormat InputSampleFormat;
        public AVCodecID AudioCodecId;
        public int Bitrate;
    }

    public struct EncoderSettings
    {
        public int Width, Height;
        public double FPS;
        public Codec Codec;
        public RateControlMode Mode;
        public int QualityValue;
        public int TargetBitrate;
        public int MaxBitrate;
        public double GopSize;
        public bool ForceSoftware;
        public AudioSettings? Audio;
    }

    public FFmpegNativeEncoder(EncoderSettings settings) => throw new NotImplementedException();
    public AVPixelFormat SelectedPixelFormat => throw new NotImplementedException();
    public void Start(string outputPath) => throw new NotImplementedException();
    public void SendDataFromBuffer(byte[] buffer, int length, bool isColorConverted, bool flipVertically = false) => throw new NotImplementedException();
    public void SendDataFromNativeBuffer(IntPtr pointer, int length, bool isColorConverted, bool flipVertically = false) => throw new NotImplementedException();
    public void WriteAudioSamples(float[] samples, int numSamples) => throw new NotImplementedException();
    public void End() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
