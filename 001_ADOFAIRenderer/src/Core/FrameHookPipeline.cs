/*
 * Runs a list of frame hook callbacks over a source RenderTexture. The hooks share one reused
 * FrameHookContext that carries two equal-size ping and pong buffers plus the buffer chosen as
 * output. Process rebuilds the buffers through EnsureBuffers whenever the source size or format
 * changes or a buffer is not created. It then calls each hook in order, logging failures, and
 * returns the context's Current texture. ReleaseBuffers and Dispose free both textures and drop
 * the context, which refers to them.
 */
using System;
using System.Collections.Generic;
using ADOFAIRenderer.API;
using MelonLoader;
using UnityEngine;

namespace ADOFAIRenderer.Core
{
    /// <summary>
    /// 负责管理和调度帧钩子的生命周期回调链路。
    /// 维护两块预分配的 PingPong RenderTexture 缓冲区以接收链式渲染输出。
    /// 仅当注册的回调数大于 0 时才生效，零开销。
    /// </summary>
    internal class FrameHookPipeline : IDisposable
    {
        private RenderTexture _pingRT;
        private RenderTexture _pongRT;
        /// <summary>
        /// The buffer returned by the last call in which a hook modified the frame, otherwise null;
        /// used to pick the other buffer as the next output.
        /// </summary>
        private RenderTexture _lastOutputRT;

        /// <summary>
        /// Kept across calls and re-pointed with Reset, so no new context is built each frame; set
        /// to null whenever the buffers are released.
        /// </summary>
        private FrameHookContext _reusableContext;

        /// <summary>
        /// Size and format the current buffers were built for, compared against each new source in
        /// EnsureBuffers.
        /// </summary>
        private int _width;
        private int _height;
        private RenderTextureFormat _format;

        /// <summary>
        /// 按序执行所登记的所有帧钩子
        /// </summary>
        public RenderTexture Process(RenderTexture sourceTexture, long frameIndex, long renderFrameIndex, double videoTime, double renderFps, double videoFps, IReadOnlyList<Action<FrameHookContext>> hooks)
        {
            // With no hooks, or a missing or uncreated source, the source is returned unchanged
            // and no buffers are allocated.
            if (hooks.Count == 0 || !sourceTexture || !sourceTexture.IsCreated())
                return sourceTexture;

            EnsureBuffers(sourceTexture);

            // If buffer creation did not yield two created textures, the frame passes through
            // untouched.
            if (!_pingRT || !_pongRT || !_pingRT.IsCreated() || !_pongRT.IsCreated())
                return sourceTexture;

            // Hooks may change RenderTexture.active; the finally block restores it even if the
            // loop throws.
            var prevRT = RenderTexture.active;
            try
            {
                // Alternates buffers: if ping held last call's modified result, pong is this
                // call's output. When the last value is null (first call, or last frame
                // unmodified), ping is used.
                var output = _lastOutputRT == _pingRT ? _pongRT : _pingRT;

                if (_reusableContext == null)
                {
                    _reusableContext = new FrameHookContext(sourceTexture, _pingRT, _pongRT, output, frameIndex, renderFrameIndex, videoTime, renderFps, videoFps);
                }
                else
                {
                    _reusableContext.Reset(sourceTexture, _pingRT, _pongRT, output, frameIndex, renderFrameIndex, videoTime, renderFps, videoFps);
                }

                // Each hook gets the same context in list order; an exception is logged with the
                // hook index and frame number, and the remaining hooks still run.
                for (var i = 0; i < hooks.Count; i++)
                {
                    try
                    {
                        hooks[i](_reusableContext);
                    }
                    catch (Exception ex)
                    {
                        Melon<RenderMod>.Logger.Error($"[FrameHook] Error executing frame hook #{i} on frame {frameIndex}: {ex}");
                    }
                }

                var result = _reusableContext.Current;
                // Only a modified result is remembered, so after an unmodified frame the next call
                // starts again with ping as output.
                _lastOutputRT = _reusableContext.HasModified ? result : null;
                return result;
            }
            finally
            {
                RenderTexture.active = prevRT;
            }
        }

        /// <summary>
        /// 确保底层内存缓冲区符合渲染参数配置
        /// </summary>
        private void EnsureBuffers(RenderTexture sourceTexture)
        {
            var w = sourceTexture.width;
            var h = sourceTexture.height;
            var fmt = sourceTexture.format;

            // Reuse the buffers only when size and format match and both are still created; any
            // other change rebuilds them.
            if (_pingRT && _pongRT && _width == w && _height == h && _format == fmt && _pingRT.IsCreated() && _pongRT.IsCreated())
                return;

            // Also clears the last output and the context, since both point at the buffers about
            // to be destroyed.
            ReleaseBuffers();

            _width = w;
            _height = h;
            _format = fmt;

            try
            {
                // Copies the source descriptor but strips depth, MSAA and mipmaps, so the buffers
                // are plain single-sample colour targets.
                var desc = sourceTexture.descriptor;
                desc.depthBufferBits = 0;
                desc.msaaSamples = 1;
                desc.useMipMap = false;
                desc.autoGenerateMips = false;

                // Random write is enabled only if compute shaders are supported and the colour
                // format allows it.
                var supportsUAV = SystemInfo.supportsComputeShaders && SystemInfo.SupportsRandomWriteOnRenderTextureFormat(desc.colorFormat);
                desc.enableRandomWrite = supportsUAV;

                _pingRT = new RenderTexture(desc)
                {
                    name = "ADOFAIRenderer_PingBuffer",
                    filterMode = sourceTexture.filterMode,
                    wrapMode = sourceTexture.wrapMode
                };
                _pingRT.Create();

                _pongRT = new RenderTexture(desc)
                {
                    name = "ADOFAIRenderer_PongBuffer",
                    filterMode = sourceTexture.filterMode,
                    wrapMode = sourceTexture.wrapMode
                };
                _pongRT.Create();
            }
            catch (Exception ex)
            {
                // On failure, falls back to no-depth ARGB32 buffers at the source size. _format
                // still holds the source format, so later calls reuse these buffers rather than
                // rebuilding them.
                ReleaseBuffers();
                Melon<RenderMod>.Logger.Warning($"[FrameHook] Failed to create descriptor-based PingPong RTs: {ex.Message}. Falling back to standard ARGB32.");

                _pingRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                {
                    name = "ADOFAIRenderer_PingBuffer",
                    filterMode = sourceTexture.filterMode,
                    wrapMode = sourceTexture.wrapMode
                };
                _pingRT.Create();

                _pongRT = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                {
                    name = "ADOFAIRenderer_PongBuffer",
                    filterMode = sourceTexture.filterMode,
                    wrapMode = sourceTexture.wrapMode
                };
                _pongRT.Create();
            }
        }

        /// <summary>
        /// 释放内存缓冲区
        /// </summary>
        public void ReleaseBuffers()
        {
            // Release frees the GPU memory and Destroy removes the object; the zeroed size forces
            // the next EnsureBuffers call to rebuild.
            if (_pingRT)
            {
                if (_pingRT.IsCreated())
                    _pingRT.Release();
                UnityEngine.Object.Destroy(_pingRT);
                _pingRT = null;
            }
            if (_pongRT)
            {
                if (_pongRT.IsCreated())
                    _pongRT.Release();
                UnityEngine.Object.Destroy(_pongRT);
                _pongRT = null;
            }
            _width = 0;
            _height = 0;
            _lastOutputRT = null;
            _reusableContext = null;
        }

        public void Dispose()
        {
            ReleaseBuffers();
        }
    }
}
