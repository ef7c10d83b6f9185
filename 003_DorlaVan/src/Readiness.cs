using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// Moves a far area's window through Show, Throw and Walk as its zones load and its core
/// objects get created, with timeouts so a window never waits forever.
/// </summary>
internal static class Readiness
{
    /// <summary>Radius around the area's object within which uncreated core objects hold
    /// the window below Throw.</summary>
    internal const float ThrowRadius = 32f;

    private const float CheckEvery = 0.2f;

    /// <summary>Seconds after the zones are loaded and the core has arrived before the
    /// window opens anyway.</summary>
    internal const float CreateTimeout = 10f;

    /// <summary>Seconds after the window showed after which the core counts as arrived.</summary>
    internal const float ArriveTimeout = 60f;

    private const float InteriorHeight = 3000f;

    internal static int LabShows, LabThrows, LabWalks, LabTimeouts, LabCrossings, LabChecks;
    /// <summary>Longest time from a window showing to it becoming walkable.</summary>
    internal static float LabShowToWalkMax;
    internal static int LabPlayerHeld, LabCreaturesHeld, LabItemsHeld, LabProjectilesHeld;
    /// <summary>Slowest check, in milliseconds.</summary>
    internal static double LabCheckMsMax;

    internal static bool CanThrow(PortalLink link) => !FarWorld.Readiness3On || Level(link) >= ReadyLevel.Throw;
    internal static bool CanWalk(PortalLink link) => !FarWorld.Readiness3On || Level(link) >= ReadyLevel.Walk;

    /// <summary>A link's readiness; a link with no area opens as soon as it is active.</summary>
    internal static ReadyLevel Level(PortalLink link)
    {
        if (link == null) return ReadyLevel.Closed;
        FarArea area = FarAreas.Of(link);
        // With readiness off, or with no area, readiness follows only whether the link is active.
        if (area == null || !FarWorld.Readiness3On) return link.IsActive ? ReadyLevel.Walk : ReadyLevel.Closed;
        return area.Ready;
    }

    /// <summary>
    /// One pass. Called every frame per area; the checks run at CheckEvery.
    /// </summary>
    internal static void Update(FarArea area, RemoteAreas areas, float now)
    {
        // An area nobody is near any more closes.
        if (!area.AnyLive)
        {
            if (area.Ready != ReadyLevel.Closed) Close(area);
            return;
        }

        if (!FarWorld.Readiness3On)
        {
            if (area.Ready != ReadyLevel.Walk)
            {
                area.Ready = ReadyLevel.Walk;
                area.ShowAt = area.ThrowAt = area.WalkAt = now;
            }

            return;
        }

        if (area.Ready == ReadyLevel.Closed)
        {
            // The first pass after Closed opens at Show. NextCheck is set to 0 so the first check
            // runs this same frame.
            area.Ready = ReadyLevel.Show;
            area.ShowAt = now;
            area.ThrowAt = area.WalkAt = area.SettledAt = -1f;
            area.NextCheck = 0f;
            area.TimedOut = false;
            LabShows++;
        }

        // Walk is final until the area closes, so no checks run once it is walkable.
        if (area.Ready == ReadyLevel.Walk || now < area.NextCheck) return;
        area.NextCheck = now + CheckEvery;

        Check(area, areas, now);

        // Throw once the zones are loaded, the core has arrived and nothing near the
        // area's object is still missing.
        if (area.Ready < ReadyLevel.Throw && area.ZonesMissing == 0 && area.Arrived && area.ThrowMissing == 0)
        {
            area.Ready = ReadyLevel.Throw;
            area.ThrowAt = now;
            LabThrows++;
        }

        // Walk additionally waits on every core object.
        if (area.Ready == ReadyLevel.Throw && area.CoreMissing == 0) Walkable(area, now);

        if (area.Ready == ReadyLevel.Walk) return;

        // The settle clock runs from the first check that found the zones loaded and the
        // core arrived.
        bool settled = area.ZonesMissing == 0 && area.Arrived;
        // The settle clock restarts whenever the zones drop out or arrival lapses.
        if (!settled)
            area.SettledAt = -1f;
        else if (area.SettledAt < 0f)
            area.SettledAt = now;

        // Either timeout opens the window: 10 s after settling, or 70 s after showing no matter
        // what. For example, a window shown at 5.0 that never settles opens once now passes 75.0.
        if ((settled && now - area.SettledAt > CreateTimeout) || now - area.ShowAt > CreateTimeout + ArriveTimeout)
        {
            area.TimedOut = true;
            LabTimeouts++;
            Plugin.Log.LogInfo($"Readiness: far portal {area.Portal} opened after {now - area.ShowAt:0.0} s with {area.ZonesMissing} core zone(s) not loaded, " +
                               $"{area.CoreMissing} core object(s) not created ({area.ThrowMissing} within {ThrowRadius:0} m), arrived {area.Arrived}");
            // Gives ThrowAt a value if Throw was never reached, so the logged throw time is not
            // negative.
            if (area.ThrowAt < 0f) area.ThrowAt = now;
            Walkable(area, now);
        }
    }

    /// <summary>
    /// Opens the window for walking and records how long it took.
    /// </summary>
    private static void Walkable(FarArea area, float now)
    {
        area.Ready = ReadyLevel.Walk;
        area.WalkAt = now;
        LabWalks++;
        float g = now - area.ShowAt;
        if (g > LabShowToWalkMax) LabShowToWalkMax = g;
        // Only waits longer than half a second are logged.
        if (g > 0.5f) Plugin.Debug($"Readiness: far portal {area.Portal} walkable {g:0.0} s after its window showed (throwable after {area.ThrowAt - area.ShowAt:0.0} s)");
    }

    private static void Close(FarArea area)
    {
        area.Ready = ReadyLevel.Closed;
        area.ShowAt = area.ThrowAt = area.WalkAt = area.SettledAt = -1f;
        area.TimedOut = false;
        area.ByCrossing = false;
        area.PZonesMissing = -1;
    }

    private static void Check(FarArea area, RemoteAreas areas, float now)
    {
        long t0 = Stopwatch.GetTimestamp();
        LabChecks++;
        ZoneSystem zs = ZoneSystem.instance;
        ZNetScene scene = ZNetScene.instance;
        ZDO zdo = area.Zdo;
        if (zs == null || scene == null || ZDOMan.instance == null || zdo == null || !zdo.IsValid())
        {
            // With no game systems or no valid object, all nine zones count as missing and the
            // core counts as not arrived. Only the show-based timeout can open the window then.
            area.ZonesMissing = 9;
            area.Arrived = false;
            return;
        }

        // An area listed by name needs all nine zones, whatever GameLoads says.
        bool byName = areas != null && areas.Has(zdo);

        // The 3x3 zones around the area: each one that is needed and not loaded counts.
        Vector2s o = area.Zone;
        int missingZones = 0;
        for (int m = -1; m <= 1; m++)
        for (int n = -1; n <= 1; n++)
        {
            Vector2s zone = new(o.x + n, o.y + m);
            bool need = byName || FarArea.GameLoads(zone);
            // Row-major by (m+1)*3+(n+1), with m stepping in y and n in x. For example, zone
            // (o.x+1, o.y-1) is slot 2. The test below reads the slots the same way.
            s_need[(m + 1) * 3 + n + 1] = need;
            if (need && !zs.IsZoneLoaded(zone)) missingZones++;
        }
        area.ZonesMissing = missingZones;

        // The core also counts as arrived once ArriveTimeout has passed since the window showed.
        area.Arrived = PortalServer.CoreArrived(o) || now - area.ShowAt > ArriveTimeout;

        // Once the zones are loaded, count the core objects in needed zones that are not
        // created yet, and those of them within ThrowRadius of the area's object.
        if (missingZones == 0)
        {
            int live = 0;
            int under = 0;
            Vector3 at = zdo.GetPosition();
            // Objects above InteriorHeight are left out only when the area's own object sits below
            // it.
            bool deferInteriors = FarFlags.DeferInteriors && byName && at.y < InteriorHeight;
            s_core.Clear();
            ZDOMan.instance.FindSectorObjects(o, s_coreSim, s_core, null);
            int nCore = s_core.Count;
            for (int i = 0; i < nCore; i++)
            {
                ZDO obj = s_core[i];
                if (obj == null || obj.Created) continue;
                int prefab = obj.GetPrefab();
                // Objects with no prefab or a prefab the scene lacks are skipped, so they cannot
                // hold the window.
                if (prefab == 0 || !scene.HasPrefab(prefab)) continue;
                Vector3 pos = obj.GetPosition();
                if (deferInteriors && pos.y > InteriorHeight) continue;
                Vector2s sector = obj.GetSector();
                int dx = sector.x - o.x, dy = sector.y - o.y;
                if (dx is < -1 or > 1 || dy is < -1 or > 1 || !s_need[(dy + 1) * 3 + dx + 1]) continue;
                live++;
                // Only horizontal distance counts; height is ignored.
                if (Utils.DistanceXZ(pos, at) <= ThrowRadius) under++;
            }

            // The shared buffer is cleared again so it does not keep object references between
            // checks.
            s_core.Clear();
            area.CoreMissing = live;
            area.ThrowMissing = under;
        }
        else
        {
            // Unknown, not zero.
            area.CoreMissing = area.ThrowMissing = -1;
        }

        CountPZones(area, zs);

        double checkMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        if (checkMs > LabCheckMsMax) LabCheckMsMax = checkMs;
    }

    /// <summary>
    /// Counts the unloaded zones among the 3x3 around the local player's position mapped
    /// into the area's frame; -1 when there is no player or no far frame.
    /// </summary>
    private static void CountPZones(FarArea area, ZoneSystem zs)
    {
        Player player = Player.m_localPlayer;
        PortalLink near = area.Nearest;
        PortalFrame far = near != null ? near.FarFrame : null;
        if (player == null || far == null)
        {
            area.PZonesMissing = -1;
            return;
        }

        // Maps the player's position through the portal pair into the far frame.
        Vector3 local = PortalMath.Pair(near.Frame, far).MultiplyPoint3x4(player.transform.position);
        Vector2s zone = ZoneSystem.GetZone(local);
        int n = 0;
        for (int m = -1; m <= 1; m++)
        for (int i = -1; i <= 1; i++)
            if (!zs.IsZoneLoaded(new Vector2s(zone.x + i, zone.y + m))) n++;
        area.PZonesMissing = n;
    }

    /// <summary>
    /// A player has crossed into the area: it becomes walkable at once.
    /// </summary>
    internal static void Crossed(FarArea back, float now)
    {
        if (back == null || back.Ready == ReadyLevel.Walk) return;
        // A crossing into a closed area also stamps and counts the show, so the show-to-walk
        // numbers stay valid.
        if (back.Ready == ReadyLevel.Closed)
        {
            back.ShowAt = now;
            LabShows++;
        }

        // An earlier throw time is kept.
        back.ThrowAt = back.ThrowAt < 0f ? now : back.ThrowAt;
        back.Ready = ReadyLevel.Walk;
        back.WalkAt = now;
        back.ByCrossing = true;
        LabCrossings++;
    }

    internal static string Describe() =>
        $"readiness: {LabShows} shown, {LabThrows} throwable, {LabWalks} walkable ({LabCrossings} by crossing, {LabTimeouts} on time), " +
        $"longest wait to walk {LabShowToWalkMax:0.0} s, {LabChecks} checks (slowest {LabCheckMsMax:0.000} ms); held: player {LabPlayerHeld}, " +
        $"creatures {LabCreaturesHeld}, items {LabItemsHeld}, projectiles {LabProjectilesHeld}";

    private static readonly List<ZDO> s_core = new();
    private static readonly global::SimulationDistance s_coreSim = new(1, 0, true);
    /// <summary>
    /// These are shared scratch buffers, so only one Check may run at a time.
    /// </summary>
    private static readonly bool[] s_need = new bool[9];
}
