// Stand-in for Unity's GeometryUtility, the Graphics area's part: whether a box is inside a set of planes.
namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        /// <summary>False when the box lies wholly behind one of the planes (normals pointing in).</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (p.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
