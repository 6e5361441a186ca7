using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

// SKELETON: to be written.
internal sealed unsafe partial class PNGSequenceEncoder
{
    public PNGSequenceEncoder(EncoderSettings settings) => throw new NotImplementedException();
    private void RunPngWorker(int workerId) => throw new NotImplementedException();
    private void InitializeAudioFile(string outputDirectory, FFmpegNativeEncoder.AudioSettings audio) => throw new NotImplementedException();
    private void WriteAudioSamplesInternal(byte* data, int numSamples) => throw new NotImplementedException();
    private void FlushAudioEncoder() => throw new NotImplementedException();
}
