using System;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>A source of interleaved float PCM read frame by frame.</summary>
internal interface IPCMReader : IDisposable
{
    int Channels { get; }
    int SampleRate { get; }
    long TotalFrames { get; }
    long Position { get; }
    /// <summary>A forward-only reader can't go back before what it has already released.</summary>
    bool IsForwardOnly { get; }
    void Seek(long frame);
    /// <summary>Reads up to frameCount frames into buffer and returns how many it read; 0 at the end.</summary>
    int Read(float[] buffer, int frameCount);
}
