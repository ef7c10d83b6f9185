using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DorlaVan;

// Far-side areas of linked portals: when each half of an area stands, the arrival hold after a jump,
// the spare terrain built ahead of the next portal, and the sleep of far instances nobody watches.
sealed partial class RemoteAreas
{
    private int Rank(Area a, ZDO z, int shown)
    {
        Vector2s s = z.GetSector();
        if (InCore(a, s)) return 0;
        if (shown != 0 && InHalf(a, z, shown)) return 1;
        // Sector distance is the larger of the x and y offsets; rank 2 lies within the area's zone
        // reach, rank 3 beyond it.
        return Math.Max(Math.Abs(s.x - a.Zone.x), Math.Abs(s.y - a.Zone.y)) > a.ZoneReach ? 3 : 2;
    }

    private static bool InHalf(Area a, ZDO z, int half)
        => WindowReach.InHalf(a.Plane, z.GetPosition(), half, ReachOf(z));

    // a zone belongs to a half when any part of it, widened by the largest object reach, lies on that side
    private static bool ZoneInHalf(Area a, Vector2s zone, int half)
    {
        Vector3 forward = a.Plane.Forward;
        float distance = a.Plane.SignedDistance(ZoneSystem.GetZonePos(zone));
        // A square zone projected on the portal's forward reaches half its size times |x|+|z| to
        // each side. With 64 m zones that is 32 m when facing along an axis and about 45 m on a
        // diagonal; 1 m and the largest object reach are added. A zone near the plane belongs to
        // both halves.
        float extent = ZoneSystem.instance.m_zoneSize * 0.5f * (Mathf.Abs(forward.x) + Mathf.Abs(forward.z)) + 1f + a.MaxReach;
        return half < 0 ? distance - extent < 0f : distance + extent > 0f;
    }

    private static bool InFront(Area a, Vector2s zone)
        => InCore(a, zone) || FarFlags.SideReady && (a.HoldReleased || ZoneInHalf(a, zone, a.Shown));

    // dev.Lab's account of the areas whose halves do not both stand
    internal string LabWhyNotStanding()
    {
        var report = new StringBuilder();
        ZoneSystem zs = ZoneSystem.instance;
        foreach (Area a in _areas)
        {
            if (a.HalfPlus && a.HalfMinus) continue;
            report.Append($"\n  area {a.Portal} at {a.Center:F0}: shown {a.Shown}, halves +{a.HalfPlus} -{a.HalfMinus}, "
                + $"stood {a.Stood}, draining {a.Draining}, edge {a.Edge}, "
                + $"terrain {(a.Terrain == null ? "none" : a.Terrain.Built ? "built" : "NOT BUILT")}, zoneMade {a.ZoneMade}, "
                + $"arrived {Arrived(a)}, pending {a.Pending.Count}, claim waits {_claimWait.Count}");
            if (zs == null) continue;
            // The sign runs 1, then -1: first the half in front, then the one behind.
            for (int sign = 1; sign >= -1; sign -= 2)
            {
                if (HalfStands(a, sign)) continue;
                int unloaded = 0, queued = 0, pending = 0;
                var first = new StringBuilder();
                foreach (Vector2s zone in a.Zones)
                    if (ZoneInHalf(a, zone, sign))
                    {
                        // Every zone is counted, but only the first four of each kind per half are
                        // named.
                        if (!zs.IsZoneLoaded(zone)) { if (unloaded++ < 4) first.Append($" unloaded {zone.x},{zone.y}"); }
                        else if (Queued(a, zone)) { if (queued++ < 4) first.Append($" queued {zone.x},{zone.y}"); }
                    }
                foreach (ZDO z in a.Pending)
                {
                    if (z == null || !InHalf(a, z, sign)) continue;
                    if (pending++ >= 4) continue;
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                    first.Append($" pending {(prefab != null ? prefab.name : z.GetPrefab().ToString())}@{z.GetPosition():F0}{(_bad.Contains(z) ? " (bad)" : "")}");
                }
                report.Append($"\n    half {sign}: zones not loaded {unloaded}, heightmap rebuilds queued {queued}, pending objects {pending};{first}");
            }
        }
        return report.Length == 0 ? "every area's halves stand" : report.ToString();
    }

    // claims go to the core before a half is shown; each half is judged by its own strip
    private void CheckHalves(Area a, float now, bool pacer)
    {
        if (FarFlags.SideReady && !a.HoldReleased && (!a.HalfPlus || !a.HalfMinus))
        {
            // Any change in the pending count restarts the stall clock. Only an unchanged,
            // non-zero count held longer than StallSeconds releases the hold.
            if (a.Pending.Count != a.StallCount)
            {
                a.StallCount = a.Pending.Count;
                a.StallSince = now;
            }
            else if (a.StallCount > 0 && now - a.StallSince > StallSeconds)
            {
                a.HoldReleased = true;
                Plugin.Log.LogWarning($"Remote area for portal {a.Portal}: {a.StallCount} objects waited "
                    + $"{StallSeconds:0} s with no progress; its other zones load now too");
            }
        }
        if (!a.Stood && HalfStands(a, a.Shown)) a.Stood = true;
        if (a.Terrain != null && !a.Terrain.Built && !a.Edge) return;
        // With the pacer on, a frame that made a zone sets no half as well.
        if ((pacer && a.ZoneMade) || !Arrived(a)) return;
        // The shown half goes first, so it is never set after the one behind when both are ready
        // in the same call.
        for (int pass = 0; pass < 2; pass++)
        {
            int half = pass == 0 ? a.Shown : -a.Shown;
            if (HalfStands(a, half) || !HalfThere(a, half)) continue;
            // A failed claim sets neither half this call, so no half shows before the core is
            // claimed.
            if (FarFlags.ClaimLikeGame && !ClaimCore(a)) return;
            SetHalf(a, half, now);
        }
    }

    private bool HalfThere(Area a, int half)
    {
        ZoneSystem zs = ZoneSystem.instance;
        foreach (Vector2s zone in a.Zones)
        {
            if (!ZoneInHalf(a, zone, half)) continue;
            if (!zs.IsZoneLoaded(zone) || Queued(a, zone)) return false;
        }
        return !PendingIn(a, half);
    }

    // half of the strip's own objects, smallest cost to ask: the pending list is sorted by rank, so its ends
    // are the core and the far reach
    private bool PendingIn(Area a, int half)
    {
        List<ZDO> pending = a.Pending;
        ZDO first = null, last = null;
        // The iterator assigns before it steps, so the loop stops with first on the first non-null
        // entry; an empty or all-null list leaves it null, and nothing counts as pending.
        for (int i = 0; i < pending.Count && first == null; first = pending[i], i++) { }
        if (first == null) return false;
        for (int i = pending.Count - 1; i >= 0 && last == null; i--) last = pending[i];
        int sorted = a.SortedHalf;
        if (sorted != 0)
        {
            // With the list sorted for one half, its first entry ranks 0 or 1 whenever any object
            // lies in the core or that half. Its last ranks 2 or more whenever any lies outside
            // both, which is taken as one in the other half. Either end answers without a scan.
            if (half == sorted ? Rank(a, first, sorted) <= 1 : Rank(a, last, sorted) >= 2) return true;
        }
        // a list unchanged since the last scan found an object in this half still holds one
        bool plus = half >= 0;
        // The cache is written only when a scan finds an object, so a half with none is scanned
        // again on every call.
        if ((plus ? a.CheckedPlus : a.CheckedMinus) == pending.Count
            && (plus ? a.CheckedPlusListed : a.CheckedMinusListed) == a.ListedAt) return true;
        foreach (ZDO z in pending)
        {
            if (z == null || !InHalf(a, z, half)) continue;
            if (plus) { a.CheckedPlus = pending.Count; a.CheckedPlusListed = a.ListedAt; }
            else { a.CheckedMinus = pending.Count; a.CheckedMinusListed = a.ListedAt; }
            if (half == sorted) OrderForHalf(a);
            return true;
        }
        return false;
    }

    // Has the game queued a rebuild of the far zone's heightmap? The half holds off while it has. Only this
    // zone's own map is asked; a map that is missing, a distant LOD or not at the zone says no.
    private bool Queued(Area a, Vector2s zone)
    {
        int reach = a.ZoneReach, side = 2 * reach + 1;
        int fx = zone.x - a.Zone.x + reach, fy = zone.y - a.Zone.y + reach;
        if (fx < 0 || fy < 0 || fx >= side || fy >= side) return false;
        // The cache is rebuilt whenever the zone reach changes its size. With reach 2 the side is
        // 5, and the zone one east of the area's zone, in the same row, is cell 2*5+3 = 13.
        if (a.Maps == null || a.Maps.Length != side * side) a.Maps = new Heightmap[side * side];
        int cell = fy * side + fx;
        Heightmap map = a.Maps[cell];
        if (map == null)
        {
            Vector3 c = ZoneSystem.GetZonePos(zone);
            map = Heightmap.FindHeightmap(c);
            // A miss is not cached and is looked for again on the next call; a map more than 1 m
            // from the zone centre belongs to another zone.
            if (map == null || map.IsDistantLod || Utils.DistanceXZ(map.transform.position, c) > 1f) return false;
            a.Maps[cell] = map;
        }
        return map.HaveQueuedRebuild();
    }

    /// <summary>Shows the half at the current time, counting what the wait had cost and filing the slowest.</summary>
    private void SetHalf(Area a, int half, float now)
    {
        float seconds = now - a.StartedAt;
        bool first = !a.HalfPlus && !a.HalfMinus;
        if (half >= 0) { a.HalfPlus = true; a.HalfPlusAt = seconds; }
        else { a.HalfMinus = true; a.HalfMinusAt = seconds; }
        // With Far.SideReady off the area stands at once. Otherwise it stands only when the shown
        // half, or both halves, are up.
        if (!FarFlags.SideReady || half == a.Shown || a.HalfPlus && a.HalfMinus) a.Stood = true;
        LabHalvesStood++;
        if (first)
        {
            // Readiness times are filed only for an area's first half.
            LabHalfReadyAt = seconds;
            if (seconds > LabHalfReadyAtMax) LabHalfReadyAtMax = seconds;
        }
        Plugin.Debug($"Remote area for portal {a.Portal}: the half {(half >= 0 ? "in front of" : "behind")} its far portal stands in {seconds:0.0} s, {a.Created} objects created");
    }

    // how far from its pivot an object built from this prefab reaches: the prefab's own meshes, measured once
    // per prefab and kept in s_prefabReach, scaled by the instance's scale. Location proxies take their
    // location's exterior radius.
    private static float ReachOf(ZDO z)
    {
        int prefab = z.GetPrefab();
        float reach;
        if (!s_prefabReach.TryGetValue(prefab, out reach))
        {
            reach = MeasureReach(prefab);
            // Every measure is kept, 0 and -1 included, so each prefab is measured only once.
            s_prefabReach[prefab] = reach;
        }
        // A negative measure marks a location proxy, whose reach comes from the location it stands
        // for.
        if (reach < 0f) return LocationReach(z.GetInt(ZDOVars.s_location, 0));
        // Reaches of 1 m or less skip the scale lookups and stay as measured.
        if (reach <= 1f) return reach;
        Vector3 scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        // Only horizontal scale counts, and a factor below 1 never shrinks the reach under the
        // prefab's own. A reach of 4 at scale (2, 5, 3) becomes 12, capped at MaxObjectReach.
        float factor = scale != Vector3.zero ? Mathf.Max(scale.x, scale.z) : z.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
        return Mathf.Min(reach * Mathf.Max(factor, 1f), MaxObjectReach);
    }

    // Meshes only, not the colliders they may carry
    private static float MeasureReach(int prefab)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (s_proxyHash == 0 && zs != null && zs.m_locationProxyPrefab != null)
            s_proxyHash = zs.m_locationProxyPrefab.name.GetStableHashCode();
        // An s_proxyHash of 0 means the proxy's name is not known yet, so nothing matches it.
        if (prefab == s_proxyHash && s_proxyHash != 0) return -1f; // a location proxy: its reach is the location's
        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (pf == null) return 0f;
        Matrix4x4 toPrefab = pf.transform.worldToLocalMatrix;
        float best = 0f;
        // inactive children count: LOD groups and variant roots stand disabled in a built prefab
        pf.GetComponentsInChildren<Renderer>(true, s_reachRenderers);
        foreach (Renderer rd in s_reachRenderers)
        {
            Bounds b;
            if (rd is SkinnedMeshRenderer sk) b = sk.localBounds;
            else if (rd is MeshRenderer && rd.TryGetComponent<MeshFilter>(out MeshFilter f) && f.sharedMesh != null) b = f.sharedMesh.bounds;
            else continue;
            // This takes renderer space into the prefab root's own space, so where the prefab
            // itself stands in the scene does not count.
            Matrix4x4 m = toPrefab * rd.transform.localToWorldMatrix;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                // Only horizontal distance counts: all eight corners of the box are tried, with y
                // left out.
                best = Mathf.Max(best, Mathf.Sqrt(p.x * p.x + p.z * p.z));
            }
        }
        s_reachRenderers.Clear();
        return Mathf.Min(best, MaxObjectReach);
    }

    // How far a location reaches from its placed pivot: its exterior radius, looked up once per location hash.
    private static float LocationReach(int location)
    {
        if (location == 0) return 0f;
        float cached;
        if (s_locationReach.TryGetValue(location, out cached)) return cached;
        // The reflected lookup is tried only once; if it fails, every location reaches 0.
        if (!s_getLocationLooked)
        {
            s_getLocationLooked = true;
            try { s_getLocation = AccessTools.MethodDelegate<Func<ZoneSystem, int, ZoneSystem.ZoneLocation>>(AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) })); }
            catch (Exception ex) { s_getLocation = null; Plugin.Log.LogWarning("Far.SideReady: locations count by their pivot only (" + ex.Message + ")"); }
        }
        ZoneSystem.ZoneLocation loc = s_getLocation != null && ZoneSystem.instance != null ? s_getLocation(ZoneSystem.instance, location) : null;
        float reach = loc != null ? Mathf.Min(Mathf.Max(loc.m_exteriorRadius, 0f), MaxObjectReach) : 0f;
        // A result of 0 is kept as well, so that location counts by its pivot from then on.
        s_locationReach[location] = reach;
        return reach;
    }

    /// <summary>Marks the areas whose far side shows in the near windows.</summary>
    private void MarkNearMaps()
    {
        bool visible = FarFlags.VisibleNear;
        foreach (Area a in _areas) a.NearMaps = visible && !a.Draining && a.LiveLink;
    }

    /// <summary>Does this zone currently show in a far-side window in this scene.</summary>
    internal bool ShowsZone(Vector2s zone)
    {
        // A zone matches when the larger of its x and y offsets from the area's zone is within the
        // zone reach.
        foreach (Area a in _areas) if (a.NearMaps && Math.Max(Math.Abs(zone.x - a.Zone.x), Math.Abs(zone.y - a.Zone.y)) <= a.ZoneReach) return true;
        return false;
    }

    /// <summary>What the arrival holds did, in the words dev.Lab puts in its report.</summary>
    internal static string DescribeArrival()
        => $"arrival: {LabArrivals} jumps seen, DorlaVan's part of the frame {LabArrivalFrameMs:0.0} ms (worst {LabArrivalFrameMsMax:0.0}); "
        + $"held {LabArrivalSeconds:0.0} s in all (longest {LabArrivalSecondsMax:0.0} s, {LabArrivalTimeouts} at {ArrivalMaxSeconds:0} s), {LabArrivalFrames} frames, "
        + $"far zones held back in {LabArrivalZonesHeld}, {LabArrivalLiveHeld} window go-lives put off, {LabArrivalAtOnce} areas made at once";

    /// <summary>The game's own loading screen is up: the player waits on a progress bar, which is what waiting is for.</summary>
    internal static bool LoadingScreen()
        => Hud.instance != null && Hud.instance.m_loadingScreen != null
            && Hud.instance.m_loadingScreen.gameObject.activeInHierarchy;

    /// <summary>
    /// Notices a jump of the reference position and, with Far.ArrivalPacer, keeps far loading to its base budget
    /// until the game's active area there stands, at most 4 s. Returns whether a jump was seen.
    /// </summary>
    private bool Arrive()
    {
        // Both flags hold for this frame only and are worked out afresh on each call.
        _arriving = false;
        _crossed = false;
        ZNet net = ZNet.instance;
        if (net == null) return false;
        Vector3 pos = net.GetReferencePosition();
        // The first call has nothing to compare with and never counts as a jump.
        float step = _refKnown ? Utils.DistanceXZ(pos, _refAt) : 0f;
        bool jumped = step > JumpDistance;
        _crossed = step > CrossDistance;
        _refAt = pos;
        _refKnown = true;
        float now = Time.time;
        if (jumped)
        {
            LabArrivals++;
            _jumpFrame = Time.frameCount;
            // A new jump closes the running hold first, so its seconds are counted before the next
            // hold starts.
            if (_arrivedAt >= 0f) EndArrival(now, false, "another jump");
            if (FarFlags.ArrivalPacer)
            {
                _arrivedAt = now;
                Plugin.Debug($"Far.ArrivalPacer: f{Time.frameCount} the reference position jumped {step:0} m; far loading keeps to its base budget "
                    + $"until the game's active area there stands (at most {ArrivalMaxSeconds:0} s)");
            }
        }
        if (_arrivedAt < 0f) return jumped;
        bool late = now - _arrivedAt >= ArrivalMaxSeconds;
        if (!FarFlags.ArrivalPacer || late || ZoneSystem.instance == null
            || ZoneSystem.instance.IsActiveAreaLoaded())
            EndArrival(now, late, late ? "at the cap" : FarFlags.ArrivalPacer ? "the game's active area stands" : "switched off");
        else if (!LoadingScreen())
        {
            _arriving = true;
            LabArrivalFrames++;
        }
        return jumped;
    }

    /// <summary>The hold has ended; says why and what it cost.</summary>
    private void EndArrival(float now, bool late, string why)
    {
        double held = now - _arrivedAt;
        LabArrivalSeconds += held;
        if (held > LabArrivalSecondsMax) LabArrivalSecondsMax = held;
        if (late) LabArrivalTimeouts++;
        _arrivedAt = -1f;
        Plugin.Debug($"Far.ArrivalPacer: f{Time.frameCount} arrival over after {held:0.00} s ({why})");
    }

    /// <summary>
    /// Whether this far portal is the nearest wanted one while the arrival pacer is on; if so, marks this frame
    /// as one that makes it at once.
    /// </summary>
    private bool AtOnce(ZDO far)
    {
        if (!FarFlags.ArrivalPacer || _wanted.Count == 0 || _wanted[0].Item1 != far) return false;
        _atOnceFrame = Time.frameCount;
        LabArrivalAtOnce++;
        return true;
    }

    /// <summary>
    /// Whether this far portal is the nearest wanted one; if so, marks this frame as one that makes it at once.
    /// </summary>
    private bool CrossNearest(ZDO far, bool jumped)
    {
        if (_wanted.Count == 0 || _wanted[0].Item1 != far) return false;
        _atOnceFrame = Time.frameCount;
        // This counts only on a jump frame with the pacer on, as AtOnce does.
        if (jumped && FarFlags.ArrivalPacer) LabArrivalAtOnce++;
        return true;
    }

    /// <summary>The spare region's terrain, when it is still the same place.</summary>
    private FarTerrain TakeSpare(Vector3 center)
    {
        if (_spare == null || Utils.DistanceXZ(_spareAt, center) > 1f) return null;
        FarTerrain mesh = _spare;
        // The terrain now belongs to the caller; clearing the field keeps DropSpare from
        // destroying it.
        _spare = null;
        LabSparesTaken++;
        return mesh;
    }

    private void DropSpare()
    {
        _spare?.Destroy();
        _spare = null;
    }

    /// <summary>
    /// Builds terrain ahead for the far side of the nearest active portal that no drawn area already carries,
    /// so the next area can take it when it is made there.
    /// </summary>
    private void SpareStep(double budget, bool pacer, bool zoneBegun, ref bool built)
    {
        Player player = Player.m_localPlayer;
        if (!FarFlags.CrossAtOnce || player == null || ZNet.instance == null)
        {
            DropSpare();
            return;
        }
        Vector3 reference = ZNet.instance.GetReferencePosition();
        PortalLink link = null;
        float best = float.MaxValue;
        foreach (PortalLink l in PortalLink.All)
        {
            if (!l.IsActive || !l.FrameSet) continue;
            // a portal that already has the spare keeps it within a wider reach than a new one gets (8 m)
            float keep = _spare != null && Utils.DistanceXZ(_spareAt, l.transform.position) <= 1f ? SpareKeep : SpareReach;
            // Distance here is full 3D, unlike the XZ checks elsewhere, and is compared squared
            // against keep².
            float d = (l.Frame.Center - reference).sqrMagnitude;
            if (d < keep * keep && d < best) { best = d; link = l; }
        }
        // the drawn region wins every overlap, so a spare with nothing left to give is dropped at once
        ZDO partner = link != null && link.Partner != null ? link.Partner.PartnerZdo : null;
        if (partner == null || _byPortal.TryGetValue(partner.m_uid, out Area drawn) && !drawn.Draining && drawn.Terrain != null)
        {
            DropSpare();
            return;
        }
        Vector3 at = partner.GetPosition();
        // A spare built for another partner is dropped before one is started here.
        if (_spare != null && Utils.DistanceXZ(_spareAt, at) > 1f) DropSpare();
        if (_spare == null)
        {
            _spare = new FarTerrain(at);
            _spareAt = at;
            LabSparesBuilt++;
        }
        BuildTerrain(_spare, budget, pacer, zoneBegun, ref built);
    }

    /// <summary>
    /// Hands the built far terrain of the area nearest the reference position (within 32 m) over at that position.
    /// </summary>
    private void HandOffArrival()
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        Vector3 pos = net.GetReferencePosition();
        Area near = null;
        float best = ArriveReach;
        foreach (Area a in _areas)
        {
            // Only built terrain of areas that are not draining is handed over, and only when
            // strictly within ArriveReach.
            if (a.Draining || a.Terrain == null || !a.Terrain.Built) continue;
            float d = Utils.DistanceXZ(a.Center, pos);
            if (d < best) { best = d; near = a; }
        }
        if (near != null) FarTerrain.HandOff(near.Terrain, pos);
    }

    /// <summary>While an arrival holds, new far zones wait; counts the frames in which that happened.</summary>
    private bool ArrivalHoldsZone()
    {
        if (!_arriving) return false;
        if (_zoneHeldFrame != Time.frameCount) { _zoneHeldFrame = Time.frameCount; LabArrivalZonesHeld++; }
        return true;
    }

    /// <summary>
    /// Whether a window's go-live runs this frame. Outside an arrival hold every go-live runs; during one only
    /// the first go-live of each frame does, and the rest wait for later frames.
    /// </summary>
    private bool GoLive()
    {
        if (!_arriving) return true;
        // The first go-live of a frame runs and marks the frame; every later one in that frame is
        // counted as put off.
        if (_liveFrame != Time.frameCount) { _liveFrame = Time.frameCount; return true; }
        LabArrivalLiveHeld++;
        return false;
    }

    /// <summary>Records what the landing frame cost, on the frame of a jump.</summary>
    internal void ArrivalFrameDone(long began)
    {
        // Only the frame of the jump is measured; any other frame leaves the figures alone.
        if (_jumpFrame != Time.frameCount) return;
        long ticks = Stopwatch.GetTimestamp() - began;
        // a select that began before this measure counts too
        if (_jumpSelectBegan < began) ticks += _jumpSelectTicks;
        // With a Stopwatch frequency of 10 000 000 per second, 25 000 ticks is 2.5 ms.
        double ms = ticks * 1000.0 / Stopwatch.Frequency;
        LabArrivalFrameMs = ms;
        if (ms > LabArrivalFrameMsMax) LabArrivalFrameMsMax = ms;
    }

    private int LoadedZones(Area a)
    {
        int n = 0;
        // ZoneSystem.instance must be set before this is called.
        foreach (Vector2s z in a.Zones) if (ZoneSystem.instance.IsZoneLoaded(z)) n++;
        return n;
    }

    internal bool LabIsRecent(ZDO z) => z != null && _recent.ContainsKey(z);

    /// <summary>
    /// Fills <paramref name="into"/> with the lively instances of the far areas that lie within
    /// <paramref name="reach"/> of any of the points; draining areas count only when asked.
    /// </summary>
    internal void InstancesNear(List<Vector3> points, float reach, List<ZNetView> into, bool draining = false)
    {
        // The list is cleared first, so it holds only this call's results.
        into.Clear();
        if (ZNetScene.instance == null) return;
        float reach2 = reach * reach;
        foreach (Area a in _areas)
        {
            if (a.Draining && !draining) continue;
            if (FarFlags.LinkScaling)
            {
                _areaPoints.Clear();
                // a point only matters here if it is near enough to this area
                foreach (Vector3 p in points) if (Utils.DistanceXZ(p, a.Center) < reach + JumpDistance) _areaPoints.Add(p);
                if (_areaPoints.Count == 0) continue;
                foreach (ZNetView c in a.Lively)
                {
                    if (c == null) continue;
                    Vector3 at = c.transform.position;
                    // The loop stops at the first point in reach, so each instance is added only
                    // once.
                    foreach (Vector3 p in _areaPoints) if ((at - p).sqrMagnitude < reach2) { into.Add(c); break; }
                }
                continue;
            }
            bool poke = false;
            foreach (Vector3 p in points) poke |= Utils.DistanceXZ(p, a.Center) < reach + JumpDistance;
            if (!poke) continue;
            foreach (ZNetView c in a.Lively)
            {
                if (c == null) continue;
                Vector3 at = c.transform.position;
                bool ins = false;
                foreach (Vector3 p in points) ins |= (at - p).sqrMagnitude < reach2;
                if (ins) into.Add(c);
            }
        }
    }

    private void ScanLively()
    {
        ZNetScene scene = ZNetScene.instance;
        float hold = TrackHoldMax;
        // With instances born live, passes repeat after the shorter ShimLivelyEvery.
        if (_shimReg != null && BornLive()) { hold = ShimLivelyEvery; TakeBorn(scene); }
        int instBudget = BornPerFrame;
        foreach (Area a in _areas)
        {
            if (a.Draining || !Stands(a)) continue;
            // The hold applies between whole passes: ScannedAt moves only when one finishes.
            if (Time.time - a.ScannedAt < hold) continue;
            int count = a.Near.Count + a.Distant.Count;
            while (instBudget > 0 && a.ScanAt < count)
            {
                ZDO z = a.ScanAt < a.Near.Count ? a.Near[a.ScanAt] : a.Distant[a.ScanAt - a.Near.Count];
                a.ScanAt++;
                instBudget--;
                ZNetView v = scene.FindInstance(z);
                if (v != null && IsLively(v)) a.LivelyNext.Add(v);
            }
            // Lively is swapped only when a whole pass has finished, so a pass spread over many
            // frames never leaves it half filled or empty.
            if (a.ScanAt >= count) { a.Lively.Clear(); a.Lively.AddRange(a.LivelyNext); a.LivelyNext.Clear(); a.ScanAt = 0; a.ScannedAt = Time.time; }
            // The instance budget is shared by all areas; once it is spent, the remaining areas
            // wait for the next frame.
            if (instBudget <= 0) return;
        }
    }

    private static bool IsLively(ZNetView v)
        => v.GetComponentInChildren<ParticleSystem>(true) != null
            || v.GetComponent<Character>() != null
            || v.GetComponent<Fish>() != null
            || v.GetComponent<RandomFlyingBird>() != null;

    // -- instance AI freeze ---------------------------------------------
    private void UpdateSight()
    {
        if (_sectorOn) { UpdateSightSector(); return; }
        UpdateSightLists();
        EnsureAwakeSet();
    }

    private void UpdateSightLists()
    {
        // a paused area the player stands near wakes at once
        Player p = Player.m_localPlayer;
        // This wake runs on every call, before the one-second throttle below.
        if (p != null && _paused.Count > 0)
            foreach (Area a in _areas)
                if (_paused.ContainsKey(a.Portal) && Utils.DistanceXZ(p.transform.position, a.Center) < JumpDistance)
                { _watchedAt[a.Portal] = Time.time; Wake(a); }
        if (FarFlags.SleepBudget) { UpdateSightSpread(); return; }
        if (Time.time < _sightCheckAt) return;
        _sightCheckAt = Time.time + 1f;
        foreach (PortalLink l in PortalLink.All)
            if (l.PartnerZdo != null && l.Watched)
            {
                _watchedAt[l.PartnerZdo.m_uid] = Time.time;
                if (_shimReg != null && _byPortal.TryGetValue(l.PartnerZdo.m_uid, out Area shimArea)) WatchMates(shimArea, Time.time, false);
            }
        foreach (Area a in _areas)
        {
            if (a.Draining || !Stands(a)) continue;
            float since;
            // A portal counts as watched for 3 s after it was last seen so.
            bool watched = _watchedAt.TryGetValue(a.Portal, out since) && Time.time - since < 3f;
            bool asleep = _paused.ContainsKey(a.Portal);
            // An area sleeps only after its first full scan, once Lively has been filled.
            if (watched && asleep) Wake(a);
            else if (!watched && !asleep && a.ScannedAt > 0f) Sleep(a);
        }
    }

    private void Sleep(Area a)
    {
        a.Turn = 0;
        List<ParticleSystem> systems = new List<ParticleSystem>();
        List<GameObject> frozen = new List<GameObject>();
        bool pauseSystems = !FarFlags.ParticleWindowGate;
        foreach (ZNetView v in a.Lively)
        {
            if (v == null) continue;
            if (_shimReg != null && !ShimHolds(a, v)) continue;
            if (pauseSystems)
            {
                // Only active systems that are playing are paused, and Wake resumes only those;
                // with Far.ParticleWindowGate on, none are.
                v.GetComponentsInChildren<ParticleSystem>(false, s_systems);
                foreach (ParticleSystem ps in s_systems)
                    if (ps.isPlaying) { ps.Pause(false); systems.Add(ps); }
            }
            // freezing the GameObject also ends its Update()
            if (Freezable(v, a))
            {
                v.gameObject.SetActive(false);
                frozen.Add(v.gameObject);
            }
        }
        // The entry is stored even when both lists are empty: its presence in _paused is what
        // marks the area asleep for UpdateSightLists and Wake.
        _paused[a.Portal] = systems;
        _frozen[a.Portal] = frozen;
    }

    // What may be switched off: an active object at least 15 m from the area's centre that is a character
    // neither a player, tamed nor alerted, or a fish or a bird.
    private static bool Freezable(ZNetView v, Area a)
    {
        GameObject go = v.gameObject;
        // An object already off is left out, so Wake never switches on one that something else had
        // disabled.
        if (!go.activeSelf) return false;
        if ((v.transform.position - a.Center).sqrMagnitude < 15f * 15f) return false;
        if (v.TryGetComponent(out Character c))
        {
            if (c.IsPlayer() || c.IsTamed()) return false;
            BaseAI ai = c.GetBaseAI();
            return ai == null || !ai.IsAlerted();
        }
        return v.TryGetComponent<Fish>(out _) || v.TryGetComponent<RandomFlyingBird>(out _);
    }

    private void Wake(Area a)
    {
        if (_sectorOn) { WakeZones(a); return; }
        a.Turn = 0;
        List<GameObject> objs;
        if (_frozen.TryGetValue(a.Portal, out objs))
        {
            // Only objects still off are switched on; anything already back is left as it is.
            foreach (GameObject go in objs) if (go != null && !go.activeSelf) go.SetActive(true);
            _frozen.Remove(a.Portal);
        }
        List<ParticleSystem> list;
        if (!_paused.TryGetValue(a.Portal, out list)) return;
        foreach (ParticleSystem ps in list) if (ps != null && ps.isPaused) ps.Play(false);
        _paused.Remove(a.Portal);
    }
}
