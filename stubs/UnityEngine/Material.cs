// Stand-in for Unity's Material: keeps what is set on it; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        /// <summary>The value of the shader's tag (from its first subshader), or "".</summary>
        public string GetTag(string tag, bool searchFallbacks)
        {
            return GetTag(tag, searchFallbacks, "");
        }

        /// <summary>As GetTag(tag, searchFallbacks), <paramref name="defaultValue"/> when the shader has no such tag;
        /// the stand-in's shaders have no fallbacks to search.</summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            if (shader == null || shader.subshaderCount == 0) return defaultValue;
            return shader.FindSubshaderTagValue(0, new Rendering.ShaderTagId(tag)).name ?? defaultValue;
        }
    }
}
