// Stand-in for the engine's rendering: textures as byte buffers (Texture2D and RenderTexture hold
// RGBA32 pixels, rows stored bottom-up as the GPU keeps them), Graphics.Blit as a pixel copy,
// cameras whose render clears their target to the background colour, renderers and particle
// systems as data holders, and AsyncGPUReadback copying a texture's bytes. No renderer is rebuilt.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Texture2D : Texture
    {
        internal byte[] Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new byte[width * height * 4];
        }

        /// <summary>Takes RGBA32 bytes, rows bottom-up, as the texture's pixels.</summary>
        public unsafe void LoadRawTextureData(IntPtr data, int size) =>
            Marshal.Copy(data, Pixels, 0, Math.Min(size, Pixels.Length));

        public void LoadRawTextureData(byte[] data) => Array.Copy(data, Pixels, Math.Min(data.Length, Pixels.Length));

        /// <summary>Uploads to the GPU in the engine; the bytes are already the texture here.</summary>
        public void Apply() { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat = RenderTextureFormat.ARGB32, int depthBufferBits = 0)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            useMipMap = false;
            autoGenerateMips = true;
            enableRandomWrite = false;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
    }

    /// <summary>A render target: RGBA32 bytes, rows bottom-up, allocated by Create.</summary>
    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor _descriptor;
        internal byte[] Pixels;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            _descriptor = desc;
            width = desc.width;
            height = desc.height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public static RenderTexture active { get; set; }
        public RenderTextureFormat format => _descriptor.colorFormat;
        public RenderTextureDescriptor descriptor => _descriptor;
        public bool IsCreated() => Pixels != null;

        public bool Create()
        {
            Pixels ??= new byte[width * height * 4];
            return true;
        }

        public void Release() => Pixels = null;

        /// <summary>Fills every pixel with a colour, as a camera clear does.</summary>
        internal void Clear(Color color)
        {
            Create();
            Color32 c = color;
            for (int i = 0; i < Pixels.Length; i += 4)
            {
                Pixels[i] = c.r;
                Pixels[i + 1] = c.g;
                Pixels[i + 2] = c.b;
                Pixels[i + 3] = c.a;
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies a texture's pixels into a render target, sampling the nearest pixel when the
        /// sizes differ. A material's shader is not run: no renderer is rebuilt.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat = null, int pass = -1)
        {
            var src = source switch { RenderTexture rt => rt.Pixels, Texture2D t => t.Pixels, _ => null };
            if (src == null || dest == null) return;
            dest.Create();
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    Buffer.BlockCopy(src, (sy * source.width + sx) * 4, dest.Pixels, (y * dest.width + x) * 4, 4);
                }
            }
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public sealed class Shader : Object
    {
        public static Shader Find(string name) => new() { name = name };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        /// <summary>The main module: its settings are held by the system and written through.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }

            public bool useUnscaledTime
            {
                get => _system.UseUnscaledTime;
                set => _system.UseUnscaledTime = value;
            }
        }

        internal bool UseUnscaledTime;
        public MainModule main => new(this);
    }

    /// <summary>A camera; rendering clears its target texture to the background colour.</summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new();

        static Camera() => Engine.RenderPhase += RenderAll;

        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.SolidColor;
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Cameras.Add(this);
        }

        /// <summary>Clears the target, then lets the camera's image effects (OnRenderImage) process it.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            if (clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
            foreach (var effect in GetComponents<MonoBehaviour>())
                if (effect.isActiveAndEnabled) effect.SendMessageNow("OnRenderImage", targetTexture, targetTexture);
        }

        private static void RenderAll()
        {
            Cameras.RemoveAll(c => !c);
            Cameras.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var c in Cameras.ToArray())
                if (c.isActiveAndEnabled) c.Render();
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A read-back of a texture's bytes; done once the engine has served it.</summary>
    public struct AsyncGPUReadbackRequest
    {
        internal AsyncGPUReadback.Pending Pending;

        public bool done => Pending.Done;
        public bool hasError => Pending.Error;
        public int width => Pending.Width;
        public int height => Pending.Height;
    }

    /// <summary>
    /// Copies a texture's bytes when asked and delivers them on the main thread at the start of
    /// the next frame, or at once in WaitAllRequests.
    /// </summary>
    public static class AsyncGPUReadback
    {
        internal sealed class Pending
        {
            public byte[] Bytes;
            public NativeArray<byte> Output;
            public Action<AsyncGPUReadbackRequest> Callback;
            public int Width, Height;
            public bool Done, Error;
        }

        private static readonly List<Pending> Queue = new();

        static AsyncGPUReadback() => Engine.FrameStart += WaitAllRequests;

        /// <summary>Reads a texture's RGBA32 bytes into output, a buffer at least width*height*4 long.</summary>
        public static AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src, int mipIndex, TextureFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback) where T : struct
        {
            var pixels = src switch { RenderTexture rt => rt.Pixels, Texture2D t => t.Pixels, _ => null };
            var p = new Pending
            {
                Bytes = pixels == null ? null : (byte[])pixels.Clone(),
                Output = output.Reinterpret<byte>(),
                Callback = callback,
                Width = src?.width ?? 0,
                Height = src?.height ?? 0,
            };
            lock (Queue) Queue.Add(p);
            return new AsyncGPUReadbackRequest { Pending = p };
        }

        public static void WaitAllRequests()
        {
            Pending[] served;
            lock (Queue)
            {
                served = Queue.ToArray();
                Queue.Clear();
            }
            foreach (var p in served)
            {
                p.Error = p.Bytes == null || p.Output.Length < p.Bytes.Length;
                if (!p.Error) p.Output.CopyFrom(p.Bytes);
                p.Done = true;
                p.Callback?.Invoke(new AsyncGPUReadbackRequest { Pending = p });
            }
        }
    }
}

namespace UnityEngine.Video
{
    /// <summary>The engine's video player, reduced to what a level's background video uses.</summary>
    public sealed class VideoPlayer : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public string url { get; set; }
        public bool isLooping { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    /// <summary>An array in unmanaged memory that must be disposed.</summary>
    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* Buffer;
        internal int ByteLength;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            ByteLength = length * Marshal.SizeOf<T>();
            Buffer = NativeMemory.AllocZeroed((nuint)ByteLength);
            Length = length;
        }

        public int Length { get; private set; }
        public bool IsCreated => Buffer != null;

        public void Dispose()
        {
            if (Buffer != null) NativeMemory.Free(Buffer);
            Buffer = null;
            Length = 0;
        }

        internal NativeArray<U> Reinterpret<U>() where U : struct =>
            new() { Buffer = Buffer, ByteLength = ByteLength, Length = ByteLength / Marshal.SizeOf<U>() };

        internal void CopyFrom(byte[] bytes) => Marshal.Copy(bytes, 0, (IntPtr)Buffer, Math.Min(bytes.Length, ByteLength));
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.Buffer;
    }
}
