// Stand-in for Unity's BoxCollider: a box of a size around a local centre.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds { get { return new Bounds(center, size); } }
    }
}
