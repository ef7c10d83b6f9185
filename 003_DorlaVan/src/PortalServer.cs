/*
 * On the server, Harmony hooks on the game's sync-list building add, for each connected client,
 * the objects around the far ends of linked portals within preload distance of him. With
 * Far.MpParity on, objects at the ends he watches are merged into the game's sorted send run
 * instead of going after it. Per-client state lives in s_peers: Refresh rebuilds it at most once a
 * second, and it is dropped after 30 s unused. SortPostfix and ForcePostfix record counts for one
 * peer, which SyncListPostfix reads and clears in the same pass. On a client, routed RPCs compare
 * a far end's 3x3 core count with the server's, report watched ends, and snap objects that crossed
 * a portal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // On the server: every player gets the objects around the far ends of the portals near
    // him, the ends he watches merged into the game's own send order. On a client: asks the
    // server how many objects the core of a far end holds, and tells it which ends he watches.
    internal static class PortalServer
    {
        /// <summary>
        /// Routed RPC names registered on every machine by Register. A client sends RpcCore and
        /// RpcWatched; the server answers RpcCore with RpcCoreCount to the sender.
        /// </summary>
        private const string RpcCore = "DorlaVan_Core";
        private const string RpcCoreCount = "DorlaVan_CoreCount";
        private const string RpcWatched = "DorlaVan_Watched";

        /// <summary>
        /// Key of an int ZDO value counting portal crossings. Crossed increments it and
        /// ClientSyncPostfix compares it against the last value seen.
        /// </summary>
        private static readonly int s_cross = "rp_cross".GetStableHashCode();

        /// <summary>
        /// The game's nested ZDOPeer type. The emitted delegates below cast their object argument
        /// to it, so any other argument throws InvalidCastException.
        /// </summary>
        private static readonly Type s_peerType = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        /// <summary>
        /// Both delegates are built once, when the class initialises. They let the patches, which
        /// receive the peer only as object, read ZDOPeer.m_peer and call ZDOPeer.ShouldSend.
        /// </summary>
        private static readonly Func<object, ZNetPeer> s_netPeer = PeerGetter();
        private static readonly Func<object, ZDO, bool> s_shouldSend = ShouldSendCall();
        /// <summary>
        /// ZoneUpdatePostfix ends its pass for the tick as soon as this returns true.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector3, bool> s_ghostZones =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "CreateGhostZones"));
        /// <summary>
        /// Selects the IsZoneGenerated overload that takes a Vector2s, by parameter types.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector2s, bool> s_zoneGenerated =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new Type[] { typeof(Vector2s) }));
        /// <summary>
        /// Portals reads this field as a dictionary whose values are lists of ZDO.
        /// </summary>
        private static readonly FieldInfo s_portalObjects = AccessTools.Field(typeof(ZDOMan), "m_portalObjects");

        private static readonly List<ZDO> s_portals = new List<ZDO>();
        /// <summary>
        /// Starts at -10 so that the first call to Portals refreshes: Time.time minus -10 is at
        /// least 2.
        /// </summary>
        private static float s_portalsAt = -10f;
        /// <summary>
        /// Scratch lists shared by Refresh, RPC_Core, CoreArrived and LabDescribe. Each user clears
        /// them before filling.
        /// </summary>
        private static readonly List<ZDO> s_near = new List<ZDO>();
        private static readonly List<ZDO> s_distant = new List<ZDO>();
        /// <summary>
        /// Ids already in the sync list being built. MergeWatched adds the objects it merges, so
        /// the append loop in SyncListPostfix skips them.
        /// </summary>
        private static readonly HashSet<ZDOID> s_inList = new HashSet<ZDOID>();
        /// <summary>
        /// Client side: the server's core count per zone, where -1 means a zone of the core is not
        /// generated yet. s_askedAt holds the last time each zone was asked about.
        /// </summary>
        private static readonly Dictionary<Vector2s, int> s_coreCount = new Dictionary<Vector2s, int>();
        private static readonly Dictionary<Vector2s, float> s_askedAt = new Dictionary<Vector2s, float>();
        /// <summary>
        /// Time of the first question this session, or -1 if none was asked. CoreArrived stops
        /// waiting for the server 10 s after it.
        /// </summary>
        private static float s_firstAsk = -1f;
        /// <summary>
        /// Per zone: the core count last seen on this machine and since when it has held. This
        /// feeds the StableSeconds rule in CoreArrived.
        /// </summary>
        private static readonly Dictionary<Vector2s, Held> s_held = new Dictionary<Vector2s, Held>();
        /// <summary>
        /// Two lists swapped by ClientTick. s_watchSent keeps the last set sent without allocating
        /// a new list each second.
        /// </summary>
        private static List<Vector2s> s_watchSent = new List<Vector2s>();
        private static List<Vector2s> s_watchNext = new List<Vector2s>();
        private static readonly List<ZDO> s_stale = new List<ZDO>();
        /// <summary>
        /// Partner ids with the time each was last requested. The dictionary is emptied whole once
        /// it passes 256 entries.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> s_requested = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Crossing count last seen per ZSyncTransform, keyed by Unity instance id. It is emptied
        /// whole past 4096 entries.
        /// </summary>
        private static readonly Dictionary<int, int> s_seenCross = new Dictionary<int, int>();

        /// <summary>
        /// s_ghostAt is the earliest time of the next ghost-zone pass, and s_reportAt the time of
        /// the next log line. s_reported holds LabAdded as of the last log line.
        /// </summary>
        private static float s_ghostAt;
        private static float s_reportAt;
        private static int s_reported;
        /// <summary>
        /// The ZRoutedRpc instance the handlers were registered on; a different instance triggers a
        /// fresh Register.
        /// </summary>
        private static ZRoutedRpc s_registered;
        /// <summary>
        /// s_answered is set by any RpcCoreCount reply, which shows the server runs this code.
        /// s_noServerMod is set when no reply came within 10 s.
        /// </summary>
        private static bool s_answered;
        private static bool s_noServerMod;
        /// <summary>
        /// How long the local core count must stay unchanged before CoreArrived accepts 90 % minus
        /// 3 of the server's count.
        /// </summary>
        private const float StableSeconds = 1f;
        /// <summary>
        /// s_watchAt is the earliest time of the next ClientTick send. s_watchTold and s_simTold
        /// record whether a watch list went out this session and the simulates flag it carried.
        /// </summary>
        private static float s_watchAt;
        private static bool s_watchTold;
        private static bool s_simTold;
        /// <summary>
        /// Counters for diagnostics, only ever incremented here.
        /// </summary>
        internal static int LabWatchSent;
        internal static int LabWatchTaken;
        internal static long LabStaleTaken;

        /// <summary>
        /// Emits a method equivalent to ((ZDOPeer)arg).m_peer. The final true asks the
        /// DynamicMethod to skip visibility checks, which lets it read the non-public field.
        /// </summary>
        private static Func<object, ZNetPeer> PeerGetter()
        {
            DynamicMethod m = new DynamicMethod("DorlaVan_ZDOPeerNet", typeof(ZNetPeer), new[] { typeof(object) }, typeof(PortalServer).Module, true);
            ILGenerator il = m.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, s_peerType);
            il.Emit(OpCodes.Ldfld, AccessTools.Field(s_peerType, "m_peer"));
            il.Emit(OpCodes.Ret);
            return (Func<object, ZNetPeer>)m.CreateDelegate(typeof(Func<object, ZNetPeer>));
        }

        /// <summary>
        /// Emits ((ZDOPeer)arg0).ShouldSend(arg1), calling the game's own check for whether this
        /// peer needs the object.
        /// </summary>
        private static Func<object, ZDO, bool> ShouldSendCall()
        {
            DynamicMethod m = new DynamicMethod("DorlaVan_ZDOPeerShouldSend", typeof(bool), new[] { typeof(object), typeof(ZDO) }, typeof(PortalServer).Module, true);
            ILGenerator il = m.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, s_peerType);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, AccessTools.Method(s_peerType, "ShouldSend"));
            il.Emit(OpCodes.Ret);
            return (Func<object, ZDO, bool>)m.CreateDelegate(typeof(Func<object, ZDO, bool>));
        }

        /// <summary>
        /// These stay null until SendAccess succeeds. Because s_sendLooked is set on the first try,
        /// a failed lookup is not retried for the rest of the process.
        /// </summary>
        private static Func<object, ZDOID, float> s_syncTime;
        private static IComparer<ZDO> s_sendOrder;
        private static bool s_sendLooked;

        // ZDOMan.ServerSendCompare as a comparer
        private sealed class SendOrder : IComparer<ZDO>
        {
            /// <summary>
            /// One comparer instance serves both List.Sort and the pairwise Compare calls in the
            /// merge loop of MergeWatched.
            /// </summary>
            private readonly Comparison<ZDO> _compare;
            internal SendOrder(Comparison<ZDO> compare) { _compare = compare; }
            public int Compare(ZDO x, ZDO y) { return _compare(x, y); }
        }

        // the pieces MergeWatched needs, or none: the time an object was last sent to a peer
        // (ZDOPeer keeps it) and the game's own send order, looked up once
        private static bool SendAccess()
        {
            // Later calls only report the outcome of the first lookup.
            if (s_sendLooked)
            {
                return s_syncTime != null && s_sendOrder != null;
            }
            s_sendLooked = true;
            try
            {
                // Each lookup throws when its member is absent, so any missing piece lands in the
                // catch and leaves both delegates null.
                Type info = AccessTools.Inner(s_peerType, "PeerZDOInfo") ?? throw new MissingMemberException("ZDOPeer.PeerZDOInfo");
                FieldInfo zdos = AccessTools.Field(s_peerType, "m_zdos") ?? throw new MissingFieldException("ZDOPeer", "m_zdos");
                FieldInfo syncTime = AccessTools.Field(info, "m_syncTime") ?? throw new MissingFieldException("PeerZDOInfo", "m_syncTime");
                MethodInfo tryGet = AccessTools.Method(zdos.FieldType, "TryGetValue") ?? throw new MissingMethodException("m_zdos", "TryGetValue");

                // Emits code equivalent to m_zdos.TryGetValue(id, out info) ? info.m_syncTime :
                // -1. Unsent reads the -1 as never sent.
                DynamicMethod m = new DynamicMethod("DorlaVan_ZDOPeerSyncTime", typeof(float), new[] { typeof(object), typeof(ZDOID) }, typeof(PortalServer).Module, true);
                ILGenerator il = m.GetILGenerator();
                LocalBuilder info0 = il.DeclareLocal(info);
                Label missing = il.DefineLabel();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Castclass, s_peerType);
                il.Emit(OpCodes.Ldfld, zdos);
                il.Emit(OpCodes.Ldarg_1);
                // Passes the local's address as the out argument of TryGetValue.
                il.Emit(OpCodes.Ldloca_S, info0);
                il.Emit(OpCodes.Callvirt, tryGet);
                il.Emit(OpCodes.Brfalse_S, missing);
                il.Emit(OpCodes.Ldloc, info0);
                il.Emit(OpCodes.Ldfld, syncTime);
                il.Emit(OpCodes.Ret);
                il.MarkLabel(missing);
                il.Emit(OpCodes.Ldc_R4, -1f);
                il.Emit(OpCodes.Ret);
                s_syncTime = (Func<object, ZDOID, float>)m.CreateDelegate(typeof(Func<object, ZDOID, float>));

                // MergeWatched writes m_tempSortValue on every object it hands to this comparison
                // before sorting or merging with it.
                Comparison<ZDO> runSeconds = AccessTools.MethodDelegate<Comparison<ZDO>>(
                        AccessTools.Method(typeof(ZDOMan), "ServerSendCompare") ?? throw new MissingMethodException("ZDOMan", "ServerSendCompare"));
                s_sendOrder = new SendOrder(runSeconds);
            }
            catch (Exception e)
            {
                // Both are cleared together, so MergeWatched gets either both pieces or neither.
                s_syncTime = null;
                s_sendOrder = null;
                Plugin.Log.LogWarning("Far.MpParity: watched far ends are sent after the game's own objects (" + e.Message + ")");
            }
            return s_syncTime != null && s_sendOrder != null;
        }
        /// <summary>
        /// Caps separately the watched objects merged by MergeWatched and the objects appended by
        /// SyncListPostfix. One sync list can therefore grow by up to 4000.
        /// </summary>
        private const int WatchedPerList = 2000;
        internal static long LabWatchedMerged;
        internal static int LabAdded;

        // SortPostfix notes for which peer and how many objects the game has just sorted, so the
        // watched ends can be merged into that sorted run
        private static object s_sortedFor;
        /// <summary>
        /// SyncListPostfix resets s_sortedFor on every call, so a note counts only for the very
        /// next list built for that same peer.
        /// </summary>
        private static int s_sortedCount;

        // ForcePrefix/ForcePostfix: how many objects the game force-sent at the head of the list
        private static object s_forcedFor;
        /// <summary>
        /// Set only when MpParity is on and this machine is serving. Otherwise s_forcedFor stays
        /// null and SyncListPostfix counts zero forced objects.
        /// </summary>
        private static int s_forcedCount;

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "CreateSyncList"),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(SyncListPostfix)));
            harmony.Patch(AccessTools.Method(s_peerType, "ZDOSectorInvalidated"),
                prefix: new HarmonyMethod(typeof(PortalServer), nameof(InvalidatedPrefix)));
            harmony.Patch(AccessTools.Method(typeof(ZoneSystem), "Update"),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(ZoneUpdatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZSyncTransform), "ClientSync"),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(ClientSyncPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "ServerSortSendZDOS"),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(SortPostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "AddForceSendZdos"),
                prefix: new HarmonyMethod(typeof(PortalServer), nameof(ForcePrefix)),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(ForcePostfix)));
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
                postfix: new HarmonyMethod(typeof(PortalServer), nameof(ReleasePostfix)));

            // Refresh falls back to 32 while this entry is unbound. Values outside 1 to 64 are
            // rejected by the acceptable-value range.
            s_maxEnds = Plugin.Enabled.ConfigFile.Bind("Distance", "MultiplayerFarEnds", 32,
                new ConfigDescription("Multiplayer, with a server running DorlaVan and the engine switch Far.MpParity: at most this many far ends a player gets objects for, the ones he watches first, then the nearest (8 without the switch).", new AcceptableValueRange<int>(1, 64)));

            // Unity reports a Null graphics device when running without rendering, as a headless
            // server does.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                WindowFeatures.RegisterServer();
            }
        }

        /// <summary>
        /// Every server-side hook checks this first. It requires the mod enabled, this instance
        /// being the server, and the game managers present.
        /// </summary>
        private static bool Serving
        {
            get { return Plugin.Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer()
                && ZDOMan.instance != null && ZoneSystem.instance != null; }
        }

        /// <summary>
        /// Gathers every valid portal ZDO from the game's portal pool and caches the result for 2
        /// s, so Refresh can call it once per peer per second cheaply.
        /// </summary>
        private static List<ZDO> Portals()
        {
            // read from ZDOMan's portal list at most every 2 s
            if (Time.time - s_portalsAt < 2f)
            {
                return s_portals;
            }
            s_portalsAt = Time.time;
            s_portals.Clear();

            // If the field was not found, or the pool is not a dictionary of ZDO lists, the result
            // is simply an empty list.
            object pool = s_portalObjects != null ? s_portalObjects.GetValue(ZDOMan.instance) : null;
            IDictionary byPrefab = pool as IDictionary;
            if (byPrefab != null)
            {
                foreach (object list in byPrefab.Values)
                {
                    List<ZDO> zdos = list as List<ZDO>;
                    if (zdos == null) continue;
                    foreach (ZDO z in zdos)
                    {
                        if (z != null && z.IsValid())
                        {
                            s_portals.Add(z);
                        }
                    }
                }
            }
            return s_portals;
        }

        // per connected client, by uid
        private static readonly Dictionary<long, Peer> s_peers = new Dictionary<long, Peer>();

        /// <summary>
        /// One candidate far end: its zone, the far portal's position, the horizontal distance from
        /// the player to the near portal, and whether the player watches that zone.
        /// </summary>
        private struct End
        {
            internal Vector2s Zone;
            internal Vector3 Center;
            internal float D;
            internal bool Watched;
        }

        /// <summary>
        /// Zones, Centers, EndWatched and Starts are parallel lists indexed by end. Starts[i] is
        /// where end i's objects begin in Objects; they run to Starts[i + 1], or to Objects.Count
        /// for the last end.
        /// </summary>
        private sealed class Peer
        {
            public readonly List<Vector2s> Zones = new List<Vector2s>();
            public readonly List<ZDO> Objects = new List<ZDO>();
            public readonly List<Vector3> Centers = new List<Vector3>();
            // whether the player watches the end of the same index
            public readonly List<bool> EndWatched = new List<bool>();
            public readonly List<int> Starts = new List<int>();
            // what the player's own DorlaVan window wants far away, directly from his machine
            public readonly List<Vector2s> Watched = new List<Vector2s>();
            // does he simulate the far side at all - if not, objects over there are not handed to him
            public bool Simulates;
            /// <summary>
            /// UsedAt is refreshed on every Refresh call and drives the 30 s drop. At is the time
            /// of the last rebuild, starting at -10 so the first call rebuilds.
            /// </summary>
            public float UsedAt;
            public float At = -10f;
        }

        /// <summary>
        /// Count is the core count last seen for a zone; Since is when that count was first seen.
        /// </summary>
        private struct Held
        {
            internal int Count;
            internal float Since;
        }

        // watched first, then the rest by distance from where he is
        private sealed class EndOrder : IComparer<End>
        {
            internal static readonly EndOrder Instance = new EndOrder();
            public int Compare(End x, End y)
            {
                // A watched end 200 m away sorts before an unwatched one 10 m away. Two unwatched
                // ends at 10 m and 50 m keep ascending distance.
                return x.Watched == y.Watched ? x.D.CompareTo(y.D) : (x.Watched ? -1 : 1);
            }
        }

        // MpParity: up to MaxEnds far ends a peer (config), the ones he watches first, then the
        // nearest. Switch off = 8.
        private static ConfigEntry<int> s_maxEnds;
        private static readonly List<End> s_ends = new List<End>();
        private static readonly List<ZDO> s_watchedSend = new List<ZDO>();
        private static readonly List<ZDO> s_merged = new List<ZDO>();

        /// <summary>
        /// Compares m_tempSortValue ascending; Refresh writes that value just before sorting each
        /// end's range.
        /// </summary>
        private sealed class SortValue : IComparer<ZDO>
        {
            internal static readonly SortValue Instance = new SortValue();
            public int Compare(ZDO x, ZDO y) { return x.m_tempSortValue.CompareTo(y.m_tempSortValue); }
        }

        /// <summary>
        /// Gets or creates the peer's record and marks it used. At most once a second it rebuilds
        /// the far ends the peer gets and the ordered objects around them; in between it returns
        /// the cached lists, so callers recheck IsValid.
        /// </summary>
        private static Peer Refresh(ZNetPeer net)
        {
            Peer p;
            if (!s_peers.TryGetValue(net.m_uid, out p))
            {
                s_peers[net.m_uid] = p = new Peer();
            }
            p.UsedAt = Time.time;
            if (Time.time - p.At < 1f)
            {
                return p;
            }
            p.At = Time.time;
            p.Zones.Clear();
            p.Objects.Clear();
            p.Centers.Clear();
            p.EndWatched.Clear();
            p.Starts.Clear();

            // The peer's reference position, used both for portal distances and for the
            // active-area test.
            Vector3 pos = net.GetRefPos();
            float preload = Plugin.PreloadDistance.Value;
            bool parity = FarFlags.MpParity;

            s_ends.Clear();
            foreach (ZDO me in Portals())
            {
                // Measured to the player's own, near portal, so "nearest" in EndOrder means the
                // portal closest to him, not the closest far end.
                float dMine = Utils.DistanceXZ(pos, me.GetPosition());
                // the far end of every linked portal within preload distance of this player
                if (dMine > preload)
                {
                    continue;
                }
                ZDO far = PortalLink.PartnerOf(me);
                // Only mutually linked pairs count; a portal whose partner points elsewhere is
                // skipped.
                if (far == null || !far.IsValid() || PortalLink.PartnerOf(far) != me)
                {
                    continue;
                }
                // Without the switch, ends inside his own active area are skipped, since he
                // already gets those objects as nearby ones.
                if (!parity && ZNetScene.InActiveArea(far.GetPosition(), pos))
                {
                    continue;
                }
                Vector2s zone = ZoneSystem.GetZone(far.GetPosition());
                // Without the switch, ends are taken in portal-list order, not by distance, until
                // 8 distinct zones are held.
                if (!parity)
                {
                    // switch off = the first 8 far ends outside his own active area
                    if (!p.Zones.Contains(zone) && p.Zones.Count < 8)
                    {
                        p.Zones.Add(zone);
                        p.Centers.Add(far.GetPosition());
                        p.EndWatched.Add(false);
                    }
                    continue;
                }

                s_ends.Add(new End { Zone = zone, Center = far.GetPosition(), D = dMine,
                    Watched = p.Watched.Contains(zone) });
            }
            if (parity)
            {
                // After sorting, distinct zones are taken up to the limit. Watched is decided by
                // zone alone, so two portals into one zone agree on it and take a single slot.
                s_ends.Sort(EndOrder.Instance);
                int max = s_maxEnds != null ? s_maxEnds.Value : 32;
                foreach (End e in s_ends)
                {
                    if (p.Zones.Count >= max || p.Zones.Contains(e.Zone))
                    {
                        continue;
                    }
                    p.Zones.Add(e.Zone);
                    p.Centers.Add(e.Center);
                    p.EndWatched.Add(e.Watched);
                }
                s_ends.Clear();
            }

            // each end in turn as one consecutive group: the 3x3 core by distance from the zone
            // centre, then the rest of the near area, then the distant objects
            SimulationDistance all = RemoteAreas.AreaDistance();
            foreach (Vector2s zone in p.Zones)
            {
                s_near.Clear();
                s_distant.Clear();
                ZDOMan.instance.FindSectorObjects(zone, all, s_near, s_distant);
                Vector3 end = ZoneSystem.GetZonePos(zone);
                int from = p.Objects.Count;
                p.Starts.Add(from);
                foreach (ZDO z in s_near)
                {
                    Vector2s q = z.GetSector();
                    bool inCore = Math.Abs(q.x - zone.x) <= 1 && Math.Abs(q.y - zone.y) <= 1;
                    // Example: a core object 30 m from the zone position scores 900, a non-core
                    // near object at 30 m scores 1e12 + 900, and a distant one 2e12 + 900. So core
                    // sorts before the rest, and the rest before distant.
                    z.m_tempSortValue = Utils.DistanceSqr(end, z.GetPosition()) + (inCore ? 0f : 1e12f);
                    p.Objects.Add(z);
                }
                foreach (ZDO z in s_distant)
                {
                    z.m_tempSortValue = Utils.DistanceSqr(end, z.GetPosition()) + 2e12f;
                    p.Objects.Add(z);
                }
                // Only this end's range is sorted, so the groups stay in Zones order and each
                // Starts entry stays correct.
                p.Objects.Sort(from, p.Objects.Count - from, SortValue.Instance);
            }
            return p;
        }

        // adds to the peer's sync list the objects around his far ends that he still needs
        private static void SyncListPostfix(object peer, List<ZDO> toSync)
        {
            if (!Serving || peer == null)
            {
                return;
            }
            // Maps the game's ZDOPeer to its network peer, whose uid keys s_peers.
            ZNetPeer net = s_netPeer(peer);
            if (net == null)
            {
                return;
            }
            Peer p = Refresh(net);
            // what the game force-sent and what it sorted for this peer, read before the merge
            // gets hold of the list
            int forced = s_forcedFor == peer ? Math.Max(0, Math.Min(s_forcedCount, toSync.Count)) : 0;
            // Cleared here so that a note never carries over to another peer's or a later list.
            s_forcedFor = null;
            int ordered = s_sortedFor == peer ? Math.Min(s_sortedCount, toSync.Count - forced) : -1;
            s_sortedFor = null;
            // The notes are already cleared above, so returning early here still leaves no state
            // behind.
            if (p.Objects.Count == 0)
            {
                return;
            }
            // in the list already
            s_inList.Clear();
            foreach (ZDO z in toSync)
            {
                s_inList.Add(z.m_uid);
            }

            // watched ends go into the game's sorted run, not behind it
            if (FarFlags.MpParity && ordered >= 0)
            {
                MergeWatched(peer, net, p, toSync, forced, ordered);
            }

            int added = 0;
            // Appends in Refresh order, stopping after 2000. It skips invalid objects, objects
            // already listed or merged, and objects the game's ShouldSend refuses for this peer.
            foreach (ZDO z in p.Objects)
            {
                if (added >= WatchedPerList)
                {
                    break;
                }
                if (!z.IsValid() || s_inList.Contains(z.m_uid) || !s_shouldSend(peer, z))
                {
                    continue;
                }
                toSync.Add(z);
                ++added;
            }
            LabAdded += added;
        }

        /// <summary>
        /// Harmony postfix on ServerSortSendZDOS, recording which peer's objects were just sorted
        /// and how many.
        /// </summary>
        private static void SortPostfix(List<ZDO> objects, object peer)
        {
            s_sortedFor = peer;
            s_sortedCount = objects != null ? objects.Count : 0;
        }

        /// <summary>
        /// Harmony hands __state from this prefix to ForcePostfix, which subtracts it to get the
        /// number of objects the call appended.
        /// </summary>
        private static void ForcePrefix(List<ZDO> syncList, out int __state)
        {
            __state = syncList != null ? syncList.Count : 0;
        }

        private static void ForcePostfix(object peer, List<ZDO> syncList, int __state)
        {
            if (!FarFlags.MpParity || syncList == null || !Serving)
            {
                return;
            }
            s_forcedFor = peer;
            s_forcedCount = syncList.Count - __state;
        }

        /// <summary>
        /// Scores watched-end objects and the game's sorted run on one scale, then merges them by
        /// the game's own comparison. The forced head stays first, and the unsorted tail stays
        /// last.
        /// </summary>
        private static void MergeWatched(object peer, ZNetPeer net, Peer p, List<ZDO> toSync, int forced, int sorted)
        {
            bool any = false;
            // The increment stores EndWatched[i] before advancing i. Example: [false, true, false]
            // sets any to false, then true, and the loop stops after two steps.
            for (int i = 0; i < p.EndWatched.Count && !any; any = p.EndWatched[i], i++)
            {
            }
            // With no watched end, or without the reflected pieces, the list is left as is, and
            // SyncListPostfix appends those objects after everything else.
            if (!any || !SendAccess())
            {
                return;
            }

            float now = Time.time;
            s_watchedSend.Clear();
            for (int i = 0; i < p.Zones.Count && i < p.Starts.Count; i++)
            {
                if (!p.EndWatched[i])
                {
                    continue;
                }
                // This end's group ends where the next group starts, or at the end of Objects for
                // the last end.
                int to = i + 1 < p.Starts.Count ? p.Starts[i + 1] : p.Objects.Count;
                Vector3 end = p.Centers[i];
                for (int j = p.Starts[i]; j < to && s_watchedSend.Count < WatchedPerList; j++)
                {
                    ZDO z = p.Objects[j];
                    if (!z.IsValid() || s_inList.Contains(z.m_uid) || !s_shouldSend(peer, z))
                    {
                        continue;
                    }
                    // closer to the end and longer unsent comes first
                    z.m_tempSortValue = Vector3.Distance(z.GetPosition(), end) - Unsent(peer, z, now) * 1.5f;
                    s_watchedSend.Add(z);
                    // Marking the id here keeps the append loop in SyncListPostfix from adding the
                    // object a second time.
                    s_inList.Add(z.m_uid);
                }
            }
            if (s_watchedSend.Count == 0)
            {
                return;
            }

            // the list is the forced objects, the game's sorted run and its tail; the sorted run
            // is scored the same way from where the player is and the watched objects are merged into it
            Vector3 pos = net.GetRefPos();
            int firstSorted = forced;
            int firstShortfall = forced + sorted;
            // The game's values for the sorted run are overwritten with the same formula, measured
            // from the player. Both inputs then compare on one scale.
            for (int i = forced; i < firstShortfall; i++)
            {
                ZDO z = toSync[i];
                z.m_tempSortValue = Vector3.Distance(z.GetPosition(), pos) - Unsent(peer, z, now) * 1.5f;
            }
            s_watchedSend.Sort(s_sendOrder);

            s_merged.Clear();
            // Forced objects keep the head of the list in their original order.
            for (int i = 0; i < forced; i++)
            {
                s_merged.Add(toSync[i]);
            }
            int a = firstSorted, b = 0;
            while (a < firstShortfall || b < s_watchedSend.Count)
            {
                // A two-way merge: on a tie (Compare <= 0) the game's object goes first. Each
                // input keeps its own order, and the watched objects land between game objects
                // with close scores.
                if (b >= s_watchedSend.Count || (a < firstShortfall && s_sendOrder.Compare(toSync[a], s_watchedSend[b]) <= 0))
                {
                    s_merged.Add(toSync[a++]);
                }
                else
                {
                    s_merged.Add(s_watchedSend[b++]);
                }
            }
            // Objects the game placed after its sorted run stay behind everything merged.
            for (int i = firstShortfall; i < toSync.Count; i++)
            {
                s_merged.Add(toSync[i]);
            }
            // The list is refilled in place rather than replaced, because the game keeps using
            // this same list object.
            toSync.Clear();
            for (int i = 0; i < s_merged.Count; i++)
            {
                toSync.Add(s_merged[i]);
            }
            LabWatchedMerged += s_watchedSend.Count;
            s_merged.Clear();
            s_watchedSend.Clear();
        }

        // seconds since the object was last sent to this peer, up to 100; never sent counts as 100
        private static float Unsent(object peer, ZDO z, float now)
        {
            float when = s_syncTime(peer, z.m_uid);
            return when < 0 ? 100f : Mathf.Clamp(now - when, 0f, 100f);
        }

        // ZDOPeer.ZDOSectorInvalidated forgets what a peer was sent of an object leaving his area;
        // objects around one of his far ends are kept
        private static bool InvalidatedPrefix(object __instance, ZDO zdo)
        {
            if (!Serving || zdo == null)
            {
                return true;
            }
            ZNetPeer net = s_netPeer(__instance);
            Peer p;
            if (net == null || !s_peers.TryGetValue(net.m_uid, out p))
            {
                return true;
            }
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            // Reach is measured in zones on each axis. With a reach of 2, a zone up to 2 away from
            // an end in both x and y is kept.
            int reach = RemoteAreas.AreaDistance().TotalSimulationDistance;
            foreach (Vector2s end in p.Zones)
            {
                if (Math.Abs(zone.x - end.x) <= reach && Math.Abs(zone.y - end.y) <= reach)
                {
                    // near one of his far ends - forgetting its sync time would send it again
                    // from scratch
                    return false;
                }
            }
            return true;
        }

        // generates ghost zones for the far ends (one call a tick at most), reports what was queued
        // and drops peers not seen for 30 s
        private static void ZoneUpdatePostfix(ZoneSystem __instance)
        {
            Register();
            if (!Serving || !__instance.LocationsGenerated || Time.time < s_ghostAt)
            {
                return;
            }
            // At most one pass every 0.1 s.
            s_ghostAt = Time.time + 0.1f;
            if (Time.time >= s_reportAt)
            {
                s_reportAt = Time.time + 10f;
                // A log line is written only when objects were queued since the last one.
                if (LabAdded != s_reported)
                {
                    int ends = 0;
                    foreach (Peer p in s_peers.Values)
                    {
                        ends += p.Zones.Count;
                    }
                    Plugin.Log.LogInfo(string.Format("Far ends for players: {0} objects queued to send in 10 s ({1} players, {2} far ends)",
                        LabAdded - s_reported, s_peers.Count, ends));
                    s_reported = LabAdded;
                }
            }
            // Stale peers are gathered first and removed after the loop, since changing a
            // dictionary during its foreach throws.
            List<long> gone = null;
            foreach (KeyValuePair<long, Peer> entry in s_peers)
            {
                if (Time.time - entry.Value.UsedAt > 30f)
                {
                    if (gone == null)
                    {
                        gone = new List<long>();
                    }
                    gone.Add(entry.Key);
                    continue;
                }
                foreach (Vector2s zone in entry.Value.Zones)
                {
                    // The pass ends at the first end for which CreateGhostZones returns true.
                    // Peers marked gone are then removed only on a later pass that gets through
                    // every end.
                    if (s_ghostZones(__instance, ZoneSystem.GetZonePos(zone)))
                    {
                        return;
                    }
                }
            }
            if (gone != null)
            {
                foreach (long uid in gone)
                {
                    s_peers.Remove(uid);
                }
            }
        }

        // once per ZRoutedRpc instance, that is once per session
        private static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_registered)
            {
                return;
            }
            s_registered = rpc;
            s_peers.Clear();
            s_coreCount.Clear();
            s_askedAt.Clear();
            s_firstAsk = -1f;
            s_answered = s_noServerMod = false;
            s_held.Clear();
            s_watchSent.Clear();
            s_watchAt = 0f;
            s_watchTold = false;
            rpc.Register<Vector3>(RpcCore, RPC_Core);
            rpc.Register<Vector3, int>(RpcCoreCount, RPC_CoreCount);
            rpc.Register<ZPackage>(RpcWatched, RPC_Watched);
        }

        // the zone and its 8 neighbours
        private static SimulationDistance Core
        {
            get { return new SimulationDistance(1, 0, true); }
        }

        // server: how many objects the core of this zone holds, -1 while a zone of it is not generated
        private static void RPC_Core(long sender, Vector3 at)
        {
            if (!Serving)
            {
                return;
            }
            Vector2s zone = ZoneSystem.GetZone(at);
            int count = 0;
            for (int dy = -1; dy <= 1 && count >= 0; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (!s_zoneGenerated(ZoneSystem.instance, new Vector2s(zone.x + dx, zone.y + dy)))
                    {
                        count = -1;
                        break;
                    }
                }
            }
            if (count == 0)
            {
                s_near.Clear();
                ZDOMan.instance.FindSectorObjects(zone, Core, s_near, null);
                count = s_near.Count;
            }
            // The reply carries the zone's position rather than the asked point, so the client's
            // GetZone of it yields the same key it asks with.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCoreCount, ZoneSystem.GetZonePos(zone), count);
        }

        private static void RPC_CoreCount(long sender, Vector3 at, int count)
        {
            s_answered = true;
            s_coreCount[ZoneSystem.GetZone(at)] = count;
        }

        internal static bool FromServer
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer() && !s_noServerMod; }
        }

        // client: has the core of this far end arrived here as the server has it
        internal static bool CoreArrived(Vector2s zone)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || s_noServerMod || ZRoutedRpc.instance == null)
            {
                return true;
            }
            float now = Time.time;
            float asked;
            if (!s_askedAt.TryGetValue(zone, out asked) || now - asked > 2f)
            {
                s_askedAt[zone] = now;
                if (s_firstAsk < 0f)
                {
                    s_firstAsk = now;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcCore, ZoneSystem.GetZonePos(zone));
            }
            // With no reply to any question 10 s after the first, the server is taken not to run
            // this code for the rest of the session.
            if (!s_answered)
            {
                if (now - s_firstAsk < 10f)
                {
                    return false;
                }
                s_noServerMod = true;
                Plugin.Log.LogInfo("The server does not run DorlaVan: far ends show only what this game knows over there.");
                return true;
            }
            int expected;
            // An unanswered zone, or one the server reports as not generated, counts as not
            // arrived.
            if (!s_coreCount.TryGetValue(zone, out expected) || expected < 0)
            {
                return false;
            }
            s_near.Clear();
            ZDOMan.instance.FindSectorObjects(zone, Core, s_near, null);
            int here = s_near.Count;
            if (!FarFlags.MpParity)
            {
                // Example: expected 100 needs at least 87 here. Expected 0 is met by any count.
                return here >= expected * 0.9f - 3f;
            }
            Held held;
            // The timer restarts whenever the local count changes. With expected 100, a count
            // stuck at 95 passes after 1 s, while a count still changing passes only at 100.
            if (!s_held.TryGetValue(zone, out held) || held.Count != here)
            {
                held = new Held { Count = here, Since = now };
                s_held[zone] = held;
            }
            return here >= expected || (now - held.Since >= StableSeconds && here >= expected * 0.9f - 3f);
        }

        // client: tells the server once a second which far ends he watches, when that changed
        internal static void ClientTick()
        {
            ZNet net = ZNet.instance;
            if (!FarFlags.MpParity || net == null || net.IsServer() || !s_answered || s_noServerMod || ZRoutedRpc.instance == null)
            {
                return;
            }
            float now = Time.time;
            if (now < s_watchAt)
            {
                return;
            }
            s_watchAt = now + 1f;
            s_watchNext.Clear();
            foreach (PortalLink link in PortalLink.All)
            {
                ZDO partner = link.PartnerZdo;
                if (partner == null || link.Vanilla)
                {
                    continue;
                }
                if (!link.Watched && !WindowReach.AboutToShow(link))
                {
                    continue;
                }
                Vector2s zone = ZoneSystem.GetZone(partner.GetPosition());
                if (!s_watchNext.Contains(zone))
                {
                    s_watchNext.Add(zone);
                }
            }
            bool simulates = Plugin.Enabled.Value && Plugin.LiveFarSide.Value;
            // Order is ignored: a sent set [A, B] and a new set [B, A] match, because duplicates
            // are excluded, so equal counts plus containment mean equal sets.
            bool same = s_watchTold && simulates == s_simTold && s_watchNext.Count == s_watchSent.Count;
            for (int i = 0; i < s_watchNext.Count && same; i++)
            {
                same = s_watchSent.Contains(s_watchNext[i]);
            }
            if (same)
            {
                return;
            }
            // After the swap, s_watchSent holds what goes out. The old list is cleared and reused
            // on the next tick.
            List<Vector2s> swap = s_watchSent;
            s_watchSent = s_watchNext;
            s_watchNext = swap;
            // Layout: int count, each zone as Vector2s, then the simulates bool. RPC_Watched reads
            // them in this order.
            ZPackage pkg = new ZPackage();
            pkg.Write(s_watchSent.Count);
            foreach (Vector2s zone in s_watchSent)
            {
                pkg.Write(zone);
            }
            pkg.Write(simulates);
            s_watchTold = true;
            s_simTold = simulates;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcWatched, pkg);
            LabWatchSent++;
        }

        private static void RPC_Watched(long sender, ZPackage pkg)
        {
            if (!Serving || pkg == null)
            {
                return;
            }
            Peer p;
            if (!s_peers.TryGetValue(sender, out p))
            {
                s_peers[sender] = p = new Peer { UsedAt = Time.time };
            }
            p.Watched.Clear();
            int count = Math.Min(pkg.ReadInt(), 256);
            for (int i = 0; i < count; i++)
            {
                p.Watched.Add(pkg.ReadVector2s());
            }
            // A package that ends before the flag counts as simulating.
            p.Simulates = pkg.GetPos() < pkg.Size() ? pkg.ReadBool() : true;
            LabWatchTaken++;
        }

        // after the game hands out ownership around a player, objects at his watched far ends
        // whose owner no longer simulates them go to him
        private static void ReleasePostfix(Vector3 refPosition, long uid)
        {
            // With no peers connected there is nobody else whose objects could be taken.
            if (!FarFlags.MpParity || !Serving || ZNet.instance.GetPeers().Count == 0)
            {
                return;
            }
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            float size = ZoneSystem.instance.m_zoneSize;
            if (uid == ZDOMan.GetSessionID())
            {
                RemoteAreas areas = PortalSystem.Instance?.Areas;
                if (areas == null || !Plugin.LiveFarSide.Value)
                {
                    return;
                }
                for (int i = 0; i < areas.Count; i++)
                {
                    if (!areas.AreaDraining(i))
                    {
                        TakeStale(areas.AreaZone(i), uid, sim, size);
                    }
                }
                return;
            }
            Peer p;
            if (s_peers.TryGetValue(uid, out p) && p.Simulates)
            {
                for (int i = 0; i < p.Zones.Count && i < p.EndWatched.Count; i++)
                {
                    if (p.EndWatched[i])
                    {
                        TakeStale(p.Zones[i], uid, sim, size);
                    }
                }
            }
        }

        private static void TakeStale(Vector2s zone, long uid, SimulationDistance sim, float size)
        {
            ActiveArea area = ActiveArea.Of(zone, sim, size);
            s_stale.Clear();
            ZDOMan.instance.FindSectorObjects(zone, Core, s_stale, null);
            foreach (ZDO z in s_stale)
            {
                if (!z.Persistent || !z.HasOwner())
                {
                    continue;
                }
                long owner = z.GetOwner();
                if (owner == uid)
                {
                    continue;
                }
                Vector3 at = z.GetPosition();
                if (area.Holds(at) && !OwnerHolds(owner, at, sim, size) && !PlayerStands(at))
                {
                    z.SetOwner(uid);
                    LabStaleTaken++;
                }
            }
            s_stale.Clear();
        }

        // does the owner still simulate this spot, in his own active area or at one of his far ends
        private static bool OwnerHolds(long owner, Vector3 at, SimulationDistance sim, float size)
        {
            if (owner == ZDOMan.GetSessionID())
            {
                if (ZNetScene.InActiveArea(at, ZNet.instance.GetReferencePosition()))
                {
                    return true;
                }
                RemoteAreas areas = PortalSystem.Instance?.Areas;
                return areas != null && areas.InFarActiveArea(at);
            }
            ZNetPeer net = ZNet.instance.GetPeer(owner);
            if (net == null)
            {
                return false;
            }
            if (ZNetScene.InActiveArea(at, net.GetRefPos()))
            {
                return true;
            }
            Peer p;
            if (!s_peers.TryGetValue(owner, out p) || !p.Simulates)
            {
                return false;
            }
            foreach (Vector2s zone in p.Zones)
            {
                if (ActiveArea.Of(zone, sim, size).Holds(at))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool PlayerStands(Vector3 at)
        {
            ZNet net = ZNet.instance;
            if (!net.IsDedicated() && ZNetScene.InActiveArea(at, net.GetReferencePosition()))
            {
                return true;
            }
            foreach (ZNetPeer peer in net.GetPeers())
            {
                if (ZNetScene.InActiveArea(at, peer.GetRefPos()))
                {
                    return true;
                }
            }
            return false;
        }

        internal static string LabDescribe(Vector2s zone)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                return "server: here";
            }
            s_near.Clear();
            ZDOMan.instance?.FindSectorObjects(zone, Core, s_near, null);
            int count;
            return string.Format("server says {0}, here {1}",
                s_coreCount.TryGetValue(zone, out count) ? count.ToString() : (s_noServerMod ? "nothing (no mod)" : "-"),
                s_near.Count);
        }

        // client: asks the server for a portal's partner it does not know yet, every 10 s at most
        internal static void AskForPartner(ZDO portal)
        {
            if (portal == null || ZNet.instance == null || ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZDOID partner = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (partner == ZDOID.None || ZDOMan.instance.GetZDO(partner) != null)
            {
                return;
            }
            float at;
            if (s_requested.TryGetValue(partner, out at) && Time.time - at < 10f)
            {
                return;
            }
            if (s_requested.Count > 256)
            {
                s_requested.Clear();
            }
            s_requested[partner] = Time.time;
            ZDOMan.instance.RequestZDO(partner);
        }

        // counts a crossing on the object, so other machines jump it instead of sliding it across
        internal static void Crossed(ZDO zdo)
        {
            if (zdo != null && zdo.IsOwner())
            {
                zdo.Set(s_cross, zdo.GetInt(s_cross) + 1);
            }
        }

        private static void ClientSyncPostfix(ZSyncTransform __instance, ZNetView ___m_nview, Rigidbody ___m_body)
        {
            ZDO zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;
            if (zdo == null || zdo.IsOwner())
            {
                return;
            }
            int crossed = zdo.GetInt(s_cross);
            if (crossed == 0)
            {
                return;
            }
            int id = __instance.GetInstanceID();
            int seen;
            if (!s_seenCross.TryGetValue(id, out seen))
            {
                if (s_seenCross.Count > 4096)
                {
                    s_seenCross.Clear();
                }
                s_seenCross[id] = crossed;
                return;
            }
            if (seen == crossed)
            {
                return;
            }
            s_seenCross[id] = crossed;
            Transform t = __instance.transform;
            t.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
            if (___m_body != null)
            {
                ___m_body.position = t.position;
                ___m_body.rotation = t.rotation;
            }
        }
    }
}
