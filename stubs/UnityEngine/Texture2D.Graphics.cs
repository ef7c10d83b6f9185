// Stand-in for Unity's Texture2D, the Graphics area's part: a texture made with a texture format.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public partial class Texture2D
    {
        /// <summary>A texture of <paramref name="textureFormat"/> (its graphics format; a float format is linear either way).</summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, Format(textureFormat, linear), mipChain ? TextureCreationFlags.MipChain : TextureCreationFlags.None) { }

        private static GraphicsFormat Format(TextureFormat format, bool linear)
        {
            switch (format)
            {
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                default: throw new System.ArgumentException("unknown texture format " + format, nameof(format));
            }
        }
    }
}
