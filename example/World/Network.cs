// The network side of the example's world: the session (a server with its world and the player's profile),
// ZNet, ZoneSystem, ZNetScene and the local player; objects as ZDOs that ZNetScene makes instances of as the
// player walks; moving and idle synced objects; building pieces near the player and far away (standing in
// for DorlaVan's far cores, some in registered sectors); the ZDO journal read as DorlaVan's FarWorld reads it;
// and the save of the world and the profile (--save).
//   --world NAME, --profile NAME      the world and the character (Dorla, viking)
//   --player x,z, --walk x,z, --speed M  where the player starts, where he walks to, metres a frame (0,0 48,0 6)
//   --wear-sector x,z                 a zone whose pieces wear as near ones do (repeatable; default: the east far pieces')
//   --feature NAME=on|off             an engine feature, as DorlaVan's config sets it (repeatable)
//   --spawn-budget MS                 SpawnBudget's time a frame for making and for removing objects
//   --save                            after the frames: the profile and the world are saved, the profile is read back
//   --client                          the game joined a server (played in this process, as every peer is)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        public const string Rock = "rock", Tree = "tree_distant", Wall = "wood_wall", Cart = "cart", Crate = "crate";

        /// <summary>A peer that owns a few objects of the world; it is not connected, its objects come as ZDOs.</summary>
        public const long RemotePeer = 4242L;

        /// <summary>Building pieces without ZDOs far away, in a registered sector and elsewhere.</summary>
        public static readonly List<WearNTear> RegisteredFarPieces = new List<WearNTear>(), OtherFarPieces = new List<WearNTear>();

        /// <summary>The building pieces standing for ZDOs (near the player).</summary>
        public static List<WearNTear> NetworkedPieces()
        {
            return Object.FindObjectsOfType<WearNTear>().Where(w => w.GetComponent<ZNetView>().GetZDO() != null).ToList();
        }

        private static GameObject s_prefabs;
        private static ZdoJournalReader s_journal;
        private static readonly List<ZdoChange> s_changes = new List<ZdoChange>();
        private static readonly Dictionary<ZdoChangeKind, int> s_changeCounts = new Dictionary<ZdoChangeKind, int>();
        private static int s_remoteChanges;
        private static Vector3 s_walkTo;
        private static float s_speed;
        private static ZDO s_cart, s_crate, s_firstRock, s_peerRock;
        private static string s_saveReport;

        /// <summary>The ZDOs that the server loaded from the world's save at its start (0: a new world).</summary>
        public static int LoadedZdos { get; private set; }

        /// <summary>Whether the world is new: the host adds its objects only to a world that has none yet.</summary>
        public static bool NewWorld { get { return LoadedZdos == 0; } }

        static partial void BuildNetwork(Options options)
        {
            Application.persistentDataPath = Path.GetDirectoryName(Paths.BepInExRootPath);
            ShowFeatures(true, "SpawnBudget", "DespawnBudget", "WearNTearActiveSectors"); // as DorlaVan turns them on

            if (options.Has("--spawn-budget"))
                SpawnBudgetModule.BudgetMs = SpawnBudgetModule.ArrivalBudgetMs = SpawnBudgetModule.DestroyBudgetMs = options.Float("--spawn-budget", 0f);
            ZNet.SetServer(!options.Has("--client"), World.GetCreateWorld(options.Get("--world", "Dorla"), FileHelpers.FileSource.Local));
            Game.SetProfile(options.Get("--profile", "viking"), FileHelpers.FileSource.Local);
            s_journal = new ZdoJournalReader { WatchAll = true }; // before the world loads: the journal sees the load
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>().PortalPrefabHash.Add(PortalPrefab.GetStableHashCode()); // known before the world loads
            main.AddComponent<ZNet>();
            LoadedZdos = ZDOMan.instance.NrOfObjects(); // the world's save, loaded at the server's start
            main.AddComponent<ZoneSystem>();
            var sceneObject = new GameObject("_ZNetScene");
            sceneObject.SetActive(false);
            ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(Prefabs());
            sceneObject.SetActive(true);
            main.AddComponent<WearNTearUpdater>();
            main.AddComponent<Minimap>();

            // made where he starts, as the game spawns him; his ZDO goes where he goes (ZSyncTransform)
            var body = new GameObject("Player") { layer = 9 };
            body.transform.position = options.Vector("--player", Vector3.zero);
            foreach (System.Type part in new[] { typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncTransform), typeof(CapsuleCollider) }) body.AddComponent(part);
            body.GetComponent<ZNetView>().GetZDO().Persistent = false; // as the game's player: the world's save leaves him out
            var player = body.AddComponent<Player>();
            player.m_faction = Character.Faction.Players;
            Player.m_localPlayer = player;
            s_walkTo = options.Vector("--walk", new Vector3(48f, 0f, 0f));
            s_speed = options.Float("--speed", 6f);

            if (NewWorld) AddNetworkObjects();
            else ReleaseAroundPlayer();

            var wearSectors = options.All("--wear-sector").Select(Options.ParseVector).ToList();
            if (wearSectors.Count == 0) wearSectors.Add(new Vector3(1000f, 0f, 0f));
            foreach (Vector3 place in wearSectors) WearNTearActive.AddSector(ZoneSystem.GetZone(place));
            foreach (float z in new[] { 0f, 4f })
            {
                PlacePiece(new Vector3(-1000f, 0f, z), OtherFarPieces);
                PlacePiece(wearSectors[0] + new Vector3(0f, 0f, z), RegisteredFarPieces);
            }
        }

        private static void AddNetworkObjects()
        {
            for (int x = -192; x <= 224; x += 16)
            {
                ZDO rock = Spawn(Rock, new Vector3(x, 0f, 24f));
                s_firstRock ??= rock;
            }
            for (int x = -320; x <= 384; x += 64) Spawn(Tree, new Vector3(x, 0f, -40f));
            for (int x = 8; x <= 16; x += 4) Spawn(Wall, new Vector3(x, 0f, 8f));
            s_cart = Spawn(Cart, new Vector3(26f, 0f, -10f));
            s_crate = Spawn(Crate, new Vector3(-8f, 0f, -8f));
            Spawn(Crate, new Vector3(-12f, 0f, -8f));
            Spawn(Crate, new Vector3(-16f, 0f, -8f)).SetOwner(0L); // its owner left: the others sync it
            s_peerRock = Spawn(Rock, new Vector3(4f, 0f, 40f));
            s_peerRock.SetOwner(RemotePeer);
        }

        // the prefabs: children of an inactive root, so that only their instances wake
        private static List<GameObject> Prefabs()
        {
            s_prefabs = new GameObject("_NetworkPrefabs");
            s_prefabs.SetActive(false);
            GameObject Prefab(string name, bool distant = false)
            {
                var go = new GameObject(name);
                go.transform.SetParent(s_prefabs.transform, false);
                go.AddComponent<ZNetView>().m_distant = distant;
                return go;
            }
            GameObject wall = Prefab(Wall), cart = Prefab(Cart), crate = Prefab(Crate);
            var snow = new GameObject("snow");
            snow.transform.SetParent(wall.transform, false);
            wall.AddComponent<WearNTear>().m_snow = snow;
            cart.AddComponent<ZSyncTransform>();
            crate.AddComponent<ZSyncTransform>();
            return new List<GameObject> { Prefab(Rock), Prefab(Tree, true), wall, cart, crate };
        }

        /// <summary>A prefab added to the game's list of networked prefabs (ZNetScene makes instances of its ZDOs).</summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(ZNetScene.instance)[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>A new ZDO of a registered prefab, owned by this session, flagged as its prefab's view says.</summary>
        public static ZDO Spawn(string prefab, Vector3 position)
        {
            int hash = prefab.GetStableHashCode();
            ZNetView view = ZNetScene.instance.GetPrefab(hash).GetComponent<ZNetView>();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Distant = view.m_distant;
            zdo.Type = view.m_type;
            return zdo;
        }

        /// <summary>The object standing for the ZDO, or null.</summary>
        public static GameObject InstanceOf(ZDO zdo)
        {
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            return view ? view.gameObject : null;
        }

        /// <summary>A building piece without a ZDO (as DorlaVan's far cores hold them), placed by the host.</summary>
        public static WearNTear PlacePiece(Vector3 position, List<WearNTear> into = null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Wall.GetStableHashCode());
            ZNetView.m_forceDisableInit = true;
            WearNTear piece = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<WearNTear>();
            ZNetView.m_forceDisableInit = false;
            into?.Add(piece);
            return piece;
        }

        static partial void FrameNetwork(int frame)
        {
            Transform player = Player.m_localPlayer.transform;
            player.position = Vector3.MoveTowards(player.position, s_walkTo, s_speed);
            if (s_cart != null) NetworkEvents(frame); // on the objects the host added
            if (!NewWorld && frame % 120 == 119) ReleaseAroundPlayer();
            ReadJournal();
        }

        // The game's release of ownership around the local player, every 2 s. Played on a saved world, whose objects come
        // without owners; on a new one the host gives its objects their owners.
        private static void ReleaseAroundPlayer()
        {
            ZDOMan.instance.ReleaseNearbyZDOS(Player.m_localPlayer.transform.position, ZDOMan.GetSessionID());
        }

        private static void NetworkEvents(int frame)
        {
            GameObject cart = InstanceOf(s_cart);
            if (cart && frame < 6) cart.transform.position += new Vector3(2f, 0f, 0f); // crosses into the next zone at x 32
            if (frame == 2 && s_crate.IsValid()) s_crate.Set(ZDOVars.s_health, 60f);
            if (frame == 3 && s_firstRock.IsValid())
            {
                GameObject rock = InstanceOf(s_firstRock);
                if (rock) ZNetScene.instance.Destroy(rock);
                else ZDOMan.instance.DestroyZDO(s_firstRock);
            }
            if (frame == 5 && s_peerRock.IsValid())
            {
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(s_peerRock.m_uid);
                ZDOMan.instance.RPC_DestroyZDO(RemotePeer, new ZPackage(pkg.GetArray()));
            }
        }

        // as DorlaVan's FarWorld reads the journal: every change since the last read
        private static void ReadJournal()
        {
            s_changes.Clear();
            if (s_journal.Drain(s_changes) != ZdoDrainResult.Changes) return;
            foreach (ZdoChange change in s_changes)
            {
                s_changeCounts.TryGetValue(change.Kind, out int n);
                s_changeCounts[change.Kind] = n + 1;
                if (change.IsRemote) s_remoteChanges++;
            }
        }

        static partial void FinishNetwork()
        {
            if (Options.Has("--save")) s_saveReport = SaveGame();
        }

        /// <summary>Saves the profile and the world the game's way, then reads the profile back; returns what was written.</summary>
        public static string SaveGame()
        {
            Game.instance.SavePlayerProfile(true, false);
            ZNet.instance.SaveWorld(true);
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            var check = new PlayerProfile(profile.m_filename, profile.m_fileSource);
            bool loaded = check.LoadPlayerFromDisk(); // the game's loader waits for a profile save in flight
            string path = profile.GetPath(), db = ZNet.World.GetDBPath();
            return $"world {ZNet.World.m_name}: {Directory.GetFiles(db, "*.chunk").Length} chunk files and "
                + $"{SaveSystem.MainChunksFileName(false)} ({File.Exists(db + SaveSystem.MainChunksFileName(false))}) in {db}; "
                + $"profile {path}: {new FileInfo(path).Length} bytes, .new left {File.Exists(path + ".new")}, .old kept {File.Exists(path + ".old")}, "
                + $"reads back {loaded} as {check.GetName()}";
        }

        static partial void ReportNetwork(List<string> lines)
        {
            ReadJournal();
            Vector3 p = Player.m_localPlayer.transform.position;
            lines.Add($"network: world {ZNet.World.m_name} ({(NewWorld ? "new" : LoadedZdos + " ZDOs loaded from its save")}), player at {p.x:0},{p.z:0} (zone {ZoneSystem.GetZone(p)}), "
                + $"{Object.FindObjectsOfType<ZNetView>().Count(v => v.GetZDO() != null)} instances");
            lines.Add(ZdoJournal.LabStats());
            lines.Add("zdo reader: " + string.Join(", ", s_changeCounts.OrderBy(c => c.Key).Select(c => c.Key + " " + c.Value))
                + $", remote {s_remoteChanges}; {s_journal.Stats()}");
            lines.Add(SpawnBudgetModule.LabStats());
            lines.Add(SectorInstanceIndexModule.LabStats());
            lines.Add("sync idle: " + SyncIdleModule.Describe());
            lines.Add(WearNTearActiveModule.Report());
            string Snow(List<WearNTear> pieces) { return pieces.Count(w => w && w.m_snowBuildup > 0f) + "/" + pieces.Count; }
            List<WearNTear> near = NetworkedPieces();
            int worn = near.Count(w => !float.IsNaN(w.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_support, float.NaN)));
            lines.Add($"wear: near pieces worn (support on their ZDO) {worn}/{near.Count}; far pieces with snow: "
                + $"in registered sectors {Snow(RegisteredFarPieces)}, elsewhere {Snow(OtherFarPieces)}");
            if (s_saveReport != null) lines.Add("save: " + s_saveReport);
            lines.Add(SaveSnapshotModule.Describe());
        }
    }
}
