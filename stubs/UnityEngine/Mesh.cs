// Stand-in for Unity's Mesh: keeps its vertices, its submeshes' indices (Mesh.Life.cs) and bounds; the members that
// DorlaVan and the game use. Nothing is uploaded to a GPU.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }

        /// <summary>The triangles of every submesh, in order; setting them makes one submesh.</summary>
        public int[] triangles
        {
            get { return m_Submeshes.OrderBy(s => s.Key).SelectMany(s => s.Value.Indices).ToArray(); }
            set
            {
                m_Submeshes.Clear();
                SetTriangles(value, 0);
            }
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            foreach (int i in triangles)
                if ((uint)i >= (uint)m_Vertices.Length) throw new System.ArgumentException("Mesh.SetTriangles: index " + i + " is out of the " + m_Vertices.Length + " vertices");
            m_Submeshes[submesh] = ((int[])triangles.Clone(), MeshTopology.Triangles);
        }

        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh); }

        /// <summary>Submeshes 0 to the highest set.</summary>
        public int subMeshCount { get { return m_Submeshes.Count == 0 ? 0 : m_Submeshes.Keys.Max() + 1; } }

        /// <summary>The bounds of the vertices (as worked out by RecalculateBounds, or set).</summary>
        public Bounds bounds { get; set; }

        public void Clear()
        {
            m_Vertices = new Vector3[0];
            m_Submeshes.Clear();
            bounds = default;
        }

        public void RecalculateBounds() { bounds = BoundsOf(Enumerable.Range(0, m_Vertices.Length)); }

        /// <summary>Normals are not kept: nothing is lit.</summary>
        public void RecalculateNormals() { }

        /// <summary>Hands the data to the GPU (none here); a mesh made no longer readable keeps its data all the same.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= subMeshCount) throw new System.IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            int start = m_Submeshes.Where(s => s.Key < index).Sum(s => s.Value.Indices.Length);
            m_Submeshes.TryGetValue(index, out (int[] Indices, MeshTopology Topology) sub);
            int[] indices = sub.Indices ?? new int[0];
            return new SubMeshDescriptor(start, indices.Length, sub.Topology) { bounds = BoundsOf(indices) };
        }

        private Bounds BoundsOf(IEnumerable<int> indices)
        {
            bool any = false;
            Bounds b = default;
            foreach (int i in indices)
            {
                if (!any) { b = new Bounds(m_Vertices[i], Vector3.zero); any = true; }
                else b.Encapsulate(m_Vertices[i]);
            }
            return b;
        }
    }
}
