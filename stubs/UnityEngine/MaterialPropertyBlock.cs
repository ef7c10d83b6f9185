// Stand-in for Unity's MaterialPropertyBlock: per-draw material values handed with a draw, kept by property id.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void Clear() { m_Values.Clear(); }

        public void SetFloat(int nameID, float value) { m_Values[nameID] = value; }
        public void SetInt(int nameID, int value) { m_Values[nameID] = (float)value; }
        public void SetVector(int nameID, Vector4 value) { m_Values[nameID] = value; }
        public void SetMatrix(int nameID, Matrix4x4 value) { m_Values[nameID] = value; }
        public void SetTexture(int nameID, Texture value) { m_Values[nameID] = value; }
        public void SetVectorArray(int nameID, Vector4[] values) { m_Values[nameID] = values.Clone(); }
    }
}
