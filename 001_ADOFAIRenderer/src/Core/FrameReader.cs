using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using FFmpeg.AutoGen;
using MelonLoader;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace ADOFAIRenderer.Core
{
    /// <summary>
    /// A pooled readback buffer: the RGBA32 bytes of one captured frame and the video index it
    /// belongs to.
    /// </summary>
    internal sealed class ReadbackRequestState
    {
        public NativeArray<byte> Buffer;
        public long VideoFrameIndex;
        public int Width, Height;
        public int Length => Width * Height * 4;
    }

    /// <summary>
    /// Reads captured frames back from the GPU and queues them, by video index, for the render
    /// thread. Every requested index gets exactly one queue entry; a failed readback queues an
    /// empty buffer so the encoder skips it instead of waiting. When the encoder wants a YUV or RGB24
    /// layout the RGBA bytes are converted here, already the right way up; otherwise the raw RGBA
    /// rows (bottom-up) are queued.
    /// </summary>
    internal sealed unsafe class FrameReader : IDisposable
    {
        private readonly AVPixelFormat _targetFormat;
        private readonly bool _convert;
        private readonly Stack<ReadbackRequestState> _pool = new();
        private readonly object _lock = new();
        private SwsContext* _sws;
        private int _swsWidth, _swsHeight;
        private bool _disposed;

        public FrameReader(AVPixelFormat targetFormat)
        {
            _targetFormat = targetFormat;
            _convert = targetFormat is AVPixelFormat.AV_PIX_FMT_YUV420P or AVPixelFormat.AV_PIX_FMT_NV12 or AVPixelFormat.AV_PIX_FMT_RGB24;
        }

        /// <summary>The bytes one queued frame occupies: the target layout's size, or 4 per pixel for RGBA.</summary>
        public long GetFrameBufferBytes(int width, int height) =>
            _convert ? ffmpeg.av_image_get_buffer_size(_targetFormat, width, height, 1) : (long)width * height * 4;

        public void RequestFrameCapture(RenderTexture texture, long videoFrameIndex)
        {
            if (_disposed || !texture)
            {
                QueueFailure(videoFrameIndex);
                return;
            }
            var state = Rent(texture.width, texture.height);
            state.VideoFrameIndex = videoFrameIndex;
            AsyncGPUReadback.RequestIntoNativeArray(ref state.Buffer, texture, 0, TextureFormat.RGBA32, request => OnReadback(request, state));
        }

        private ReadbackRequestState Rent(int width, int height)
        {
            lock (_lock)
            {
                while (_pool.Count > 0)
                {
                    var pooled = _pool.Pop();
                    if (pooled.Width == width && pooled.Height == height) return pooled;
                    pooled.Buffer.Dispose();
                }
            }
            return new ReadbackRequestState
            {
                Width = width,
                Height = height,
                Buffer = new NativeArray<byte>(width * height * 4, Allocator.Persistent, NativeArrayOptions.UninitializedMemory),
            };
        }

        private void OnReadback(AsyncGPUReadbackRequest request, ReadbackRequestState state)
        {
            var manager = RenderManager.Instance;
            if (_disposed || !manager)
            {
                RecycleState(state);
                return;
            }
            if (request.hasError)
            {
                RecycleState(state);
                QueueFailure(state.VideoFrameIndex);
                return;
            }

            RenderManager.CapturedFrame frame;
            if (_convert)
            {
                int size = ffmpeg.av_image_get_buffer_size(_targetFormat, state.Width, state.Height, 1);
                byte[] converted = ArrayPool<byte>.Shared.Rent(size);
                Convert(state, converted);
                RecycleState(state);
                frame = new RenderManager.CapturedFrame { ManagedBuffer = converted, Length = size, IsColorConverted = true };
            }
            else
            {
                frame = new RenderManager.CapturedFrame
                {
                    NativePointer = (IntPtr)state.Buffer.GetUnsafePtr(),
                    Length = state.Length,
                    ReadbackState = state,
                    FlipVertically = true,
                };
            }
            Enqueue(manager, state.VideoFrameIndex, frame);
        }

        /// <summary>RGBA rows bottom-up to the target layout top-down, in BT.709 limited range for YUV.</summary>
        private void Convert(ReadbackRequestState state, byte[] destination)
        {
            int w = state.Width, h = state.Height;
            if (_sws == null || _swsWidth != w || _swsHeight != h)
            {
                ffmpeg.sws_freeContext(_sws);
                // Accurate rounding: without it this FFmpeg build's converter writes wrong chroma
                // for planar 4:2:0 output.
                _sws = ffmpeg.sws_getContext(w, h, AVPixelFormat.AV_PIX_FMT_RGBA, w, h, _targetFormat, ffmpeg.SWS_BILINEAR | ffmpeg.SWS_ACCURATE_RND, null, null, null);
                if (_sws == null) throw new InvalidOperationException($"Cannot convert RGBA to {_targetFormat} at {w}x{h}.");
                (_swsWidth, _swsHeight) = (w, h);
                if (_targetFormat != AVPixelFormat.AV_PIX_FMT_RGB24)
                {
                    int* coefficients = ffmpeg.sws_getCoefficients(ffmpeg.SWS_CS_ITU709);
                    int_array4 table = default;
                    for (uint i = 0; i < 4; i++) table[i] = coefficients[i];
                    ffmpeg.sws_setColorspaceDetails(_sws, in table, 1, in table, 0, 0, 1 << 16, 1 << 16);
                }
            }

            byte* source = (byte*)state.Buffer.GetUnsafePtr();
            // Starting at the last row with a negative stride turns the bottom-up rows around.
            byte_ptrArray4 srcData = default;
            int_array4 srcStride = default;
            srcData[0] = source + (long)(h - 1) * w * 4;
            srcStride[0] = -w * 4;
            byte_ptrArray4 dstData = default;
            int_array4 dstStride = default;
            fixed (byte* dst = destination)
            {
                ffmpeg.av_image_fill_arrays(ref dstData, ref dstStride, dst, _targetFormat, w, h, 1);
                ffmpeg.sws_scale(_sws, new[] { srcData[0] }, new[] { srcStride[0] }, 0, h, dstData, dstStride.ToArray());
            }
        }

        /// <summary>An empty buffer tells the render thread to skip the index; the failure is counted.</summary>
        private static void QueueFailure(long videoFrameIndex)
        {
            var manager = RenderManager.Instance;
            if (!manager) return;
            Interlocked.Increment(ref manager.readbackFailureCount);
            Enqueue(manager, videoFrameIndex, new RenderManager.CapturedFrame { ManagedBuffer = Array.Empty<byte>() });
        }

        private static void Enqueue(RenderManager manager, long videoFrameIndex, RenderManager.CapturedFrame frame)
        {
            lock (manager.ImageQueue) manager.ImageQueue[videoFrameIndex] = frame;
            manager.FrameAvailableEvent.Set();
        }

        /// <summary>Takes a buffer back for reuse; once disposed, the buffer is freed instead. Any thread.</summary>
        public void RecycleState(ReadbackRequestState state)
        {
            lock (_lock)
            {
                if (_disposed) state.Buffer.Dispose();
                else _pool.Push(state);
            }
        }

        /// <summary>Serves the readbacks still pending (their frames are dropped) and frees every buffer. Idempotent.</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                while (_pool.Count > 0) _pool.Pop().Buffer.Dispose();
            }
            AsyncGPUReadback.WaitAllRequests();
            ffmpeg.sws_freeContext(_sws);
            _sws = null;
        }
    }
}
