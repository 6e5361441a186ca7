using System;
using ADOFAIRenderer.Util.FFmpeg;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace ADOFAIRenderer.Util
{
    /// <summary>
    /// Plays a level's background video during a render in place of the game's video player: each
    /// frame it decodes the picture at the render's own song clock and draws it into the target
    /// texture.
    /// </summary>
    internal class VideoBGPlayer : MonoBehaviour
    {
        private FFmpegNativeDecoder _decoder;
        private RenderTexture _targetTexture;
        private Camera _camera;
        private bool _loop;
        /// <summary>
        /// The decoded picture, rows bottom-up like any texture.
        /// </summary>
        private Texture2D _frameTexture;
        private NativeArray<byte> _frameBuffer;
        /// <summary>
        /// The video frame last decoded; -1 before the first.
        /// </summary>
        private long _frameIndex = -1;
        private bool _hasPicture;

        /// <summary>
        /// Opens the video and sets where its pictures go: targetTexture, or when that is null the
        /// camera's target texture.
        /// </summary>
        public void Init(string videoPath, RenderTexture targetTexture, bool loop, Camera camera, GameObject videoObject)
        {
            // The patch reuses the component when the level is played again, so an earlier video
            // is released first.
            Release();
            _targetTexture = targetTexture;
            _loop = loop;
            _camera = camera;

            try
            {
                _decoder = new FFmpegNativeDecoder(videoPath);
            }
            catch (Exception e)
            {
                MelonLoader.Melon<RenderMod>.Logger.Error($"[VideoBGPlayer] Failed to open background video '{videoPath}': {e.Message}");
                return;
            }

            _frameTexture = new Texture2D(_decoder.Width, _decoder.Height, TextureFormat.RGBA32, false);
            _frameBuffer = new NativeArray<byte>(_decoder.Width * _decoder.Height * 4, Allocator.Persistent);
        }

        private unsafe void LateUpdate()
        {
            if (_decoder == null) return;

            long frameIndex = GetFrameIndex();
            if (frameIndex != _frameIndex)
            {
                _frameIndex = frameIndex;
                _decoder.SeekToTime(frameIndex / _decoder.FPS);
                // At the end of the stream nothing is read and the last picture stays.
                if (_decoder.TryReadFrame(_frameBuffer, true, out _))
                {
                    _frameTexture.LoadRawTextureData((IntPtr)_frameBuffer.GetUnsafePtr(), _frameBuffer.Length);
                    _frameTexture.Apply();
                    _hasPicture = true;
                }
            }

            if (!_hasPicture) return;
            // The picture is drawn every frame, since a camera clears its target when it renders.
            RenderTexture destination = _targetTexture ? _targetTexture : _camera ? _camera.targetTexture : null;
            if (destination) Graphics.Blit(_frameTexture, destination);
        }

        /// <summary>
        /// The video frame for the song clock: the video time is the DSP time since the song's
        /// start times its pitch, 0 before the start, wrapped by the video's length when looping
        /// and otherwise held at the last frame.
        /// </summary>
        private long GetFrameIndex()
        {
            double videoTime = 0;
            var conductor = scrConductor.instance;
            if (conductor)
            {
                double pitch = conductor.song.pitch;
                // The song starts after the countdown when the countdown is separate: for example
                // crotchetAtStart 0.5 s at pitch 1.0 with 4 ticks gives 2 s.
                double countdown = conductor.separateCountdownTime
                    ? conductor.crotchetAtStart / pitch * conductor.adjustedCountdownTicks : 0.0;
                double songStart = conductor.dspTimeSong + countdown;
                videoTime = Math.Max(0, (AudioSettings.dspTime - songStart) * pitch);
            }

            if (_loop && _decoder.Duration > 0)
                videoTime %= _decoder.Duration;

            // The frame shown at a time is the last one that has begun; the 1e-6 keeps a time
            // that lies on a frame boundary from falling to the frame before it.
            long frameIndex = (long)Math.Floor(videoTime * _decoder.FPS + 1e-6);
            if (_decoder.TotalFrames > 0)
                frameIndex = Math.Min(frameIndex, _decoder.TotalFrames - 1);
            return frameIndex;
        }

        private void OnDestroy()
        {
            Release();
        }

        /// <summary>
        /// Disposes the decoder and frees the picture buffers.
        /// </summary>
        private void Release()
        {
            _decoder?.Dispose();
            _decoder = null;
            if (_frameBuffer.IsCreated) _frameBuffer.Dispose();
            if (_frameTexture) Destroy(_frameTexture);
            _frameTexture = null;
            _frameIndex = -1;
            _hasPicture = false;
        }
    }
}
