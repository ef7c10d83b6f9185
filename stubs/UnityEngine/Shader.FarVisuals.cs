// Stand-in for Unity's Shader, the FarVisuals part: the names of a shader's passes, which the game's materials are
// drawn with by pass (a deferred pass, a shadow caster) and the mod's shaders by their pass names.
namespace UnityEngine
{
    public partial class Shader
    {
        private readonly string[] m_Passes = new string[0];

        /// <summary>The host's: a shader with the named passes (untagged) and one subshader per entry of
        /// <paramref name="subshaderTags"/>.</summary>
        public Shader(string name, string[] passes, string[] subshaderTags) : this(name, subshaderTags)
        {
            m_Passes = passes;
        }
    }
}
