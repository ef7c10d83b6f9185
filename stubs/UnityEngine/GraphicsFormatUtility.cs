// Stand-in for Unity's GraphicsFormatUtility: facts about the graphics formats in the stand-in's GraphicsFormat.
using System;

namespace UnityEngine.Experimental.Rendering
{
    public static class GraphicsFormatUtility
    {
        public static bool IsCompressedFormat(GraphicsFormat format) { return format == GraphicsFormat.RGBA_DXT5_UNorm; }

        /// <summary>Bytes of one block: a pixel, or a 4x4 block of a compressed format.</summary>
        public static uint GetBlockSize(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_UNorm: return 1;
                case GraphicsFormat.R32_SFloat:
                case GraphicsFormat.R8G8B8A8_SRGB:
                case GraphicsFormat.R8G8B8A8_UNorm: return 4;
                case GraphicsFormat.R16G16B16A16_SFloat: return 8;
                case GraphicsFormat.RGBA_DXT5_UNorm: return 16;
                default: throw new ArgumentException("unknown graphics format " + format, nameof(format));
            }
        }
    }
}
