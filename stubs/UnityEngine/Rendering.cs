// Stand-in for the engine's textures as byte buffers: Texture2D and RenderTexture hold RGBA32
// pixels, rows stored bottom-up as the GPU keeps them. No renderer is rebuilt.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGB24 = 3, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }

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
    }
}

namespace UnityEngine
{
    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }
}
