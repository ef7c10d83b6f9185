// Stand-in for Unity's MeshCollider: the shape of a mesh. The stand-in physics answers from the box around the
// mesh's vertices (the mesh's bounds, read by name from the Mesh stand-in's drawing part), convex or not.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        private static readonly System.Reflection.PropertyInfo s_meshBounds = typeof(Mesh).GetProperty("bounds");

        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        internal override Bounds LocalBounds
        {
            get { return sharedMesh != null && s_meshBounds != null ? (Bounds)s_meshBounds.GetValue(sharedMesh) : new Bounds(Vector3.zero, Vector3.zero); }
        }
    }
}
