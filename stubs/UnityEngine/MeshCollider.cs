// Stand-in for Unity's MeshCollider: the shape of a mesh. The stand-in physics answers from the box around the
// mesh's vertices (the mesh's bounds), convex or not.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBounds
        {
            get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        }
    }
}
