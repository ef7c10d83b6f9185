// Stand-in for Unity's RenderTargetIdentifier: names a render target by built-in type, property id (a temporary
// or global texture) or texture; resolved to the texture it names when a command buffer runs.
namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly BuiltinRenderTextureType m_Type;
        private readonly int m_NameID;
        private readonly Texture m_Texture;

        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_NameID = -1; m_Texture = null; }
        public RenderTargetIdentifier(int nameID) { m_Type = BuiltinRenderTextureType.None; m_NameID = nameID; m_Texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_Type = BuiltinRenderTextureType.None; m_NameID = -1; m_Texture = tex; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }

        /// <summary>The texture named, for a camera (null: the screen, or nothing bound): the camera target is its
        /// target texture, another built-in the global "_Camera<type>Texture", an id the texture set under it.</summary>
        internal Texture Resolve(Camera camera)
        {
            if (m_Texture != null) return m_Texture;
            if (m_NameID >= 0) return Shader.GetGlobalTexture(m_NameID);
            switch (m_Type)
            {
                case BuiltinRenderTextureType.CameraTarget: return camera != null ? camera.targetTexture : null;
                case BuiltinRenderTextureType.None: return null;
                default: return Shader.GetGlobalTexture(Shader.PropertyToID("_Camera" + m_Type + "Texture"));
            }
        }
    }
}
