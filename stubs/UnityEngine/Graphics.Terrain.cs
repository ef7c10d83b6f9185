// Stand-in for Unity's Graphics, the Terrain area's part: copying a region between the GPU sides of two textures.
using System;

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            // Unity also copies other texture types, array elements and mip levels; this stub
            // accepts only mip 0 of 2D textures.
            if (!(src is Texture2D s) || !(dst is Texture2D d)) throw new ArgumentException("CopyTexture: 2D textures only");
            if (srcElement != 0 || dstElement != 0 || srcMip != 0 || dstMip != 0) throw new ArgumentException("CopyTexture: element and mip 0 only");
            if (s.graphicsFormat != d.graphicsFormat) throw new ArgumentException("CopyTexture: formats differ");
            if (srcX < 0 || srcY < 0 || dstX < 0 || dstY < 0 || srcX + srcWidth > s.width || srcY + srcHeight > s.height
                || dstX + srcWidth > d.width || dstY + srcHeight > d.height)
                throw new ArgumentException("CopyTexture: region out of bounds");
            int bpp = s.BytesPerPixel;
            for (int row = 0; row < srcHeight; row++)
                Buffer.BlockCopy(s.m_gpu, ((srcY + row) * s.width + srcX) * bpp, d.m_gpu, ((dstY + row) * d.width + dstX) * bpp, srcWidth * bpp);
        }
    }
}
