/*
 * Keeps per-portal far areas and the lists of world objects each one holds, and routes that
 * listing through an optional sector registry, the shim, which areas fall back from whenever a
 * registry call throws. Areas get sector handles from the current registry through Acquire and
 * ShimOf, and ShimVersion and ShimCollect read from the registry only while those handles are live
 * on that same registry instance. Every registry exception goes to ShimFailed, which counts it,
 * logs at most once per ten seconds, marks the shim broken and stops it. A second path takes
 * instances reported by the sector index, holds each for a delay, and then adds the lively ones to
 * every standing area whose range holds them. The Lab and Describe methods report counters,
 * compare registry lists with a fresh game listing, and estimate memory per area.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace DorlaVan
{
    // RemoteAreas.cs — this mod's own far-away simulation: the world beyond a portal, present but inert.
    internal sealed partial class RemoteAreas
    {
        /// <summary>
        /// Every far area, in the order the per-area loops visit them; draining areas stay in the
        /// list but most loops skip them.
        /// </summary>
        private readonly List<Area> _areas = new List<Area>();
        /// <summary>
        /// Looks up an area by the id of its portal; Mates uses it to find the other areas that
        /// share a context.
        /// </summary>
        private readonly Dictionary<ZDOID, Area> _byPortal = new Dictionary<ZDOID, Area>();
        /// <summary>
        /// Objects in this set are never counted as due in Due, even when they are not yet created.
        /// </summary>
        private readonly HashSet<ZDO> _bad = new HashSet<ZDO>(ZdoRef.Instance);
        private readonly List<(ZDO, float)> _wanted = new List<(ZDO, float)>();
        private readonly List<Area> _order = new List<Area>();
        private readonly Stopwatch _clock = new Stopwatch();
        private int _selectedFrame = -1;
        private readonly Dictionary<int, float> _prefabMs = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _locationMs = new Dictionary<int, float>();
        private readonly HashSet<ZDO> _release = new HashSet<ZDO>(ZdoRef.Instance);
        private readonly List<ZDO> _releasing = new List<ZDO>();
        private readonly List<ClaimEntry> _claimWait = new List<ClaimEntry>();
        private readonly HashSet<ZDO> _claimQueued = new HashSet<ZDO>(ZdoRef.Instance);
        private readonly List<(ZDO, ZDOID)> _claimNew = new List<(ZDO, ZDOID)>();
        private readonly List<ZDO> _claimDrop = new List<ZDO>();
        private int _activeFrame = -1;
        private int _activeVersion = -1;
        private int _claimFrame = -1;
        private readonly List<PendingKey> _pendingKeys = new List<PendingKey>();
        private readonly List<ZoneKey> _zoneKeys = new List<ZoneKey>();
        private float _arrivedAt = -1f;
        private int _jumpFrame = -1;
        private int _atOnceFrame = -1;
        private int _liveFrame = -1;
        private int _zoneHeldFrame = -1;
        private readonly Dictionary<ZDO, Tracked> _recent = new Dictionary<ZDO, Tracked>(ZdoRef.Instance);
        private readonly List<Vector3> _areaPoints = new List<Vector3>();
        private readonly Dictionary<ZDOID, List<ParticleSystem>> _paused = new Dictionary<ZDOID, List<ParticleSystem>>();
        private readonly Dictionary<ZDOID, float> _watchedAt = new Dictionary<ZDOID, float>();
        private readonly Stopwatch _turnClock = new Stopwatch();
        private int _turnFrame = -1;
        private readonly Dictionary<ZDOID, List<GameObject>> _frozen = new Dictionary<ZDOID, List<GameObject>>();
        private readonly Dictionary<GameObject, Sleeper> _frozenAt = new Dictionary<GameObject, Sleeper>(ByRef<GameObject>.Instance);
        private readonly Dictionary<ParticleSystem, Sleeper> _pausedAt = new Dictionary<ParticleSystem, Sleeper>(ByRef<ParticleSystem>.Instance);
        private readonly Dictionary<int, Sleepers> _sleepers = new Dictionary<int, Sleepers>();
        private readonly List<Sleepers> _sleeperZones = new List<Sleepers>();
        private readonly Stack<Sleepers> _sleeperPool = new Stack<Sleepers>();
        private List<int> _awakeMarked = new List<int>();
        private List<int> _awakeMarkedOld = new List<int>();
        private readonly List<byte> _awakeStates = new List<byte>();
        private int _awakeAreas = -1;
        private readonly List<ZDO> _recentDrop = new List<ZDO>();
        private readonly List<Area> _drainOrder = new List<Area>();
        private readonly List<float> _drainDistance = new List<float>();
        private readonly List<int> _kept = new List<int>();
        private int _keepVersion = -1;
        private readonly List<KeyValuePair<ZDO, ZNetView>> _snap = new List<KeyValuePair<ZDO, ZNetView>>();
        private readonly List<ZNetView> _victims = new List<ZNetView>();
        private readonly List<ZDO> _victimZdos = new List<ZDO>();
        private readonly List<ZDO> _verifyNear = new List<ZDO>();
        private readonly List<ZDO> _verifyDistant = new List<ZDO>();
        private readonly Stopwatch _sliceClock = new Stopwatch();
        private readonly List<int> _mineMarked = new List<int>();
        private readonly List<(int, byte, byte)> _mineLost = new List<(int, byte, byte)>();
        private readonly List<(int, byte)> _mineOld = new List<(int, byte)>();
        private readonly List<int> _squareMarked = new List<int>();
        private readonly List<ZDO> _sectorObjects = new List<ZDO>();
        private readonly List<ZDO> _takenIn = new List<ZDO>();
        private readonly Dictionary<ZDO, int> _held = new Dictionary<ZDO, int>(ZdoRef.Instance);
        private readonly HashSet<ZDO> _free = new HashSet<ZDO>(ZdoRef.Instance);
        private readonly List<ZDO> _fastOld = new List<ZDO>();
        private readonly List<ZDO> _fastDrop = new List<ZDO>();
        private readonly Stopwatch _fastClock = new Stopwatch();
        private float _foreignAt = -1f;
        private readonly Dictionary<string, (int, double)> _slow = new Dictionary<string, (int, double)>();
        /// <summary>
        /// Queue of instances reported by the sector index. Entries before _bornAt are already
        /// consumed, and TakeBorn trims them off in bulk.
        /// </summary>
        private readonly List<BornEntry> _born = new List<BornEntry>();
        /// <summary>
        /// Scratch list that Mates refills on every call, so its contents are valid only until the
        /// next call.
        /// </summary>
        private readonly List<Area> _mates = new List<Area>();

        /// <summary>
        /// Reflection handles to non-public game members, looked up once for the whole type.
        /// </summary>
        private static readonly FieldInfo s_zones = AccessTools.Field(typeof(ZoneSystem), "m_zones");
        /// <summary>
        /// Open delegate: its first argument is the ZoneSystem instance that the method is called
        /// on.
        /// </summary>
        private static readonly Func<ZoneSystem, Vector2s, bool> s_pokeZone =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone"), null, true);
        private static readonly Func<ZNetScene, ZDO, GameObject> s_createObject =
            AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(AccessTools.Method(typeof(ZNetScene), "CreateObject"), null, true);
        private static readonly Dictionary<int, bool> s_characterPrefab = new Dictionary<int, bool>();
        private static readonly Dictionary<int, float> s_prefabReach = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_locationReach = new Dictionary<int, float>();
        private static readonly List<Renderer> s_reachRenderers = new List<Renderer>();
        private static readonly Vector3[] s_corners = new Vector3[8];
        private static readonly List<ParticleSystem> s_systems = new List<ParticleSystem>();
        private static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        /// <summary>
        /// Field refs read the scene's instance map and removal list in place rather than through a
        /// copy of the reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instancesOf =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        private static readonly AccessTools.FieldRef<ZNetScene, List<ZNetView>> s_removedOf =
            AccessTools.FieldRefAccess<ZNetScene, List<ZNetView>>("m_tempRemoved");
        private static readonly SimulationDistance OneSector = new SimulationDistance(0, 0, true);
        private static readonly MethodInfo s_removeObjects = AccessTools.DeclaredMethod(typeof(ZNetScene), "RemoveObjects");
        private static readonly List<ZDO> s_noZdos = new List<ZDO>();

        /// <summary>
        /// Central handler for every registry exception. The counter rises on each call, but the
        /// log line is written at most once in any ten-second window.
        /// </summary>
        private void ShimFailed(Exception error)
        {
            LabShimErrors++;
            if (Time.unscaledTime >= _shimErrorAt)
            {
                _shimErrorAt = Time.unscaledTime + 10f;
                Plugin.Log.LogError(string.Format("RemoteAreas (FarWorld): error {0}, far areas list themselves until a Far.* switch is set again: {1}", LabShimErrors, error));
            }
            // Records the ShimKey in force when the failure happened; per the log text, areas list
            // themselves until a Far.* switch is set again.
            _shimBroken = true;
            _shimBrokenKey = ShimKey;
            // ShimStop runs only while a registry is still set, so a second failure after the stop
            // does not stop the shim again.
            if (_shimReg != null)
                ShimStop(true);
        }

        private void RelistAll()
        {
            // The flag is cleared before the singleton check, so a request made while the game is
            // not loaded is dropped rather than retried.
            _relistAll = false;
            if (ZDOMan.instance == null || ZNet.instance == null || ZoneSystem.instance == null)
                return;
            int listed = 0;
            foreach (Area area in _areas)
            {
                if (area.Draining)
                    continue;
                Relist(area);
                listed++;
            }
            LabShimRelistAll++;
            Plugin.Debug(string.Format("RemoteAreas: {0} far area(s) listed again on their own", listed));
        }

        /// <summary>
        /// Gets sector handles for the area from the current registry. ListedVersion is reset first
        /// so that no earlier listing can pass as current.
        /// </summary>
        private void Acquire(Area area)
        {
            area.ListedVersion = -1L;
            SectorRegistry registry = _shimReg;
            // Nothing to do without a registry or for a draining area; an area already live on
            // this exact registry keeps its handles.
            if (registry == null || area.Draining || OnRegistry(area, registry))
                return;
            try
            {
                area.Sectors = registry.Acquire(area.Zone, _shimSim, area);
            }
            catch (Exception e)
            {
                // On failure the area holds no handles, so OnRegistry and ShimOf treat it as off
                // the registry.
                area.Sectors = null;
                ShimFailed(e);
            }
        }

        /// <summary>
        /// The area drops its handles before Release is called, so it holds no stale handle even
        /// when Release throws.
        /// </summary>
        private void ReleaseSectors(Area area)
        {
            AreaSectors sectors = area.Sectors;
            area.Sectors = null;
            area.ListedVersion = -1L;
            if (sectors == null || !sectors.Live)
                return;
            try
            {
                sectors.Registry.Release(sectors);
            }
            catch (Exception e)
            {
                ShimFailed(e);
            }
        }

        /// <summary>
        /// True only when the handles are live and belong to this very registry instance; a
        /// registry replaced by an equal one does not count.
        /// </summary>
        private static bool OnRegistry(Area area, SectorRegistry reg)
        {
            return area.Sectors != null && area.Sectors.Live && ReferenceEquals(area.Sectors.Registry, reg);
        }

        /// <summary>
        /// Returns the registry only when the area has live handles on it taken with the current
        /// simulation distance. Otherwise it releases and acquires again first.
        /// </summary>
        private SectorRegistry ShimOf(Area area)
        {
            SectorRegistry registry = _shimReg;
            if (registry == null || area.Draining)
                return null;
            AreaSectors sectors = area.Sectors;
            if (sectors == null || !sectors.Live || !ReferenceEquals(sectors.Registry, registry) || !sectors.Sim.Equals(_shimSim))
            {
                ReleaseSectors(area);
                Acquire(area);
                sectors = area.Sectors;
            }
            // Acquire can end in ShimFailed, so the registry read at the start is checked against
            // _shimReg once more before it is returned.
            if (sectors == null || !sectors.Live || !ReferenceEquals(_shimReg, registry))
                return null;
            return registry;
        }

        /// <summary>
        /// Gives -1 when the registry does not follow the area or the call throws. LabCompareSets
        /// treats a listing as current only when the version is at least 0 and equals
        /// ListedVersion.
        /// </summary>
        private long ShimVersion(SectorRegistry reg, Area area)
        {
            try
            {
                return reg.Followed(area.Sectors) ? reg.AreaVersion(area.Sectors) : -1L;
            }
            catch (Exception e)
            {
                ShimFailed(e);
                return -1L;
            }
        }

        /// <summary>
        /// Fills the area's Near and Distant lists from the registry, but only while its handles
        /// are live on the registry passed in.
        /// </summary>
        private bool ShimCollect(SectorRegistry reg, Area area)
        {
            AreaSectors sectors = area.Sectors;
            if (sectors == null || !sectors.Live || !ReferenceEquals(_shimReg, reg))
                return false;
            try
            {
                reg.Collect(sectors, area.Near, area.Distant);
                LabShimCollected++;
                return true;
            }
            catch (Exception e)
            {
                // Both lists are emptied on failure so that a half-filled listing is never used.
                area.Near.Clear();
                area.Distant.Clear();
                ShimFailed(e);
                return false;
            }
        }

        /// <summary>
        /// Appends the objects the registry keeps to near. Entries already in the list are left
        /// alone.
        /// </summary>
        private void KeepBySector(SectorRegistry reg, List<ZDO> near)
        {
            int before = near.Count;
            try
            {
                reg.CollectKept(near, false);
                LabShimKeptPasses++;
            }
            catch (Exception e)
            {
                // Cuts only what the failed call appended. For example, with 5 entries before and
                // 3 added before the throw, RemoveRange(5, 3) leaves the original 5. Every
                // standing area's own lists are then appended instead.
                near.RemoveRange(before, near.Count - before);
                ShimFailed(e);
                foreach (Area area in _areas)
                {
                    if (area.Draining)
                        continue;
                    near.AddRange(area.Near);
                    near.AddRange(area.Distant);
                }
            }
        }

        /// <summary>
        /// A failed query answers true, so an error keeps the object rather than letting it go.
        /// </summary>
        private bool RegistryKeeps(SectorRegistry reg, ZDO zdo)
        {
            try
            {
                return reg.Keeps(zdo);
            }
            catch (Exception e)
            {
                ShimFailed(e);
                return true;
            }
        }

        /// <summary>
        /// Decides whether an object's sector lies in the area's range. ring is the larger axis
        /// distance in sectors: with zone (10,4) and sector (12,3), ring is max(2,1) = 2.
        /// </summary>
        private bool Holds(Area area, ZDO zdo)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zdo == null || zones == null)
                return false;
            Vector2s sector = zdo.GetSector();
            SimulationDistance sim = _shimSim;
            int ring = Math.Max(Math.Abs(sector.x - area.Zone.x), Math.Abs(sector.y - area.Zone.y));
            int nearDistance = sim.NearSimulationDistance;
            // The near ring holds any object. Outside classic mode, sectors other than the centre
            // must also pass ZonesWithinRadius.
            if (ring <= nearDistance && (ring == 0 || sim.IsClassic || zones.ZonesWithinRadius(area.Zone, sector, nearDistance, false)))
                return true;
            int totalDistance = sim.TotalSimulationDistance;
            // Past the near ring, only objects flagged Distant are held, up to the total distance.
            return zdo.Distant && ring <= totalDistance && (sim.IsClassic || zones.ZonesWithinRadius(area.Zone, sector, totalDistance, true));
        }

        private bool ShimHolds(Area area, ZNetView view)
        {
            return Holds(area, view.GetZDO());
        }

        /// <summary>
        /// The handler delegate is made once and subscribed once. Setting _bornEpoch to 0 makes
        /// BornLive reset the queue at its first check if the index epoch is anything else.
        /// </summary>
        private void HookBorn()
        {
            if (_bornHooked)
                return;
            if (_bornHandler == null)
                _bornHandler = OnBorn;
            SectorInstanceIndexModule.InstanceAdded += _bornHandler;
            _bornHooked = true;
            _bornEpoch = 0;
        }

        /// <summary>
        /// The queue and its state are cleared even when no handler was subscribed.
        /// </summary>
        private void UnhookBorn()
        {
            if (_bornHooked)
            {
                SectorInstanceIndexModule.InstanceAdded -= _bornHandler;
                _bornHooked = false;
            }
            _born.Clear();
            _bornAt = 0;
            _bornOverflow = false;
            _bornEpoch = 0;
        }

        /// <summary>
        /// Instances are queued only while a registry is on and at least one area exists. The stamp
        /// uses Time.time, the same clock TakeBorn compares against.
        /// </summary>
        private void OnBorn(ZDO zdo, ZNetView view)
        {
            if (_shimReg != null && zdo != null && _areas.Count > 0)
                Enqueue(zdo, Time.time);
        }

        /// <summary>
        /// The limit counts only unconsumed entries. When it is reached the instance is dropped,
        /// and the overflow flag makes BornLive restart every area's scan.
        /// </summary>
        private void Enqueue(ZDO zdo, float at)
        {
            if (_born.Count - _bornAt >= BornMax)
            {
                LabShimDropped++;
                _bornOverflow = true;
                return;
            }
            _born.Add(new BornEntry { Zdo = zdo, Id = zdo.m_uid, At = at });
            LabShimBorn++;
        }

        /// <summary>
        /// False while the index sends no instance events; _bornEpoch is then zeroed so that events
        /// resuming later count as a new epoch.
        /// </summary>
        private bool BornLive()
        {
            if (!SectorInstanceIndexModule.InstanceEventsLive)
            {
                _bornEpoch = 0;
                return false;
            }
            int epoch = SectorInstanceIndexModule.InstanceEpoch;
            if (epoch == _bornEpoch && !_bornOverflow)
                return true;
            // A new epoch or an overflow means events may have been missed. The queue is emptied
            // and each area starts a fresh scan rather than trusting partial events.
            _bornEpoch = epoch;
            _bornOverflow = false;
            _born.Clear();
            _bornAt = 0;
            foreach (Area area in _areas)
            {
                area.ScanAt = 0;
                area.LivelyNext.Clear();
                area.ScannedAt = -100f;
            }
            LabShimRescans++;
            return true;
        }

        /// <summary>
        /// Consumes queued entries in order, at most BornPerFrame per call, once each is at least
        /// BornDelay old.
        /// </summary>
        private void TakeBorn(ZNetScene scene)
        {
            float now = Time.time;
            int budget = BornPerFrame;
            while (_bornAt < _born.Count && budget > 0)
            {
                BornEntry entry = _born[_bornAt];
                // Entries are appended with a non-decreasing Time.time, so the first entry still
                // too young means all later ones are too.
                if (now - entry.At < BornDelay)
                    break;
                _bornAt++;
                budget--;
                Join(scene, entry.Zdo, entry.Id);
            }
            if (_bornAt >= _born.Count)
            {
                _born.Clear();
                _bornAt = 0;
                return;
            }
            // A partly used queue is compacted only when at least 4096 entries are consumed and
            // they make up at least half the list. With 10000 entries and 6000 consumed, 12000 >=
            // 10000, so 6000 are removed and the rest start at index 0.
            if (_bornAt >= 4096 && _bornAt * 2 >= _born.Count)
            {
                _born.RemoveRange(0, _bornAt);
                _bornAt = 0;
            }
        }

        /// <summary>
        /// The id check skips a queued ZDO whose m_uid no longer matches the id it was queued with.
        /// An object without a scene instance is skipped as well.
        /// </summary>
        private void Join(ZNetScene scene, ZDO zdo, ZDOID id)
        {
            if (scene == null || zdo == null || zdo.m_uid != id)
                return;
            ZNetView view = scene.FindInstance(zdo);
            if (view == null)
                return;
            int lively = 0;
            foreach (Area area in _areas)
            {
                if (area.Draining || !Stands(area))
                    continue;
                // An area that has never been scanned and has no scan under way is skipped.
                if (area.ScannedAt < 0f && area.ScanAt == 0)
                    continue;
                if (!Holds(area, zdo))
                    continue;
                // IsLively is evaluated at most once per object: 0 means not yet asked, 1 lively,
                // -1 not lively. A non-lively object is dropped for every area.
                if (lively == 0)
                    lively = IsLively(view) ? 1 : -1;
                if (lively < 0)
                    return;
                area.Lively.Add(view);
                // While a scan is under way (ScanAt > 0), the view also goes into LivelyNext, so
                // the list that scan is building includes it.
                if (area.ScanAt > 0)
                    area.LivelyNext.Add(view);
                LabShimJoined++;
            }
        }

        /// <summary>
        /// Collects into _mates the other non-draining areas listed in the same FarArea context. A
        /// context with fewer than two areas has no mates.
        /// </summary>
        private bool Mates(Area area)
        {
            _mates.Clear();
            FarArea far = FarAreas.Get(area.Portal);
            AreaContext context = far != null ? far.Context : null;
            if (context == null || context.Areas.Count < 2)
                return false;
            for (int i = 0; i < context.Areas.Count; i++)
            {
                ZDOID portal = context.Areas[i].Portal;
                if (portal != area.Portal && _byPortal.TryGetValue(portal, out Area mate) && !mate.Draining)
                    _mates.Add(mate);
            }
            return _mates.Count > 0;
        }

        /// <summary>
        /// Stamps the watch time of every mate. With wake set, a paused mate is woken at once when
        /// SleepBudget is off; otherwise its Turn is set to -1 if it was 0 or more. Returns whether
        /// any mate changed.
        /// </summary>
        private bool WatchMates(Area area, float now, bool wake)
        {
            if (!Mates(area))
                return false;
            bool changed = false;
            foreach (Area mate in _mates)
            {
                _watchedAt[mate.Portal] = now;
                if (!wake || !_paused.ContainsKey(mate.Portal))
                    continue;
                if (!FarFlags.SleepBudget)
                {
                    Wake(mate);
                    changed = true;
                }
                else if (mate.Turn >= 0)
                {
                    mate.Turn = -1;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Builds a one-line status from the shim counters. The waiting count is the unconsumed
        /// part of the queue.
        /// </summary>
        internal string DescribeShim()
        {
            string state = _shimReg != null
                ? string.Format("on (generation {0})", _shimReg.Generation)
                : (_shimBroken ? "off after an error" : "off");
            return "far world shim: " + state + ", "
                + string.Format("listings from the registry {0} (lists stood {1}), full keep-alive passes by sector {2}, ", LabShimCollected, LabShimStood, LabShimKeptPasses)
                + string.Format("kept by sector in the fast pass {0}; lively: {1} made or carried in, {2} joined, ", LabShimKept, LabShimBorn, LabShimJoined)
                + string.Format("{0} dropped, {1} looks restarted, {2} waiting; ", LabShimDropped, LabShimRescans, _born.Count - _bornAt)
                + string.Format("started {0}, stopped {1}, every area listed again {2}, errors {3}", LabShimStarts, LabShimStops, LabShimRelistAll, LabShimErrors);
        }

        /// <summary>
        /// For each area live on the registry, compares the registry's own check and the area's
        /// lists with a fresh listing by the game. Returns how many areas disagree; sb may be null
        /// to get the count only.
        /// </summary>
        internal int LabCompareSets(StringBuilder sb, out int compared)
        {
            compared = 0;
            SectorRegistry registry = _shimReg;
            if (registry == null || ZDOMan.instance == null)
                return 0;
            List<ZDO> near = new List<ZDO>();
            List<ZDO> distant = new List<ZDO>();
            HashSet<ZDO> pending = new HashSet<ZDO>(ZdoRef.Instance);
            int differing = 0;
            foreach (Area area in _areas)
            {
                if (area.Draining || !OnRegistry(area, registry))
                    continue;
                compared++;
                bool same = registry.LabCompare(area.Sectors, out int nearMinus, out int nearPlus, out int distantMinus, out int distantPlus, out int ghosts);
                long version = registry.Followed(area.Sectors) ? registry.AreaVersion(area.Sectors) : -1L;
                // Missing and extra counts are computed only for a current listing, since a
                // listing behind the registry version is expected to differ.
                bool current = version >= 0L && version == area.ListedVersion;
                near.Clear();
                distant.Clear();
                ZDOMan.instance.FindSectorObjects(area.Zone, area.Sectors.Sim, near, distant);
                // Ghost entries are removed from the game's near list before the comparison.
                registry.LabDropGhosts(area.Sectors, near);
                int missing = 0;
                int extra = 0;
                if (current)
                {
                    missing = NotIn(area.Near, near) + NotIn(area.Distant, distant);
                    extra = NotIn(near, area.Near) + NotIn(distant, area.Distant);
                }
                pending.Clear();
                foreach (ZDO zdo in area.Pending)
                {
                    if (zdo != null)
                        pending.Add(zdo);
                }
                // Interiors are deferred only for an area whose centre lies below InteriorHeight.
                // Objects above that height are then not counted as due.
                bool deferInteriors = FarFlags.DeferInteriors && area.Center.y < InteriorHeight;
                int due = Due(near, pending, deferInteriors) + Due(distant, pending, deferInteriors);
                // An area agrees when the registry check passes and, if its listing is current,
                // nothing is missing or extra and, once Ready, nothing is due.
                bool agrees = same && (!current || (missing + extra == 0 && (!area.Ready || due == 0)));
                if (!agrees)
                    differing++;
                sb?.Append(string.Format("\n  portal {0} ({1}): registry {2} ", area.Portal, area.Ready ? "ready" : (area.CoreReady ? "core" : "loading"), same ? "same" : "DIFFERENT")
                    + string.Format("(near -{0} +{1}, distant -{2} +{3}, vanilla ghosts left out {4}); ", nearMinus, nearPlus, distantMinus, distantPlus, ghosts)
                    + "lists " + (current ? string.Format("current, -{0} +{1}", missing, extra) : "behind by what came since") + "; "
                    + string.Format("{0} listed by the game, {1} not created though due, {2} pending, {3} deferred", near.Count + distant.Count, due, area.Pending.Count, area.Deferred));
            }
            return differing;
        }

        /// <summary>
        /// Counts entries of 'of' that are absent from 'inside'; a duplicate in 'of' is counted
        /// each time. NotIn(area.Near, near) therefore counts what the game lists but the area
        /// lacks.
        /// </summary>
        private static int NotIn(List<ZDO> inside, List<ZDO> of)
        {
            HashSet<ZDO> set = new HashSet<ZDO>(inside, ZdoRef.Instance);
            int count = 0;
            foreach (ZDO zdo in of)
            {
                if (!set.Contains(zdo))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts listed objects that are not yet created, not in _bad, not pending, and not
        /// deferred as interiors.
        /// </summary>
        private int Due(List<ZDO> list, HashSet<ZDO> pending, bool deferInteriors)
        {
            int count = 0;
            foreach (ZDO zdo in list)
            {
                if (zdo.Created || _bad.Contains(zdo) || pending.Contains(zdo))
                    continue;
                if (deferInteriors && zdo.GetPosition().y > InteriorHeight)
                    continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Lists area i with AreaDistance() rather than the area's own sector setting. All outputs
        /// stay zero for an index out of range or when the game is not loaded.
        /// </summary>
        internal void LabCensus(int i, out int listed, out int created, out ulong hash)
        {
            listed = 0;
            created = 0;
            hash = 0ul;
            if (ZDOMan.instance == null || ZNet.instance == null || i < 0 || i >= _areas.Count)
                return;
            List<ZDO> near = new List<ZDO>();
            List<ZDO> distant = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(_areas[i].Zone, AreaDistance(), near, distant);
            listed = near.Count + distant.Count;
            foreach (List<ZDO> list in new[] { near, distant })
            {
                foreach (ZDO zdo in list)
                {
                    if (!zdo.Created)
                        continue;
                    created++;
                    // Each created object's id is mixed with fixed multipliers and a shift, and
                    // the results are summed, so the hash does not depend on listing order.
                    unchecked
                    {
                        ulong mixed = (ulong)zdo.m_uid.UserID * 11400714819323198485ul ^ zdo.m_uid.ID * 14029467366897019727ul;
                        mixed ^= mixed >> 31;
                        hash += mixed * 10723151780598845931ul;
                    }
                }
            }
        }

        /// <summary>
        /// Rough memory estimate: 256 base bytes, 4 per Zones slot, 28 per claimed object and 8 per
        /// reference slot of the lists, plus the registry's figure when the area is on it. With 16
        /// zone slots, 10 claimed and 100 list slots: 256 + 64 + 280 + 800 = 1400. i must be a
        /// valid index.
        /// </summary>
        internal long AreaBytes(int i)
        {
            Area area = _areas[i];
            long bytes = 256L + 4L * area.Zones.Capacity + 28L * area.Claimed.Count
                + 8L * (area.Near.Capacity + area.Distant.Capacity + area.Pending.Capacity + area.Lively.Capacity
                        + area.LivelyNext.Capacity + area.ClaimSet.Capacity + (area.Keep?.Capacity ?? 0)
                        + (area.PausedList?.Capacity ?? 0) + (area.FrozenList?.Capacity ?? 0));
            SectorRegistry registry = _shimReg;
            if (registry != null && OnRegistry(area, registry))
                bytes += registry.AreaBytes(area.Sectors);
            return bytes;
        }

        /// <summary>
        /// Per-portal state of one far area, owned by RemoteAreas and keyed in _byPortal by Portal.
        /// </summary>
        private sealed class Area
        {
            public ZDOID Portal;
            public Vector3 Center;
            public Vector2s Zone;
            public float NextPoke;
            /// <summary>
            /// Greater than 0 while a scan is under way; BornLive sets it back to 0 to restart.
            /// </summary>
            public int ScanAt;
            public float WantedAt;
            public float StartedAt;
            public bool Ready;
            public bool CoreReady;
            public bool Draining;
            public List<ZDO> Keep;
            public FarTerrain Terrain;
            public int Created;
            public int Deferred;
            public bool ZoneMade;
            public ActiveArea Active;
            public int ClaimAt;
            public int ZoneReach;
            public bool Gone;
            public bool Stood;
            public int SortedHalf;
            public bool HalfPlus;
            public bool HalfMinus;
            public float MaxReach;
            public float StallSince;
            public bool HoldReleased;
            public float CheckedPlusListed;
            public float CheckedMinusListed;
            public Heightmap[] Maps;
            public bool LiveLink;
            public bool About;
            public bool NearMaps;
            public float SeenAt;
            public bool ZonesFull;
            public bool Edge;
            public Vector2s EdgeZone;
            public float SightAt;
            public int Turn;
            public int TurnAt;
            public List<ParticleSystem> PausedList;
            public List<GameObject> FrozenList;
            public bool Asleep;
            public int WakeAt;
            public int WakePhase;
            /// <summary>
            /// Sector handles from the registry; null or not live means the area is off the
            /// registry.
            /// </summary>
            public AreaSectors Sectors;
            public bool ProxyRelist;
            public readonly List<Vector2s> Zones = new List<Vector2s>();
            /// <summary>
            /// Near and Distant hold the area's current listing. ShimCollect refills them, and they
            /// are emptied on failure.
            /// </summary>
            public readonly List<ZDO> Near = new List<ZDO>();
            public readonly List<ZDO> Distant = new List<ZDO>();
            public readonly List<ZDO> Pending = new List<ZDO>();
            public float ListedAt = -10f;
            /// <summary>
            /// Lively views found so far; LivelyNext collects those for a scan in progress.
            /// </summary>
            public readonly List<ZNetView> Lively = new List<ZNetView>();
            public readonly List<ZNetView> LivelyNext = new List<ZNetView>();
            /// <summary>
            /// A negative value means the area has never been scanned, which makes Join skip it
            /// unless a scan is under way.
            /// </summary>
            public float ScannedAt = -100f;
            public float ArrivedAt = -1f;
            public readonly HashSet<ZDO> Claimed = new HashSet<ZDO>(ZdoRef.Instance);
            public readonly List<ZDO> ClaimSet = new List<ZDO>();
            public readonly PortalFrame Plane = new PortalFrame();
            public int Shown = 1;
            public float SortedAt = -10f;
            public int StallCount = -1;
            public float HalfPlusAt = -1f;
            public float HalfMinusAt = -1f;
            public int CheckedPlus = -1;
            public int CheckedMinus = -1;
            /// <summary>
            /// Registry version of the current Near and Distant listing; -1 means none.
            /// </summary>
            public long ListedVersion = -1L;
        }
    }
}
