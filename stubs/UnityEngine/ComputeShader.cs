// Stand-in for Unity's ComputeShader: a game asset with named kernels (the host's, or none for a blank one from
// the mod's bundle) and the values set on it; nothing runs on a GPU: a dispatch is counted.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class ComputeShader : Object
    {
        private readonly string[] m_Kernels;
        internal readonly Dictionary<(int Kernel, int NameID), object> m_Values = new Dictionary<(int, int), object>();

        /// <summary>The host's: a compute shader with these kernels.</summary>
        public ComputeShader(string name, params string[] kernels)
        {
            this.name = name;
            m_Kernels = (string[])kernels.Clone();
        }

        public bool HasKernel(string name) { return Array.IndexOf(m_Kernels, name) >= 0; }

        public int FindKernel(string name)
        {
            int index = Array.IndexOf(m_Kernels, name);
            if (index < 0) throw new ArgumentException("Kernel '" + name + "' not found.", nameof(name));
            return index;
        }
    }
}
