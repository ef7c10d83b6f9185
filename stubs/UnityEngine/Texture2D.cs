// Stand-in for Unity's Texture2D: pixel memory on the CPU side and, apart from it, what was uploaded to the GPU
// (by Apply, or Graphics.CopyTexture from another texture); nothing is drawn. The members that DorlaVan and the game use.
using System;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
        private readonly byte[] m_data;
        internal readonly byte[] m_gpu;
        private readonly int m_bytesPerPixel;
        private bool m_readable = true;

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            mipmapCount = (flags & TextureCreationFlags.MipChain) != 0 ? 1 + (int)Math.Log(Math.Max(width, height), 2) : 1;
            m_bytesPerPixel = (int)GraphicsFormatUtility.GetBlockSize(format);
            m_data = new byte[width * height * m_bytesPerPixel];
            m_gpu = new byte[m_data.Length];
        }

        public int width { get; }
        public int height { get; }
        public int mipmapCount { get; }
        public GraphicsFormat graphicsFormat { get; }
        public bool isReadable { get { return m_readable; } }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>The texture's own memory (mip 0), bytes only: writes go straight into the texture.</summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (typeof(T) != typeof(byte)) throw new NotSupportedException("GetPixelData<" + typeof(T).Name + ">: bytes only");
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (mipLevel != 0) throw new ArgumentException("mip " + mipLevel + " is not kept", nameof(mipLevel));
            return (NativeArray<T>)(object)new NativeArray<byte> { m_Array = m_data, m_Offset = 0, m_Length = m_data.Length };
        }

        /// <summary>Sets one pixel of an 8-bit-per-channel texture, or of a single-float one.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            int at = (y * width + x) * m_bytesPerPixel;
            float[] channels = { color.r, color.g, color.b, color.a };
            if (graphicsFormat == GraphicsFormat.R32_SFloat) { BitConverter.TryWriteBytes(new Span<byte>(m_data, at, 4), color.r); return; }
            for (int i = 0; i < m_bytesPerPixel && i < 4; i++) m_data[at + i] = (byte)Mathf.RoundToInt(Mathf.Clamp01(channels[i]) * 255f);
        }

        /// <summary>Uploads the whole texture.</summary>
        public void Apply() { Apply(true, false); }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (!m_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            Buffer.BlockCopy(m_data, 0, m_gpu, 0, m_data.Length);
            if (makeNoLongerReadable) m_readable = false;
        }

        internal int BytesPerPixel { get { return m_bytesPerPixel; } }
    }
}
