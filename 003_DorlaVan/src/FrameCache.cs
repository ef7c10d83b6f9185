using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    // The portal frames measured so far, one per portal prefab, in the portal's own space. A measured portal
    // hands its frame in (PortalLink.LearnFrame); a far portal that has no GameObject gets its frame placed
    // from its prefab's entry (VirtualEnd). Version changes whenever an entry is learned anew or the catalogue
    // is flushed, so placed frames are worked out again.
    internal static class FrameCache
    {
        private sealed class Entry
        {
            internal string Name, Source;
            internal Vector3 Center;          // relative to the portal's position and rotation
            internal Quaternion Rotation;
            internal Vector2 HalfSize;
            internal bool Round;
            internal Vector2[] Shape;
            internal float BaseDrop;
        }

        private static readonly Dictionary<int, Entry> s_byPrefab = new Dictionary<int, Entry>();

        internal static int Version;

        /// <summary>Keeps a measured frame for its prefab; an entry that differs replaces the old one.</summary>
        internal static void Learn(int prefab, string name, Vector3 pos, Quaternion rot, PortalFrame frame, string source)
        {
            // Prefab 0 and a null frame are ignored.
            if (prefab == 0 || frame == null) return;
            // Entries are kept in the portal's own space. For example, a portal at (10,0,0) with
            // no rotation and a frame centre at (10,2,0) stores (0,2,0). Place for a portal
            // standing at (0,0,5) then gives (0,2,5).
            Quaternion inverse = Quaternion.Inverse(rot);
            var e = new Entry
            {
                Name = name,
                Source = source,
                Center = inverse * (frame.Center - pos),
                Rotation = inverse * frame.Rotation,
                HalfSize = frame.HalfSize,
                Round = frame.Round,
                Shape = frame.Shape,
                BaseDrop = frame.BaseDrop
            };
            // An entry within Same's tolerances leaves Version alone, so placed frames are not
            // worked out again.
            if (s_byPrefab.TryGetValue(prefab, out Entry old) && Same(old, e)) return;
            s_byPrefab[prefab] = e;
            Version++;
        }

        /// <summary>Fills the frame of a portal of this prefab standing at pos, rot; false for a prefab not
        /// measured yet.</summary>
        internal static bool Place(int prefab, Vector3 pos, Quaternion rot, PortalFrame into)
        {
            if (into == null || !s_byPrefab.TryGetValue(prefab, out Entry e)) return false;
            into.Center = pos + rot * e.Center;
            into.Rotation = rot * e.Rotation;
            into.HalfSize = e.HalfSize;
            into.Round = e.Round;
            into.Shape = e.Shape;
            into.BaseDrop = e.BaseDrop;
            return true;
        }

        /// <summary>Forgets every entry; frames are learned again from the portals measured next.</summary>
        internal static void Flush()
        {
            // Flushing an empty catalogue does not bump Version.
            if (s_byPrefab.Count == 0) return;
            s_byPrefab.Clear();
            Version++;
        }

        private static bool Same(Entry a, Entry b)
        {
            // Shape is compared by reference, so an equal outline in a new array counts as a
            // change.
            return (a.Center - b.Center).sqrMagnitude < 1e-6f && Quaternion.Angle(a.Rotation, b.Rotation) < 0.01f
                && (a.HalfSize - b.HalfSize).sqrMagnitude < 1e-6f && a.Round == b.Round
                && Mathf.Abs(a.BaseDrop - b.BaseDrop) < 1e-3f && ReferenceEquals(a.Shape, b.Shape);
        }
    }
}
