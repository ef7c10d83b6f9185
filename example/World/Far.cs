// DorlaVan's far areas in the example's world: portal pairs whose far ends stand a kilometre and more away, beyond the
// zones the game loads around the player. For each near portal within Distance.PreloadDistance DorlaVan loads the far
// end (its zones with their ZDOs and instances, its distant terrain) over frames within its load budget, keeps it
// alive through the game's removal, lets it live (LiveFarSide) or sleep, and unloads it UnloadDelay seconds after the
// player has walked away; at most MaxFarAreas at once, the nearest. By default two pairs: one to the Life world's far
// place (its creatures and crops), one to the Terrain world's far point (its zones, its navmesh). The world sets
// Distance.PreloadDistance 80 and MaxFarAreas 2 (unless --config sets them), switches Far.AiStaggerFar on, and plays
// the loading screen until the far ends by the player stand. The second player (the Life world's other player) asks
// the server, as his DorlaVan does, how many objects the core of each far end near him holds and which ones he
// watches; the server sends him their objects and hands out ownership around him every 2 s.
//   --far-pair x,z,X,Z   a near portal at x,z linked to a far one at X,Z (repeatable)
//   --peer x,z           where the second player stands (default -12,3)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        /// <summary>A far pair: its portals, and when its far area was made, stood, began to drain and went.</summary>
        public sealed class FarPair
        {
            public ZDO Near, Far;
            public int Made = -1, Stood = -1, Draining = -1, Gone = -1;
            public float DrainingAt;
        }

        public static List<FarPair> FarPairs { get; } = new List<FarPair>();

        /// <summary>The host's frame count, loading screen included.</summary>
        public static int FarFrame { get; private set; }

        /// <summary>Frames of far loading (an area not yet ready), the loading screen's apart, and their time.</summary>
        public static int FarLoadFrames { get; private set; }
        public static double FarLoadMs { get; private set; }
        public static double FarLoadMsMax { get; private set; }
        public static int FarScreenFrames { get; private set; }

        private static readonly Dictionary<Character, float> s_farWalked = new Dictionary<Character, float>();
        private static readonly Dictionary<Character, Vector3> s_farWasAt = new Dictionary<Character, Vector3>();
        private static bool s_onLoadingScreen;
        private static double s_statMs;
        private static int s_statFrames;
        private static float s_peerAt;

        static partial void BuildFar(Options options)
        {
            foreach ((string key, string value) in new[] { ("PreloadDistance", "40"), ("UnloadDelay", "5"), ("MaxFarAreas", "2") })
                if (!options.All("--config").Any(c => c.StartsWith("Distance." + key + "=")))
                    Setting("Distance", key).SetSerializedValue(value);
            if (!options.All("--feature").Any(f => f.StartsWith("Far.AiStaggerFar="))) Features.Set("Far.AiStaggerFar", true);
            // the game's distant terrain, whose tiles DorlaVan's far terrain copies
            if (UnityEngine.Object.FindObjectOfType<TerrainLod>() == null) new GameObject("_TerrainLod").AddComponent<TerrainLod>();

            Vector3 start = Player.m_localPlayer.transform.position;
            var pairs = options.All("--far-pair").Select(p => p.Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => (new Vector3(v[0], 0f, v[1]), new Vector3(v[2], 0f, v[3]))).ToList();
            if (pairs.Count == 0)
                pairs.AddRange(new[] { (start + new Vector3(8f, 0f, 33f), LifeFarPlace + new Vector3(0f, 0f, 40f)),
                    (start + new Vector3(-20f, 0f, -15f), FarPoint + new Vector3(0f, 0f, 8f)) });
            foreach ((Vector3 near, Vector3 far) in pairs) AddFarPair(near, far);
            if (options.Has("--peer")) ZNet.instance.GetPeer(LifePeerUid).m_refPos = options.Vector("--peer", Vector3.zero);

            // The loading screen: frames run until the far ends by the player stand (a minute at most). Its first frames
            // are short (a millisecond), so that the far areas are made before the game's first removal pass: the Life
            // world placed its far objects as instances already, which in the game only a far area makes.
            s_onLoadingScreen = true;
            float until = Time.realtimeSinceStartup + 60f;
            while (FarPairs.Any(p => p.Made < 0 ? Wanted(p) : p.Stood < 0 && p.Gone < 0) && Time.realtimeSinceStartup < until)
            {
                GameHost.Frames(1, FarPairs.Any(p => p.Made < 0 && Wanted(p)) ? 0.001f : 1f / 60f);
                FrameFar(-1);
                Thread.Sleep(1);
            }
            s_onLoadingScreen = false;
        }

        /// <summary>
        /// A wooden portal placed at <paramref name="near"/> (facing the player's start), linked to one whose ZDO stands at
        /// <paramref name="far"/>, as an earlier session left them.
        /// </summary>
        public static FarPair AddFarPair(Vector3 near, Vector3 far)
        {
            var pair = new FarPair();
            Vector3 face = Player.m_localPlayer.transform.position - near;
            face.y = 0f;
            GameObject prefab = ZNetScene.instance.GetPrefab(PortalPrefab);
            pair.Near = UnityEngine.Object.Instantiate(prefab, OnGround(near), Quaternion.LookRotation(face)).GetComponent<ZNetView>().GetZDO();
            pair.Far = Spawn(PortalPrefab, OnGround(far));
            pair.Far.SetRotation(Quaternion.identity);
            foreach (ZDO zdo in new[] { pair.Near, pair.Far }) zdo.Set(ZDOVars.s_tag, "far " + FarPairs.Count);
            pair.Near.SetConnection(ZDOExtraData.ConnectionType.Portal, pair.Far.m_uid);
            pair.Far.SetConnection(ZDOExtraData.ConnectionType.Portal, pair.Near.m_uid);
            FarPairs.Add(pair);
            return pair;
        }

        // whether the player is within the preload distance of the pair's near portal
        private static bool Wanted(FarPair pair)
        {
            return Utils.DistanceXZ(Player.m_localPlayer.transform.position, pair.Near.GetPosition()) <= (float)Setting("Distance", "PreloadDistance").BoxedValue;
        }

        static partial void FrameFar(int frame)
        {
            FarFrame++;
            object areas = FarAreasOf();
            if (areas == null) return;
            foreach (FarPair pair in FarPairs)
            {
                int stage = FarStage(pair);
                if (stage > 0 && (pair.Made < 0 || pair.Gone >= 0)) { pair.Made = FarFrame; pair.Stood = pair.Draining = pair.Gone = -1; }
                if (stage == 3 && pair.Stood < 0) pair.Stood = FarFrame;
                if (stage == 0 && pair.Made >= 0 && pair.Gone < 0)
                {
                    if (pair.Draining < 0) { pair.Draining = FarFrame; pair.DrainingAt = Time.time; }
                    if (!FarListed(pair)) pair.Gone = FarFrame;
                }
            }
            // the time the far loading took in the frame before, from RemoteAreas' own count
            double ms = (double)AccessTools.Field(areas.GetType(), "_statMs").GetValue(areas);
            int frames = (int)AccessTools.Field(areas.GetType(), "_statFrames").GetValue(areas);
            if (frames == s_statFrames + 1 || frames == 1 && s_statFrames != 0)
            {
                double took = frames == 1 ? ms : ms - s_statMs;
                if (FarPairs.Any(p => p.Made >= 0 && p.Stood < 0 && p.Gone < 0))
                {
                    if (s_onLoadingScreen) FarScreenFrames++;
                    else
                    {
                        FarLoadFrames++;
                        FarLoadMs += took;
                        FarLoadMsMax = Math.Max(FarLoadMsMax, took);
                    }
                }
            }
            s_statMs = ms;
            s_statFrames = frames;
            foreach (Character c in LifeFarCreatures)
            {
                if (c == null) continue;
                if (s_farWasAt.TryGetValue(c, out Vector3 was))
                    s_farWalked[c] = (s_farWalked.TryGetValue(c, out float w) ? w : 0f) + Vector3.Distance(was, c.transform.position);
                s_farWasAt[c] = c.transform.position;
            }
            if (frame >= 0) PeerPlays();
        }

        // The second player's DorlaVan, as the host plays it: once a second it asks the server for the core of each
        // far end near him and tells it which far ends he watches (those near him); every 2 s the server hands out
        // ownership around him, as the game does around each player.
        private static void PeerPlays()
        {
            ZNetPeer peer = ZNet.instance.GetPeer(LifePeerUid);
            if (peer == null || Time.time < s_peerAt) return;
            bool release = Mathf.FloorToInt(Time.time / 2f) != Mathf.FloorToInt(s_peerAt / 2f);
            s_peerAt = Time.time + 1f;
            List<Vector2s> ends = PeerEnds(peer);
            foreach (Vector2s end in ends) ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "DorlaVan_Core", ZoneSystem.GetZonePos(end));
            var pkg = new ZPackage();
            pkg.Write(ends.Count);
            foreach (Vector2s end in ends) pkg.Write(end);
            pkg.Write((bool)Setting("Creatures", "LiveFarSide").BoxedValue);
            ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, "DorlaVan_Watched", pkg);
            if (release) ZDOMan.instance.ReleaseNearbyZDOS(peer.GetRefPos(), peer.m_uid);
        }

        /// <summary>The zones of the far ends whose near portals the second player stands by.</summary>
        public static List<Vector2s> PeerEnds(ZNetPeer peer)
        {
            float reach = (float)Setting("Distance", "PreloadDistance").BoxedValue;
            return FarPairs.Where(p => Utils.DistanceXZ(peer.GetRefPos(), p.Near.GetPosition()) <= reach)
                .Select(p => ZoneSystem.GetZone(p.Far.GetPosition())).Distinct().ToList();
        }

        static partial void ReportFar(List<string> lines)
        {
            object areas = FarAreasOf();
            if (areas == null) return;
            Vector3 me = Player.m_localPlayer.transform.position;
            for (int i = 0; i < FarPairs.Count; i++)
            {
                FarPair p = FarPairs[i];
                Vector3 near = p.Near.GetPosition(), far = p.Far.GetPosition();
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "far pair {0}: near portal at ({1:0}, {2:0}), {3:0} m from the player; far end at ({4:0}, {5:0}) in {6}, {7:0} m away; {8}; made at frame {9}, stood at frame {10}, draining from frame {11}, gone at frame {12}; terrain {13}",
                    i, near.x, near.z, Utils.DistanceXZ(me, near), far.x, far.z, WorldGenerator.instance.GetBiome(far), Vector3.Distance(near, far),
                    FarCall(areas, "Describe", p.Far), p.Made, p.Stood, p.Draining, p.Gone, FarTerrainOf(p) is object t
                        ? (bool)AccessTools.Property(t.GetType(), "Built").GetValue(t) ? "built" : "building" : "none"));
            }
            foreach (FarPair p in FarPairs)
            {
                Component link = LinkOf(p.Near);
                object win = link != null ? s_linkWindow.GetValue(link) : null;
                object area = ((System.Collections.IDictionary)AccessTools.Field(areas.GetType(), "_byPortal").GetValue(areas))[p.Far.m_uid];
                string F(string n) => area == null ? "-" : AccessTools.Field(area.GetType(), n).GetValue(area)?.ToString();
 lines.Add("DEBUG active " + (link != null ? AccessTools.Property(link.GetType(), "IsActive").GetValue(link) : "-") + " window " + (win != null ? ((PortalWindow)win).Enabled.ToString() : "none") + " frame center " + (link != null ? ((PortalFrame)s_linkFrame.GetValue(link)).Center.ToString() : "-") + " cam " + Utils.GetMainCamera().transform.position + " fwd " + Utils.GetMainCamera().transform.forward);
                lines.Add("DEBUG watched " + (link != null ? AccessTools.Property(link.GetType(), "Watched").GetValue(link) : "-") + " lastRendered " + (win != null ? AccessTools.Field(win.GetType(), "LastRendered")?.GetValue(win) ?? AccessTools.Property(win.GetType(), "LastRendered")?.GetValue(win) : "-") + " now " + Time.time + " asleep " + F("Asleep") + " turn " + F("Turn") + " scanned " + F("ScannedAt") + " sightAt " + F("SightAt"));
            }
            object[] counts = new object[4];
            AccessTools.Method(areas.GetType(), "Counts").Invoke(areas, counts);
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far areas: {0} loaded ({1} with their core standing, {2} ready, {3} objects) of at most {4} (MaxFarAreas), preload {5} m, unload {6} m farther and {7} s later; loading over {8} frames, {9:0.00} ms a frame, at most {10:0.00} ms (LoadBudgetMs {11}, ActivationBudgetMs {12}), and {13} frames of the loading screen",
                counts[0], counts[1], counts[2], counts[3], Setting("Distance", "MaxFarAreas").BoxedValue, Setting("Distance", "PreloadDistance").BoxedValue,
                Setting("Distance", "UnloadExtraDistance").BoxedValue, Setting("Distance", "UnloadDelay").BoxedValue, FarLoadFrames,
                FarLoadFrames > 0 ? FarLoadMs / FarLoadFrames : 0.0, FarLoadMsMax, Setting("Distance", "LoadBudgetMs").BoxedValue,
                Setting("Distance", "ActivationBudgetMs").BoxedValue, FarScreenFrames));
            System.Type cores = Type("DorlaVan.FarCores"), viewer = Type("DorlaVan.FarViewer"), freeze = Type("DorlaVan.FarFreeze");
            object Lab(System.Type t, string name) { return AccessTools.Field(t, name).GetValue(null); }
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far cores: {0} asleep (their navmesh capped, {1} tiles asked so far), {2} awake; viewer: {3} awake cores, {4} views, {5} wear sectors, {6} gate hits; freeze: {7} zones whose owned AIs think every {8} ticks (far AIs: {9} thinks, {10} skipped), {11} live switches",
                Lab(cores, "LabNavAsleep"), Lab(cores, "LabNavFarCapped"), Lab(cores, "LabNavAwake"), Lab(viewer, "LabAwakeCores"), Lab(viewer, "LabViews"),
                Lab(viewer, "LabWearSectors"), Lab(viewer, "LabViewerGateHits"), Lab(freeze, "LabSlowSectors"), AiStaggerModule.FarEvery,
                AiStaggerModule.FarThinks, AiStaggerModule.FarSkipped, Lab(freeze, "LabLiveSwitches")));
            var alive = LifeFarCreatures.Where(c => c != null).ToList();
            lines.Add(string.Format(CultureInfo.InvariantCulture,
                "far creatures (LiveFarSide {0}): {1} of {2} alive, {3} owned here, walked {4} m in all",
                Setting("Creatures", "LiveFarSide").BoxedValue, alive.Count, LifeFarCreatures.Count,
                alive.Count(c => c.GetComponent<ZNetView>().GetZDO().IsOwner()), alive.Sum(c => s_farWalked.TryGetValue(c, out float w) ? w : 0f)));
        }

        /// <summary>DorlaVan's far areas (RemoteAreas), or null before its portal system runs.</summary>
        public static object FarAreasOf()
        {
            object system = PortalSystemInstance();
            return system != null ? AccessTools.Field(system.GetType(), "Areas").GetValue(system) : null;
        }

        /// <summary>The stage of the pair's far area: 0 none (or draining), 1 loading, 2 its core stands, 3 ready.</summary>
        public static int FarStage(FarPair pair) { return (int)FarCall(FarAreasOf(), "Stage", pair.Far); }

        /// <summary>Whether the pair's far area exists and does not drain.</summary>
        public static bool FarHas(FarPair pair) { return (bool)FarCall(FarAreasOf(), "Has", pair.Far); }

        /// <summary>Whether the pair's far area exists, draining or not.</summary>
        public static bool FarListed(FarPair pair)
        {
            object areas = FarAreasOf();
            return ((System.Collections.IDictionary)AccessTools.Field(areas.GetType(), "_byPortal").GetValue(areas)).Contains(pair.Far.m_uid);
        }

        private static object FarTerrainOf(FarPair pair) { return FarCall(FarAreasOf(), "TerrainFor", pair.Far); }

        private static object FarCall(object areas, string method, ZDO farPortal)
        {
            return AccessTools.Method(areas.GetType(), method).Invoke(areas, new object[] { farPortal });
        }
    }
}
