// Stand-in for Unity's SystemInfo, the Terrain area's part: what the device reports about texture copies and
// readbacks (set by the host; a current desktop device by default).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.Copy3D
            | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;

        public static bool supportsAsyncGPUReadback { get; set; } = true;
    }
}
