using System;
using JetBrains.Annotations;

namespace ADOFAIRenderer.API
{
    /// <summary>How a render ended, handed to the session's OnComplete on the main thread.</summary>
    [PublicAPI]
    public sealed class RenderResult
    {
        private RenderResult(bool success, string outputPath, string errorMessage, long frameCount, double videoFps, TimeSpan elapsed)
        {
            Success = success;
            OutputPath = outputPath;
            ErrorMessage = errorMessage;
            FrameCount = frameCount;
            VideoFps = videoFps;
            Elapsed = elapsed;
        }

        public bool Success { get; }
        /// <summary>The video file, or the PNG sequence folder; empty on failure.</summary>
        public string OutputPath { get; }
        /// <summary>Why the render failed or was cancelled; null on success.</summary>
        public string ErrorMessage { get; }
        /// <summary>Video frames sent to the encoder.</summary>
        public long FrameCount { get; }
        public double VideoFps { get; }
        /// <summary>Wall time from the start of playback to the end.</summary>
        public TimeSpan Elapsed { get; }

        public static RenderResult CreateSuccess(string outputPath, long frameCount, double videoFps, TimeSpan elapsed) =>
            new(true, outputPath, null, frameCount, videoFps, elapsed);

        public static RenderResult CreateFailure(string errorMessage, long frameCount, double videoFps, TimeSpan elapsed) =>
            new(false, string.Empty, errorMessage, frameCount, videoFps, elapsed);
    }
}
