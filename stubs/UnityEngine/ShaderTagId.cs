// Stand-in for Unity's ShaderTagId: a shader tag name or value.
namespace UnityEngine.Rendering
{
    public struct ShaderTagId : System.IEquatable<ShaderTagId>
    {
        /// <summary>
        /// Keeps the name itself, where Unity keeps an id for it.
        /// </summary>
        private readonly string m_Name;

        public ShaderTagId(string name) { m_Name = name; }

        public static readonly ShaderTagId none = default;

        public string name { get { return m_Name; } }

        public bool Equals(ShaderTagId other) { return m_Name == other.m_Name; }
        public override bool Equals(object obj) { return obj is ShaderTagId other && Equals(other); }
        public override int GetHashCode() { return m_Name?.GetHashCode() ?? 0; }
        public override string ToString() { return m_Name ?? ""; }
    }
}
