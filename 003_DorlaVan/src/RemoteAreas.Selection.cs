using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using DorlaVan.Engine;

using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DorlaVan
{
    internal sealed partial class RemoteAreas
    {
        private const float RelistEvery = 0.5f;
        private const int DrainPerTick = 400;
        private const int DrainCalmPerTick = 2400;
        private const float WakeLead = 45f;
        private const double SleepBudgetMs = 1.0;
        // How late a relist may run. Relisting is the heavy step - the whole sector list - and a
        // frame that relisted several areas is the worst frame there is.
        private const float RelistOverdue = 1.5f;
        // How long an open far area may stand still before the edging pass is allowed to revisit
        // it without the player having stood at a portal.
        private const float LoadedOverdue = 10f;

        // Objects above this height are interiors.
        private const float InteriorHeight = 3000f;
        private float _statNext;
        private double _statMs;
        private int _statFrames;
        private int _statSpawnedZones;
        private int _statCreated;
        private double _worstMs;
        private float _zoneMs, _terrainMs, _relistMs;
        private int _locationProxy;               // true spawns held back, deduplicated by the engine
        private bool _stepped;                    // this frame spent its area-building step
        private int _statHeld;                    // objects this area never loads
        private Area _zoneArea;                   // whose zone a spawn belongs to, for verification
        private double _coreMs, _fillMs;          // what the zone step spent
        private int _areasVersion;                // bumped whenever the list of areas changes
        private ActiveArea _mineActive;           // the player's own active area

        // Portal claims spread over frames. The game claims the whole of a loading area in one go,
        // when it walks the sector list; that walk is too long to run in one frame, so it is cut
        // into pieces and a piece runs when it falls due.
        private const int ClaimCapMp = 200;      // per second
        private const int ClaimChecksPerFrame = 4096;   // cache lookups, before any scan work
        private int _claimArea;                   // how far through the scan has got
        private int _claimLeft;                   // claims allowed this frame

        internal static int LabClaimed;              // portals claimed for nothing, in total
        internal static int LabClaimPending;         // portals waiting for a claim, this frame
        internal static long LabClaimTook;           // scan ticks, this frame only
        // A portal object reaches no further than a side of its own frame's diagonal; 64 covers
        // the widest frame and still names only the portals a player could stand at.
        private const float MaxObjectReach = 64f;
        private static Func<ZoneSystem, int, ZoneSystem.ZoneLocation> s_getLocation;
        private static bool s_getLocationLooked;
        private static int s_proxyHash;           // the game's own name for a location proxy
        internal static float LabHalfReadyAt;
        internal static float LabHalfReadyAtMax;
        internal static int LabHalvesStood;

        // Arriving through a far side of a portal: the player stands inside an area that is not
        // built there yet. The wait never outlasts this; what is still missing spawns where the
        // player stands.
        private const float StallSeconds = 15f;
        private const float JumpDistance = 200f, ArrivalMaxSeconds = 4f;
        private Vector3 _refAt;
        private bool _refKnown;
        private bool _arriving;
        private long _jumpSelectBegan, _jumpSelectTicks;
        internal static int LabArrivals;
        internal static int LabArrivalTimeouts;
        internal static int LabArrivalAtOnce;
        internal static long LabArrivalFrames, LabArrivalZonesHeld, LabArrivalLiveHeld;
        internal static double LabArrivalSeconds, LabArrivalSecondsMax;
        internal static double LabArrivalFrameMs, LabArrivalFrameMsMax;

        // Crossing onto a building half's ground: its far-side partner stands beneath, 8-32 m off, with
        // terrain from neither side. Arriving is judged in a second, so that moving against the portal or
        // straight across its plane does not raise it.
        private const float CrossDistance = 32f, SpareReach = 8f, SpareKeep = 12f, ArriveReach = 32f;
        private bool _crossed;
        private FarTerrain _spare;
        private Vector3 _spareAt;
        internal static long LabCrossings;
        internal static long LabCrossAtOnce;
        internal static int LabSparesBuilt, LabSparesTaken;

        // Objects between where the player is and where every loading has come to: wanted or keeping, or
        // the part of the world someone is standing at never joins the one being arrived at.
        private const float TrackSeconds = 3.0f, TrackHoldMax = 30.0f;
        internal static int LabTracked, LabUntracked, LabTrackHeld;
        internal static float LabTrackLongest;

        private float _sightCheckAt;

        // Turning through a portal, timed: this loop only.
        private double _turnMs;
        private bool _turned;
        internal static long LabTurned;
        internal static double LabTurnMsMax;

        // Sleeping and waking objects that are not mine. A far-side object the player stands
        // near has to sleep and wake in step with the same object on the real side - the pose a
        // stone or a tree is drawn in lives in the Animator, and presence decides which clip
        // plays. Simulation distance on each side is what sets that line.
        private const float SleepCatchUpMax = 2f;
        /// <summary>
        /// Single-bit flags: AllAwake is 5, NowAwake is 3 and AnyAwake is 15, so one byte per
        /// sector holds every state.
        /// </summary>
        private const byte AwakeAll = 1, AwakeDistant = 2, WakingAll = 4, WakingDistant = 8;
        private const byte AllAwake = AwakeAll | WakingAll;
        private const byte AnyAwake = AwakeAll | AwakeDistant | WakingAll | WakingDistant;
        private const byte NowAwake = AwakeAll | AwakeDistant;
        private const int FrozenPart = 1, PausedPart = 2;
        private bool _sectorOn;                 // whether the sector registry is maintained
        private int _sweepAt;                   // how far the server has checked
        private byte[] _awakeLv;
        private Vector2s _awakeZone;
        private SimulationDistance _awakeSim, _awakeArea;
        private bool _awakeSector;
        internal static long LabSyncWakes;
        internal static long LabJoinWoken;
        internal static long LabSpared;
        internal static double LabSyncWakeMsMax;
        private static Type s_animatorType;
        private static Func<Behaviour, bool> s_keepGet;
        private static Action<Behaviour, bool> s_keepSet;
        private static AccessTools.FieldRef<BaseAI, ZSyncAnimation> s_aiAnimator;
        private static int s_sleepingHash;
        private static int s_sleepPoseErrors;
        private static bool s_sleepLooked;

        // Keeping objects that are not mine asleep, around the frame halves that never load.
        private const byte KeepAll = 1, KeepDistant = 2;
        /// <summary>
        /// 512 * 512 is 262144 sectors, so each per-sector verdict array takes 256 KiB.
        /// </summary>
        private const int SectorCount = 512 * 512;
        private const int SliceTicks = 6;
        private const int VerifyEvery = 30;
        private byte[] _keep;                 // this frame's verdict for every sector
        private Vector2s _keepZone;
        private SimulationDistance _keepSim, _keepArea;
        private int _snapAt, _snapStep;       // the sweep: an index into the list while it runs
        private ZNetScene _snapScene;         // what the snapshot was taken from
        private int _verifyTick;
        private int _statSliceRemoved;
        private double _statSliceWorst;
        internal static int LabSliceTicks, LabSliceFull, LabSliceErrors;
        internal static int LabSliceVerifies, LabSliceMissed, LabSliceExtra;
        internal static long LabSliceLooked, LabSliceRemoved;
        internal static double LabSliceMsMax;
        internal static int LabEdgeAreas;        // far areas whose portal is in the player's active area
        // Freezing other players' synced objects around frame halves this side never loads. Ownership
        // here is each client's own Classic distance sphere, so it says nothing about what the server
        // runs: a client at its unload line reshows an object the server may have frozen again already,
        // and the freeze ends in an unfreeze the server never sent.
        private Vector2s _mineZone;
        private SimulationDistance _mineSim;
        private bool _mineKnown;
        private Vector2s _mineFrom;
        private byte[] _mine;                 // this frame's verdict for every sector
        private byte[] _square;               // scratch for the verdict being built
        internal static int LabEdgeTakeIns;
        private const float ForeignCheckEvery = 10.0f;
        private const string LabOwners = "valheim.dorlavan.lab";
        private bool _fast, _fastRebuild;
        private ZNetScene _fastScene;
        private byte _fastMark;
        private int _fastFrame;
        private bool _foreign;                    // some object belongs to no lab at all
        private int _fastVerifyTick;
        private Dictionary<ZDO, int> _verifyCount;
        private int _statFastCalls;
        private int _statFastRemoved;
        private long _statFastWalked;
        private double _statFastMs, _statFastWorst;
        private int _proxyRealize;            // objects walked to be realized, this frame
        private const int ProxyWaitScan = 4096;
        internal static long LabFastCalls, LabFastWalked, LabFastMarked, LabFastRemoved;
        internal static int LabFastWalkedMax;
        internal static int LabFastBuilds, LabFastErrors, LabFastForeign, LabFastTwice, LabFastStale;
        internal static double LabFastMs, LabFastMsMax, LabFastBuildMsMax;
        internal static int LabFastVerifies, LabFastMissed, LabFastExtra, LabFastCountErrors;
        // The dedicated server's sector registry, which it keeps itself: a loading area asks for its
        // objects by name instead of walking every instance for them. A shim, and optional.
        private const float BornDelay = 2.0f;
        private const int BornPerFrame = 600;
        private const int BornMax = 32768;
        private const float ShimLivelyEvery = 120f;
        private SectorRegistry _shimReg;
        private SimulationDistance _shimSim;
        private bool _shimBroken;
        private bool _relistAll;                    // The registry changed shape: the next pass
                                                    // fills every loading area, not just the fresh.
        private int _shimBrokenKey;
        private float _shimErrorAt;
        private int _bornAt, _bornEpoch;
        private bool _bornHooked, _bornOverflow;
        private SectorInstanceIndexModule.InstanceAddedHandler _bornHandler;
        internal static long LabShimCollected;      // what registry reads held
        internal static long LabShimStood;          // those that stood, and skipped the walk
        internal static long LabShimKeptPasses;
        internal static long LabShimKept;
        internal static long LabShimBorn;
        internal static long LabShimJoined;
        internal static long LabShimDropped;
        internal static int LabShimRescans;         // sectors a changed layout had to scan whole
        internal static int LabShimStarts, LabShimStops, LabShimRelistAll, LabShimErrors;

        internal int Count => _areas.Count;
        internal void Counts(out int areas, out int core, out int full, out int objects)
        {
            areas = core = full = objects = 0;
            foreach (Area a in _areas)
            {
                if (!a.Draining) areas++;
                // An area counts toward core when it is CoreReady, or, with side readiness on,
                // when either half stands.
                if (!a.Draining && (a.CoreReady || (FarFlags.SideReady && (a.HalfPlus || a.HalfMinus)))) core++;
                if (!a.Draining && a.Ready) full++;
                // Objects counted are those listed that are neither pending nor deferred.
                if (!a.Draining) objects += a.Near.Count + a.Distant.Count - a.Pending.Count - a.Deferred;
            }
        }

        internal bool IsReady(ZDO farPortal)
        {
            return farPortal != null && _byPortal.TryGetValue(farPortal.m_uid, out Area a) && Stands(a)
                && !a.Draining;
        }
        private static bool Stands(Area a)
        {
            return a.Ready || a.CoreReady || (FarFlags.SideReady && (a.HalfPlus || a.HalfMinus));
        }
        private static bool HalfStands(Area a, int half)
        {
            // Any half that is not negative counts as the plus half, 0 included.
            return half < 0 ? a.HalfMinus : a.HalfPlus;
        }
        private static bool FrontStands(Area a)
        {
            return FarFlags.SideReady ? HalfStands(a, a.Shown) : a.CoreReady;
        }
        private static int ShownOf(PortalLink link)
        {
            Camera cam = Utils.GetMainCamera();
            // With no camera or no frame set, the front half (1) is reported.
            if (cam == null || !link.FrameSet) return 1;
            return ShownFrom(link, EyeOf(link, cam.transform.position));
        }
        // Which end of the camera selects the frame. The player's eye whenever the player's eye
        // is the player: the browse camera is a third-person camera that backs away from the
        // character to about 5 m, far from every portal, and the camera position is then the
        // camera's and the eye's is the player's. Judging by the camera, walking past a portal
        // while looking elsewhere has the viewer "behind it" and raises its far half - a zone
        // apiece, for an object nobody sees yet.
        private static Vector3 EyeOf(PortalLink link, Vector3 cam)
        {
            PortalSystem sys = PortalSystem.Instance;
            Player p = Player.m_localPlayer;
            if (sys == null || !sys.CameraThroughRecently || p == null || p.m_eye == null) return cam;
            Vector3 eye = p.m_eye.position;
            Vector3 c = link.Frame.Center;
            // The point nearer the frame's centre decides: the eye when the third-person camera
            // has backed away, the camera otherwise.
            return (c - eye).sqrMagnitude < (c - cam).sqrMagnitude ? eye : cam;
        }
        private static int ShownFrom(PortalLink link, Vector3 eye)
        {
            PortalFrame f = link.Frame;
            float reach = WindowReach.Render + Mathf.Max(f.HalfSize.x, f.HalfSize.y);
            // Beyond render reach plus the frame's larger half-size, no half is chosen (0), and
            // ShownStands then accepts either half.
            return (f.Center - eye).sqrMagnitude > reach * reach ? 0 : WindowReach.ShownHalf(link, eye);
        }
        private static bool ShownStands(Area a, int shown)
        {
            return shown != 0 ? HalfStands(a, shown) : a.HalfPlus || a.HalfMinus;
        }

        // Whether a portal may go live as having its far side. With the split frame off the older
        // rules stand unchanged. With it on, no read at all happens while the client is already
        // standing in the area the portal claims: that area is loaded and playing, and swapping its
        // pieces out and back in from under its objects broke spawn points, boss rooms, the air above
        // chasms - in both directions, as capturing the far side against a still-loaded area, and
        // tearing the borrowed objects out of a loaded area's zones. Walking away restores the line;
        // and a living load must still beat going live, so a portal whose far zones are not coming is
        // not given up on while its near side is loaded and streaming.
        internal bool CanGoLive(PortalLink link) { return MayShow(link, true); }
        internal bool StaysLive(PortalLink link) { return MayShow(link, false); }
        internal bool Rechecks(ZDO farPortal)
        {
            return farPortal != null && _byPortal.TryGetValue(farPortal.m_uid, out Area a)
                && (a.Draining || a.Stood || !CoreThere(a));
        }
        // Every far zone of the area's core is already loaded. That is what lets an area be
        // accounted for without spawning it: the game's visit finds them changed and adds their
        // objects to their own managers.
        private bool CoreThere(Area a)
        {
            ZoneSystem z = ZoneSystem.instance;
            if (z == null) return false;
            foreach (Vector2s zone in a.Zones)
            {
                if (InCore(a, zone) && !z.IsZoneLoaded(zone)) return false;
            }
            // A core zone that is loaded is not enough on its own: a core object still pending
            // means the game has not accounted for it.
            foreach (ZDO t in a.Pending)
            {
                if (t == null) continue;
                // Only the first non-null pending object is looked at. Under OrderPending's
                // core-first sort, that one lying outside the core means no core object is still
                // waiting.
                return !InCore(a, t.GetSector());
            }
            return true;
        }
        private bool MayShow(PortalLink link, bool goingLive)
        {
            ZDO far = link.PartnerZdo;
            if (far == null || ZNet.instance == null) return false;
            bool near = ZNetScene.InActiveArea(far.GetPosition(), ZNet.instance.GetReferencePosition());
            bool dup = FarFlags.NoDupAreas && FarFlags.DupEdge && near;
            // Standing inside the far portal's active area without edge duplicates, the portal
            // shows at once and no area is consulted.
            if (FarFlags.NoDupAreas && near && !dup) return true;   // standing inside: the real one stands
            if (_byPortal.TryGetValue(far.m_uid, out Area a) && !a.Draining)
            {
                if (FarFlags.SideReady)
                {
                    return ShownStands(a, ShownOf(link)) && (!goingLive || GoLive());
                }
                return (a.Ready || a.CoreReady) && (!goingLive || GoLive());
            }
            // A wanted edge duplicate without an area yet is held back. It shows once its area
            // stands, so the instance is set only once.
            if (dup) return !Wanted(far);   // holds till it stands, so RP_Instance is set once
            return near;
        }
        private bool Wanted(ZDO far)
        {
            for (int i = 0; i < _wanted.Count; i++)
            {
                if (_wanted[i].Item1 == far) return true;
            }
            return false;
        }

        internal bool Has(ZDO farPortal)
        {
            return farPortal != null && _byPortal.TryGetValue(farPortal.m_uid, out Area a) && !a.Draining;
        }

        // The stage of a portal's far area, for the status lines only.
        internal int Stage(ZDO farPortal)
        {
            if (farPortal == null || !_byPortal.TryGetValue(farPortal.m_uid, out Area a) || a.Draining) return 0;
            // Stages are 3 ready, 2 half or core standing, 1 loading, and 0 for no area or
            // draining.
            if (FarFlags.SideReady) return a.Ready ? 3 : (a.HalfPlus || a.HalfMinus ? 2 : 1);
            return a.Ready ? 3 : a.CoreReady ? 2 : 1;
        }

        internal string Describe(ZDO farPortal)
        {
            if (farPortal == null || !_byPortal.TryGetValue(farPortal.m_uid, out Area a)) return "no area";
            return $"{(a.Draining ? "draining" : a.Ready ? "ready" : "loading")}, " +
                $"zones {LoadedZones(a)}/{a.Zones.Count}, objects " +
                $"{a.Near.Count + a.Distant.Count - a.Pending.Count - a.Deferred}/{a.Near.Count + a.Distant.Count}, " +
                $"{Time.time - a.StartedAt:0.0} s" +
                (_shimReg != null && OnRegistry(a, _shimReg) ? ", on the registry" : "") +
                (FarFlags.SideReady
                    ? $", halves: front {(a.HalfPlus ? $"{a.HalfPlusAt:0.0} s" : "not yet")}" +
                      $", behind {(a.HalfMinus ? $"{a.HalfMinusAt:0.0} s" : "not yet")} " +
                      $"(shown {(a.Shown >= 0 ? "front" : "behind")})"
                    : "") +
                (a.Edge ? ", edge area" : "");
        }

        // Runs every frame; _wanted is what this frame's loading order is written from.
        private void Select()
        {
            // Select is called from more than one place. This guard makes the wanted list,
            // draining and crossing counts happen once per frame.
            if (_selectedFrame == Time.frameCount) return;
            _selectedFrame = Time.frameCount;

            // Arrive runs before the list is built, because its answer decides whether a new area
            // may be made at once below. The timestamp is only taken for a jump, to time that
            // frame's selection.
            bool jump = Arrive();
            long jumpStart = jump ? Stopwatch.GetTimestamp() : 0;

            Player player = Player.m_localPlayer;
            _wanted.Clear();
            if (Plugin.Enabled.Value && ZNet.instance != null)
            {
                Vector3 at = player != null ? player.transform.position : ZNet.instance.GetReferencePosition();
                float reach = Plugin.PreloadDistance.Value;
                foreach (PortalLink link in PortalLink.All)
                {
                    ZDO far = link.IsReal ? link.PartnerZdo : null;
                    if (far == null || !far.IsValid()) continue;
                    float distance = Utils.DistanceXZ(at, link.transform.position);
                    // Hysteresis: a portal starts an area inside PreloadDistance, but an area it
                    // already has is only dropped past PreloadDistance + UnloadMargin. With 100
                    // and 20, it starts at 100 m and lets go at 120 m.
                    if (distance > reach + (Has(far) ? Plugin.UnloadMargin.Value : 0f)) continue;
                    // With no duplicate areas, a far portal inside the player's own active area
                    // needs none: the real one stands.
                    if (FarFlags.NoDupAreas && !FarFlags.DupEdge
                        && ZNetScene.InActiveArea(far.GetPosition(), ZNet.instance.GetReferencePosition())) continue;
                    bool seen = false;
                    // Several links can name the same far portal. Only the first link met keeps
                    // its distance, and the far portal is listed once.
                    for (int i = 0; i < _wanted.Count && !seen; i++) seen = _wanted[i].Item1 == far;
                    if (!seen) _wanted.Add(new ValueTuple<ZDO, float>(far, distance));
                }
                _wanted.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                int max = Plugin.MaxFarAreas.Value;
                // A MaxFarAreas of zero or less means no cap. The list is already sorted nearest
                // first, so the cap drops the farthest portals.
                if (max > 0 && _wanted.Count > max) _wanted.RemoveRange(max, _wanted.Count - max);
            }

            float now = Time.time;
            bool cross = _crossed && FarFlags.CrossAtOnce;
            Vector2s zone = ZNet.instance != null ? ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()) : default;
            bool moved = MoveMine(zone);
            foreach (var w in _wanted)
            {
                ZDO far = w.Item1;
                // A portal on the outer edge of the player's own active area stands over a duplicate:
                // the mirror of what it guards, the player's far-side zones are already loaded, so
                // this area is built from those zones and skips every native spawn. Inside, none.
                bool edge = EdgeOf(far);
                if (!_byPortal.TryGetValue(far.m_uid, out Area a))
                {
                    // Paced: a new area is made here only for an arrival; otherwise CreateArea
                    // makes one a frame.
                    if (FarFlags.LoadPacer || _arriving)
                    {
                        // When paced or arriving, a missing area is made here only for a crossing
                        // or a jump. Otherwise it waits for CreateArea, which makes at most one
                        // per frame.
                        if (!(FarFlags.CrossAtOnce ? cross && CrossNearest(far, jump) : jump && AtOnce(far))) continue;
                    }
                    a = MakeArea(far, now, edge);
                }
                else if (a.Draining)
                {
                    // The recount compares what the draining area was keeping with its current
                    // lists, before the lists are taken back into use.
                    if (_fast) FastRecount(a.Keep ?? s_noZdos, a.Distant, a.Near);
                    a.Draining = false;   // re-approached: take it back instead of rebuilding
                    a.StartedAt = now;
                    a.Keep = null;
                    // A negative ListedAt leaves the area overdue for a relist, so the overdue
                    // pass lists it again soon.
                    a.ListedAt = -10f;
                    _areasVersion++;
                    Acquire(a);
                }
                // A change of edge status, or an edge area whose player zone moved, needs the area
                // re-listed against the ground it now stands on.
                if (a.Edge != edge || (edge && a.EdgeZone != zone))
                {
                    // Crossing into the frame within one frame's walk is a triangle's edge alone, the
                    // far side's core: any other ground takes a move of four spans within the frame.
                    if (moved && edge && a.Edge && a.EdgeZone == _mineFrom) EdgeTakeIn(a, now);
                    else Reedge(a, edge);
                }
                a.WantedAt = now;
                // StartDraining sets Terrain to null, so an area taken back from draining needs
                // ground again here.
                if (a.Terrain == null)
                {
                    // Ground still standing from a building half's claim, its portal walked back
                    // to: the build takes it instead of an area being sunk.
                    a.Terrain = TakeSpare(a.Center) ?? new FarTerrain(a.Center);
                }
            }

            int edged = 0;
            foreach (Area a in _areas)
            {
                // An area no longer wanted starts draining only after UnloadDelay has passed since
                // the last frame that wanted it.
                if (!a.Draining && now - a.WantedAt > Plugin.UnloadDelay.Value) StartDraining(a);
                if (!a.Draining && a.Edge) edged++;
            }
            LabEdgeAreas = edged;

            if (cross)
            {
                LabCrossings++;
                // A crossing counts as "at once" only when the nearest wanted far portal already
                // has an area this frame.
                if (_wanted.Count > 0 && Has(_wanted[0].Item1)) LabCrossAtOnce++;
                HandOffArrival();
            }
            if (jump)
            {
                _jumpSelectBegan = jumpStart;
                _jumpSelectTicks = Stopwatch.GetTimestamp() - jumpStart;
            }
        }

        // A far portal inside the player's own active area, when duplicates are built as edge areas.
        private static bool EdgeOf(ZDO far)
        {
            return FarFlags.NoDupAreas && FarFlags.DupEdge && ZNet.instance != null
                && ZNetScene.InActiveArea(far.GetPosition(), ZNet.instance.GetReferencePosition());
        }

        // Switching an area's ground - the edge changed, or the player crossed to another one
        // - re-lists it where it stands.
        private void Reedge(Area a, bool edge)
        {
            bool was = a.Edge;
            a.Edge = edge;
            Relist(a);
            if (was != edge)
                Plugin.Debug($"Remote area for portal {a.Portal}: " +
                             $"{(edge ? "an edge area (its far portal is inside the player's active area)" : "a whole area again")}, " +
                             $"{a.Near.Count} near and {a.Distant.Count} distant objects");
        }

        // Builds everything an area is made of and lists it.
        private Area MakeArea(ZDO far, float now, bool edge = false)
        {
            // The area is keyed by the far portal's id. _byPortal holds at most one area per far
            // portal, and a later MakeArea for the same portal would replace the map entry.
            var a = new Area { Portal = far.m_uid, StartedAt = now, Edge = edge };
            a.Center = far.GetPosition();
            a.Zone = ZoneSystem.GetZone(a.Center);
            a.Plane.Center = a.Center;
            // Only the portal's yaw is kept, so the plane stays upright whatever tilt the far
            // portal has.
            a.Plane.Rotation = Quaternion.Euler(0, far.GetRotation().eulerAngles.y, 0);
            if (FarFlags.SideReady) SeeLinks(a);
            Stopwatch t = Stopwatch.StartNew();
            ListZones(a);
            _areas.Add(a);
            _byPortal[a.Portal] = a;
            _areasVersion++;
            // Acquire runs before Relist because Relist's registry lookup goes through the area's
            // registered sectors.
            Acquire(a);
            Relist(a);
            NoteSlow("new area", t.Elapsed.TotalMilliseconds);
            Plugin.Debug($"Remote area for portal {far.m_uid} at {a.Center:F0}: {a.Zones.Count} zones, " +
                         $"{a.Near.Count} near and {a.Distant.Count} distant objects");
            return a;
        }

        // The wanted order's first area that has none yet and may be created in this frame.
        private void CreateArea(float now)
        {
            // A frame that already built ground for an arrival spends its step on it and creates
            // nothing more.
            if (_atOnceFrame == Time.frameCount) { _stepped = true; return; }   // the frame's ground is taken
            foreach (var w in _wanted)
            {
                ZDO far = w.Item1;
                if (!_byPortal.ContainsKey(far.m_uid))
                {
                    Area a = MakeArea(far, now, EdgeOf(far));
                    a.WantedAt = now;
                    a.Terrain = TakeSpare(a.Center) ?? new FarTerrain(a.Center);
                    _stepped = true;
                    return;
                }
            }
        }

        // Start unloading one, list what it keeps, release the rest.
        private void StartDraining(Area a)
        {
            // Every readiness mark is cleared first, so IsReady, MayShow and the stage all report
            // nothing from the moment draining begins.
            a.Draining = true;
            a.Ready = a.CoreReady = false;
            a.HalfPlus = a.HalfMinus = false;
            a.HalfPlusAt = a.HalfMinusAt = -1f;
            a.CheckedPlus = a.CheckedMinus = -1;
            a.SortedHalf = 0;
            a.NearMaps = false;
            _areasVersion++;
            if (!FarFlags.DrainCalm) Wake(a);
            // The keep list is sized and filled before sectors are released, while Near and
            // Distant still hold the last listing.
            a.Keep = new List<ZDO>(a.Near.Count + a.Distant.Count);
            a.Keep.AddRange(a.Distant);
            a.Keep.AddRange(a.Near);
            // What the game accounted for must be kept too: destroying those objects would cost
            // every client what their accounting spared them.
            if (!FarFlags.ClaimLikeGame)
            {
                foreach (ZDO c in a.Claimed) _release.Add(c);
                a.Claimed.Clear();
            }
            // Ground that FarTerrain reports as orphaned is not destroyed here.
            if (!FarTerrain.Orphan(a.Terrain)) a.Terrain?.Destroy();
            a.Terrain = null;
            ReleaseSectors(a);
            Plugin.Debug($"Remote area for portal {a.Portal} released, unloading {a.Keep.Count} objects");
        }

        // The far area's seat: FarAreaZones when set, else the client's own distance.
        internal static SimulationDistance AreaDistance()
        {
            SimulationDistance clients = ZNet.instance.GetSyncedSimulationDistance();
            int near = Plugin.FarAreaZones.Value;
            // The client's own distance is used when full zones are forced, when FarAreaZones is
            // zero or less, when it is not below the client's near distance, or when the distance
            // is Classic. Otherwise only the near part is trimmed: a client total of 6 with
            // FarAreaZones 2 gives (2, 4, false).
            if (FarFlags.FullAreaZones || near <= 0 || near >= clients.NearSimulationDistance || clients.IsClassic)
                return clients;
            return new SimulationDistance(near, clients.TotalSimulationDistance - near, false);
        }

        /// <summary>The horizontal reach (m) of an area's simulation: the zones the game keeps loaded around a point.</summary>
        internal static float AreaRadius()
        {
            SimulationDistance d = AreaDistance();
            int n = Mathf.Max(d.TotalSimulationDistance, 1);
            // Classic areas are square: two zones of reach gives 3 * 64 * 1.41422, about 271.5 m.
            // The other shape is (n + 0.8) * 64 + 90.51008, so two zones give about 269.7 m. Both
            // floor n at 1 so that a zero distance still yields a reach.
            return d.IsClassic ? (n + 1) * 64f * 1.41422f : (n + 0.8f) * 64f + 90.51008f;
        }

        // The zones an area covers, nearest first: one shape for lists, zones and the maps.
        private void ListZones(Area a)
        {
            SimulationDistance d = AreaDistance();
            int reach = d.NearSimulationDistance;
            a.ZoneReach = reach;
            a.ZonesFull = FarFlags.FullAreaZones;
            ZoneSystem zs = ZoneSystem.instance;
            for (int y = a.Zone.y - reach; y <= a.Zone.y + reach; y++)
            {
                for (int x = a.Zone.x - reach; x <= a.Zone.x + reach; x++)
                {
                    var z = new Vector2s(x, y);
                    // Classic takes the whole square of zones. Any other shape keeps only those
                    // that ZonesWithinRadius accepts, a rounded footprint.
                    if (d.IsClassic || zs.ZonesWithinRadius(a.Zone, z, reach, false)) a.Zones.Add(z);
                }
            }
            Vector3 centerZone = ZoneSystem.GetZonePos(a.Zone);
            // Nearest zones come first. Zones at equal distance can come in any order, since
            // List.Sort is not stable.
            a.Zones.Sort((p, q) =>
            {
                Vector3 dp = ZoneSystem.GetZonePos(p) - centerZone, dq = ZoneSystem.GetZonePos(q) - centerZone;
                return dp.sqrMagnitude.CompareTo(dq.sqrMagnitude);
            });
        }
        private static bool InCore(Area a, Vector2s zone)
        {
            // The core is the 3x3 block of zones centred on the far portal's zone.
            return Math.Abs(zone.x - a.Zone.x) <= 1 && Math.Abs(zone.y - a.Zone.y) <= 1;
        }

        // Turn a portal into the far area's persistent objects, sorted by what a player notices
        // first.
        private void Relist(Area a)
        {
            a.ListedAt = Time.time;
            if (FarFlags.FullAreaZones || a.ZonesFull)
            {
                // With full-size zones the footprint follows the live simulation distance. When
                // that reach changed, zones and maps are rebuilt and the half sort starts over.
                if (a.ZoneReach != AreaDistance().NearSimulationDistance)
                {
                    a.Zones.Clear();
                    a.Maps = null;
                    ListZones(a);
                    a.SortedHalf = 0;
                    _areasVersion++;
                }
            }
            // The sector registry's list of the area, when there is one; the game's own sector
            // search otherwise.
            SectorRegistry reg = ShimOf(a);
            long version = reg != null ? ShimVersion(reg, a) : -1;
            // The listing stands when the registry's version for this area is unchanged since the
            // last listing. Near and Distant are kept as they are, while pending and claims below
            // are still redone.
            bool stood = reg != null && version >= 0 && version == a.ListedVersion;
            if (stood) LabShimStood++;
            else
            {
                bool diff = _fast && !a.Draining;
                bool keep = _fastRebuild;
                if (diff)
                {
                    // The old lists are copied so FastRecount can work on the difference.
                    // _fastRebuild is forced on for the collection and restored afterwards.
                    CopyLists(a.Near, a.Distant, _fastOld);
                    _fastRebuild = true;
                }
                a.Near.Clear();
                a.Distant.Clear();
                if (reg == null || !ShimCollect(reg, a))
                {
                    ZDOMan.instance.FindSectorObjects(a.Zone, AreaDistance(), a.Near, a.Distant);
                    // A version of -1 can never match a registry version, so the next relist
                    // collects again.
                    version = -1;
                }
                if (a.Edge)
                {
                    LeaveOutMine(a);
                    // Edge areas have the player's own objects cut out of their lists, which the
                    // registry's version does not track.
                    version = -1;
                }
                a.ListedVersion = version;
                if (diff)
                {
                    _fastRebuild = keep;
                    FastRecount(_fastOld, a.Near, a.Distant);
                }
            }
            a.Pending.Clear();
            a.Deferred = 0;
            Vector3 player = ZNet.instance.GetReferencePosition();
            long me = ZDOMan.GetSessionID();
            if (FarFlags.ClaimLikeGame) ClaimListed(a, me);
            else Claim(a, me);
            AddPending(a, a.Near, player, me);
            AddPending(a, a.Distant, player, me);
            OrderPending(a);
        }

        // The area's spawn order: the far portal's own core zones first, then by object type,
        // then nearest first.
        private void OrderPending(Area a)
        {
            if (FarFlags.SideReady) { OrderForHalf(a); return; }
            a.SortedHalf = 0;
            Vector3 from = a.Center;
            foreach (ZDO t in a.Pending)
                t.m_tempSortValue = Utils.DistanceSqr(from, t.GetPosition()) + (InCore(a, t.GetSector()) ? 0f : 1e12f);
            a.Pending.Sort(delegate (ZDO x, ZDO y)
            {
                bool far1 = x.m_tempSortValue >= 1e12f, far2 = y.m_tempSortValue >= 1e12f;
                if (far1 != far2) return far1 ? 1 : -1;   // the far area's own zones come first
                // Higher Type values sort first within the same core/outside group, and nearer
                // objects only break ties within a type.
                if (x.Type != y.Type) return y.Type.CompareTo(x.Type);
                return x.m_tempSortValue.CompareTo(y.m_tempSortValue);
            });
        }

        private void AddPending(Area a, List<ZDO> list, Vector3 player, long me)
        {
            // Interiors are deferred only for an area whose own portal is below InteriorHeight. An
            // area whose portal is up among the interiors spawns them like anything else.
            bool defer = FarFlags.DeferInteriors && a.Center.y < InteriorHeight;
            bool proxy = FarProxies.Proxying;
            foreach (ZDO z in list)
            {
                if (!z.Created && !_bad.Contains(z))
                {
                    // A held proxy is no work for the loading to do.
                    if (proxy && FarProxies.StateOf(z) == ProxyState.Proxy) { }
                    else if (defer && z.GetPosition().y > InteriorHeight) a.Deferred++;
                    else
                    {
                        a.Pending.Add(z);
                        if (FarFlags.SideReady)
                        {
                            float reach = ReachOf(z);
                            if (reach > a.MaxReach) a.MaxReach = reach;
                        }
                    }
                }
                // Persistent objects we own that no area claims, lying outside the player's own
                // active area and held by no other loading, are queued to be handed back.
                if (z.Persistent && z.GetOwner() == me && !a.Claimed.Contains(z)
                    && !ZNetScene.InActiveArea(z.GetPosition(), player)
                    && !IsClaimed(z))
                    _release.Add(z);
            }
        }

        private void Claim(Area a, long me)
        {
            // Nothing is claimed for an area that does not yet stand or is draining. Its earlier
            // claims stay as they are.
            if (!Stands(a) || a.Draining) return;
            if (!Plugin.LiveFarSide.Value)
            {
                foreach (ZDO c in a.Claimed) _release.Add(c);
                a.Claimed.Clear();
                return;
            }
            // Persistent objects only, capped: the rest stay with their server, exactly as before.
            int claimed = 0;
            foreach (ZDO n in a.Near)
            {
                if (!n.Persistent) continue;
                if (n.GetOwner() == me) { a.Claimed.Add(n); _release.Remove(n); }
                else if (!n.HasOwner() && claimed < 500) { n.SetOwner(me); a.Claimed.Add(n); claimed++; }
            }
        }

        // Whether some loading still has the object.
        private bool IsClaimed(ZDO z)
        {
            // Draining areas count too under the game-like rule, so an object stays claimed until
            // its last loading has let go.
            if (FarFlags.ClaimLikeGame) return Plugin.LiveFarSide.Value && InAnyActiveArea(z.GetPosition(), true);
            foreach (Area a in _areas)
                if (!a.Draining && a.Claimed.Contains(z)) return true;
            return false;
        }

        // Hands back up to 300 released objects a call, within the frame's budget.
        private void ReleaseSome(double budget)
        {
            if (_release.Count == 0) return;
            Vector3 player = ZNet.instance.GetReferencePosition();
            long me = ZDOMan.GetSessionID();
            bool gameLike = FarFlags.ClaimLikeGame;
            _releasing.Clear();
            foreach (ZDO z in _release)
            {
                _releasing.Add(z);
                // At most 300 are copied aside first, so that _release is never changed while it
                // is being enumerated.
                if (_releasing.Count >= 300) break;
            }
            foreach (ZDO z in _releasing)
            {
                _release.Remove(z);
                // Each condition is checked again at release time, since ownership or position may
                // have changed since the object was queued.
                if (z.IsValid() && z.GetOwner() == me && !ZNetScene.InActiveArea(z.GetPosition(), player)
                    && (!gameLike || !IsClaimed(z)))
                    z.SetOwner(0);
                // The budget is checked after each object, so a call always hands back at least
                // one even when already over budget.
                if (_clock.Elapsed.TotalMilliseconds >= budget) break;
            }
        }

        internal bool InFarActiveArea(Vector3 at)
        {
            return ZNet.instance != null && ZoneSystem.instance != null && InAnyActiveArea(at, false);
        }
        internal bool HasFarActiveArea
        {
            get { foreach (Area a in _areas) if (!a.Draining) return true; return false; }
        }

        // Every loading's active area may cover the spot at once (two portals can be loading
        // together); the game treats an object as ours only if its loading has one there too.
        private bool InAnyActiveArea(Vector3 at, bool draining)
        {
            if (_areas.Count == 0) return false;
            EnsureActive();
            foreach (Area a in _areas)
                if (draining || !a.Draining)
                    if (Claims(a, at)) return true;
            return false;
        }

        // Every loading's active area, recomputed only once a frame and when the list of
        // loadings changes shape.
        private void EnsureActive()
        {
            int frame = Time.frameCount;
            // The cache is valid for one frame and one version of the area list. A new area or a
            // drain bumps _areasVersion and forces a recompute within the same frame.
            if (frame == _activeFrame && _activeVersion == _areasVersion) return;
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            // Missing systems leave the frame and version unrecorded, so the next call tries
            // again.
            if (net == null || zs == null) return;
            _activeFrame = frame;
            _activeVersion = _areasVersion;
            SimulationDistance d = net.GetSyncedSimulationDistance();
            float size = zs.m_zoneSize;
            foreach (Area a in _areas) a.Active = ActiveArea.Of(a.Zone, d, size);
            _mineActive = ActiveArea.Of(ZoneSystem.GetZone(net.GetReferencePosition()), d, size);
        }
    }
}
