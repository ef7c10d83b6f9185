// Stand-in for Unity's Shader: keeps what is set on it; the members that DorlaVan and the game use. A shader is a
// game asset: the host makes it with its name and the tags of each of its subshaders.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private readonly Dictionary<string, string>[] m_SubshaderTags;

        /// <summary>The host's: a shader with one subshader per entry of <paramref name="subshaderTags"/>,
        /// each given as "Tag=Value" pairs separated by ';' (say "RenderType=Opaque").</summary>
        public Shader(string name, params string[] subshaderTags)
        {
            this.name = name;
            m_SubshaderTags = new Dictionary<string, string>[subshaderTags.Length];
            for (int i = 0; i < subshaderTags.Length; i++)
            {
                m_SubshaderTags[i] = new Dictionary<string, string>();
                foreach (string pair in subshaderTags[i].Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) m_SubshaderTags[i][pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
        }

        public int subshaderCount { get { return m_SubshaderTags.Length; } }

        /// <summary>The value of a tag of one subshader, or ShaderTagId.none.</summary>
        public ShaderTagId FindSubshaderTagValue(int subshaderIndex, ShaderTagId tagName)
        {
            if ((uint)subshaderIndex >= (uint)m_SubshaderTags.Length)
                throw new System.ArgumentOutOfRangeException(nameof(subshaderIndex));
            return tagName.name != null && m_SubshaderTags[subshaderIndex].TryGetValue(tagName.name, out string value)
                ? new ShaderTagId(value)
                : ShaderTagId.none;
        }
    }
}
