using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan
{
    // One end of a portal that has no Transform anywhere. It arrived as a bare ZDO
    // in a sector another client simulates, so there is no GameObject to read a frame
    // from. It owns its PortalFrame (allocating one per entry would churn the GC in the
    // streaming loop) and fills it in from the partner's frame while it looks gone.
    internal sealed class VirtualEnd
    {
        internal readonly PortalFrame Frame = new PortalFrame();

        // Whether the frame above is filled in at all. False if the ZDO's prefab is one
        // the mod has not catalogued yet, which is reported rather than guessed at.
        internal bool Known;

        // True once the partner's real frame is available and is copied into Frame
        // instead of the computed stand-in.
        internal bool Real;

        private ZDOID _id = ZDOID.None;
        private int _prefab;
        private Vector3 _pos;
        private Quaternion _rot;
        private int _cacheVersion = -1;
        private bool _checked;

        internal static int LabPlaced, LabUnknown, LabChecked, LabMismatch;

        internal void Update(ZDO far, PortalLink partner)
        {
            if (partner != null && partner.FrameSet)
            {
                PortalFrame real = partner.Frame;

                if (!_checked && Known && !Real)
                {
                    // Validate the computed stand-in against the Portal that actually
                    // came in, so a wrong guess shows up in the logs instead of silently
                    // standing in for the portal.
                    LabChecked++;
                    if (!SameOpening(Frame, real))
                    {
                        LabMismatch++;
                        // Only the first five mismatches are logged; the counter keeps counting
                        // for Describe.
                        if (LabMismatch <= 5)
                        {
                            Plugin.Log.LogInfo($"VirtualEnd: far portal {far?.m_uid} came in {Vector3.Distance(Frame.Center, real.Center):0.000} m and " +
                                $"{Quaternion.Angle(Frame.Rotation, real.Rotation):0.00} deg from its stand-in (half size {Frame.HalfSize:F3} vs {real.HalfSize:F3})");
                        }
                    }
                }
                _checked = true;

                CopyOpening(real, Frame);
                Real = true;
                Known = true;
                _id = ZDOID.None;
                return;
            }

            _checked = false;
            Real = false;

            if (far == null || !far.IsValid())
            {
                // Without a valid ZDO, Frame may hold an old opening, so Known tells callers not
                // to use it.
                Known = false;
                _id = ZDOID.None;
                return;
            }

            int prefab = far.GetPrefab();
            Vector3 pos = far.GetPosition();
            Quaternion rot = far.GetRotation();
            bool unchanged = far.m_uid == _id && prefab == _prefab && pos == _pos && rot == _rot;
            // A catalogue reload bumps the version, so an unmoved ZDO is placed again against the
            // new catalogue.
            if (unchanged && FrameCache.Version == _cacheVersion) return;

            _id = far.m_uid;
            _prefab = prefab;
            _pos = pos;
            _rot = rot;
            _cacheVersion = FrameCache.Version;

            Known = FrameCache.Place(prefab, pos, rot, Frame);
            if (Known) LabPlaced++; else LabUnknown++;
        }

        internal void Reset()
        {
            Known = false;
            Real = false;
            _checked = false;
            _id = ZDOID.None;
            // With the id cleared, the next Update cannot take the unchanged shortcut and places
            // the frame afresh.
            _cacheVersion = -1;
        }

        // Whether two frames describe the same opening. A stale stand-in from a
        // reloaded catalogue is the interesting case, so this is deliberately a close
        // comparison rather than exact.
        internal static bool SameOpening(PortalFrame a, PortalFrame b)
        {
            if (a == null || b == null) return false;
            if (a.Round != b.Round || (a.Shape == null) != (b.Shape == null)) return false;
            // Squared lengths avoid a square root: a 2 cm tolerance becomes 0.0004.
            if ((a.Center - b.Center).sqrMagnitude > 0.02f * 0.02f) return false;
            if ((a.HalfSize - b.HalfSize).sqrMagnitude > 0.02f * 0.02f) return false;
            if (Mathf.Abs(a.BaseDrop - b.BaseDrop) > 0.02f) return false;
            if (Quaternion.Angle(a.Rotation, b.Rotation) > 0.5f) return false;

            if (a.Shape == null || a.Shape == b.Shape) return true;
            if (a.Shape.Length != b.Shape.Length) return false;
            for (int i = 0; i < a.Shape.Length; i++)
            {
                if ((a.Shape[i] - b.Shape[i]).sqrMagnitude > 0.01f * 0.01f) return false;
            }
            return true;
        }

        // Frames are replaced every PortalLink rebuild, so rendering off a captured
        // reference would keep using the old one. Callers copy out of whichever frame
        // is current at the time.
        internal static void CopyOpening(PortalFrame from, PortalFrame to)
        {
            to.Center = from.Center;
            to.Rotation = from.Rotation;
            to.HalfSize = from.HalfSize;
            to.Round = from.Round;
            // The Shape array is shared by reference, not copied.
            to.Shape = from.Shape;
            to.BaseDrop = from.BaseDrop;
        }

        internal static string Describe()
        {
            return $"virtual ends: {LabPlaced} placed, {LabUnknown} unknown prefab, {LabChecked} checked as their portal came in, {LabMismatch} mismatched";
        }
    }
}
