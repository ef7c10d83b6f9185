// Stand-in for Unity's Collider: keeps what is set on it; its world bounds come from its shape and its
// transform (empty while it is disabled or its object is inactive, as in Unity). Physics answers from them.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Collider : Component
    {
        private static readonly List<Collider> s_all = new List<Collider>();

        public Collider() { s_all.Add(this); }

        /// <summary>The colliders that exist, in the order they were made.</summary>
        internal static List<Collider> All
        {
            get
            {
                s_all.RemoveAll(c => c.m_Destroyed);
                return s_all;
            }
        }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody { get { return gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null; } }

        /// <summary>The world axis-aligned box around the shape; empty when the collider takes no part.</summary>
        public Bounds bounds
        {
            get
            {
                if (!enabled || m_Destroyed || gameObject == null || !gameObject.activeInHierarchy) return default(Bounds);
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                Vector3 e = local.extents;
                for (int i = 0; i < 8; i++)
                {
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Physics.Corner(e, i)));
                }
                return world;
            }
        }

        /// <summary>This collider alone against a ray (a ray that starts inside it does not hit it).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            Bounds b = bounds;
            if (b.extents == Vector3.zero || b.Contains(ray.origin) || !b.IntersectRay(ray, out float distance) || distance > maxDistance)
                return false;
            Vector3 point = ray.GetPoint(distance);
            hitInfo = new RaycastHit { m_Point = point, m_Normal = Physics.FaceNormal(b, point), m_Distance = distance, m_Collider = this };
            return true;
        }

        /// <summary>The shape's box in the collider's own space.</summary>
        internal virtual Bounds LocalBounds { get { return new Bounds(Vector3.zero, Vector3.zero); } }
    }
}
