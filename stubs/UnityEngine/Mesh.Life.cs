// Stand-in for Unity's Mesh: the index uploads (nothing is drawn; the indices are kept per submesh).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh
    {
        private readonly Dictionary<int, (int[] Indices, MeshTopology Topology)> m_Submeshes = new Dictionary<int, (int[], MeshTopology)>();

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            m_Submeshes[submesh] = ((int[])indices.Clone(), topology);
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            var copy = new int[indices.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = indices[i] + baseVertex;
            m_Submeshes[submesh] = (copy, topology);
        }
    }
}
