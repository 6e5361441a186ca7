using JetBrains.Annotations;
using UnityEngine;

namespace ADOFAIRenderer.API
{
    /// <summary>
    /// What a frame hook sees of one captured video frame: the rendered source, the frame's place in
    /// the video, and Current, the image the hooks have made so far. Blit draws into the next of two
    /// buffers and makes it Current, so a chain of hooks never reads and writes the same texture.
    /// </summary>
    [PublicAPI]
    public class FrameHookContext
    {
        private RenderTexture _ping, _pong, _target;

        internal FrameHookContext(RenderTexture source, RenderTexture ping, RenderTexture pong, RenderTexture output,
            long frameIndex, long renderFrameIndex, double videoTime, double renderFps, double videoFps)
        {
            Reset(source, ping, pong, output, frameIndex, renderFrameIndex, videoTime, renderFps, videoFps);
        }

        /// <summary>The camera's image of this frame.</summary>
        public RenderTexture Source { get; private set; }
        /// <summary>The image captured for this frame unless a later hook draws another.</summary>
        public RenderTexture Current { get; private set; }
        public bool HasModified { get; private set; }
        /// <summary>The frame's index in the video.</summary>
        public long FrameIndex { get; private set; }
        /// <summary>The index of the rendered game frame it was taken from.</summary>
        public long RenderFrameIndex { get; private set; }
        /// <summary>The frame's time in the video, in seconds.</summary>
        public double VideoTime { get; private set; }
        public double RenderFps { get; private set; }
        public double VideoFps { get; private set; }
        public int Width => Source.width;
        public int Height => Source.height;

        internal void Reset(RenderTexture source, RenderTexture ping, RenderTexture pong, RenderTexture output,
            long frameIndex, long renderFrameIndex, double videoTime, double renderFps, double videoFps)
        {
            Source = Current = source;
            (_ping, _pong, _target) = (ping, pong, output);
            (FrameIndex, RenderFrameIndex, VideoTime, RenderFps, VideoFps) = (frameIndex, renderFrameIndex, videoTime, renderFps, videoFps);
            HasModified = false;
        }

        /// <summary>
        /// Draws a texture (Current when null) through a material, if one is given, into the next
        /// buffer, which then becomes Current.
        /// </summary>
        public void Blit(Texture source = null, Material material = null, int pass = -1)
        {
            var target = _target;
            Graphics.Blit(source ?? Current, target, material, pass);
            Current = target;
            HasModified = true;
            _target = target == _ping ? _pong : _ping;
        }
    }
}
