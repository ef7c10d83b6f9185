// Stand-in for Unity's RenderTexture: a render target that keeps what it is made with and what is set on it (no
// pixels: nothing is drawn), with Unity's pool of temporary textures; the members that DorlaVan and the game use.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        // free temporary textures, with the frame each was released on
        private static readonly List<(RenderTexture Texture, int Frame)> s_free = new List<(RenderTexture, int)>();
        private const int FreeFrames = 15;

        private RenderTextureDescriptor m_Descriptor;
        private bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            m_Descriptor = desc;
            filterMode = FilterMode.Bilinear;
        }

        /// <summary>The render target set by SetRenderTarget or a blit; null is the screen.</summary>
        public static RenderTexture active { get; set; }

        public int width { get { return m_Descriptor.width; } set { m_Descriptor.width = value; } }
        public int height { get { return m_Descriptor.height; } set { m_Descriptor.height = value; } }
        public int depth { get { return m_Descriptor.depthBufferBits; } set { m_Descriptor.depthBufferBits = value; } }
        public RenderTextureFormat format { get { return m_Descriptor.colorFormat; } set { m_Descriptor.colorFormat = value; } }
        public int antiAliasing { get { return m_Descriptor.msaaSamples; } set { m_Descriptor.msaaSamples = value; } }
        public bool useMipMap { get { return m_Descriptor.useMipMap; } set { m_Descriptor.useMipMap = value; } }
        public TextureWrapMode wrapMode { get; set; }
        public RenderTextureDescriptor descriptor { get { return m_Descriptor; } }

        /// <summary>Makes the texture on the device: not on the null device, nor with no size.</summary>
        public bool Create()
        {
            m_Created = width > 0 && height > 0 && SystemInfo.SupportsRenderTextureFormat(format);
            return m_Created;
        }

        public bool IsCreated() { return m_Created; }

        public void Release() { m_Created = false; }

        /// <summary>A texture from the pool of temporaries: a free one made the same way, else a new one. Free ones
        /// left unused for some frames are destroyed.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var wanted = new RenderTextureDescriptor(width, height, format, depthBuffer);
            RenderTexture found = null;
            for (int i = s_free.Count - 1; i >= 0; i--)
            {
                RenderTexture rt = s_free[i].Texture;
                if (found == null && rt && rt.m_Descriptor.Matches(wanted)) { found = rt; s_free.RemoveAt(i); }
                else if (!rt || Time.frameCount - s_free[i].Frame > FreeFrames)
                {
                    if (rt) DestroyImmediate(rt);
                    s_free.RemoveAt(i);
                }
            }
            if (found == null) found = new RenderTexture(wanted) { name = "TempBuffer " + width + "x" + height };
            found.filterMode = FilterMode.Bilinear;
            found.wrapMode = TextureWrapMode.Repeat;
            found.Create();
            return found;
        }

        /// <summary>Hands a temporary texture back to the pool.</summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            for (int i = 0; i < s_free.Count; i++) if (ReferenceEquals(s_free[i].Texture, temp)) return;
            s_free.Add((temp, Time.frameCount));
        }
    }
}
