// Stand-in for Unity's physics queries: answered from the colliders that exist (their world bounds), in the
// order the colliders were made. A layer mask picks colliders by their object's layer; triggers count
// unless the query says otherwise. A ray that starts inside a collider does not hit it; a sphere cast
// that starts overlapping one hits it at distance 0.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;
        public static PhysicsScene defaultPhysicsScene { get { return default(PhysicsScene); } }

        private static bool Takes(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if (!c.enabled || c.gameObject == null || !c.gameObject.activeInHierarchy) return false;
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            return !c.isTrigger || triggers == QueryTriggerInteraction.Collide
                || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
        }

        private static void Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers, List<Collider> into)
        {
            foreach (Collider c in Collider.All)
                if (Takes(c, layerMask, triggers) && c.bounds.SqrDistance(position) <= radius * radius) into.Add(c);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask)
        {
            return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            Overlap(position, radius, layerMask, queryTriggerInteraction, found);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            Overlap(position, radius, layerMask, queryTriggerInteraction, found);
            return Fill(found, results);
        }

        /// <summary>What was found, as much as the caller's array holds; the count put in it.</summary>
        internal static int Fill<T>(List<T> found, T[] results)
        {
            int n = System.Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        /// <summary>Every collider the sphere (radius 0: the ray) meets within maxDistance along the direction.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (Collider c in Collider.All)
            {
                if (!Takes(c, layerMask, triggers)) continue;
                Bounds shape = c.bounds;
                Bounds reach = shape;
                reach.Expand(2f * radius);
                float distance;
                if (reach.Contains(origin))
                {
                    if (radius <= 0f) continue;
                    distance = 0f;
                }
                else if (!reach.IntersectRay(ray, out distance) || distance > maxDistance) continue;
                Vector3 at = ray.GetPoint(distance);
                // When a sphere cast starts overlapping the box (distance 0), this stub reports
                // the box point closest to the origin. Unity returns the zero vector as the point
                // for such hits; the normal opposite the sweep and the zero distance match Unity.
                Vector3 point = shape.ClosestPoint(at);
                hits.Add(new RaycastHit
                {
                    m_Point = point,
                    m_Normal = distance == 0f ? -ray.direction : FaceNormal(shape, point),
                    m_Distance = distance,
                    m_Collider = c,
                });
            }
            return hits;
        }

        internal static Vector3 FaceNormal(Bounds b, Vector3 point)
        {
            Vector3 d = point - b.center, e = b.extents;
            int axis = 0;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = e[i] > 0f ? Mathf.Abs(d[i]) / e[i] : 0f;
                if (f > best) { best = f; axis = i; }
            }
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] < 0f ? -1f : 1f;
            return n;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            return SphereCastAll(origin, radius, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }
    }

    public partial struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;

        public Vector3 point { get { return m_Point; } set { m_Point = value; } }
        public Vector3 normal { get { return m_Normal; } set { m_Normal = value; } }
        public float distance { get { return m_Distance; } set { m_Distance = value; } }
        public Collider collider { get { return m_Collider; } }
        public int colliderInstanceID { get { return m_Collider != null ? m_Collider.GetInstanceID() : 0; } }
        /// <summary>
        /// Always -1 in this stub. Unity gives the hit triangle's index for a hit on a mesh
        /// collider and -1 only for other colliders.
        /// </summary>
        public int triangleIndex { get { return -1; } }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
