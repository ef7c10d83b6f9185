// Stand-in for Unity's Material: keeps what is set on it, its values by property id (a name is turned into its
// id); the members that DorlaVan and the game use. Its passes are its shader's.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Material : Object
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>A copy of another material: its shader, values, keywords and settings.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        /// <summary>As set, else the shader's "Queue" tag (Geometry, 2000, when it has none).</summary>
        public int renderQueue
        {
            get
            {
                if (m_RenderQueue >= 0) return m_RenderQueue;
                string queue = GetTag("Queue", false, "Geometry");
                int plus = queue.IndexOfAny(new[] { '+', '-' });
                string baseName = plus > 0 ? queue.Substring(0, plus) : queue;
                int offset = plus > 0 && int.TryParse(queue.Substring(plus), out int o) ? o : 0;
                switch (baseName)
                {
                    case "Background": return 1000 + offset;
                    case "AlphaTest": return 2450 + offset;
                    case "Transparent": return 3000 + offset;
                    case "Overlay": return 4000 + offset;
                    default: return int.TryParse(baseName, out int n) ? n : 2000 + offset;
                }
            }
            set { m_RenderQueue = value; }
        }

        public int passCount { get { return shader != null ? shader.passCount : 0; } }
        public string GetPassName(int pass) { return shader.GetPassName(pass); }

        /// <summary>The index of the shader's pass of that name, or -1.</summary>
        public int FindPass(string passName)
        {
            for (int i = 0; i < passCount; i++)
                if (string.Equals(GetPassName(i), passName, System.StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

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
            return shader.FindSubshaderTagValue(0, new ShaderTagId(tag)).name ?? defaultValue;
        }

        // ---- values ----

        /// <summary>Whether the material holds a value of the property.</summary>
        public bool HasProperty(int nameID) { return m_Values.ContainsKey(nameID); }

        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public void SetInt(int nameID, int value) { m_Values[nameID] = (float)value; }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public void SetColor(int nameID, Color value) { m_Values[nameID] = (Vector4)value; }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_Values[nameID] = value; }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public void SetBuffer(int nameID, ComputeBuffer value) { m_Values[nameID] = value; }
        public void SetVectorArray(int nameID, Vector4[] values) { m_Values[nameID] = values.Clone(); }
        public void SetMatrixArray(int nameID, Matrix4x4[] values) { m_Values[nameID] = values.Clone(); }

        public float GetFloat(int nameID) { return m_Values.TryGetValue(nameID, out object v) && v is float f ? f : 0f; }

        /// <summary>Takes over the other material's values, keywords and render queue (the shader stays).</summary>
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values.Clear();
            foreach (KeyValuePair<int, object> p in mat.m_Values) m_Values[p.Key] = p.Value is System.Array a ? a.Clone() : p.Value;
            m_Keywords.Clear();
            m_Keywords.UnionWith(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
        }

        // ---- keywords ----

        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public void EnableKeyword(ref LocalKeyword keyword) { m_Keywords.Add(keyword.name); }
    }
}
