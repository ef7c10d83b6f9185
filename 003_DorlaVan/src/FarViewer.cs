/*
 * Extends the game's proximity and active-area tests to positions seen through linked portals.
 * Update runs once per scan and rebuilds, in order, the standing awake cores, their active areas,
 * the viewer positions, the wear sectors, the near-zone hook, the spawn places and the tracked far
 * smoke. All of this static state is then read by the Harmony patches below. Transpilers reroute
 * calls inside game methods (distance, player-in-range, outside-active-area, wetness, snow,
 * environment, smoke budget) to replacements here, which fall back to the game's answer when the
 * feature is off. Prefix and finalizer pairs around spawning move the player and the active event
 * for one pass and restore them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan;

/// <summary>
/// Distances and player-presence tests the game makes are also measured
/// from the viewers standing at the far side of linked portals. Active-area
/// tests accept the awake far areas, so wear, settling, weather and spawning
/// keep running there while they are watched.
/// </summary>
[HarmonyPatch]
internal static class FarViewer
{
    /// <summary>
    /// Compared squared in Nearest; a nearest viewer closer than this only raises the gate-hit
    /// counter and changes no result.
    /// </summary>
    private const float GateReach = 64f;

    /// Viewer positions: the renderer's own spots plus far cameras about
    /// to be shown.
    private static readonly List<Vector3> s_views = new List<Vector3>();
    /// <summary>
    /// Awake cores: far portal position, its zone, a radius handed to the near-zone hook, and
    /// whether it is watched. CollectAwakeCores fills this and Standing then compacts it in place.
    /// </summary>
    private static readonly List<(Vector3 Portal, Vector2s Zone, int Radius, bool Watched)> s_cores = new List<(Vector3, Vector2s, int, bool)>();

    /// The game's active area around each core, and whether it is watched.
    private static readonly List<ActiveArea> s_active = new List<ActiveArea>();
    /// <summary>
    /// Parallel to s_active: index i of both belongs to s_cores[i], because Actives appends them
    /// together.
    /// </summary>
    private static readonly List<bool> s_watched = new List<bool>();
    /// <summary>
    /// True only when the viewer flag and the plugin switch are both on; every replacement returns
    /// the game's own answer while this is false.
    /// </summary>
    private static bool s_on;
    /// <summary>
    /// Counters only written in this class. They rise when a test passed through a far viewer or an
    /// awake far area rather than through the player.
    /// </summary>
    internal static long LabViewerGateHits;
    internal static long LabFarSpawns;
    internal static long LabActiveAreaHits;
    internal static int LabViews;
    internal static int LabAwakeCores;
    internal static int LabWearSectors;
    internal static int LabSpawnPlaces;

    /// <summary>Once per scan: the awake cores that stand, their active
    /// areas, the viewer positions, the wear sectors, the near hook, the
    /// spawn places and the far smoke puffs.</summary>
    internal static void Update(RemoteAreas areas)
    {
        bool enabled = Plugin.Enabled.Value;
        // Cores are gathered when either the viewer or the slow-near hook needs them. With only
        // nearWaits on, s_on stays false, so Actives, Views, Sectors and Places produce nothing
        // and the cores feed FillNear alone.
        bool on = FarFlags.Viewer && enabled;
        s_on = on;
        s_spawning = on && FarFlags.Spawning;
        bool nearWaits = FarFlags.SlowVisibleNear && enabled;
        if (on || nearWaits)
        {
            areas.CollectAwakeCores(s_cores);
            Standing(areas);
        }
        else s_cores.Clear();
        LabAwakeCores = s_cores.Count;
        // Order matters: Actives must follow the core list, Places needs this scan's s_active and
        // s_watched, and Puffs drops far smoke once s_on has gone false.
        Actives();
        Views();
        Sectors();
        HookNear(nearWaits);
        Places();
        Puffs();
    }

    internal static void Clear()
    {
        s_on = s_spawning = false;
        s_views.Clear();
        s_cores.Clear();
        s_active.Clear();
        s_watched.Clear();
        s_places.Clear();
        s_farOrder.Clear();
        FarPuffs.Clear();
        s_smokeByView = false;
        s_smokeLast = null;
        // Sectors runs with s_on already false, so every registered wear sector is removed;
        // HookNear(false) detaches the near-zone callback.
        Sectors();
        HookNear(false);
        LabSpawnPlaces = LabAwakeCores = LabViews = 0;
    }

    /// <summary>Keeps only the cores the remote areas report as standing.</summary>
    private static void Standing(RemoteAreas areas)
    {
        // Stable in-place compaction: kept cores slide down to index n and the tail is cut, so
        // order is kept without a new list. Example: cores A, B, C with only B not standing leave
        // A, C.
        int n = 0;
        for (var i = 0; i < s_cores.Count; i++)
        {
            var c = s_cores[i];
            if (areas.CoreStands(c.Portal)) s_cores[n++] = c;
        }
        s_cores.RemoveRange(n, s_cores.Count - n);
    }

    private static void Actives()
    {
        s_active.Clear();
        s_watched.Clear();
        var zn = ZNet.instance;
        var zs = ZoneSystem.instance;
        // Nothing is built while off, with no cores, or before the network and zone systems exist;
        // Places then sees a count mismatch or no areas.
        if (!s_on || s_cores.Count == 0 || zn == null || zs == null) return;
        var sim = zn.GetSyncedSimulationDistance();
        var size = zs.m_zoneSize;
        foreach (var c in s_cores)
        {
            s_active.Add(ActiveArea.Of(c.Zone, sim, size));
            s_watched.Add(c.Watched);
        }
    }

    private static void Views()
    {
        s_views.Clear();
        var ps = PortalSystem.Instance;
        var r = ps != null ? ps.Renderer : null;
        if (!s_on || r == null) { LabViews = 0; return; }
        // The renderer's spots are copied first so the list can take far camera positions below.
        var spots = r.ViewPositions;
        for (var v = 0; v < spots.Count; v++) s_views.Add(spots[v]);
        var cam = Utils.GetMainCamera();
        if (cam != null)
        {
            var spot = cam.transform.position;
            var frame = Time.frameCount;
            var all = PortalLink.All;
            for (var i = 0; i < all.Count; i++)
            {
                var link = all[i];
                var partner = link.Partner;
                if (partner == null || !partner.FrameSet) continue;
                // Rendered or shown this or the previous frame: the
                // renderer's own spot answers then.
                var win = link.Window;
                if (win != null && (win.RenderedAtFrame >= frame - 1 || win.ShownAtFrame >= frame - 1)) continue;
                // About to show: the far camera stands at the partner's side.
                if (!WindowReach.AboutToShow(link)) continue;
                // The pair transform maps a point relative to this link's frame onto the same
                // relative point at the partner's frame; applied to the main camera it gives where
                // the far camera will stand.
                var back = PortalMath.Pair(link.Frame, partner.Frame);
                s_views.Add(back.MultiplyPoint3x4(spot));
            }
        }
        LabViews = s_views.Count;
    }

    /// <summary>3x3 sectors around every awake core.</summary>
    private static readonly Dictionary<int, Vector2s> s_registered = new Dictionary<int, Vector2s>();
    /// <summary>
    /// Sectors wanted this scan, keyed by Key, so the overlapping 3x3 blocks of neighbouring cores
    /// count each zone once.
    /// </summary>
    private static readonly Dictionary<int, Vector2s> s_want = new Dictionary<int, Vector2s>();
    /// <summary>
    /// Keys are gathered first because s_registered can't be changed while it is enumerated.
    /// </summary>
    private static readonly List<int> s_unwanted = new List<int>();

    private static void Sectors()
    {
        // Only the difference between wanted and registered sectors is removed from or added to
        // WearNTearActive, so a sector that stays wanted isn't re-registered every scan. Example:
        // a core in zone (5,5) wants zones (4..6, 4..6), nine in all.
        s_want.Clear();
        if (s_on)
        {
            foreach (var c in s_cores)
                for (var dz = -1; dz <= 1; dz++)
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var z = new Vector2s(c.Zone.x + dx, c.Zone.y + dz);
                        s_want[Key(z)] = z;
                    }
        }
        s_unwanted.Clear();
        foreach (var kv in s_registered)
            if (!s_want.ContainsKey(kv.Key)) s_unwanted.Add(kv.Key);
        foreach (var k in s_unwanted)
        {
            WearNTearActive.RemoveSector(s_registered[k]);
            s_registered.Remove(k);
        }
        foreach (var kv in s_want)
            if (!s_registered.ContainsKey(kv.Key))
            {
                WearNTearActive.AddSector(kv.Value);
                s_registered.Add(kv.Key, kv.Value);
            }
        LabWearSectors = s_registered.Count;
    }

    /// <summary>
    /// Packs x into the high bits and the low 16 bits of y as unsigned, so a negative y can't spill
    /// into the bits that hold x. Example: (2, -1) gives 0x0002FFFF.
    /// </summary>
    private static int Key(Vector2s z) => (z.x << 16) | (ushort)z.y;

    /// <summary>
    /// Remembers what HookNear last set, so the budget module's fields are written only on a
    /// change.
    /// </summary>
    private static bool s_nearHooked;
    /// <summary>
    /// One cached delegate, so every hook sets the same instance instead of a new one per call.
    /// </summary>
    private static readonly Action<List<SlowUpdaterBudgetModule.NearCore>> s_fillNear = FillNear;

    private static void HookNear(bool on)
    {
        if (on == s_nearHooked) return;
        s_nearHooked = on;
        // The extra-zone callback and the latch are always set and cleared together.
        SlowUpdaterBudgetModule.ExtraNearZones = on ? s_fillNear : null;
        SlowUpdaterBudgetModule.KeepNearLatch = on;
    }

    private static void FillNear(List<SlowUpdaterBudgetModule.NearCore> into)
    {
        // s_cores is read when the budget module calls, so it reflects the most recent Update.
        foreach (var c in s_cores)
            into.Add(new SlowUpdaterBudgetModule.NearCore { Zone = c.Zone, Radius = c.Radius });
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    private static IEnumerable<CodeInstruction> SmokeGate(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        // Only the first Vector3.Distance in Spawn is rerouted (count 1). Every smoke-total and
        // fade-oldest call is rerouted, so a spawn decided by a far viewer is counted and faded
        // among the far puffs only.
        var c = Route(code, original, s_distance, nameof(SmokeFromViewer), 1);
        c = Route(c, original, s_totalSmoke, nameof(SmokeTotal));
        return Route(c, original, s_fadeOldest, nameof(SmokeFadeOldest));
    }

    private const float SmokeReach = 64f;
    /// <summary>
    /// Set by SmokeFromViewer when the spawn distance passed only through a far viewer; read by
    /// SmokeTotal and SmokeFadeOldest during the same Spawn and cleared by SmokeSpawned.
    /// </summary>
    private static bool s_smokeByView;
    /// <summary>
    /// The newest puff before the spawn, so SmokeSpawned can tell whether a new one was appended.
    /// </summary>
    private static Smoke s_smokeLast;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    private static void SmokeSpawned()
    {
        if (!s_smokeByView) return;
        s_smokeByView = false;
        // As a finalizer this runs even if Spawn threw, so the flag can't outlive the call. The
        // last list entry is taken as the new puff only if it differs from the one noted before;
        // FarPuffs.Add returning false keeps a duplicate out of s_farOrder.
        var all = s_smokeList();
        var newest = all != null && all.Count > 0 ? all[all.Count - 1] : null;
        if (newest != null && !ReferenceEquals(newest, s_smokeLast) && FarPuffs.Add(newest))
            s_farOrder.Add(newest);
        s_smokeLast = null;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(ArmorStand), "Update")]
    private static IEnumerable<CodeInstruction> ClothGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_distance, nameof(FromViewer), 1);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CharacterAnimEvent), "UpdateFootIK")]
    private static IEnumerable<CodeInstruction> FootIKGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_distance, nameof(ToViewer), 1);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(FootStep), "UpdateFootstep")]
    private static IEnumerable<CodeInstruction> FootstepGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_distance, nameof(ToViewer), 1);

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static IEnumerable<CodeInstruction> TargetGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_inRange, nameof(AiPlayerInRange));

    /// <summary>
    /// Same parameters as Vector3.Distance, so the rerouted call takes the stack unchanged;
    /// FromViewer measures at the second operand, ToViewer at the first.
    /// </summary>
    private static float FromViewer(Vector3 viewer, Vector3 at) => Nearest(at, Vector3.Distance(viewer, at));
    private static float ToViewer(Vector3 at, Vector3 viewer) => Nearest(at, Vector3.Distance(at, viewer));

    private static float SmokeFromViewer(Vector3 viewer, Vector3 at)
    {
        var d = Vector3.Distance(viewer, at);
        s_smokeByView = false;
        // The player's own distance wins when already within reach or when off.
        if (d <= SmokeReach || !s_on) return d;
        // Otherwise the nearest viewer distance is used, and if it is within reach the spawn is
        // marked far and the current newest puff noted. Example: player 90 away, a viewer 20 away,
        // so 20 is returned and s_smokeByView set.
        var n = Nearest(at, d);
        if (n <= SmokeReach)
        {
            s_smokeByView = true;
            var all = s_smokeList();
            s_smokeLast = all != null && all.Count > 0 ? all[all.Count - 1] : null;
        }
        return n;
    }

    private static int SmokeTotal()
    {
        var t = Smoke.GetTotalSmoke();
        // With no far puffs tracked, a far spawn sees an empty budget and a player spawn sees the
        // game's total.
        if (s_farOrder.Count == 0) return s_smokeByView ? 0 : t;
        var mine = 0;
        for (int i = 0; i < s_farOrder.Count; i++)
        {
            var s = s_farOrder[i];
            if (s != null && s_smokeAdded(s)) mine++;
        }
        // A far spawn counts the far puffs still added; a player spawn gets the total less those.
        // Example: total 40 with 6 far puffs added gives the player side 34.
        return s_smokeByView ? mine : t - mine;
    }

    private static void SmokeFadeOldest()
    {
        // A far spawn fades the oldest far puff still added; if none is, nothing fades.
        if (s_smokeByView)
        {
            for (int i = 0; i < s_farOrder.Count; i++)
            {
                var s = s_farOrder[i];
                if (s != null && s_smokeAdded(s)) { s.StartFadeOut(); return; }
            }
            return;
        }
        // A player spawn uses the game's own fade when no far puffs exist; otherwise it fades the
        // first puff in the game's list that isn't far, so a far puff isn't used up by the
        // player's budget here.
        var all = s_farOrder.Count > 0 ? s_smokeList() : null;
        if (all == null) { Smoke.FadeOldest(); return; }
        for (int i = 0; i < all.Count; i++)
            if (all[i] != null && !FarPuffs.Contains(all[i])) { all[i].StartFadeOut(); return; }
    }

    private static void Puffs()
    {
        if (s_farOrder.Count == 0) return;
        // Turning off drops all far-smoke tracking at once.
        if (!s_on)
        {
            s_farOrder.Clear();
            FarPuffs.Clear();
            return;
        }
        var n = 0;
        for (int i = 0; i < s_farOrder.Count; i++)
        {
            var s = s_farOrder[i];
            // Unity's == reports a destroyed puff as null; the set still holds that reference, so
            // it is removed there too, and the list is compacted in place as in Standing.
            if (s == null) { FarPuffs.Remove(s); continue; }
            s_farOrder[n++] = s;
        }
        s_farOrder.RemoveRange(n, s_farOrder.Count - n);
    }

    private static float Nearest(Vector3 at, float d)
    {
        int n = s_views.Count;
        if (!s_on || n == 0) return d;
        // Squared distances are compared so only the winner needs a root. A viewer must be
        // strictly nearer than d, otherwise d is returned. Example: d = 100 and a viewer 30 away
        // give best 900, returning 30 and counting a gate hit since 900 < 4096.
        var best = d * d;
        var hit = false;
        for (var i = 0; i < n; i++)
        {
            var sq = (s_views[i] - at).sqrMagnitude;
            if (sq < best) { best = sq; hit = true; }
        }
        if (!hit) return d;
        if (best < GateReach * GateReach) LabViewerGateHits++;
        return Mathf.Sqrt(best);
    }

    private static bool AiPlayerInRange(Vector3 point, float range)
    {
        // The player's test is asked first; a viewer within range can only add a true, never
        // remove one.
        if (Player.IsPlayerInRange(point, range)) return true;
        if (!s_on || !ViewWithin(point, range)) return false;
        LabViewerGateHits++;
        return true;
    }

    private static bool ViewWithin(Vector3 point, float range)
    {
        // Strict comparison on squares: a viewer exactly at range doesn't count.
        var r = range * range;
        for (var i = 0; i < s_views.Count; i++)
            if ((s_views[i] - point).sqrMagnitude < r) return true;
        return false;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static IEnumerable<CodeInstruction> WearGate(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        // The plain reroute keeps the scene instance and point on the stack, while the wet and
        // snow reroutes also pass the piece through RouteWithThis.
        var c = Route(code, original, s_outsideHere, nameof(WearOutside));
        c = RouteWithThis(c, original, s_isWet, nameof(WearIsWet));
        return RouteWithThis(c, original, s_snowBuildup, nameof(WearSnow));
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(WearNTear), "UpdateCover")]
    private static IEnumerable<CodeInstruction> CoverGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => RouteWithThis(code, original, s_isWet, nameof(WearIsWet));

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
    private static IEnumerable<CodeInstruction> SettleGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_outsideOf, nameof(StaticOutside));

    private static bool InAwakeActiveArea(Vector3 point)
    {
        // Any awake core's area, watched or not; used by the wear and settling tests.
        for (var i = 0; i < s_active.Count; i++)
            if (s_active[i].Holds(point)) return true;
        return false;
    }

    private static bool InWatchedActiveArea(Vector3 point)
    {
        // Only watched cores; used by the spawning tests so unwatched far sides don't spawn.
        for (var i = 0; i < s_active.Count; i++)
            if (s_watched[i] && s_active[i].Holds(point)) return true;
        return false;
    }

    private static bool WearOutside(ZNetScene scene, Vector3 point)
    {
        bool outside = scene.OutsideActiveArea(point);
        // Only ever turns a true into false: a point outside the player's area but inside an awake
        // far area is treated as active.
        if (!outside || !s_on || !InAwakeActiveArea(point)) return outside;
        LabActiveAreaHits++;
        return false;
    }

    private static bool StaticOutside(Vector3 point, Vector2s zone)
    {
        // Same rule as WearOutside for the static overload that takes the reference zone.
        bool outside = ZNetScene.OutsideActiveArea(point, zone);
        if (!outside || !s_on || !InAwakeActiveArea(point)) return outside;
        LabActiveAreaHits++;
        return false;
    }

    /// <summary>
    /// EnvMan.IsWet asked with the piece's position set through FarWet, so
    /// a piece on an awake far side gets the wetness of its own spot.
    /// </summary>
    private static bool WearIsWet(WearNTear w)
    {
        if (!s_on) return EnvMan.IsWet();
        FarWet.Enter(w.transform.position);
        // Exit runs in finally so it always pairs with Enter, even if IsWet throws.
        try { return EnvMan.IsWet(); }
        finally { FarWet.Exit(); }
    }

    /// <summary>
    /// Snow buildup for a piece outside the player's active area comes from
    /// the local weather of the far portal whose area holds it, when the
    /// far-weather switch is on; otherwise the game's value.
    /// </summary>
    private static float WearSnow(EnvMan em, WearNTear w)
    {
        if (!s_on || !FarFlags.LocalWeatherSim || Plugin.FarWeather == null || !Plugin.FarWeather.Value)
            return em.GetSnowBuildup();
        var portal = PortalSystem.Instance;
        var zn = ZNet.instance;
        var at = w.transform.position;
        // A piece inside the player's own active area, or in no known far area, keeps the game's
        // value; AreaOf supplies the far portal whose local weather is used.
        if (portal == null || zn == null || ZNetScene.InActiveArea(at, ZoneSystem.GetZone(zn.GetReferencePosition()))
            || !portal.Areas.AreaOf(at, out _, out var farPortal, out _))
            return em.GetSnowBuildup();
        var sim = FarEnvironment.LocalWeather(farPortal);
        return sim == null ? em.GetSnowBuildup() : sim.m_snowBuildup;
    }

    /// <summary>
    /// Spawning at far sides: the game's spawn loop runs with the player
    /// moved to the matching far spot, and the spawner presence tests accept
    /// viewers inside a watched awake active area.
    /// </summary>
    private static bool s_spawning;
    /// <summary>
    /// Resolves the private field accessors once. On failure s_spawnBroken latches, so the error is
    /// logged once and later calls return false without retrying.
    /// </summary>
    private static bool SpawnReady()
    {
        if (s_spawnReady || s_spawnBroken) return s_spawnReady;
        try
        {
            s_spawnView = AccessTools.FieldRefAccess<SpawnSystem, ZNetView>("m_nview");
            s_activeEvent = AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_activeEvent");
            s_randomEvent = AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_randomEvent");
            s_forcedEvent = AccessTools.FieldRefAccess<RandEventSystem, RandomEvent>("m_forcedEvent");
            s_spawnReady = true;
        }
        catch (Exception e)
        {
            s_spawnBroken = true;
            Plugin.Log.LogError("Far.Spawning: not set up (game update?), nothing spawns at far sides: " + e);
        }
        return s_spawnReady;
    }

    /// <summary>
    /// One spot per zone: At is the player's position mapped to the far side, Center the core's
    /// portal position, used later to look up local weather.
    /// </summary>
    private struct SpawnPlace
    {
        internal Vector2s Zone;
        internal Vector3 At;
        internal Vector3 Center;
    }

    private static readonly List<SpawnPlace> s_places = new List<SpawnPlace>();

    private static void Places()
    {
        s_places.Clear();
        LabSpawnPlaces = 0;
        var player = Player.m_localPlayer;
        var zn = ZNet.instance;
        // s_active and s_cores must match in count because indices from CoreOf address s_active
        // and s_watched; they differ when Actives returned early.
        if (!s_spawning || player == null || zn == null
            || s_active.Count != s_cores.Count || !SpawnReady()) return;
        var spot = player.transform.position;
        var own = ZoneSystem.GetZone(zn.GetReferencePosition());
        var all = PortalLink.All;
        for (var i = 0; i < all.Count; i++)
        {
            var link = all[i];
            var partner = link.Partner;
            var zdo = link.PartnerZdo;
            if (link.Vanilla || partner == null || zdo == null || !link.FrameSet || !partner.FrameSet || !link.Watched) continue;
            // A core is matched to the partner portal by position, within one unit (squared
            // distance under 1).
            int core = CoreOf(zdo.GetPosition());
            if (core < 0 || !s_watched[core]) continue;
            var pos = PortalMath.Pair(link.Frame, partner.Frame).MultiplyPoint3x4(spot);
            // The mapped spot must lie in that core's area and outside the player's own, else the
            // game's spawning already covers it.
            if (!s_active[core].Holds(pos) || ZNetScene.InActiveArea(pos, own)) continue;
            var zone = ZoneSystem.GetZone(pos);
            var already = false;
            // One place per zone: the first link mapping into a zone wins.
            foreach (var q in s_places) if (q.Zone == zone) { already = true; break; }
            if (!already) s_places.Add(new SpawnPlace { Zone = zone, At = pos, Center = s_cores[core].Portal });
        }
        LabSpawnPlaces = s_places.Count;
    }

    private static int CoreOf(Vector3 farPortal)
    {
        for (var i = 0; i < s_cores.Count; i++)
            if ((s_cores[i].Portal - farPortal).sqrMagnitude < 1f) return i;
        return -1;
    }

    /// <summary>
    /// For a spawn system owned here whose zone holds a spawn place, the
    /// player is moved to that place for the duration of the update and
    /// the active event is set for that spot; both are restored afterwards.
    /// </summary>
    private static Vector3 s_playerLocal;
    /// <summary>
    /// Far portal position of the current pass, read by SpawnEnvironment for local weather.
    /// </summary>
    private static Vector3 s_spawnCenter;
    /// <summary>
    /// Blocks a nested UpdateSpawning from moving the player again during a pass.
    /// </summary>
    private static bool s_inSpawn;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    private static void SpawnSystemIn(SpawnSystem __instance, out bool __state)
    {
        // __state tells the finalizer whether anything was changed.
        __state = false;
        if (s_places.Count == 0 || !s_spawning || s_inSpawn) return;
        var player = Player.m_localPlayer;
        var nv = s_spawnView(__instance);
        // Only a spawn system whose network view is valid and owned here is handled.
        if (player == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        var own = ZoneSystem.GetZone(__instance.transform.position);
        foreach (var p in s_places)
        {
            // Only the first place in the spawn system's own zone is used.
            if (p.Zone != own) continue;
            var t = player.transform;
            // localPosition is saved while the world position is set, so the finalizer restores
            // the exact transform value.
            s_playerLocal = t.localPosition;
            s_spawnCenter = p.Center;
            t.position = p.At;
            s_inSpawn = true;
            EventAt(p.At);
            __state = true;
            return;
        }
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
    private static void SpawnSystemOut(bool __state)
    {
        // As a finalizer this restores the player and the event even when UpdateSpawning throws.
        if (!__state) return;
        s_inSpawn = false;
        var player = Player.m_localPlayer;
        if (player != null) player.transform.localPosition = s_playerLocal;
        EventBack();
    }

    /// <summary>The active event during a far spawn pass: the forced event,
    /// or the random event if the spot lies within its range.</summary>
    private static bool s_eventSet;
    private static RandomEvent s_eventWas;

    private static void EventAt(Vector3 at)
    {
        s_eventSet = false;
        var rs = RandEventSystem.instance;
        if (rs == null) return;
        var randomEvent = s_randomEvent(rs);
        // The forced event wins; otherwise the random event applies if the spot is at or below the
        // interior height and within its range on XZ. With neither, the active event becomes null
        // for the pass.
        var forced = s_forcedEvent(rs)
            ?? (randomEvent != null && at.y <= ProxyTemplates.InteriorHeight && Utils.DistanceXZ(at, randomEvent.m_pos) < randomEvent.m_eventRange
                ? randomEvent : null);
        var was = s_activeEvent(rs);
        // When the chosen event already is active, nothing changes and s_eventSet stays false, so
        // EventBack does nothing.
        if (ReferenceEquals(forced, was)) return;
        s_eventWas = was;
        s_activeEvent(rs) = forced;
        s_eventSet = true;
    }

    private static void EventBack()
    {
        if (!s_eventSet) return;
        s_eventSet = false;
        var rs = RandEventSystem.instance;
        if (rs != null) s_activeEvent(rs) = s_eventWas;
        s_eventWas = null;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    private static void SpawnSystemSpawns()
    {
        // Counts SpawnSystem spawns made during a far pass, unless m_nospawn is set.
        if (s_inSpawn && !SpawnSystem.m_nospawn) LabFarSpawns++;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    private static IEnumerable<CodeInstruction> SpawnListWeather(
        IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_isEnvironment, nameof(SpawnEnvironment));

    private static bool SpawnEnvironment(EnvMan em, List<string> names)
    {
        // Outside a far pass the game's check runs; during one, the list is matched against the
        // far portal's local weather name, falling back when there is none.
        if (!s_inSpawn) return em.IsEnvironment(names);
        var sim = FarEnvironment.LocalWeather(s_spawnCenter);
        return sim == null ? em.IsEnvironment(names) : names.Contains(sim.m_name);
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    private static IEnumerable<CodeInstruction> CreatureSpawnerGate(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        var c = Route(code, original, s_inRangeNoise, nameof(SpawnerInRangeNoise));
        return Route(c, original, s_inRange, nameof(SpawnerInRange));
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
    private static IEnumerable<CodeInstruction> SpawnAreaGate(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        var c = Route(code, original, s_outsideHere, nameof(SpawnAreaOutside));
        return Route(c, original, s_inRange, nameof(SpawnerInRange));
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(LootSpawner), "UpdateSpawner")]
    private static IEnumerable<CodeInstruction> LootSpawnerGate(IEnumerable<CodeInstruction> code, MethodBase original)
        => Route(code, original, s_inRange, nameof(SpawnerInRange));

    /// <summary>
    /// Player first; a far viewer passes only while spawning, inside a watched awake area and
    /// within range, and s_gate records that the pass came from a far viewer.
    /// </summary>
    private static bool SpawnerInRange(Vector3 point, float range)
    {
        if (Player.IsPlayerInRange(point, range)) return true;
        if (!s_spawning || !InWatchedActiveArea(point) || !ViewWithin(point, range)) return false;
        s_gate = true;
        return true;
    }

    private static bool SpawnerInRangeNoise(Vector3 point, float range, float minNoise)
    {
        if (Player.IsPlayerInRange(point, range, minNoise)) return true;
        if (!s_spawning || !InWatchedActiveArea(point) || !ViewWithin(point, range)) return false;
        // The far branch also needs the local player's noise range to reach both the spawner range
        // and minNoise; with no local player noise is 0, which fails for any positive range.
        var noise = Player.m_localPlayer != null ? Player.m_localPlayer.GetNoiseRange() : 0f;
        if (!(range <= noise && noise >= minNoise)) return false;
        s_gate = true;
        return true;
    }

    /// <summary>
    /// Outside only when outside the player's area and not in a watched awake area while spawning;
    /// unlike WearOutside this needs a watched core.
    /// </summary>
    private static bool SpawnAreaOutside(ZNetScene scene, Vector3 point)
        => scene.OutsideActiveArea(point)
           && (!s_spawning || !InWatchedActiveArea(point));

    /// <summary>Set when a spawner's presence test passed only through a
    /// far viewer; cleared when the spawner update ends.</summary>
    private static bool s_gate;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    private static void CreatureSpawned(ZNetView __result)
    {
        // Counts a creature only when the spawn returned a view.
        if (s_gate && __result != null) LabFarSpawns++;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(SpawnArea), "SpawnOne")]
    private static void AreaSpawned(bool __result)
    {
        if (s_gate && __result) LabFarSpawns++;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    private static void CreatureSpawnerDone() => s_gate = false;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
    private static void SpawnAreaDone() => s_gate = false;

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(LootSpawner), "UpdateSpawner")]
    private static void LootSpawnerDone()
    {
        // Loot is counted once per update whose gate opened through a far viewer, since no loot
        // spawn call is hooked here.
        if (s_gate) LabFarSpawns++;
        s_gate = false;
    }

    private static List<CodeInstruction> Route(
        IEnumerable<CodeInstruction> code, MethodBase original, MethodInfo call, string ours, int count = 0)
    {
        // A list passed in is reused, so chained Route calls rewrite one list without copying.
        var list = code as List<CodeInstruction> ?? new List<CodeInstruction>(code);
        // Rewrites matching calls in place into a call to the named static method, whose
        // parameters must match the stack (instance first for an instance call). count 0 rewrites
        // every match, otherwise only the first count. Keeping the instruction object keeps its
        // labels, so branches into the call still land; with no rewrite a warning is logged and
        // the game's test stays.
        var replacement = AccessTools.DeclaredMethod(typeof(FarViewer), ours);
        int n = 0;
        if (call != null && replacement != null)
            foreach (var i in list)
                if (count == 0 || n < count)
                    if (i.Calls(call))
                    {
                        i.opcode = OpCodes.Call;
                        i.operand = replacement;
                        n++;
                    }
        if (n == 0) Missing(original, call);
        return list;
    }

    private static List<CodeInstruction> RouteWithThis(
        IEnumerable<CodeInstruction> code, MethodBase original, MethodInfo call, string ours)
    {
        var list = code as List<CodeInstruction> ?? new List<CodeInstruction>(code);
        var replacement = AccessTools.DeclaredMethod(typeof(FarViewer), ours);
        int n = 0;
        // Needs an instance method because ldarg.0 must be the patched object.
        if (call != null && replacement != null && original != null && !original.IsStatic)
            for (var i = 0; i < list.Count; i++)
                if (list[i].Calls(call))
                {
                    // The call becomes ldarg.0 and the replacement follows it, so the patched
                    // instance is passed last while the call's own stack arguments stay below it,
                    // e.g. the EnvMan for GetSnowBuildup matching WearSnow(EnvMan, WearNTear).
                    list[i].opcode = OpCodes.Ldarg_0;
                    list[i].operand = null;
                    // ++i steps past the inserted call so it isn't scanned again.
                    list.Insert(++i, new CodeInstruction(OpCodes.Call, replacement));
                    n++;
                }
        if (n == 0) Missing(original, call);
        return list;
    }

    private static void Missing(MethodBase original, MethodInfo call)
        => Plugin.Log.LogWarning("Far.Viewer: " + original?.DeclaringType?.Name + "." + original?.Name
                                 + " has no call to " + call?.DeclaringType?.Name + "." + call?.Name
                                 + " (game update, or another mod rewrote it); that test stays the game's.");

    /// <summary>
    /// Targets resolved once; the parameter list picks the exact overload. A null here makes Route
    /// log it and leave the game's call.
    /// </summary>
    private static readonly MethodInfo s_distance
        = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance));
    private static readonly MethodInfo s_inRange
        = AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange), new[] { typeof(Vector3), typeof(float) });
    private static readonly MethodInfo s_inRangeNoise
        = AccessTools.Method(typeof(Player), nameof(Player.IsPlayerInRange), new[] { typeof(Vector3), typeof(float), typeof(float) });
    private static readonly MethodInfo s_outsideHere
        = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), new[] { typeof(Vector3) });
    private static readonly MethodInfo s_outsideOf
        = AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.OutsideActiveArea), new[] { typeof(Vector3), typeof(Vector2s) });
    private static readonly MethodInfo s_isWet
        = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.IsWet), Type.EmptyTypes);
    private static readonly MethodInfo s_snowBuildup
        = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.GetSnowBuildup), Type.EmptyTypes);
    private static readonly MethodInfo s_isEnvironment
        = AccessTools.Method(typeof(EnvMan), nameof(EnvMan.IsEnvironment), new[] { typeof(List<string>) });

    private static readonly MethodInfo s_totalSmoke
        = AccessTools.Method(typeof(Smoke), nameof(Smoke.GetTotalSmoke));
    private static readonly MethodInfo s_fadeOldest
        = AccessTools.Method(typeof(Smoke), nameof(Smoke.FadeOldest));

    /// <summary>Smoke puffs spawned because of a far viewer, in spawn order;
    /// they are counted and faded apart from the player's own.</summary>
    internal static readonly HashSet<Smoke> FarPuffs = new HashSet<Smoke>();
    /// <summary>
    /// The same puffs as FarPuffs, in spawn order, so the oldest far puff is found first.
    /// </summary>
    private static readonly List<Smoke> s_farOrder = new List<Smoke>();
    /// <summary>
    /// The game's static smoke list, whose last entry is taken as the newest puff.
    /// </summary>
    private static readonly AccessTools.FieldRef<List<Smoke>> s_smokeList
        = AccessTools.StaticFieldRefAccess<List<Smoke>>(AccessTools.Field(typeof(Smoke), "s_smoke"));
    /// <summary>
    /// Whether a puff still counts toward the smoke total.
    /// </summary>
    private static readonly AccessTools.FieldRef<Smoke, bool> s_smokeAdded
        = AccessTools.FieldRefAccess<Smoke, bool>("m_added");

    /// <summary>
    /// Filled by SpawnReady. SpawnSystemIn uses them only with places present, which Places allows
    /// only after SpawnReady succeeded.
    /// </summary>
    private static AccessTools.FieldRef<SpawnSystem, ZNetView> s_spawnView;
    private static AccessTools.FieldRef<RandEventSystem, RandomEvent> s_activeEvent;
    private static AccessTools.FieldRef<RandEventSystem, RandomEvent> s_randomEvent;
    private static AccessTools.FieldRef<RandEventSystem, RandomEvent> s_forcedEvent;
    private static bool s_spawnReady;
    private static bool s_spawnBroken;
}
