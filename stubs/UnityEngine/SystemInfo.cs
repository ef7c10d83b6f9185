// Stand-in for Unity's SystemInfo: what the graphics device reports, set by the host (a current desktop device by
// default; GraphicsDeviceType.Null for a dedicated server, whose device supports no shader and no render target).
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static bool supportsComputeShaders { get { return graphicsDeviceType != GraphicsDeviceType.Null; } }
        public static int supportedRenderTargetCount { get { return graphicsDeviceType != GraphicsDeviceType.Null ? 8 : 0; } }

        /// <summary>Whether depth runs from 1 near to 0 far (as on Direct3D, Vulkan and Metal).</summary>
        public static bool usesReversedZBuffer
        {
            get { return graphicsDeviceType != GraphicsDeviceType.Null && graphicsDeviceType != GraphicsDeviceType.OpenGLCore; }
        }

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return graphicsDeviceType != GraphicsDeviceType.Null; }

        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) { return graphicsDeviceType != GraphicsDeviceType.Null; }
    }
}
