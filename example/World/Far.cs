// DorlaVan's far areas in the example's world: portal pairs whose far ends stand a kilometre and more away, beyond the
// zones the game loads around the player. For each near portal within Distance.PreloadDistance DorlaVan loads the far
// end (its zones with their ZDOs and instances, its distant terrain) over frames within its load budget, keeps it alive
// through the game's removal, lets it live (Creatures.LiveFarSide) or sleep while nobody watches it, and unloads it
// UnloadDelay seconds after the player has left its reach; at most MaxFarAreas at once, the nearest. Two pairs stand by
// the player's start: one to the Life world's far place (its creatures and crops; its window is in the player's view),
// one behind him to the Terrain world's far point (its zones and navmesh). The world sets Distance.PreloadDistance 40,
// UnloadDelay 5 and MaxFarAreas 2 (unless --config sets them), switches Far.AiStaggerFar on, and plays the loading
// screen until the far ends by the player stand. The second player (the Life world's other player) asks the server,
// as his DorlaVan does, how many objects the core of each far end by him holds and which ones he watches; the server
// sends him their objects and hands out ownership around him every 2 s. With --client the local game is that client: its
// DorlaVan asks the server (played here) for the cores of its far ends and holds them until they arrived, and tells it
// which far ends it watches; the server generates the zones at the far ends asked about.
//   --far-pair x,z,X,Z   one more near portal at x,z, linked to a far one at X,Z (repeatable)
//   --peer x,z           where the second player stands (default -12,3)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        /// <summary>
        /// A far pair: its portals, and the host frames (loading screen included) at which its far area was made, stood,
        /// lost the player (he left its reach), began to unload and went, with his distance from the near portal then.
        /// </summary>
        public sealed class FarPair
        {
            public ZDO Near, Far;
            /// <summary>
            /// A value of -1 means the milestone has not happened yet. Made is set again, and the
            /// later milestones cleared, when an area returns after it was Gone.
            /// </summary>
            public int Made = -1, Stood = -1, Left = -1, Draining = -1, Gone = -1, CoreAt = -1;
            public float MadeDistance, StoodDistance, LeftAt, DrainingAt;
        }

        public static List<FarPair> FarPairs { get; } = new List<FarPair>();

        /// <summary>Frames of far loading (an area made, not yet ready) after the loading screen, and their time.</summary>
        public static int FarLoadFrames { get; private set; }
        public static double FarLoadMs { get; private set; }
        public static double FarLoadMsMax { get; private set; }
        public static int FarScreenFrames { get; private set; }

        private static readonly Dictionary<Character, float> s_farWalked = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, Vector3> s_farWasAt = new Dictionary<Character, Vector3>();
        private static double s_statMs;
        private static int s_statFrames;
        /// <summary>
        /// The earliest time at which the second player acts again.
        /// </summary>
        private static float s_peerAt;

        // PortalServer's far ends asked about by this client, and the core counts that the server answered
        private static readonly System.Reflection.FieldInfo s_askedAt = Field("DorlaVan.PortalServer", "s_askedAt"),
            s_coreCount = Field("DorlaVan.PortalServer", "s_coreCount");

        static partial void BuildFar(Options options)
        {
            // A default applies only when no --config entry names the same key. For example,
            // --config Distance.UnloadDelay=9 keeps 9.
            foreach ((string key, string value) in new[] { ("PreloadDistance", "40"), ("UnloadDelay", "5"), ("MaxFarAreas", "2") })
                if (!options.All("--config").Any(c => c.StartsWith("Distance." + key + "=")))
                    Setting("Distance", key).SetSerializedValue(value);
            ShowFeatures(true, "Far.AiStaggerFar");
            // the game's distant terrain, whose tiles DorlaVan's far terrain copies
            if (UnityEngine.Object.FindObjectOfType<TerrainLod>() == null) new GameObject("_TerrainLod").AddComponent<TerrainLod>();

            Vector3 start = Player.m_localPlayer.transform.position;
            // Tags are "far " followed by the pair's index at creation, and a saved world finds
            // its pairs again by that index. The calls, --far-pair ones included, must therefore
            // come in the same order and number as in the session that saved.
            AddFarPair(start + new Vector3(8f, 0f, 33f), LifeFarPlace + new Vector3(0f, 0f, 40f));
            AddFarPair(start + new Vector3(-20f, 0f, -15f), FarPoint + new Vector3(0f, 0f, 8f));
            // Each --far-pair value needs four comma-separated invariant-culture numbers. Fewer
            // numbers, or one that does not parse, throws.
            foreach (float[] v in options.All("--far-pair").Select(p => p.Split(',').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray()))
                AddFarPair(new Vector3(v[0], 0f, v[1]), new Vector3(v[2], 0f, v[3]));
            if (options.Has("--peer")) ZNet.instance.GetPeer(LifePeerUid).m_refPos = options.Vector("--peer", Vector3.zero);

            // The loading screen: frames run until the far ends by the player stand (a minute at most; none while DorlaVan
            // is switched off). Its first frames
            // are short (a millisecond), so that the far areas are made before the game's first removal pass: the Life
            // world placed its far objects as instances already, which in the game only a far area makes.
            int most = (int)Setting("Distance", "MaxFarAreas").BoxedValue;
            // The wanted pairs are those within preload reach, nearest first, capped at
            // MaxFarAreas; a value of 0 or less means no cap. The set is taken once, from the
            // player's starting position.
            List<FarPair> wanted = FarPairs.Where(p => Reach(p) <= Preload()).OrderBy(Reach).Take(most > 0 ? most : FarPairs.Count).ToList();
            float until = Time.realtimeSinceStartup + 60f;
            bool portals = (bool)Setting("General", "Enabled").BoxedValue; // DorlaVan switched off makes no far areas
            // (a saved world's portals come with the game's first creation pass, in its third frame at most)
            while (portals && wanted.Any(p => p.Stood < 0) && Time.realtimeSinceStartup < until && (FarScreenFrames < 3 || FarAreasOf() != null))
            {
                // Frames are 1 ms long only in a new world while some wanted area is not yet made.
                GameHost.Frames(1, NewWorld && wanted.Any(p => p.Made < 0) ? 0.001f : 1f / 60f);
                FarScreenFrames++;
                ServerPlays();
                ObserveFar(true);
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// A wooden portal placed at <paramref name="near"/> (facing the player), linked to one whose ZDO stands at
        /// <paramref name="far"/>, as an earlier session left them.
        /// </summary>
        public static FarPair AddFarPair(Vector3 near, Vector3 far)
        {
            var pair = new FarPair();
            if (!NewWorld) // the saved world's pair, by its tag
            {
                // At least two portals must carry the tag. The one closest to near becomes the
                // near portal and the next one the far portal.
                var tagged = ZDOMan.instance.GetPortals().Values.SelectMany(l => l).Where(z => z.GetString(ZDOVars.s_tag) == "far " + FarPairs.Count)
                    .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), near)).ToList();
                pair.Near = tagged[0];
                pair.Far = tagged[1];
                FarPairs.Add(pair);
                return pair;
            }
            Vector3 face = Player.m_localPlayer.transform.position - near;
            face.y = 0f;
            GameObject prefab = ZNetScene.instance.GetPrefab(PortalPrefab);
            // Within 0.1 m of the player, the facing direction is degenerate, so the identity
            // rotation is used.
            pair.Near = UnityEngine.Object.Instantiate(prefab, OnGround(near), face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face) : Quaternion.identity)
                .GetComponent<ZNetView>().GetZDO();
            pair.Far = Spawn(PortalPrefab, OnGround(far));
            pair.Far.SetRotation(Quaternion.identity);
            // The tag uses the count before this pair is added, which is the pair's own index.
            foreach (ZDO zdo in new[] { pair.Near, pair.Far }) zdo.Set(ZDOVars.s_tag, "far " + FarPairs.Count);
            pair.Near.SetConnection(ZDOExtraData.ConnectionType.Portal, pair.Far.m_uid);
            pair.Far.SetConnection(ZDOExtraData.ConnectionType.Portal, pair.Near.m_uid);
            FarPairs.Add(pair);
            return pair;
        }

        /// <summary>Takes a far pair out of the world: its near portal and its far portal's ZDO.</summary>
        public static void RemoveFarPair(FarPair pair)
        {
            // A loaded portal is destroyed through the scene. Otherwise only its ZDO is removed,
            // and only while it is still valid.
            GameObject near = InstanceOf(pair.Near);
            if (near != null) ZNetScene.instance.Destroy(near);
            else if (pair.Near.IsValid()) ZDOMan.instance.DestroyZDO(pair.Near);
            GameObject far = InstanceOf(pair.Far);
            if (far != null) ZNetScene.instance.Destroy(far);
            else if (pair.Far.IsValid()) ZDOMan.instance.DestroyZDO(pair.Far);
            FarPairs.Remove(pair);
        }

        private static float Preload() { return (float)Setting("Distance", "PreloadDistance").BoxedValue; }

        // the player's distance from the pair's near portal
        private static float Reach(FarPair pair) { return Utils.DistanceXZ(Player.m_localPlayer.transform.position, pair.Near.GetPosition()); }

        static partial void FrameFar(int frame)
        {
            if (frame > 0) ObserveFar(false);
            PeerPlays();
            ServerPlays();
        }

        // On a client, the server's part of the session, played here as every peer is: as PortalServer's ZoneSystem postfix
        // does on a server, one zone a tick is generated around the far ends that the client asked about.
        private static void ServerPlays()
        {
            if (ZNet.instance.IsServer()) return;
            // The loop stops at the first call that returns true, so at most one zone is generated
            // per tick.
            foreach (Vector2s end in ((System.Collections.IDictionary)s_askedAt.GetValue(null)).Keys)
                if (ZoneSystem.instance.CreateGhostZones(ZoneSystem.GetZonePos(end))) return;
        }

        // What the frame just run did: each far area's milestones, the time the far loading took (RemoteAreas' own
        // count), and how far the far creatures walked.
        private static void ObserveFar(bool loadingScreen)
        {
            object areas = FarAreasOf();
            if (areas == null) return;
            // Frame numbers continue on from the loading screen's frames.
            int frame = FarScreenFrames + Frame;
            // The unload reach is preload plus the extra distance. For example, 40 and 20 give 60
            // m.
            float beyond = Preload() + (float)Setting("Distance", "UnloadExtraDistance").BoxedValue;
            foreach (FarPair p in FarPairs)
            {
                int stage = FarStage(p);
                float reach = Reach(p);
                // A stage above 0 for an area never made, or one already gone, opens a new
                // lifecycle.
                if (stage > 0 && (p.Made < 0 || p.Gone >= 0))
                {
                    p.Made = frame;
                    p.MadeDistance = reach;
                    p.Stood = p.Left = p.Draining = p.Gone = -1;
                }
                if (stage == 3 && p.Stood < 0) { p.Stood = frame; p.StoodDistance = reach; }
                if (p.CoreAt < 0 && CoreCount(p) >= 0) p.CoreAt = frame;
                if (p.Made >= 0 && p.Gone < 0 && p.Left < 0 && reach > beyond) { p.Left = frame; p.LeftAt = Time.time; }
                // Stage 0 after a made area marks the drain. Gone waits until the area is no
                // longer listed at all.
                if (stage == 0 && p.Made >= 0 && p.Gone < 0)
                {
                    if (p.Draining < 0) { p.Draining = frame; p.DrainingAt = Time.time; }
                    if (!FarListed(p)) p.Gone = frame;
                }
            }
            double ms = (double)AccessTools.Field(areas.GetType(), "_statMs").GetValue(areas);
            int frames = (int)AccessTools.Field(areas.GetType(), "_statFrames").GetValue(areas);
            // RemoteAreas keeps running totals. A frame counts only when the total grew by exactly
            // one frame, or restarted at 1, in which case ms is that frame alone. It counts only
            // while some area is made, not yet standing and not gone.
            if (!loadingScreen && (frames == s_statFrames + 1 || frames == 1 && s_statFrames != 0)
                && FarPairs.Any(p => p.Made >= 0 && p.Stood < 0 && p.Gone < 0))
            {
                double took = frames == 1 ? ms : ms - s_statMs;
                FarLoadFrames++;
                FarLoadMs += took;
                FarLoadMsMax = Math.Max(FarLoadMsMax, took);
            }
            // The totals are kept even for frames that did not count, so the next delta starts
            // from here.
            s_statMs = ms;
            s_statFrames = frames;
            foreach (Character c in LifeFarCreatures)
            {
                if (c == null) continue;
                // A creature's first sighting only records its position; walking counts from the
                // second.
                if (s_farWasAt.TryGetValue(c, out Vector3 was))
                    s_farWalked[c] = (s_farWalked.TryGetValue(c, out float w) ? w : 0f) + Vector3.Distance(was, c.transform.position);
                s_farWasAt[c] = c.transform.position;
            }
        }

        /// <summary>The server's count of the objects in the core of the pair's far end, as a client got it (-1: none yet, or not
        /// all generated).</summary>
        public static int CoreCount(FarPair pair)
        {
            var answered = (System.Collections.IDictionary)s_coreCount.GetValue(null);
            Vector2s end = ZoneSystem.GetZone(pair.Far.GetPosition());
            return answered.Contains(end) ? (int)answered[end] : -1;
        }

        /// <summary>How far the Life world's far creatures have walked, in all, since the world was built.</summary>
        public static float FarCreaturesWalked()
        {
            // The frame just run is observed first, so the sum includes it.
            ObserveFar(false);
            return s_farWalked.Values.Sum();
        }

        // The second player's DorlaVan, as the host plays it: once a second it asks the server for the core of each far
        // end by him and tells it which far ends he watches (those); every 2 s the server hands out ownership around him,
        // as the game does around each player.
        private static void PeerPlays()
        {
            ZNetPeer peer = ZNet.instance.GetPeer(LifePeerUid);
            if (peer == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || Time.time < s_peerAt) return;
            // s_peerAt - 1 is the previous call's time. A release happens when now falls in a
            // different 2 s bucket: for example, 3.4 lies in bucket 1 and 4.5 in bucket 2. The
            // first call compares against -1, which gives bucket -1.
            bool release = Mathf.FloorToInt(Time.time / 2f) != Mathf.FloorToInt((s_peerAt - 1f) / 2f);
            s_peerAt = Time.time + 1f;
            List<Vector2s> ends = PeerEnds(peer);
            // The RPC is handled locally, as if the peer had sent it.
            foreach (Vector2s end in ends) ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "DorlaVan_Core", ZoneSystem.GetZonePos(end));
            var pkg = new ZPackage();
            // The package holds the count, then the zones, then the LiveFarSide flag.
            pkg.Write(ends.Count);
            foreach (Vector2s end in ends) pkg.Write(end);
            pkg.Write((bool)Setting("Creatures", "LiveFarSide").BoxedValue);
            ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "DorlaVan_Watched", pkg);
            if (release) ZDOMan.instance.ReleaseNearbyZDOS(peer.GetRefPos(), peer.m_uid);
        }

        /// <summary>The zones of the far ends whose near portals the second player stands by.</summary>
        public static List<Vector2s> PeerEnds(ZNetPeer peer)
        {
            // Two pairs whose far ends share a zone yield one entry.
            return FarPairs.Where(p => Utils.DistanceXZ(peer.GetRefPos(), p.Near.GetPosition()) <= Preload())
                .Select(p => ZoneSystem.GetZone(p.Far.GetPosition())).Distinct().ToList();
        }

        static partial void ReportFar(List<string> lines)
        {
            object areas = FarAreasOf();
            if (areas != null) ReportFarAreas(areas, lines);
            System.Type server = Type("DorlaVan.PortalServer");
            ZNetPeer peer = ZNet.instance.GetPeer(LifePeerUid);
            var answered = (System.Collections.IDictionary)s_coreCount.GetValue(null);
            var served = (System.Collections.IDictionary)Lab(server, "s_peers");
            object his = peer != null && served.Contains(peer.m_uid) ? served[peer.m_uid] : null;
            if (!ZNet.instance.IsServer())
            {
                long me = ZDOMan.GetSessionID();
                object mine = served.Contains(me) ? served[me] : null;
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "client (peer {0}) of a server played here: it asked for the cores of its far ends in zones {1} (DorlaVan_Core), the server answered {2} (RPC_Core); {3}; it told the server its watched far ends {4} times (ClientTick), the server took them {5} times and watches zones {6} for it (RPC_Watched)",
                    me, string.Join(" ", ((System.Collections.IDictionary)s_askedAt.GetValue(null)).Keys.Cast<Vector2s>()),
                    string.Join(", ", answered.Keys.Cast<Vector2s>().Select(z => z + ": " + answered[z])),
                    string.Join("; ", FarPairs.Where(p => p.Made >= 0).Select(p => $"far pair {FarPairs.IndexOf(p)}'s end held from frame {p.Made} until its core arrived at frame {p.CoreAt}, standing from frame {p.Stood}")),
                    Lab(server, "LabWatchSent"), Lab(server, "LabWatchTaken"),
                    mine == null ? "none" : string.Join(" ", ((System.Collections.IEnumerable)AccessTools.Field(mine.GetType(), "Watched").GetValue(mine)).Cast<Vector2s>())));
            }
            else if (peer != null)
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "second player (peer {0}) at ({1:0}, {2:0}): by the near portals of the far ends in zones {3}, the server serves him {9} of at most {10} (MultiplayerFarEnds); it answered his core counts ({4}), took his watched ends {5} times, queued {6} of their objects to send him ({7} merged into the game's order), handed him {8} stale objects",
                    peer.m_uid, peer.GetRefPos().x, peer.GetRefPos().z, string.Join(" ", PeerEnds(peer)),
                    string.Join(", ", answered.Keys.Cast<Vector2s>().Select(z => z + ": " + answered[z])), Lab(server, "LabWatchTaken"),
                    Lab(server, "LabAdded"), Lab(server, "LabWatchedMerged"), Lab(server, "LabStaleTaken"),
                    his != null ? ((System.Collections.IList)AccessTools.Field(his.GetType(), "Zones").GetValue(his)).Count : 0,
                    Setting("Distance", "MultiplayerFarEnds").BoxedValue));
            var alive = LifeFarCreatures.Where(c => c != null).ToList();
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far creatures (LiveFarSide {0}): {1} of {2} alive, {3} owned here, walked {4:0.0} m in all",
                Setting("Creatures", "LiveFarSide").BoxedValue, alive.Count, LifeFarCreatures.Count,
                alive.Count(c => c.GetComponent<ZNetView>().GetZDO().IsOwner()), s_farWalked.Values.Sum()));
        }

        private static object Lab(System.Type type, string name) { return AccessTools.Field(type, name).GetValue(null); }

        private static void ReportFarAreas(object areas, List<string> lines)
        {
            ObserveFar(false);
            string At(int frame, float distance) { return frame < 0 ? "-" : string.Format(CultureInfo.InvariantCulture, "frame {0} ({1:0} m)", frame, distance); }
            for (int i = 0; i < FarPairs.Count; i++)
            {
                FarPair p = FarPairs[i];
                Vector3 near = p.Near.GetPosition(), far = p.Far.GetPosition();
                object terrain = FarCall(areas, "TerrainFor", p.Far);
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "far pair {0}: near portal at ({1:0}, {2:0}), far end at ({3:0}, {4:0}) in {5}, {6:0} m apart; made at {7}, stood at {8} from the near portal; the player left its reach at {9}, unloading from {10} ({11:0.0} s later), gone at {12}; now {13} m away: {14}; terrain {15}",
                    i, near.x, near.z, far.x, far.z, WorldGenerator.instance.GetBiome(far), Vector3.Distance(near, far),
                    At(p.Made, p.MadeDistance), At(p.Stood, p.StoodDistance), p.Left < 0 ? "-" : "frame " + p.Left,
                    p.Draining < 0 ? "-" : "frame " + p.Draining, p.Draining < 0 || p.Left < 0 ? 0f : p.DrainingAt - p.LeftAt,
                    p.Gone < 0 ? "-" : "frame " + p.Gone, Reach(p).ToString("0", CultureInfo.InvariantCulture), FarCall(areas, "Describe", p.Far),
                    terrain == null ? "none" : (bool)AccessTools.Property(terrain.GetType(), "Built").GetValue(terrain) ? "built" : "building"));
            }
            // Counts fills four out parameters, which Invoke writes back into this array.
            object[] counts = new object[4];
            AccessTools.Method(areas.GetType(), "Counts").Invoke(areas, counts);
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far ends: {0} loaded ({1} with their core standing, {2} ready, {3} objects) of at most {4} (MaxFarAreas); preload {5} m, unload {6} m farther and {7} s later, {8} x {8} zones around a far portal (FarAreaZones {9}, Far.FullAreaZones {10}); loading after the loading screen ({11} frames) took {12} frames, {13:0.00} ms a frame, at most {14:0.00} ms (LoadBudgetMs {15}, ActivationBudgetMs {16})",
                counts[0], counts[1], counts[2], counts[3], Setting("Distance", "MaxFarAreas").BoxedValue, Preload(),
                Setting("Distance", "UnloadExtraDistance").BoxedValue, Setting("Distance", "UnloadDelay").BoxedValue,
                2 * ((SimulationDistance)AccessTools.Method(areas.GetType(), "AreaDistance").Invoke(null, null)).NearSimulationDistance + 1,
                Setting("Distance", "FarAreaZones").BoxedValue, Features.Get("Far.FullAreaZones") ? "on" : "off", FarScreenFrames, FarLoadFrames,
                FarLoadFrames > 0 ? FarLoadMs / FarLoadFrames : 0.0, FarLoadMsMax, Setting("Distance", "LoadBudgetMs").BoxedValue,
                Setting("Distance", "ActivationBudgetMs").BoxedValue));

            System.Type cores = Type("DorlaVan.FarCores"), viewer = Type("DorlaVan.FarViewer"), freeze = Type("DorlaVan.FarFreeze");
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far cores: {0} asleep (their navmesh capped), {1} awake (their slow updates a pass of {12} objects every {13:0.00} s); viewer: {2} awake cores, {3} views, {4} wear sectors, {5} gate hits; freeze: {6} zones whose owned AIs think every {7} ticks (far AIs: {8} thinks, {9} skipped), {10} live switches; {11}",
                Lab(cores, "LabNavAsleep"), Lab(cores, "LabNavAwake"), Lab(viewer, "LabAwakeCores"), Lab(viewer, "LabViews"),
                Lab(viewer, "LabWearSectors"), Lab(viewer, "LabViewerGateHits"), Lab(freeze, "LabSlowSectors"), AiStaggerModule.FarEvery,
                AiStaggerModule.FarThinks, AiStaggerModule.FarSkipped, Lab(freeze, "LabLiveSwitches"),
                AccessTools.Method(Type("DorlaVan.FarWorld"), "Describe").Invoke(null, null),
                LifeStat<int>("SlowUpdaterBudgetModule", "CoreCount"), LifeStat<float>("SlowUpdaterBudgetModule", "CoreCycle")));
            lines.Add(AccessTools.Method(Type("DorlaVan.FarWorld"), "DescribeAreas").Invoke(null, new object[] { false }) + "; "
                + AccessTools.Method(Type("DorlaVan.VirtualEnd"), "Describe").Invoke(null, null) + "; "
                + AccessTools.Method(Type("DorlaVan.FarZoneSpawn"), "Describe").Invoke(null, null));
        }

        /// <summary>DorlaVan's far areas (RemoteAreas), or null before its portal system runs.</summary>
        public static object FarAreasOf()
        {
            object system = PortalSystemInstance();
            return system != null ? AccessTools.Field(system.GetType(), "Areas").GetValue(system) : null;
        }

        /// <summary>The stage of the pair's far area: 0 none (or unloading), 1 loading, 2 its core stands, 3 ready.</summary>
        public static int FarStage(FarPair pair) { return (int)FarCall(FarAreasOf(), "Stage", pair.Far); }

        /// <summary>Whether the pair's far area exists, unloading or not.</summary>
        public static bool FarListed(FarPair pair)
        {
            object areas = FarAreasOf();
            // This requires FarAreasOf to be non-null; ObserveFar checks that before calling.
            return ((System.Collections.IDictionary)AccessTools.Field(areas.GetType(), "_byPortal").GetValue(areas)).Contains(pair.Far.m_uid);
        }

        private static object FarCall(object areas, string method, ZDO farPortal)
        {
            return AccessTools.Method(areas.GetType(), method).Invoke(areas, new object[] { farPortal });
        }
    }
}
