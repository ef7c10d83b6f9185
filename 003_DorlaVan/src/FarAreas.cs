/*
 * Keeps one working area per far portal, reachable both through a dictionary keyed by the portal's
 * uid and through the All list that callers index. Make registers a new area in both, Drop unhooks
 * it from its links and swap-removes it, and Clear empties everything and detaches every known
 * link. All three bump Version; Make and Drop mark the contexts dirty, while Clear leaves nothing
 * to classify. A dropped area stays marked Dropped, so Of answers null for it even while a link
 * still points there. RoleOf sorts sectors around the far portal's zone, while InPlayerArea and
 * GameLoads judge sectors around the player's reference position.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// One far portal's working area: its last answered snapshot, position
    /// and zone, the links that lead to it, and how close, scored and ready
    /// it currently is.
    /// </summary>
    internal sealed class FarArea
    {
        internal readonly ZDOID Portal;       // the far portal's uid: the area's key
        /// <summary>
        /// Taken from the FarAreas counter, which starts at 1 and is not reset by Clear.
        /// </summary>
        internal readonly int Serial;
        internal readonly float MadeAt;
        internal ZDO Zdo;                 // the far portal's last answered snapshot
        internal Vector3 Center;          // its position
        internal Vector2s Zone;           // the zone it sits in
        internal readonly List<PortalLink> Links = new List<PortalLink>(2);
        internal PortalLink Nearest;      // the confirmed pairing link, or null
        /// <summary>
        /// float.MaxValue means no distance yet; Describe then prints a dash.
        /// </summary>
        internal float Distance = float.MaxValue;
        internal bool AnyLive;            // any seen link reported live this frame
        internal float WantedAt;
        internal float CrossedAt = -100f; // the crossing that keeps the area alive
        internal bool OwnArea;            // the player is in the far portal's zone
        internal int Stage;
        internal AreaTier Tier;
        /// <summary>
        /// ScoredAt and ScoredDistance start at -1, below any real time or distance.
        /// </summary>
        internal float Score, ScoredAt = -1f, ScoredDistance = -1f;
        internal float Closing;
        internal AreaContext Context;
        internal ReadyLevel Ready;
        internal float NextCheck;
        /// <summary>
        /// Describe prints these counts only while Ready lies strictly between Closed and Walk.
        /// </summary>
        internal int ZonesMissing, CoreMissing, ThrowMissing;
        internal bool Arrived;
        internal bool TimedOut;
        internal bool ByCrossing;
        /// <summary>
        /// Set by Drop and Clear; FarAreas.Of treats a dropped area as absent.
        /// </summary>
        internal bool Dropped;
        internal readonly VirtualEnd End = new VirtualEnd();
        // readiness level 3: settle times per level for the diagnostics, and
        // the zone count around P' (-1 = not run)
        internal float ShowAt = -1f, ThrowAt = -1f, WalkAt = -1f, SettledAt = -1f;
        internal int PZonesMissing = -1;
        /// <summary>
        /// Snapshot, position and zone all come from the far ZDO given here, and WantedAt starts at
        /// the creation time.
        /// </summary>
        internal FarArea(ZDO far, int serial, float now)
        {
            Portal = far.m_uid;
            Serial = serial;
            MadeAt = now;
            WantedAt = now;
            Zdo = far;
            Center = far.GetPosition();
            Zone = ZoneSystem.GetZone(Center);
        }
        internal PortalLink Partner
        {
            get
            {
                // Answers the partner of the first link, in list order, that has one; null links
                // are skipped and an empty list yields null.
                for (int i = 0; i < Links.Count; ++i)
                    if (Links[i] != null && Links[i].Partner != null) return Links[i].Partner;
                return null;
            }
        }

        /// <summary>
        /// How a sector is needed by this area: its core, the near simulation
        /// ring or the outer ring around the far portal's zone.
        /// </summary>
        internal SectorRole RoleOf(Vector2s sector, SimulationDistance sim)
        {
            // Chebyshev distance in zones: sector (5,3) against zone (3,2) gives max(2,1) = 2.
            int d = Mathf.Max(Mathf.Abs(sector.x - Zone.x), Mathf.Abs(sector.y - Zone.y));
            // The 3x3 block around the far portal is core even when no ZoneSystem exists yet.
            if (d <= 1) return SectorRole.Core;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return SectorRole.None;
            // Near is tested before Ring, so a sector that passes both counts as Near; outside
            // classic mode ZonesWithinRadius must also agree, not just the square distance.
            if (d <= sim.NearSimulationDistance &&
                (sim.IsClassic || zs.ZonesWithinRadius(Zone, sector, sim.NearSimulationDistance, false)))
                return SectorRole.Near;
            if (d <= sim.TotalSimulationDistance &&
                (sim.IsClassic || zs.ZonesWithinRadius(Zone, sector, sim.TotalSimulationDistance, true)))
                return SectorRole.Ring;
            return SectorRole.None;
        }

        internal static bool InPlayerArea(Vector2s sector)
        {
            ZNet net = ZNet.instance;
            // False while ZNet or ZoneSystem is missing; otherwise asks whether the sector's zone
            // position lies in the scene's active area around the reference position.
            return net != null && ZoneSystem.instance != null &&
                ZNetScene.InActiveArea(ZoneSystem.GetZonePos(sector), net.GetReferencePosition());
        }

        internal static bool GameLoads(Vector2s sector)
        {
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || zs == null) return false;
            // Mirrors the near test of RoleOf but centred on the player's zone; the player's own
            // zone (d = 0) passes without the radius check, and there is no core shortcut for d =
            // 1.
            Vector2s player = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            int d = Mathf.Max(Mathf.Abs(sector.x - player.x), Mathf.Abs(sector.y - player.y));
            return d <= sim.NearSimulationDistance &&
                (d == 0 || sim.IsClassic || zs.ZonesWithinRadius(player, sector, sim.NearSimulationDistance, false));
        }

        internal string Describe()
        {
            // A count of 1 reads "1 link", any other count "N links".
            string links = Links.Count == 1 ? "1 link" : Links.Count + " links";
            string near = Distance < float.MaxValue ? Distance.ToString("0") + " m" : "-";
            string detail = string.Format("far portal {0} at {1:F0} (zone {2},{3}): {4}, nearest {5}, ",
                Portal, Center, Zone.x, Zone.y, links, near) +
                string.Format("{0}{1}, stage {2}, score {3:0.0}, context {4}, {5}",
                    Tier, OwnArea ? ", in the player's area" : "", Stage, Score,
                    Context != null ? Context.Id : 0, Ready);
            if (Ready > ReadyLevel.Closed && Ready < ReadyLevel.Walk)
                detail += string.Format(" (core zones missing {0}, objects missing {1}, within {2:0} m {3}, arrived {4})",
                    ZonesMissing, CoreMissing, Readiness.ThrowRadius, ThrowMissing, Arrived);
            if (TimedOut) detail += ", opened on time";
            if (ByCrossing) detail += ", by a crossing";
            if (PZonesMissing >= 0) detail += ", zones around P' missing " + PZonesMissing;
            // End is reported as unknown, real or virtual.
            detail += End.Known ? (End.Real ? ", end real" : ", end virtual") : ", end unknown";
            return detail;
        }
    }

    /// <summary>
    /// The live area list: one area per far portal, keyed by its uid, each
    /// owning its links.
    /// </summary>
    internal static class FarAreas
    {
        /// <summary>
        /// Holds the same areas as All; Make and Drop keep the two in step.
        /// </summary>
        private static readonly Dictionary<ZDOID, FarArea> s_byPortal = new Dictionary<ZDOID, FarArea>();
        internal static readonly List<FarArea> All = new List<FarArea>();
        private static int s_serial;
        /// <summary>
        /// Bumped by Make, Drop and Clear so watchers can tell the list changed.
        /// </summary>
        internal static int Version;
        internal static bool ContextsDirty;
        internal static int Count { get { return All.Count; } }
        /// <summary>
        /// Lab counters; Clear adds nothing to LabDropped.
        /// </summary>
        internal static int LabMade, LabDropped;
        internal static FarArea Get(ZDOID farPortal)
        {
            FarArea a;
            // A dropped area is not found here, since Drop removes its key and Clear empties the
            // dictionary.
            return s_byPortal.TryGetValue(farPortal, out a) ? a : null;
        }
        internal static FarArea Of(PortalLink link)
        {
            FarArea a = link != null ? link.FarArea : null;
            return a != null && !a.Dropped ? a : null;
        }
        internal static FarArea Make(ZDO far, float now)
        {
            FarArea a = new FarArea(far, ++s_serial, now);
            s_byPortal[a.Portal] = a;
            All.Add(a);
            ++Version;
            ContextsDirty = true;
            ++LabMade;
            return a;
        }
        /// <summary>
        /// Marks the area dropped, detaches its links and removes it by moving the last area into
        /// its slot, so the order of All changes and the area that was last now sits at index.
        /// </summary>
        internal static void Drop(int index)
        {
            FarArea a = All[index];
            a.Dropped = true;
            a.End.Reset();
            for (int i = 0; i < a.Links.Count; ++i)
                if (a.Links[i] != null && a.Links[i].FarArea == a) a.Links[i].FarArea = null;
            a.Links.Clear();            // breaks the back-references
            s_byPortal.Remove(a.Portal);
            All[index] = All[All.Count - 1];
            All.RemoveAt(All.Count - 1);
            ++Version;
            ContextsDirty = true;
            ++LabDropped;
        }
        internal static void Clear()
        {
            for (int i = 0; i < All.Count; ++i)
            {
                All[i].Dropped = true;
                All[i].End.Reset();
            }
            // Clears the back-reference on every link in PortalLink.All, not only on links listed
            // in areas.
            for (int i = 0; i < PortalLink.All.Count; ++i) PortalLink.All[i].FarArea = null;
            All.Clear();
            s_byPortal.Clear();
            AreaContext.Clear();
            ++Version;
            ContextsDirty = false;   // nothing left to classify
        }
    }
}
