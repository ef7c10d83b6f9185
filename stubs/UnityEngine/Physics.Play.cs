// Stand-in for Unity's physics queries, the Play area's part: the nearest hit of a ray or a sphere, rays that
// fill a caller's array, oriented boxes. The stand-in simulates no contacts between colliders: it keeps the
// pairs told to ignore each other, for whoever moves the bodies; transforms move colliders at once, so there is
// nothing to sync.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            if (hits.Count == 0) return false;
            hitInfo = hits[0];
            foreach (RaycastHit hit in hits)
                if (hit.distance < hitInfo.distance) hitInfo = hit;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Nearest(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return Fill(Cast(origin, 0f, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal), results);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            return OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>The colliders whose bounds meet the box turned by the orientation (tested along the box's own
        /// axes and the world's).</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unlike Unity, which tests each collider's own shape, only each collider's
            // axis-aligned bounds are tested here, and only along the box's axes and the world's,
            // so a collider whose bounds come near an edge of the turned box can count as
            // overlapping though its shape does not reach the box.
            Quaternion inverse = Quaternion.Inverse(orientation);
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++) box.Encapsulate(center + orientation * Corner(halfExtents, i));
            int n = 0;
            foreach (Collider c in Collider.All)
            {
                if (n == results.Length) break;
                if (!Takes(c, layerMask, queryTriggerInteraction)) continue;
                Bounds b = c.bounds;
                if (!b.Intersects(box)) continue;
                var local = new Bounds(inverse * (b.center - center), Vector3.zero);
                for (int i = 0; i < 8; i++) local.Encapsulate(inverse * (b.center + Corner(b.extents, i) - center));
                if (local.Intersects(new Bounds(Vector3.zero, halfExtents * 2f))) results[n++] = c;
            }
            return n;
        }

        internal static Vector3 Corner(Vector3 e, int i)
        {
            return new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
        }

        private static readonly HashSet<(Collider, Collider)> s_ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) s_ignored.Add((collider1, collider2));
            else s_ignored.Remove((collider1, collider2));
            s_ignored.Remove((collider2, collider1));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return s_ignored.Contains((collider1, collider2)) || s_ignored.Contains((collider2, collider1));
        }

        public static void SyncTransforms() { }
    }
}
