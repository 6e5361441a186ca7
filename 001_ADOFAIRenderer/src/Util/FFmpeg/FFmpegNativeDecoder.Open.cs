using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg
{
    // SKELETON: to be written.
    internal sealed unsafe partial class FFmpegNativeDecoder
    {
        public FFmpegNativeDecoder(string path, bool preferHardware = true) => throw new NotImplementedException();
        private AVPixelFormat GetFormat(AVCodecContext* ctx, AVPixelFormat* fmts) => throw new NotImplementedException();
        private static bool IsFullRange(AVFrame* frame) => throw new NotImplementedException();
        private void DecodeToTarget(double timeSeconds) => throw new NotImplementedException();
        public bool TryReadFrame(byte* outBuffer, int outStride, bool vflip, out double timestamp) => throw new NotImplementedException();
        public bool TryReadNV12Frame(byte* yBuffer, int yStride, byte* uvBuffer, int uvStride, out double timestamp) => throw new NotImplementedException();
        public bool TryReadYUV420PFrame(byte* yBuffer, int yStride, byte* uBuffer, int uStride, byte* vBuffer, int vStride, out double timestamp) => throw new NotImplementedException();
    }
}
