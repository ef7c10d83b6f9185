// Stand-in for Unity's Shader: keeps what is set on it; the members that DorlaVan and the game use. A shader is a
// game asset: the host makes it with its name, the names of its passes and the tags of each of its subshaders (a
// shader loaded from the mod's bundle is a blank placeholder: the passes the bundle names, no code, subshaders or
// keywords). The global shader values are kept by
// property id, as the shaders would read them; colors and vectors share their storage.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly List<Shader> s_shaders = new List<Shader>();
        private static readonly Dictionary<int, float> s_globalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector4> s_globalVectors = new Dictionary<int, Vector4>();
        private static readonly Dictionary<int, Matrix4x4> s_globalMatrices = new Dictionary<int, Matrix4x4>();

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
            lock (s_shaders) s_shaders.Add(this);
        }

        public int subshaderCount { get { return m_SubshaderTags.Length; } }

        /// <summary>Whether the device runs it: any device but the null one (a dedicated server's).</summary>
        public bool isSupported { get { return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null; } }

        /// <summary>The shader's keywords: the stand-in's shaders declare none.</summary>
        public LocalKeywordSpace keywordSpace { get { return default; } }

        /// <summary>The shader's passes: those the host or the bundle named (Shader.FarVisuals.cs), else none.</summary>
        internal int passCount { get { return m_Passes.Length; } }

        internal string GetPassName(int passIndex)
        {
            if ((uint)passIndex >= (uint)m_Passes.Length) throw new System.ArgumentOutOfRangeException(nameof(passIndex));
            return m_Passes[passIndex];
        }

        /// <summary>The value of a tag of one subshader, or ShaderTagId.none.</summary>
        public ShaderTagId FindSubshaderTagValue(int subshaderIndex, ShaderTagId tagName)
        {
            if ((uint)subshaderIndex >= (uint)m_SubshaderTags.Length)
                throw new System.ArgumentOutOfRangeException(nameof(subshaderIndex));
            return tagName.name != null && m_SubshaderTags[subshaderIndex].TryGetValue(tagName.name, out string value)
                ? new ShaderTagId(value)
                : ShaderTagId.none;
        }

        /// <summary>The value of a tag of one pass, or ShaderTagId.none.</summary>
        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName)
        {
            if ((uint)passIndex >= (uint)passCount) throw new System.ArgumentOutOfRangeException(nameof(passIndex));
            return ShaderTagId.none;
        }

        /// <summary>The shader of that name among those loaded, or null.</summary>
        public static Shader Find(string name)
        {
            lock (s_shaders) return s_shaders.FirstOrDefault(s => s && s.name == name);
        }

        // ---- globals ----

        public static void SetGlobalFloat(int nameID, float value) { s_globalFloats[nameID] = value; }
        public static float GetGlobalFloat(int nameID) { return s_globalFloats.TryGetValue(nameID, out float v) ? v : 0f; }

        public static void SetGlobalVector(int nameID, Vector4 value) { s_globalVectors[nameID] = value; }
        public static Vector4 GetGlobalVector(int nameID) { return s_globalVectors.TryGetValue(nameID, out Vector4 v) ? v : Vector4.zero; }

        public static void SetGlobalColor(int nameID, Color value) { SetGlobalVector(nameID, new Vector4(value.r, value.g, value.b, value.a)); }
        public static Color GetGlobalColor(int nameID)
        {
            Vector4 v = GetGlobalVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) { s_globalMatrices[nameID] = value; }
        public static Matrix4x4 GetGlobalMatrix(int nameID) { return s_globalMatrices.TryGetValue(nameID, out Matrix4x4 m) ? m : Matrix4x4.identity; }

        public static Texture GetGlobalTexture(int nameID) { return s_globalTextures.TryGetValue(nameID, out Texture t) ? t : null; }

        /// <summary>The global arrays are Unity's own (its shadow cascades), which the stand-in does not render:
        /// the list is left empty.</summary>
        public static void GetGlobalVectorArray(int nameID, List<Vector4> values) { values.Clear(); }

        public static void GetGlobalMatrixArray(int nameID, List<Matrix4x4> values) { values.Clear(); }
    }
}
