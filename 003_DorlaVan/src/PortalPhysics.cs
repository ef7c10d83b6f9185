using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    // One answer for "what does this ray hit", whoever comes asking
    internal static class PortalPhysics
    {
        // Where a straight line first meets a portal glass, and what it says through
        internal static bool Crossing(Vector3 from, Vector3 dir, float max,
            out PortalLink link, out Vector3 hit, out float at)
        {
            link = null; hit = default; at = 0f;
            var sys = PortalSystem.Instance;
            if (sys == null || !Plugin.Reach.Value) return false;
            Vector3 to = from + dir * max;
            float first = float.MaxValue;
            foreach (var l in sys.Active)
                if (l.Frame.Crosses(from, to, out var h, out float f) && f < first)
                { first = f; hit = h; link = l; }
            if (link == null) return false;
            // first is scaled by max into a distance along the ray, so 0.25 of a 40-long ray puts
            // the glass at 10.
            at = first * max;
            return true;
        }

        // What a raycast sees, looking through the glass: first whatever is in front of
        // it, then the far side, moved back through the pair.
        private static readonly RaycastHit[] s_far = new RaycastHit[64];
        // Colliders the far pass found this frame, and the pair that moved them.
        private static readonly Dictionary<int, Matrix4x4> s_beyond = new Dictionary<int, Matrix4x4>();
        private static int s_beyondFrame = -1;
        internal static string LabLast = "";

        internal static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask)
        {
            int near = Physics.RaycastNonAlloc(origin, direction, results, maxDistance, layerMask);
            if (!Crossing(origin, direction.normalized, maxDistance,
                out var link, out var hit, out float at)) return near;

            // Keep the front hits, and move the far ones through the pair.
            int count = 0;
            // Compact in place, keeping order, so only hits at or before the glass stay.
            for (int i = 0; i < near; i++)
                if (results[i].distance <= at) results[count++] = results[i];
            near = count;

            Matrix4x4 pair = PortalMath.Pair(link.Frame, link.Partner.Frame);
            Matrix4x4 back = pair.inverse;
            Quaternion rot = Quaternion.Inverse(PortalMath.Rotation(pair));
            Vector3 awayDir = PortalMath.Rotation(pair) * direction.normalized;

            // Start just past the mouth: the near pass already took the glass, and a
            // ray that begins inside one would miss everything behind it.
            int far = Physics.RaycastNonAlloc(pair.MultiplyPoint3x4(hit) + awayDir * 0.02f,
                awayDir, s_far, maxDistance - at, layerMask);
            // Far hits stop once results is full, and s_far holds at most 64.
            for (int i = 0; i < far && near < results.Length; i++)
            {
                RaycastHit r = s_far[i];
                // Skip the partner portal's own wall and parts, which the far ray starts right
                // beside.
                if (r.collider == null || IsPortalOf(r.collider, link.Partner)) continue;
                // Far points and normals go back through the inverse pair, so callers see them as
                // if in front of the glass.
                r.point = back.MultiplyPoint3x4(r.point);
                r.normal = rot * r.normal;
                // Far distances are counted from the original origin, gap included: glass at 10
                // and a far hit at 3 give 13.02.
                r.distance += at + 0.02f;
                results[near++] = r;
                Remember(r.collider, pair);
            }

            LabLast = $"{near} hits, first {(near > 0 ? results[0].collider.name + " " + results[0].distance.ToString("0.0") : "-")}, array {results.Length}";
            return near;
        }

        private static bool IsPortalOf(Collider c, PortalLink link)
        {
            return c == link.Wall || c.transform.IsChildOf(link.transform);
        }

        private static void Remember(Collider c, Matrix4x4 toWorld)
        {
            // The table is cleared lazily on the first write of a new frame, and Beyond checks the
            // frame too, so an earlier frame's entries never answer.
            if (s_beyondFrame != Time.frameCount) { s_beyond.Clear(); s_beyondFrame = Time.frameCount; }
            s_beyond[c.GetInstanceID()] = toWorld;
        }

        // Whether this collider came through a portal this frame, and by which pair
        internal static bool Beyond(Collider c, out Matrix4x4 toWorld)
        {
            toWorld = Matrix4x4.identity;
            return c != null && s_beyondFrame == Time.frameCount
                && s_beyond.TryGetValue(c.GetInstanceID(), out toWorld);
        }

        // How far away something is, counting the short way through any portal in between
        internal static float Distance(Vector3 from, Vector3 to)
        {
            float direct = Vector3.Distance(from, to);
            var sys = PortalSystem.Instance;
            if (sys == null || !Plugin.Reach.Value) return direct;

            foreach (var l in sys.Active)
            {
                // 144 is 12 squared, so only mouths within 12 units of from count.
                if ((l.Frame.Center - from).sqrMagnitude > 144f) continue;
                float via = Vector3.Distance(from, l.Frame.Center)
                          + Vector3.Distance(l.Partner.Frame.Center, to);
                if (via < direct) direct = via;
            }
            return direct;
        }
    }
}
