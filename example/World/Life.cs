// The game's part for the living world: creatures with their AI near the player, far from him (in a
// far area of DorlaVan's, World/Far.cs, which keeps them alive) and one owned by another player; a base with fireplaces, a smelter, a cooking station, a workbench and its
// extension, a ballista, a rock and building pieces on a heightmap; crops on the SlowUpdater near and far;
// the HUD; footsteps and idle sounds. The player is the network's (World/Network.cs, built first); where the
// terrain's part has not built a heightmap, or no camera is there yet, it is built here.
//   --near-creatures N (3)  --far-creatures N (4)  --far-crops N (600)  --crop-grow SECONDS (10)
//   --fireplaces N (4)      --feature NAME=on|off (repeatable: an engine feature, as in its config)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DorlaVan.Engine;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        /// <summary>The uid of the other player whose creature walks near ours.</summary>
        public const long LifePeerUid = 2;

        /// <summary>Where the far creatures and crops are: beyond the zones simulated around the player, in a far area.</summary>
        public static readonly Vector3 LifeFarPlace = new Vector3(1100f, 0f, -400f);

        /// <summary>
        /// Filled only by AddLife, so it stays empty for a saved world. A killed or destroyed
        /// creature keeps its entry, which then compares equal to null under Unity's rules. That is
        /// why FrameLife and ReportLife skip null entries instead of trusting the count.
        /// </summary>
        public static readonly List<Character> LifeNearCreatures = new List<Character>();
        public static readonly List<Character> LifeFarCreatures = new List<Character>();
        /// <summary>
        /// Set only in AddLife, so it stays null for a saved world; FrameLife checks for null
        /// before stepping it.
        /// </summary>
        public static Character LifeRemoteCreature { get; private set; }
        /// <summary>
        /// A crop's entry compares null once its sapling object is gone, and ReportLife counts
        /// exactly those entries as grown.
        /// </summary>
        public static readonly List<Plant> LifeNearCrops = new List<Plant>();
        public static readonly List<Plant> LifeFarCrops = new List<Plant>();
        /// <summary>
        /// AddFireplace and AddPiece are public and append here, so these lists can grow beyond
        /// what BuildLifeBase made.
        /// </summary>
        public static readonly List<Fireplace> LifeFireplaces = new List<Fireplace>();
        public static readonly List<WearNTear> LifePieces = new List<WearNTear>();
        public static CookingStation LifeCookingStation { get; private set; }
        /// <summary>
        /// Either the heightmap found at the origin or a new 64-wide one. FrameLife rebuilds its
        /// collision mesh on frame 3, so it must be set before any frame runs.
        /// </summary>
        public static Heightmap LifeHeightmap { get; private set; }
        /// <summary>
        /// Counts the frame-2 strikes; the count goes up whether or not the creature actually dies.
        /// </summary>
        public static int LifeKilled { get; private set; }

        /// <summary>
        /// Inactive parent of every prefab made by Prefab(); it must exist before the first
        /// Prefab() call.
        /// </summary>
        private static GameObject s_lifePrefabs;
        private static GameObject s_creaturePrefab, s_cropPrefab, s_grownCropPrefab, s_raspberryPrefab;
        /// <summary>
        /// The first counter only numbers creature names. The second is taken once, at the end of
        /// BuildLife, and ReportLife prints that stored value.
        /// </summary>
        private static int s_lifeCreaturesMade, s_lifeRemovalSites;
        /// <summary>
        /// From --crop-grow (default 10 s); near crops use it as is, and far crops scale it by 1,
        /// 1.5 or 2.
        /// </summary>
        private static float s_cropGrowTime;

        // The engine features that are off by default and that this world shows; --feature overrides them.
        private static readonly string[] s_lifeFeatures =
            { "AiStagger", "TimerJitter", "AllocVerify", "FootstepOwnerOnly", "FootstepCull", "IdleSoundCull" };

        /// <summary>
        /// The order matters. Player.m_localPlayer is needed by BuildLifeCore, and the prefabs must
        /// exist before AddLife instantiates them. The peer must also be registered before the
        /// remote creature is given to it.
        /// </summary>
        static partial void BuildLife(Options options)
        {
            // Each feature is switched on only if neither --feature nor a line of the earlier
            // engine cfg already names it.
            ShowFeatures(true, s_lifeFeatures);
            s_cropGrowTime = options.Float("--crop-grow", 10f);

            // Dereferences Player.m_localPlayer unconditionally (for the inventory), so a null
            // local player throws here.
            BuildLifeCore();
            BuildLifePrefabs();
            // a creature that the other player owns: its mind runs there, its steps arrive from there
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = LifePeerUid, m_refPos = new Vector3(-12f, 0f, 3f) });
            // Only a new world gets objects from the host. For a saved world the lists stay empty,
            // and the objects come back through the prefabs that Prefab registered.
            if (NewWorld) AddLife(options);
            // Counted after the patches exist, because the plugins are loaded before Build runs.
            s_lifeRemovalSites = RemovalSitesByReference();
        }

        private static void AddLife(Options options)
        {
            // With the default of 4, BuildLifeBase puts fireplaces at x = -8, -4, 0 and 4, with z
            // = 8.
            BuildLifeBase(options.Int("--fireplaces", 4));
            // Only index 0 carries the healing staff. With the default of 3, creature 0 has the
            // staff and 1 and 2 have clubs, so FrameLife's arrow hits the staff bearer while its
            // strike kills the last club bearer.
            for (int i = 0; i < options.Int("--near-creatures", 3); i++)
                LifeNearCreatures.Add(MakeCreature(Ring(Vector3.zero, 10f, i), i == 0 ? "StaffGreen" : "Club"));
            // These are placed on a 6 m ring around LifeFarPlace.
            for (int i = 0; i < options.Int("--far-creatures", 4); i++)
                LifeFarCreatures.Add(MakeCreature(Ring(LifeFarPlace, 6f, i), "Club"));
            // This is placed at the same point as the peer's m_refPos registered in BuildLife. Its
            // ZDO owner is set to that peer's uid, so the creature is not owned by the local side.
            LifeRemoteCreature = MakeCreature(new Vector3(-12f, 0f, 3f), "Club");
            LifeRemoteCreature.GetComponent<ZNetView>().GetZDO().SetOwner(LifePeerUid);
            // raspberries that the far creatures eat
            for (int i = 0; i < 3; i++) MakeItem(s_raspberryPrefab, Ring(LifeFarPlace, 3f, i), 1);

            // Four saplings a metre apart at x = 3 to 6, z = -3, all with the unscaled grow time.
            for (int i = 0; i < 4; i++) LifeNearCrops.Add(Plant(new Vector3(3f + i, 0f, -3f), s_cropGrowTime));
            // Far crops go through AddFarCrops, so they land in the same field grid that later
            // calls extend.
            AddFarCrops(options.Int("--far-crops", 600), s_cropGrowTime);
        }

        // The camera and ear, the game's managers and a heightmap, where missing.
        private static void BuildLifeCore()
        {
            // Used below without a null check, both for the camera parent and for the inventory.
            Player player = Player.m_localPlayer;
            // The camera is made only if the game has none. It is a child of the player at 1.7 m
            // and tagged MainCamera, the tag that Unity's Camera.main looks for.
            if (Utils.GetMainCamera() == null)
            {
                var eye = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" };
                eye.transform.SetParent(player.transform, false);
                eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            }
            // Each manager is added to this one object only if no instance is already active in
            // the scene.
            var main = new GameObject("_GameMain");
            foreach (Type manager in new[] { typeof(MonoUpdaters), typeof(SlowUpdater), typeof(StealthSystem), typeof(AudioMan),
                typeof(Hud), typeof(EnemyHud), typeof(InventoryGrid) })
                if (Object.FindObjectOfType(manager) == null) main.AddComponent(manager);
            // Reuses a heightmap that another part built under the origin. Only if there is none
            // is a bare 64-wide one created.
            LifeHeightmap = Heightmap.FindHeightmap(Vector3.zero);
            if (LifeHeightmap == null)
            {
                LifeHeightmap = new GameObject("Heightmap").AddComponent<Heightmap>();
                LifeHeightmap.m_width = 64;
            }

            // what the player carries, has eaten and feels
            Inventory inventory = player.GetInventory();
            // Item(name, stack, maxStack, quality, maxQuality): 37 of 50 wood at quality 1, and
            // one bronze sword at quality 2 of 4.
            inventory.AddItem(Item("Wood", 37, 50, 1, 1));
            inventory.AddItem(Item("SwordBronze", 1, 1, 2, 4));
            // These foods, the Rested effect and the guardian cooldown feed the health, food and
            // guardian HUD texts that ReportLife prints.
            player.GetFoods().Add(new Player.Food { m_name = "CookedMeat", m_time = 1200f });
            player.GetFoods().Add(new Player.Food { m_name = "Raspberry", m_time = 42f });
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.m_name = "Rested";
            rested.m_ttl = 480f;
            player.GetSEMan().AddStatusEffect(rested);
            player.m_guardianPowerCooldown = 95f;
        }

        // Prefabs sit under an inactive root: they do not run, their copies do.
        private static void BuildLifePrefabs()
        {
            // Setting the root inactive before any child is added means Awake never runs on the
            // prefabs. The instantiated copies, which are not parented to this root, are active
            // and run.
            s_lifePrefabs = new GameObject("_LifePrefabs");
            s_lifePrefabs.SetActive(false);

            // The footstep sound is heard to 20 m and the idle sound to 25 m. Both the sound and
            // the particle prefab destroy themselves through TimedDestruction.
            GameObject sfxStep = Prefab("sfx_footstep", typeof(AudioSource), typeof(ZSFX), typeof(TimedDestruction));
            Sound(sfxStep, 20f);
            GameObject vfxStep = Prefab("vfx_footstep", typeof(ParticleSystem), typeof(TimedDestruction));
            GameObject sfxIdle = Prefab("sfx_greydwarf_idle", typeof(AudioSource), typeof(ZSFX), typeof(TimedDestruction));
            Sound(sfxIdle, 25f);

            // Gets the same layer 12 and item setup as the wood prefab. The far creatures eat
            // these because they are listed in m_consumeItems below.
            s_raspberryPrefab = Prefab("Raspberry", typeof(ZNetView), typeof(ItemDrop), typeof(SphereCollider));
            s_raspberryPrefab.layer = 12;
            s_raspberryPrefab.GetComponent<ItemDrop>().m_itemData = Item("Raspberry", 1, 50, 1, 1);

            // Every near, far and remote creature, as well as the SpawnSystem's spawns, is a copy
            // of this one prefab.
            s_creaturePrefab = Prefab("Greydwarf", typeof(ZNetView), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI),
                typeof(FootStep), typeof(CharacterAnimEvent), typeof(ZSyncTransform), typeof(ZSyncAnimation), typeof(VisEquipment));
            s_creaturePrefab.layer = 9;
            s_creaturePrefab.GetComponent<Humanoid>().m_name = "$enemy_greydwarf";
            var ai = s_creaturePrefab.GetComponent<MonsterAI>();
            ai.m_consumeItems.Add(s_raspberryPrefab.GetComponent<ItemDrop>());
            // The idle sound and the "ground" step effect both point at the inactive prefabs
            // above, so the effects spawn copies of them.
            ai.m_idleSound.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfxIdle } };
            s_creaturePrefab.GetComponent<FootStep>().m_effects.Add(
                new FootStep.StepEffect { m_name = "ground", m_effectPrefabs = new[] { sfxStep, vfxStep } });

            // Has no ZNetView, so Prefab never registers it; it is only referenced as the
            // sapling's grown form.
            s_grownCropPrefab = Prefab("Pickable_Carrot");
            s_cropPrefab = Prefab("sapling_carrot", typeof(ZNetView), typeof(Plant));
            s_cropPrefab.GetComponent<Plant>().m_grownPrefab = s_grownCropPrefab;
        }

        // under the inactive root before its components come, so that none of them wakes
        private static GameObject Prefab(string name, params Type[] components)
        {
            // Parenting comes before AddComponent because a component added to an object in an
            // inactive hierarchy does not wake.
            var go = new GameObject(name);
            go.transform.SetParent(s_lifePrefabs.transform, false);
            foreach (Type component in components) go.AddComponent(component);
            // a saved world's creatures and crops come back as the game makes them (a new world's are the host's own)
            if (!NewWorld && go.GetComponent<ZNetView>()) RegisterPrefab(go);
            return go;
        }

        // a 3D sound heard up to maxDistance, fading linearly
        private static void Sound(GameObject prefab, float maxDistance)
        {
            // Requires the prefab to already have an AudioSource. spatialBlend 1 makes it fully
            // 3D, so distance affects volume.
            var source = prefab.GetComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.maxDistance = maxDistance;
        }

        /// <summary>
        /// Each call builds a new SharedData, so items made by separate calls never share one. The
        /// target defaults to Enemy.
        /// </summary>
        private static ItemDrop.ItemData Item(string name, int stack, int maxStack, int quality, int maxQuality,
            ItemDrop.ItemData.AiTarget target = ItemDrop.ItemData.AiTarget.Enemy)
        {
            return new ItemDrop.ItemData
            {
                m_stack = stack,
                m_quality = quality,
                m_shared = new ItemDrop.ItemData.SharedData
                {
                    m_name = name, m_maxStackSize = maxStack, m_maxQuality = maxQuality, m_aiTargetType = target
                },
            };
        }

        /// <summary>
        /// The instance keeps the prefab's quality and shares the prefab's SharedData object but
        /// gets its own stack size. Its name is reset to drop the "(Clone)" suffix that Instantiate
        /// adds.
        /// </summary>
        private static ItemDrop MakeItem(GameObject prefab, Vector3 at, int stack)
        {
            ItemDrop item = Object.Instantiate(prefab, OnGround(at), Quaternion.identity).GetComponent<ItemDrop>();
            item.name = prefab.name;
            ItemDrop.ItemData shared = prefab.GetComponent<ItemDrop>().m_itemData;
            item.m_itemData = new ItemDrop.ItemData { m_stack = stack, m_quality = shared.m_quality, m_shared = shared.m_shared };
            return item;
        }

        /// <summary>
        /// All points lie on one circle of the given radius, each turned another 137.5° about Y.
        /// With radius 10, i = 0 gives centre + (0, 0, 10), and i = 1 gives about centre + (6.76,
        /// 0, -7.37).
        /// </summary>
        private static Vector3 Ring(Vector3 centre, float radius, int i)
        {
            return centre + Quaternion.Euler(0f, i * 137.5f, 0f) * Vector3.forward * radius;
        }

        /// <summary>A greydwarf carrying one item: a club (against enemies) or a staff that heals friends.</summary>
        public static Character MakeCreature(Vector3 at, string weapon)
        {
            // The pre-increment makes the first creature "Greydwarf 1". With the defaults, near
            // creatures are 1 to 3, far creatures 4 to 7 and the remote one 8.
            GameObject go = Object.Instantiate(s_creaturePrefab, OnGround(at), Quaternion.identity);
            go.name = s_creaturePrefab.name + " " + ++s_lifeCreaturesMade;
            var humanoid = go.GetComponent<Humanoid>();
            // Only "StaffGreen" gets the FriendHurt target; any other weapon name targets enemies.
            humanoid.GetInventory().AddItem(Item(weapon, 1, 1, 1, 1, weapon == "StaffGreen"
                ? ItemDrop.ItemData.AiTarget.FriendHurt : ItemDrop.ItemData.AiTarget.Enemy));
            return humanoid;
        }

        /// <summary>
        /// Sets the grow time on the instance only, so each crop can differ from the prefab.
        /// </summary>
        private static Plant Plant(Vector3 at, float growTime)
        {
            Plant plant = Object.Instantiate(s_cropPrefab, OnGround(at), Quaternion.identity).GetComponent<Plant>();
            plant.name = s_cropPrefab.name;
            plant.m_growTime = growTime;
            return plant;
        }

        /// <summary>
        /// Plants crops in the far place, a field of them a metre apart; they take growTime, 1.5 or 2 times
        /// it to grow.
        /// </summary>
        public static List<Plant> AddFarCrops(int count, float growTime)
        {
            var planted = new List<Plant>();
            for (int i = 0; i < count; i++)
            {
                // The index comes from the list, not from i, so a second call continues the field
                // instead of overlapping the first.
                int n = LifeFarCrops.Count;
                // Forty crops per row a metre apart, starting 20 m east of LifeFarPlace. The
                // multiplier cycles 1, 1.5, 2. For example, n = 41 gives offset (21, 0, 1) and
                // multiplier 1 + 2·0.5 = 2, which is 20 s with the default grow time. The default
                // 600 crops make 15 rows.
                Plant plant = Plant(LifeFarPlace + new Vector3(20f + n % 40, 0f, n / 40), growTime * (1f + n % 3 * 0.5f));
                LifeFarCrops.Add(plant);
                planted.Add(plant);
            }
            return planted;
        }

        /// <summary>A building piece on the ground.</summary>
        public static WearNTear AddPiece(Vector3 at)
        {
            // A bare wall with no prefab behind it. FrameLife tears down the first live one on
            // frame 4.
            var piece = new GameObject("woodwall", typeof(ZNetView), typeof(WearNTear));
            piece.transform.position = OnGround(at);
            var wear = piece.GetComponent<WearNTear>();
            LifePieces.Add(wear);
            return wear;
        }

        /// <summary>A fire pit with its fire area and its flickering light.</summary>
        public static Fireplace AddFireplace(Vector3 at)
        {
            var fire = new GameObject("fire_pit", typeof(ZNetView), typeof(Fireplace));
            fire.transform.position = OnGround(at);
            // A 3 m trigger area carrying both Heat and Fire.
            Area(fire.transform, "FireArea", EffectArea.Type.Heat | EffectArea.Type.Fire, 3f);
            // The flicker light is a child of the fire pit, so the frame-5 graphics setting
            // reaches one light per fireplace.
            var light = new GameObject("Point light", typeof(Light), typeof(LightFlicker));
            light.transform.SetParent(fire.transform, false);
            Fireplace fireplace = fire.GetComponent<Fireplace>();
            LifeFireplaces.Add(fireplace);
            return fireplace;
        }

        private static void BuildLifeBase(int fireplaces)
        {
            for (int i = 0; i < fireplaces; i++) AddFireplace(new Vector3(-8f + 4f * i, 0f, 8f));

            // Starts with 5 ore and 10 fuel, so it has work to do from the first frame.
            var smelter = new GameObject("smelter", typeof(ZNetView), typeof(Smelter)).GetComponent<Smelter>();
            smelter.transform.position = OnGround(new Vector3(-6f, 0f, 4f));
            smelter.AddOre(5);
            smelter.AddFuel(10);

            LifeCookingStation = new GameObject("piece_cookingstation", typeof(ZNetView), typeof(CookingStation)).GetComponent<CookingStation>();
            LifeCookingStation.transform.position = OnGround(new Vector3(0f, 0f, 6f));
            LifeCookingStation.AddItem("RawMeat");
            LifeCookingStation.AddItem("NeckTail");

            // Has no ZNetView. Its PlayerBase area takes the bench's m_rangeBuild value as it is
            // at this moment.
            var bench = new GameObject("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
            bench.m_name = "$piece_workbench";
            bench.transform.position = OnGround(new Vector3(-4f, 0f, -4f));
            bench.m_effectAreaCollider = Area(bench.transform, "PlayerBase", EffectArea.Type.PlayerBase, bench.m_rangeBuild);
            // Linked to the bench only through the matching station name. It sits 2 m along x at
            // the bench's already grounded height.
            var block = new GameObject("piece_chopping_block", typeof(StationExtension)).GetComponent<StationExtension>();
            block.m_craftingStationName = bench.m_name;
            block.transform.position = bench.transform.position + new Vector3(2f, 0f, 0f);

            var turret = new GameObject("piece_turret", typeof(ZNetView), typeof(Turret)).GetComponent<Turret>();
            turret.transform.position = OnGround(new Vector3(6f, 0f, -6f));
            foreach (string bolt in new[] { "BoltBone", "BoltIron" })
            {
                // Each bolt's ammo prefab is made under the inactive root. Its visual is an
                // inactive child of the turret, and only BoltBone is loaded, with 10 bolts.
                ItemDrop ammo = Prefab(bolt, typeof(ItemDrop)).GetComponent<ItemDrop>();
                var visual = new GameObject("visual_" + bolt);
                visual.transform.SetParent(turret.transform, false);
                visual.SetActive(false);
                turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = ammo, m_visual = visual });
            }
            turret.AddAmmo("BoltBone", 10);

            // Three empty children serve as the rock's hit areas. FrameLife damages area 0 by 100
            // on frame 2.
            var rock = new GameObject("rock4_copper", typeof(ZNetView)) { layer = 0 };
            rock.transform.position = OnGround(new Vector3(10f, 0f, 10f));
            var parts = new GameObject[3];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = new GameObject("hitarea" + i);
                parts[i].transform.SetParent(rock.transform, false);
            }
            rock.AddComponent<MineRock>().m_hitAreas = parts;

            // Spawns at most one copy of the creature prefab, every 30 s, at 12 m. Its spawns are
            // named by Instantiate, not by MakeCreature's counter.
            var spawner = new GameObject("SpawnSystem", typeof(ZNetView)).AddComponent<SpawnSystem>();
            spawner.transform.position = OnGround(new Vector3(0f, 0f, -40f));
            spawner.m_spawnLists.Add(new List<SpawnSystem.SpawnData>
            {
                new SpawnSystem.SpawnData { m_prefab = s_creaturePrefab, m_spawnInterval = 30f, m_maxSpawned = 1, m_spawnDistance = 12f },
            });

            // Three walls 2 m apart at z = 12; they are the ones in LifePieces.
            for (int i = 0; i < 3; i++) AddPiece(new Vector3(2f * i, 0f, 12f));
            // Three stacks of 3 wood at x = 4, 4.5 and 5; the wood prefab is created by the first
            // call.
            for (int i = 0; i < 3; i++) MakeItem(WoodPrefab(), new Vector3(4f + 0.5f * i, 0f, 2f), 3);
        }

        private static GameObject s_woodPrefab;

        /// <summary>
        /// Built once and cached, so repeated calls share one registered prefab.
        /// </summary>
        private static GameObject WoodPrefab()
        {
            if (s_woodPrefab != null) return s_woodPrefab;
            s_woodPrefab = Prefab("Wood", typeof(ZNetView), typeof(ItemDrop), typeof(SphereCollider));
            s_woodPrefab.layer = 12;
            s_woodPrefab.GetComponent<ItemDrop>().m_itemData = Item("Wood", 1, 50, 1, 1);
            return s_woodPrefab;
        }

        private static SphereCollider Area(Transform parent, string name, EffectArea.Type type, float radius)
        {
            // A trigger sphere on EffectArea.c_layer. The collider is returned so that the bench
            // can keep it as its effect area.
            var go = new GameObject(name, typeof(SphereCollider), typeof(EffectArea)) { layer = EffectArea.c_layer };
            go.transform.SetParent(parent, false);
            var sphere = go.GetComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = radius;
            go.GetComponent<EffectArea>().m_type = type;
            return sphere;
        }

        /// <summary>
        /// The animator of a creature that walks puts a foot down (on every client that shows it); with
        /// fromOwner, the owner's own step also arrives over the network first, as the "Step" RPC.
        /// </summary>
        public static void LifeStep(Character creature, bool fromOwner)
        {
            // The owner's step is invoked through FootStep's private RPC_Step by reflection, with
            // the ZDO owner as sender. If that method is not found, GetMethod returns null and
            // Invoke throws.
            if (fromOwner)
            {
                long owner = creature.GetComponent<ZNetView>().GetZDO().GetOwner();
                typeof(FootStep).GetMethod("RPC_Step", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(creature.GetComponent<FootStep>(), new object[] { owner, 0, creature.transform.position });
            }
            // SendMessage reaches every component on the creature's GameObject that has a FootStep
            // method, with a clip weight of 1.
            creature.gameObject.SendMessage("FootStep", new AnimationEvent { animatorClipInfo = new AnimatorClipInfo { weight = 1f } });
        }

        static partial void FrameLife(int frame)
        {
            // the walk cycle: a step every 20 frames
            if (frame % 20 == 0)
            {
                // The remote creature's steps always come as from its owner, since its ZDO belongs
                // to the peer.
                if (LifeRemoteCreature != null) LifeStep(LifeRemoteCreature, true);
                // With a step every 20 frames, steps fall on frames 0, 20, 40 and so on, for near
                // and far creatures alike.
                foreach (Character c in LifeNearCreatures.Concat(LifeFarCreatures))
                    if (c != null) LifeStep(c, false);
            }
            // Frames are counted from 0 and each case matches one frame, so each scripted event
            // runs once.
            switch (frame)
            {
                case 1: // the player shoots an arrow at the nearest creature
                    Character target = LifeNearCreatures.FirstOrDefault(c => c != null);
                    if (target == null) break;
                    Player player = Player.m_localPlayer;
                    Vector3 from = player.transform.position + Vector3.up;
                    var arrow = new GameObject("arrow_wood_projectile", typeof(Projectile)).GetComponent<Projectile>();
                    arrow.transform.position = from;
                    arrow.m_damage = 30f;
                    // Aims from one metre above the player to one metre above the target, at 120
                    // m/s, with the player as owner.
                    arrow.Setup(player, (target.transform.position + Vector3.up - from).normalized * 120f);
                    break;
                case 2: // the player strikes one creature dead and picks at the rock
                    // Takes the last live near creature. With only one near creature, it is also
                    // the arrow's target.
                    Character victim = LifeNearCreatures.LastOrDefault(c => c != null);
                    if (victim != null)
                    {
                        victim.Damage(1000f);
                        LifeKilled++;
                    }
                    Object.FindObjectOfType<MineRock>()?.Damage(0, 100f);
                    break;
                case 3: // the ground under the base is levelled
                    LifeHeightmap.RebuildCollisionMesh();
                    break;
                case 4: // a wall is torn down
                    WearNTear wall = LifePieces.FirstOrDefault(p => p != null);
                    if (wall != null) ZNetScene.instance.Destroy(wall.gameObject);
                    break;
                case 5: // the player turns light flicker off in the graphics settings
                    // A value of 0 turns the flicker setting off for the lights under the
                    // fireplaces.
                    GraphicsSettingsManager.SetSetting("LightFlicker", 0);
                    break;
            }
        }

        /// <summary>A static field or property of an engine class, public or not.</summary>
        public static T LifeStat<T>(string type, string member)
        {
            // Throws if the type is not in the engine assembly. Fields are tried before
            // properties, and if neither exists, GetProperty returns null and the call throws.
            Type t = typeof(EnginePlugin).Assembly.GetType("DorlaVan.Engine." + type, true);
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = t.GetField(member, flags);
            object value = field != null ? field.GetValue(null) : t.GetProperty(member, flags).GetValue(null);
            // Unboxing needs the exact type, so LifeStat<long> on an int member throws
            // InvalidCastException.
            return (T)value;
        }

        /// <summary>The OnDisable (and LightFlicker.ApplySettings) bodies that now remove by reference.</summary>
        public static int RemovalSitesByReference()
        {
            Type module = typeof(EnginePlugin).Assembly.GetType("DorlaVan.Engine.MonoUpdatersModule", true);
            int sites = 0;
            // The list is a snapshot of the patched methods; each method is counted at most once.
            foreach (MethodBase m in HarmonyLib.Harmony.GetAllPatchedMethods().ToList())
            {
                if (m.Name != "OnDisable" && m.Name != "ApplySettings") continue;
                // A site counts when any current instruction's operand is a method declared on
                // MonoUpdatersModule.
                if (HarmonyLib.PatchProcessor.GetCurrentInstructions(m).Any(ci => ci.operand is MethodInfo mi && mi.DeclaringType == module))
                    sites++;
            }
            return sites;
        }

        /// <summary>
        /// Uses the invariant culture, so 1.5 prints as "1.50" whatever the machine's locale.
        /// </summary>
        private static string Seconds(float s) { return s.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// A cycle of zero or less means no pass has finished yet.
        /// </summary>
        private static string Cycle(float s) { return s > 0f ? "every " + Seconds(s) + " s" : "(no pass finished yet)"; }

        static partial void ReportLife(List<string> lines)
        {
            // Counts every non-player character, including SpawnSystem spawns, so it can exceed
            // near + far + remote.
            int creatures = Character.GetAllCharacters().Count(c => c != null && !(c is Player));
            lines.Add($"life: {creatures} creatures (near {LifeNearCreatures.Count(c => c != null)}, far {LifeFarCreatures.Count(c => c != null)}, " +
                $"owned by another player {(LifeRemoteCreature != null ? 1 : 0)}), killed {LifeKilled}");

            // The four AllocFixesModule counters must be stored as long, because of LifeStat's
            // exact cast.
            lines.Add($"alloc fixes: verify checks {LifeStat<long>("AllocFixesModule", "VerifyChecks")}, mismatches " +
                $"{LifeStat<long>("AllocFixesModule", "VerifyMismatches")}, drift {LifeStat<long>("AllocFixesModule", "VerifyDrift")}, " +
                $"rounding only {LifeStat<long>("AllocFixesModule", "VerifyNoise")}; HUD texts cached {UiAllocModule.Cached}, " +
                $"built {UiAllocModule.Built}, verify {UiAllocModule.VerifyChecks}/{UiAllocModule.VerifyMismatches} mismatches " +
                $"(health \"{Hud.instance?.m_healthText}\", food \"{string.Join(" ", Hud.instance?.m_foodTexts ?? new string[0])}\", " +
                $"guardian \"{Hud.instance?.m_guardianPowerText}\")");

            lines.Add($"AI ticks: staggered {AiStaggerModule.StaggerActive}, pass last {AiStaggerModule.LastPass} max " +
                $"{AiStaggerModule.MaxPass} of {AiStaggerModule.MaxGamePass} AIs, source ticks {AiStaggerModule.SourceTicks}, " +
                $"deliveries {AiStaggerModule.Deliveries}; far AIs: tracked {AiStaggerModule.FarTracked}, thinks " +
                $"{AiStaggerModule.FarThinks}, skipped {AiStaggerModule.FarSkipped}; friend scans run " +
                $"{AiStaggerModule.FriendScansRun}, skipped {AiStaggerModule.FriendScansSkipped}");

            // NearCount must be an int and the two cycles floats.
            lines.Add($"SlowUpdater: near pass {LifeStat<int>("SlowUpdaterBudgetModule", "NearCount")} objects " +
                $"{Cycle(LifeStat<float>("SlowUpdaterBudgetModule", "NearCycle"))}, full pass {SlowUpdate.GetAllInstaces().Count} " +
                $"objects {Cycle(LifeStat<float>("SlowUpdaterBudgetModule", "AllCycle"))}");

            // Null entries are the crops whose sapling is gone, so they are counted as grown.
            int nearGrown = LifeNearCrops.Count(p => p == null), farGrown = LifeFarCrops.Count(p => p == null);
            lines.Add($"crops: near {nearGrown}/{LifeNearCrops.Count} grown, far {farGrown}/{LifeFarCrops.Count} grown; PlantLatch " +
                $"released {LifeStat<long>("PlantLatchModule", "Released")}, kept {LifeStat<long>("PlantLatchModule", "Kept")}");

            // A fireplace with no "lastTime" prints "-". Otherwise the time wraps into a 2 s
            // window, so t = 7.3 prints "1.30".
            var phases = LifeFireplaces.Where(f => f != null)
                .Select(f => f.GetComponent<ZNetView>().GetZDO().GetFloat("lastTime", -1f))
                .Select(t => t < 0f ? "-" : Seconds(Mathf.Repeat(t, 2f)));
            lines.Add($"timers: {TimerJitterModule.Describe()}; fireplace phases (s of 2): {string.Join(" ", phases)}");

            // The site count is the value stored during BuildLife, not a recount.
            lines.Add($"MonoUpdaters: {s_lifeRemovalSites} removal sites by reference; lists: Character {Character.Instances.Count}, " +
                $"BaseAI {BaseAI.Instances.Count}, FootStep {FootStep.Instances.Count}, LightFlicker {LightFlicker.Instances.Count}");

            lines.Add($"effect areas: {AreaIndexModule.Areas} indexed (pinned {AreaIndexModule.PinnedAreas}), queries " +
                $"{AreaIndexModule.Queries}: 'no area here' from the grid {AreaIndexModule.Proven}, to the game " +
                $"{AreaIndexModule.Fallbacks}; stations reshaped {AreaIndexModule.Reshapes}");

            lines.Add("delegates: " + DelegateFanoutModule.Describe());
            lines.Add(FootstepCullModule.Report());
        }
    }
}
