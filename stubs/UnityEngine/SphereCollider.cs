// Stand-in for Unity's SphereCollider: a sphere around a local centre.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds { get { return new Bounds(center, Vector3.one * (2f * radius)); } }
    }
}
