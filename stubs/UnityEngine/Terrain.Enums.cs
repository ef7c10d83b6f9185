// Stand-in for Unity's texture enums that the map's fog uses: wrap modes, graphics formats, creation flags and the
// kinds of texture copy a device supports.
using System;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_UNorm = 5,
        R8G8B8A8_SRGB = 8,
        R16_UInt = 21,
        R32_SFloat = 49,
        R8G8B8A8_UNorm = 12,
        R16G16B16A16_SFloat = 48,
        RGBA_DXT5_UNorm = 98
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine.Rendering
{
    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}
