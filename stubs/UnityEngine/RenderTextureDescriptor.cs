// Stand-in for Unity's RenderTextureDescriptor: what a render texture is made with.
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            autoGenerateMips = true;
        }

        /// <summary>Made with a graphics format: the render texture format nearest it.</summary>
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits)
            : this(width, height, Nearest(colorFormat), depthBufferBits)
        {
            graphicsFormat = colorFormat;
        }

        public int width { get; set; }
        public int height { get; set; }
        /// <summary>
        /// Kept apart from graphicsFormat, which stays None unless set; in Unity setting either one
        /// sets the other.
        /// </summary>
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        private static RenderTextureFormat Nearest(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_UNorm: return RenderTextureFormat.R8;
                case GraphicsFormat.R16_UInt: return RenderTextureFormat.R16;
                case GraphicsFormat.R16G16B16A16_SFloat: return RenderTextureFormat.ARGBHalf;
                default: return RenderTextureFormat.ARGB32;
            }
        }

        internal bool Matches(RenderTextureDescriptor o)
        {
            return width == o.width && height == o.height && colorFormat == o.colorFormat && graphicsFormat == o.graphicsFormat
                && depthBufferBits == o.depthBufferBits && msaaSamples == o.msaaSamples && useMipMap == o.useMipMap
                && autoGenerateMips == o.autoGenerateMips;
        }
    }
}
