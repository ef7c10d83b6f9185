using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan;

/// <summary>
/// While a portal shows far areas, hides their ground, water, objects, lights, particles, far clutter and claimed smoke
/// puffs from the game camera, and switches all of it back on before the next rendering. Portal side only, never synced.
/// </summary>
internal static class BaseView
{
    // What was switched off last rendering, for the watch line, counted from the lists themselves.
    internal static int LabBaseHidden;

    // Roots that are left drawn however far their area is.
    internal static readonly HashSet<Transform> Crossing = new();

    /// <summary>
    /// Watch-line counts: zones tracked, zones in view, and instances listed in total.
    /// </summary>
    internal static int LabZones;
    internal static int LabZonesInView;
    internal static long LabListed;

    /// <summary>Zone cells along each side of the zone map, centred on the world's origin.</summary>
    private const int ZoneSpan = 512;
    /// <summary>Widens each zone's box by this much each way, so nothing poking over the boundary steps out as the zone does.</summary>
    private const float ZoneMargin = 16f;
    /// <summary>Objects tower over their zone's ground, so the zone's box reaches this far above it.</summary>
    private const float AboveGround = 96f;
    /// <summary>Props seat themselves below their own zone's ground, so the zone's box reaches this far below it.</summary>
    private const float BelowGround = 32f;
    /// <summary>Instances listed a frame at least, before the time budget may stop the listing.</summary>
    private const int ListAtLeast = 8;
    /// <summary>
    /// Grass root children examined per frame in the clutter walk.
    /// </summary>
    private const int ClutterPerFrame = 256;
    /// <summary>Milliseconds a frame the listing of objects may take.</summary>
    private const double ListBudgetMs = 0.25;
    /// <summary>
    /// Seconds before a close zone's objects are listed again, and before an instance's Parts are
    /// refilled.
    /// </summary>
    private const float ZoneRelist = 2f;
    private const float ViewRelist = 10f;

    /// <summary>
    /// Per map cell, one plus the zone's place in s_zones, or 0 for none. A fresh array therefore
    /// means no zones.
    /// </summary>
    private static int[] s_zoneOf;
    /// <summary>
    /// Stamped on each zone rebuilt. Zones without the current stamp are dropped or kept in Zones.
    /// </summary>
    private static int s_mark;

    // What the zone layout was made under, so it is not redone every frame for something that has not changed.
    private static int s_version = int.MinValue;
    private static bool s_classic;
    private static Vector2s s_me;
    private static int s_near = -1;
    private static int s_total = -1;
    private static float s_zonesAt;

    private static readonly List<LightEntry> s_lights = new();
    private static readonly List<Lively> s_lively = new();
    private static List<Renderer> s_clutter = new();
    private static List<Renderer> s_clutterNext = new();
    private static int s_clutterCursor;
    private static Vector3 s_clutterFrom;
    private static bool s_clutterHas;

    private static readonly Dictionary<ZNetView, Parts> s_parts = new();
    private static readonly Dictionary<ZNetView, ParticleSystemRenderer[]> s_particlesOf = new();
    private static readonly Dictionary<LightLod, bool> s_lightDistant = new();
    private static readonly List<Renderer> s_hidden = new();
    private static readonly List<Light> s_off = new();

    private static readonly Plane[] s_planes = new Plane[6];
    private static readonly List<Renderer> s_renderers = new();
    private static readonly List<LODGroup> s_groups = new();
    private static readonly List<ParticleSystemRenderer> s_particles = new();
    private static readonly List<ZNetView> s_views = new();
    private static readonly List<Vector3> s_points = new();
    private static readonly Dictionary<Renderer, int> s_lodOf = new();
    private static readonly List<ZNetView> s_gone = new();
    private static readonly ParticleSystemRenderer[] s_noParticles = Array.Empty<ParticleSystemRenderer>();
    private static readonly Stopwatch s_watch = new();

    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> s_objectsBySector =
        AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly AccessTools.FieldRef<Heightmap, MeshRenderer> s_heightmapRenderer =
        AccessTools.FieldRefAccess<Heightmap, MeshRenderer>("m_meshRenderer");
    private static readonly AccessTools.FieldRef<HashSet<LightLod>> s_lodLights =
        AccessTools.StaticFieldRefAccess<HashSet<LightLod>>(AccessTools.Field(typeof(LightLod), "m_lights"));
    private static readonly AccessTools.FieldRef<LightLod, Light> s_lodLight =
        AccessTools.FieldRefAccess<LightLod, Light>("m_light");
    private static readonly AccessTools.FieldRef<ClutterSystem, GameObject> s_grassRoot =
        AccessTools.FieldRefAccess<ClutterSystem, GameObject>("m_grassRoot");
    private static readonly AccessTools.FieldRef<SmokeRenderer, Dictionary<Vector3Int, List<Smoke>>> s_smokeChunks =
        AccessTools.FieldRefAccess<SmokeRenderer, Dictionary<Vector3Int, List<Smoke>>>("m_chunkedSmoke");
    private static readonly AccessTools.FieldRef<SmokeRenderer, Dictionary<Vector3Int, ParticleSystem>> s_smokeSystems =
        AccessTools.FieldRefAccess<SmokeRenderer, Dictionary<Vector3Int, ParticleSystem>>("m_chunkedParticleSystems");

    internal static void Hide(PortalSystem sys, Camera cam, bool through)
    {
        // Show runs first, so an early return below never leaves last rendering's renderers or
        // lights off.
        if (s_hidden.Count > 0 || s_off.Count > 0)
            Show();
        LabBaseHidden = 0;
        // When anything needed is missing, or there are neither areas nor zones, all state is
        // forgotten, not just shown again.
        if (!WindowFlags.BaseHidesFar || sys == null || cam == null || Plugin.Enabled is null || !Plugin.Enabled.Value
            || ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance is null || ZNetScene.instance == null
            || GameCamera.InFreeFly() || sys.Areas.Count == 0 && s_zones.Count == 0)
        {
            if (s_zones.Count > 0 || s_clutter.Count > 0)
                Forget();
            return;
        }
        // Rendering through a window hides nothing this time, but the lists are kept.
        if (through)
            return;
        try
        {
            var areas = sys.Areas;
            var now = Time.unscaledTime;
            // The order matters. Zones must come first because the lists place things with ZoneAt.
            // View must precede ListObjects, which ranks by InView and Distance. Apply uses all of
            // them.
            Zones(areas, now);
            // Once a second rather than every frame.
            if (now >= s_listsAt)
            {
                s_listsAt = now + 1f;
                ListGround();
                ListLights();
                ListLively(areas);
            }
            ListClutter();
            if (now >= s_sweepAt)
            {
                s_sweepAt = now + 10f;
                Sweep();
            }
            View(cam);
            ListObjects(areas.AreasVersion, now);
            Apply(cam);
            LabBaseHidden = s_hidden.Count + s_off.Count;
        }
        catch (Exception e)
        {
            // On any failure everything is shown again. The warning appears at most once every 10
            // seconds.
            Show();
            if (Time.unscaledTime >= s_errorAt)
            {
                s_errorAt = Time.unscaledTime + 10f;
                Plugin.Log.LogWarning("Win.BaseHidesFar: hiding the far areas from the game camera failed: " + e);
            }
        }
    }

    /// <summary>Everything this switched off is switched back on.</summary>
    internal static void Show()
    {
        for (int i = 0; i < s_hidden.Count; i++)
        {
            var r = s_hidden[i];
            if (r != null)
                r.forceRenderingOff = false;
        }
        s_hidden.Clear();
        for (int i = 0; i < s_off.Count; i++)
        {
            var l = s_off[i];
            if (l != null)
                l.enabled = true;
        }
        s_off.Clear();
    }

    internal static void Clear()
    {
        Forget();
        s_parts.Clear();
        s_particlesOf.Clear();
        s_lightDistant.Clear();
    }

    private static void Forget()
    {
        Show();
        for (int i = s_zones.Count - 1; i >= 0; i--)
            Drop(i);
        s_lights.Clear();
        s_lively.Clear();
        s_clutter.Clear();
        s_clutterNext.Clear();
        s_clutterCursor = 0;
        s_clutterHas = false;
        s_version = int.MinValue;
        s_listsAt = 0f;
        LabZones = LabZonesInView = 0;
    }

    /// <summary>The map cell of a zone id, or -1 if it is further out than the grid spans: the game's own ids run to the
    /// world's edge, so this must never assume it has one.</summary>
    private static int Index(int x, int y)
    {
        // Shifts ids -256..255 to 0..511, and the uint cast turns negatives huge, so one compare
        // checks both ends. (-256, 0) gives 256 * 512 + 0 = 131072; (256, 0) gives -1.
        uint ux = (uint)(x + 256);
        uint uy = (uint)(y + 256);
        return ux >= ZoneSpan || uy >= ZoneSpan ? -1 : (int)uy * ZoneSpan + (int)ux;
    }

    private static List<Zone> s_zones = new();
    private static readonly Stack<Zone> s_pool = new();
    // Reused for each rebuild of the zone set.
    private static readonly HashSet<Vector2s> s_set = new();

    private sealed class Zone
    {
        public Vector2s Id;
        public int Index;
        public int Mark;
        public float MinY, MaxY;
        public bool HasGround;

        public bool Near, Ring, InView, Close;
        public float Distance;
        // Filled once a second: the zone's terrain and water renderers.
        public readonly List<Renderer> Ground = new();
        /// <summary>
        /// Items is what Apply uses. Next is filled by the slice walk and swapped in once the walk
        /// is complete.
        /// </summary>
        public List<Item> Items = new();
        // Filled a slice at a time under a time budget, then swapped in for Items.
        public List<Item> Next = new();
        public readonly List<ZDO> Snapshot = new();
        /// <summary>
        /// -1 when no walk is under way; otherwise the place in Snapshot to carry on from.
        /// </summary>
        public int Cursor = -1;
        /// <summary>The AreasVersion this zone's instances were last listed under.</summary>
        public int ListedVersion = int.MinValue;
        public float ListedAt = float.NegativeInfinity;

        /// <summary>
        /// Leaves the lists alone, since Drop clears them before pooling. Mark, Near and Ring are
        /// set by the caller.
        /// </summary>
        public void Reset(Vector2s id, int index)
        {
            Id = id;
            Index = index;
            HasGround = false;
            Cursor = -1;
            ListedVersion = int.MinValue;
            ListedAt = float.NegativeInfinity;
        }

        public void Clear()
        {
            Ground.Clear();
            Items.Clear();
            Next.Clear();
            Snapshot.Clear();
            Cursor = -1;
        }
    }

    /// <summary>Removes a zone, moving the last one into its place. Its map cell is cleared, so a zone loaded again later
    /// is built afresh rather than found by a stale number.</summary>
    private static void Drop(int i)
    {
        var z = s_zones[i];
        // The moved zone's cell is given its new place, i + 1, so s_zoneOf and s_zones stay in
        // step.
        s_zoneOf[z.Index] = 0;
        int last = s_zones.Count - 1;
        if (i != last)
        {
            var moved = s_zones[last];
            s_zones[i] = moved;
            s_zoneOf[moved.Index] = i + 1;
        }
        s_zones.RemoveAt(last);
        z.Clear();
        s_pool.Push(z);
    }

    private static Zone ZoneAt(int index) =>
        index >= 0 && s_zoneOf is not null && s_zoneOf[index] > 0 ? s_zones[s_zoneOf[index] - 1] : null;

    private static Zone ZoneAt(Vector3 point)
    {
        var z = ZoneSystem.GetZone(point);
        return ZoneAt(Index(z.x, z.y));
    }

    private static void Zones(RemoteAreas areas, float now)
    {
        var net = ZNet.instance;
        var me = ZoneSystem.GetZone(net.GetReferencePosition());
        var sim = net.GetSyncedSimulationDistance();
        // Any change in the inputs rebuilds at once; otherwise the rebuild happens at most once a
        // second. Clearing s_listsAt relists ground, lights and particles this same frame.
        bool changed = areas.AreasVersion != s_version || me != s_me || sim.NearSimulationDistance != s_near
            || sim.TotalSimulationDistance != s_total || sim.IsClassic != s_classic;
        if (!changed && now < s_zonesAt)
            return;
        s_zonesAt = now + 1f;
        if (changed)
            s_listsAt = 0f;
        s_version = areas.AreasVersion;
        s_me = me;
        s_near = sim.NearSimulationDistance;
        s_total = sim.TotalSimulationDistance;
        s_classic = sim.IsClassic;

        s_set.Clear();
        for (int i = 0; i < areas.Count; i++)
        {
            var ids = areas.AreaZones(i);
            for (int j = 0; j < ids.Count; j++)
                if (!NearHas(ids[j]))
                    s_set.Add(ids[j]);
        }
        // Made once: 512 * 512 cells, 262144 ints.
        s_zoneOf ??= new int[ZoneSpan * ZoneSpan];
        s_mark++;
        foreach (var id in s_set)
        {
            int i = Index(id.x, id.y);
            // Ids off the grid get no zone and are never hidden.
            if (i < 0)
                continue;
            var z = ZoneAt(i);
            if (z is null)
            {
                z = s_pool.Count > 0 ? s_pool.Pop() : new Zone();
                z.Reset(id, i);
                s_zones.Add(z);
                s_zoneOf[i] = s_zones.Count;
            }
            z.Mark = s_mark;
            z.Near = NearHas(id);
            z.Ring = RingHas(id);
        }
        s_set.Clear();
        var zs = ZoneSystem.instance;
        // Walks down, because Drop moves the last zone into slot i, and that zone has already been
        // looked at.
        for (int i = s_zones.Count - 1; i >= 0; i--)
        {
            var z = s_zones[i];
            if (z.Mark != s_mark)
            {
                // No longer any area's but still loaded outside the near radius: kept until the game unloads it.
                if (zs.IsZoneLoaded(z.Id) && !NearHas(z.Id)) { z.Mark = s_mark; z.Near = false; z.Ring = RingHas(z.Id); }
                else Drop(i);
            }
        }
        LabZones = s_zones.Count;
    }

    /// <summary>Whether a zone is inside the game's own near simulation radius around the player.</summary>
    private static bool NearHas(Vector2s z)
    {
        int dx = Mathf.Abs(z.x - s_me.x), dy = Mathf.Abs(z.y - s_me.y);
        // A square test first, then the game's own radius test unless classic. dx + dy == 0 is the
        // player's own zone.
        return dx <= s_near && dy <= s_near
            && (s_classic || dx + dy == 0 || ZoneSystem.instance.ZonesWithinRadius(s_me, z, s_near, false));
    }

    private static bool RingHas(Vector2s z)
    {
        int dx = Mathf.Abs(z.x - s_me.x), dy = Mathf.Abs(z.y - s_me.y);
        return dx <= s_total && dy <= s_total
            && (s_classic || dx + dy == 0 || ZoneSystem.instance.ZonesWithinRadius(s_me, z, s_total, true));
    }

    /// <summary>Whether the game itself keeps a zone's objects: near ones always, distant ones within the whole radius.</summary>
    private static bool GameHas(Vector2s z, bool distant) => NearHas(z) || distant && RingHas(z);

    private static void ListGround()
    {
        // Cleared first, so a zone whose heightmap is gone loses its ground and its height span.
        for (int i = 0; i < s_zones.Count; i++)
        {
            var z = s_zones[i];
            z.Ground.Clear();
            z.HasGround = false;
        }
        var heightmaps = Heightmap.GetAllHeightmaps();
        for (int i = 0; i < heightmaps.Count; i++)
        {
            var hm = heightmaps[i];
            if (hm == null)
                continue;
            var z = ZoneAt(hm.transform.position);
            if (z is null)
                continue;
            var r = s_heightmapRenderer(hm);
            if (r == null)
                continue;
            z.Ground.Add(r);
            var b = r.bounds;
            Spans(z, b.min.y, b.max.y);
        }
        var waters = WaterVolume.Instances;
        for (int i = 0; i < waters.Count; i++)
        {
            var w = waters[i];
            if (w == null || w.m_waterSurface == null)
                continue;
            var z = ZoneAt(w.transform.position);
            if (z is null)
                continue;
            // Only the surface's height, not its whole bounds, so a surface spanning two zones does not loosen either.
            z.Ground.Add(w.m_waterSurface);
            float y = w.m_waterSurface.transform.position.y;
            Spans(z, y, y);
        }
    }

    /// <summary>
    /// The first ground sets the span; later ground only widens it.
    /// </summary>
    private static void Spans(Zone z, float min, float max)
    {
        if (!z.HasGround) { z.HasGround = true; z.MinY = min; z.MaxY = max; return; }
        z.MinY = Mathf.Min(z.MinY, min);
        z.MaxY = Mathf.Max(z.MaxY, max);
    }

    private static void ListLights()
    {
        s_lights.Clear();
        var set = s_lodLights();
        if (set is null)
            return;
        // Bounded, so entries for lights long gone do not pile up.
        if (s_lightDistant.Count > 4096)
            s_lightDistant.Clear();
        foreach (var lod in set)
        {
            if (lod == null)
                continue;
            var z = ZoneSystem.GetZone(lod.transform.position);
            int i = Index(z.x, z.y);
            if (ZoneAt(i) is null)
                continue;
            // The light the LightLod itself drives, not just any light below it.
            var light = s_lodLight(lod);
            if (light == null)
                continue;
            // The distant flag is looked up once per LightLod and then taken from the cache.
            if (!s_lightDistant.TryGetValue(lod, out bool distant))
            {
                var owner = lod.GetComponentInParent<ZNetView>();
                distant = owner != null && owner.m_distant;
                s_lightDistant[lod] = distant;
            }
            s_lights.Add(new LightEntry { Light = light, Index = i, Distant = distant });
        }
    }

    private static void ListLively(RemoteAreas areas)
    {
        s_lively.Clear();
        s_points.Clear();
        // Every area's centre, with a reach wide enough for that area's farthest zone.
        var points = s_points;
        float far = 0f;
        for (int i = 0; i < areas.Count; i++)
        {
            var c = areas.AreaZone(i);
            points.Add(ZoneSystem.GetZonePos(c));
            var ids = areas.AreaZones(i);
            int span = 0;
            for (int j = 0; j < ids.Count; j++)
                span = Mathf.Max(span, Mathf.Max(Mathf.Abs(ids[j].x - c.x), Mathf.Abs(ids[j].y - c.y)));
            // A zone's diagonal per zone of span, so the farthest corner is inside the reach.
            far = Mathf.Max(far, (span + 1) * 64f * 1.4143f);
        }
        var views = s_views;
        var particles = s_particles;
        if (points.Count == 0)
            return;
        // Bounded, so entries for instances long gone do not pile up.
        if (s_particlesOf.Count > 20000)
            s_particlesOf.Clear();
        areas.InstancesNear(points, far, views, true);
        for (int i = 0; i < views.Count; i++)
        {
            var view = views[i];
            if (view == null)
                continue;
            var z = ZoneSystem.GetZone(view.transform.position);
            int zi = Index(z.x, z.y);
            if (ZoneAt(zi) is null)
                continue;
            if (!s_particlesOf.TryGetValue(view, out var rs))
            {
                view.GetComponentsInChildren(true, particles);
                // An instance without particles gets the shared empty array, so it is skipped from
                // then on without another search.
                rs = particles.Count > 0 ? particles.ToArray() : s_noParticles;
                particles.Clear();
                s_particlesOf[view] = rs;
            }
            if (rs.Length == 0)
                continue;
            var owner = view.GetZDO();
            // The ZDO's Distant flag when there is a ZDO, else the view's own.
            s_lively.Add(new Lively { Renderers = rs, Root = view.transform, Index = zi, Distant = owner is not null ? owner.Distant : view.m_distant });
        }
        views.Clear();
    }

    /// <summary>The clutter beyond the game's own clutter distance, walked a slice of the grass root at a time and swapped
    /// in once the walk is done; instanced patches are left out.</summary>
    private static void ListClutter()
    {
        var cs = ClutterSystem.instance;
        var root = cs != null ? s_grassRoot(cs) : null;
        var player = Player.m_localPlayer;
        if (root == null || player == null)
        {
            s_clutter.Clear();
            s_clutterNext.Clear();
            s_clutterCursor = 0;
            s_clutterHas = false;
            return;
        }
        var t = root.transform;
        int n = t.childCount;
        var me = player.transform.position;
        // For example, a clutter distance of 80 and patches of 10 give a reach of 87.5.
        float reach = cs.m_distance + cs.m_grassPatchSize * 0.75f;
        // Measured against the previous frame's position, so only a jump of more than one patch in
        // a single frame counts.
        bool moved = s_clutterHas && Utils.DistanceXZ(me, s_clutterFrom) > cs.m_grassPatchSize;
        s_clutterFrom = me;
        s_clutterHas = true;
        if (moved)
        {
            // What the player has come near is left to the game; the walk starts over.
            int kept = 0;
            for (int i = 0; i < s_clutter.Count; i++)
            {
                var r = s_clutter[i];
                // Keeps only renderers still beyond reach, and drops destroyed ones.
                if (r == null || Utils.DistanceXZ(r.transform.position, me) <= reach)
                    continue;
                s_clutter[kept++] = r;
            }
            s_clutter.RemoveRange(kept, s_clutter.Count - kept);
            s_clutterNext.Clear();
            s_clutterCursor = 0;
        }
        // Only what is beyond the game's own clutter distance; everything inside it the game handles itself.
        int next = Mathf.Min(n, s_clutterCursor + ClutterPerFrame);
        for (int i = s_clutterCursor; i < next; i++)
        {
            var child = t.GetChild(i);
            if (child.TryGetComponent<InstanceRenderer>(out _))
                continue;
            if (Utils.DistanceXZ(child.position, me) <= reach)
                continue;
            child.GetComponentsInChildren(true, s_renderers);
            s_clutterNext.AddRange(s_renderers);
            s_renderers.Clear();
        }
        s_clutterCursor = next;
        if (next < n)
            return;
        // The finished list becomes current, and the old one is reused as the next buffer.
        var done = s_clutterNext;
        s_clutterNext = s_clutter;
        s_clutter = done;
        s_clutterNext.Clear();
        s_clutterCursor = 0;
    }

    private static float s_listsAt, s_sweepAt, s_errorAt;

    /// <summary>How far below the last level's transition height a group is still drawn at that level.</summary>
    private const float LodMargin = 0.75f;

    /// <summary>The keep level of a group that has lapsed to nothing.</summary>
    private const int Culled = -100;

    /// <summary>This render's per-LODGroup keep level - Culled for every group already lapsed to nothing, which none of
    /// that group's renderers may bring back. Only ever grows, only ever refilled.</summary>
    private static int[] s_level = new int[16];

    private static void Sweep()
    {
        // Over 4096 entries, destroyed views are removed. Over 60000 everything is dropped, and
        // PartsOf fills entries again as needed.
        if (s_parts.Count > 4096)
        {
            foreach (var kv in s_parts)
                if (kv.Key == null)
                    s_gone.Add(kv.Key);
            for (int i = 0; i < s_gone.Count; i++)
                s_parts.Remove(s_gone[i]);
            s_gone.Clear();
        }
        if (s_parts.Count > 60000)
            s_parts.Clear();
    }

    private static void View(Camera cam)
    {
        GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        var eye = cam.transform.position;
        float shadows = QualitySettings.shadowDistance;
        float nearer = WindowLayerCull.Radius > 0f ? WindowLayerCull.Radius : float.MaxValue;
        int shown = 0;
        for (int i = 0; i < s_zones.Count; i++)
        {
            var z = s_zones[i];
            var c = ZoneSystem.GetZonePos(z.Id);
            // 48 is half a 64-unit zone plus ZoneMargin. Without ground the box runs from -1000 to
            // 3000.
            float low = z.HasGround ? z.MinY - BelowGround : -1000f, high = z.HasGround ? z.MaxY + AboveGround : 3000f;
            var min = new Vector3(c.x - 48f, low, c.z - 48f);
            var max = new Vector3(c.x + 48f, high, c.z + 48f);
            // The box's closest point to the eye, so the distance is 0 with the eye inside.
            var box = Vector3.Max(min, Vector3.Min(max, eye));
            float distance = Vector3.Distance(eye, box);
            z.Distance = distance;
            // Anything nearer than the shadow distance counts as in view, in the frustum or not.
            z.InView = distance < shadows || InFrustum(min, max);
            // With no positive WindowLayerCull.Radius every zone is close.
            z.Close = distance < nearer;
            if (z.InView)
                shown++;
        }
        LabZonesInView = shown;
    }

    private static bool InFrustum(Vector3 min, Vector3 max)
    {
        for (int i = 0; i < s_planes.Length; i++)
        {
            var n = s_planes[i].normal;
            // The corner farthest along the plane's normal. If even that corner is behind a plane,
            // the box is outside. Boxes near corners may pass as inside.
            var p = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
            if (Vector3.Dot(n, p) + s_planes[i].distance < 0f)
                return false;
        }
        return true;
    }

    private static void ListObjects(int version, float now)
    {
        // At least ListAtLeast instances per frame, then it stops once 0.25 ms is spent. The next
        // frame carries on at the zone's Cursor.
        s_watch.Restart();
        int made = 0;
        var bySector = s_objectsBySector(ZDOMan.instance);
        var scene = ZNetScene.instance;
        for (;;)
        {
            var z = NextToList(version, now);
            if (z is null)
                return;
            if (z.Cursor < 0)
            {
                // A copy, so the game's own list may change while this one is walked a slice at a time.
                z.Snapshot.Clear();
                z.Next.Clear();
                // z.Index is used as the game's sector index, so Index must lay cells out as the
                // game's sector array does.
                var list = bySector is not null && z.Index < bySector.Length ? bySector[z.Index] : null;
                if (list is not null)
                    z.Snapshot.AddRange(list);
                z.Cursor = 0;
            }
            while (z.Cursor < z.Snapshot.Count)
            {
                if (made >= ListAtLeast && s_watch.Elapsed.TotalMilliseconds >= ListBudgetMs)
                    return;
                var zdo = z.Snapshot[z.Cursor++];
                made++;
                // The copy may hold objects moved away or destroyed since it was taken.
                if (zdo is null || zdo.GetSector() != z.Id)
                    continue;
                var v = scene.FindInstance(zdo);
                if (v == null)
                    continue;
                var p = PartsOf(v, now);
                if (p.Renderers.Length == 0)
                    continue;
                z.Next.Add(new Item { Parts = p, Distant = zdo.Distant });
                LabListed++;
            }
            (z.Items, z.Next) = (z.Next, z.Items);
            z.Next.Clear();
            z.Snapshot.Clear();
            z.Cursor = -1;
            z.ListedVersion = version;
            z.ListedAt = now;
        }
    }

    /// <summary>The zone to list next: one half-listed first, then close ones due a relisting, in view before out of it,
    /// nearest first.</summary>
    private static Zone NextToList(int version, float now)
    {
        Zone best = null;
        int bestRank = int.MaxValue;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < s_zones.Count; i++)
        {
            var z = s_zones[i];
            int rank;
            if (z.Cursor >= 0)
                rank = 0;
            else if (z.Close && (z.ListedVersion != version || now - z.ListedAt >= ZoneRelist))
                rank = z.InView ? 1 : 2;
            else
                continue;
            if (rank < bestRank || rank == bestRank && z.Distance < bestDistance)
            {
                best = z;
                bestRank = rank;
                bestDistance = z.Distance;
            }
        }
        return best;
    }

    private static Parts PartsOf(ZNetView v, float now)
    {
        // Reused within ViewRelist seconds of its last fill.
        if (s_parts.TryGetValue(v, out var p) && now - p.ListedAt < ViewRelist)
            return p;
        p ??= new Parts { View = v };
        s_parts[v] = p;
        p.ListedAt = now;
        Fill(p, v);
        return p;
    }

    /// <summary>At most once per object every ten seconds, not per recount: what it is made of, where its LOD transitions
    /// sit, and the group each renderer answers to.</summary>
    private static void Fill(Parts p, ZNetView v)
    {
        v.GetComponentsInChildren(true, s_renderers);
        int count = s_renderers.Count;
        // An unchanged still object keeps what it had.
        bool mover = v.TryGetComponent(out Character _) || v.TryGetComponent(out Rigidbody _);
        // Only a still object whose renderers are the same ones in the same order keeps its LOD
        // data. Movers are always filled again.
        if (!mover && p.Mover is false && p.Renderers is not null && SameRenderers(p.Renderers, s_renderers))
        {
            s_renderers.Clear();
            return;
        }
        if (p.Renderers is null || p.Renderers.Length != count)
        {
            p.Renderers = new Renderer[count];
            p.Level = new sbyte[count];
            p.Group = new short[count];
        }
        s_renderers.CopyTo(p.Renderers);
        s_renderers.Clear();
        p.Mover = mover;
        // Only movers keep a root, since HideObjects places them by where they are now.
        p.Root = p.Mover ? v.transform : null;
        for (int i = 0; i < count; i++)
        {
            p.Level[i] = -1;
            p.Group[i] = -1;
        }
        int groups = 0;
        if (!p.Mover && count > 0)
        {
            v.GetComponentsInChildren(true, s_groups);
            for (int g = 0; g < s_groups.Count && groups < short.MaxValue; g++)
            {
                var lg = s_groups[g];
                if (lg == null || !lg.enabled)
                    continue;
                var lods = lg.GetLODs();
                if (lods.Length == 0)
                    continue;
                if (p.GroupAt is null || p.GroupAt.Length <= groups)
                {
                    Array.Resize(ref p.GroupAt, groups + 1);
                    Array.Resize(ref p.GroupSize, groups + 1);
                    Array.Resize(ref p.Heights, groups + 1);
                }
                var t = lg.transform;
                var scale = t.lossyScale;
                p.GroupAt[groups] = t.TransformPoint(lg.localReferencePoint);
                // The group's size is scaled by the largest absolute axis of its world scale.
                p.GroupSize[groups] = lg.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                float[] heights = p.Heights[groups] is { Length: var have } && have == lods.Length ? p.Heights[groups] : new float[lods.Length];
                for (int j = 0; j < lods.Length && j < sbyte.MaxValue; j++)
                {
                    heights[j] = lods[j].screenRelativeTransitionHeight;
                    var members = lods[j].renderers;
                    if (members is null)
                        continue;
                    for (int m = 0; m < members.Length; m++)
                        if (members[m] != null && !s_lodOf.ContainsKey(members[m]))
                            s_lodOf[members[m]] = groups << 8 | j;
                }
                p.Heights[groups] = heights;
                groups++;
            }
            s_groups.Clear();
            if (s_lodOf.Count > 0)
            {
                for (int i = 0; i < count; i++)
                    if (p.Renderers[i] != null && s_lodOf.TryGetValue(p.Renderers[i], out int lod))
                    {
                        p.Group[i] = (short)(lod >> 8);
                        p.Level[i] = (sbyte)(lod & 255);
                    }
                s_lodOf.Clear();
            }
        }
        // Trimmed to the groups found this time.
        if (p.GroupAt is not null && p.GroupAt.Length != groups)
        {
            Array.Resize(ref p.GroupAt, groups);
            Array.Resize(ref p.GroupSize, groups);
            Array.Resize(ref p.Heights, groups);
        }
    }

    private static bool SameRenderers(Renderer[] had, List<Renderer> now)
    {
        if (had.Length != now.Count)
            return false;
        for (int i = 0; i < had.Length; i++)
            if (!ReferenceEquals(had[i], now[i]))
                return false;
        return true;
    }

    private static void Apply(Camera cam)
    {
        var eye = cam.transform.position;
        float tanHalf = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        // The game's LOD bias and lowest allowed level feed Pick as the game's own LOD choice
        // does.
        float bias = QualitySettings.lodBias;
        int lowest = QualitySettings.maximumLODLevel;
        for (int i = 0; i < s_zones.Count; i++)
        {
            var z = s_zones[i];
            // Near zones are the game's own. Ground is hidden in every far zone in view, objects
            // only in close ones.
            if (z.Near || !z.InView)
                continue;
            for (int j = 0; j < z.Ground.Count; j++)
                Off(z.Ground[j]);
            if (!z.Close)
                continue;
            HideObjects(z, eye, tanHalf, bias, lowest);
        }
        for (int i = 0; i < s_lights.Count; i++)
        {
            var l = s_lights[i];
            var z = ZoneAt(l.Index);
            // Lights are switched off whether their zone is in view or not. Distant lights inside
            // the game's whole radius are left to it.
            if (z is null || z.Near || l.Distant && z.Ring)
                continue;
            var light = l.Light;
            if (light != null && light.enabled)
            {
                light.enabled = false;
                s_off.Add(light);
            }
        }
        for (int i = 0; i < s_lively.Count; i++)
        {
            var l = s_lively[i];
            var z = ZoneAt(l.Index);
            if (z is null || !z.InView || z.Near || l.Distant && z.Ring)
                continue;
            // Things crossing keep their own effects.
            if (Crossing.Count > 0 && l.Root != null && Crossing.Contains(l.Root))
                continue;
            foreach (var r in l.Renderers)
                Off(r);
        }
        for (int i = 0; i < s_clutter.Count; i++)
            Off(s_clutter[i]);
        // Smoke puffs the far view claims are drawn by shared emitters, so they are hidden chunk by chunk.
        if (FarViewer.FarPuffs.Count > 0) HidePuffs();
    }

    private static void HidePuffs()
    {
        var renderer = SmokeRenderer.Instance;
        var chunks = renderer != null ? s_smokeChunks(renderer) : null;
        var systems = renderer != null ? s_smokeSystems(renderer) : null;
        if (chunks is null || systems is null)
            return;
        var claimed = FarViewer.FarPuffs;
        foreach (var kv in chunks)
        {
            var puffs = kv.Value;
            if (puffs is null || puffs.Count == 0)
                continue;
            // One emitter draws a whole chunk, so it is hidden only when the far view claims every
            // puff in that chunk.
            bool all = true;
            for (int i = 0; i < puffs.Count && all; i++)
                all = claimed.Contains(puffs[i]);
            if (!all || !systems.TryGetValue(kv.Key, out var ps) || ps == null || !ps.TryGetComponent(out ParticleSystemRenderer pr))
                continue;
            Off(pr);
        }
    }

    private static void HideObjects(Zone z, Vector3 eye, float tanHalf, float bias, int lowest)
    {
        var items = z.Items;
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var p = item.Parts;
            if (p.View == null)
                continue;
            var rs = p.Renderers;
            if (p.Mover)
            {
                // A mover is hidden whole, by where it is now, unless the game itself keeps it there.
                if (p.Root != null && (Crossing.Count == 0 || !Crossing.Contains(p.Root))
                    && !GameHas(ZoneSystem.GetZone(p.Root.position), item.Distant))
                    for (int j = 0; j < rs.Length; j++)
                        Off(rs[j]);
                continue;
            }
            // Distant objects the game keeps within its whole radius are left to it.
            if (item.Distant && z.Ring)
                continue;
            // Each LODGroup picks its own keep level.
            int groups = p.GroupAt?.Length ?? 0;
            if (s_level.Length < groups)
                s_level = new int[Mathf.NextPowerOfTwo(groups)];
            for (int g = 0; g < groups; g++)
                s_level[g] = Pick(p, g, eye, tanHalf, bias, lowest);
            for (int i2 = 0; i2 < rs.Length; i2++)
            {
                int g = p.Group[i2];
                if (g >= 0)
                {
                    int keep = s_level[g];
                    // Only renderers the game may draw now are switched off: those at the keep
                    // level or one to either side, and those in no group. The rest are left as
                    // they are.
                    if (keep == Culled || Mathf.Abs(p.Level[i2] - keep) > 1)
                        continue;
                }
                Off(rs[i2]);
            }
        }
    }

    /// <summary>The LOD level the game would draw the group at from here, or Culled once it is well past the last one.</summary>
    private static int Pick(Parts p, int g, Vector3 eye, float tanHalf, float bias, int lowest)
    {
        var heights = p.Heights[g];
        int count = heights.Length;
        // Approximates screen-relative height as size / (2 * distance * tan(fov / 2)) * bias. For
        // example, size 10 at 50 with a 60° field of view and bias 1 gives 0.173. An eye on the
        // point gives MaxValue, which picks the lowest allowed level.
        float distance = Vector3.Distance(eye, p.GroupAt[g]), spread = distance > 0.001f && tanHalf > 0f ? p.GroupSize[g] / (2f * distance * tanHalf) * bias : float.MaxValue;
        // Starts at the game's lowest allowed level, clamped to the group's levels.
        for (int j = Mathf.Clamp(lowest, 0, count - 1); j < count; j++)
            if (spread >= heights[j])
                return j;
        // Past the last transition the group still counts as drawn until 75 % of that height. With
        // a last height of 0.02 it is kept down to 0.015.
        return spread >= heights[count - 1] * LodMargin ? count - 1 : Culled;
    }

    /// <summary>Switches a renderer off and remembers it, so Show switches it back on.</summary>
    private static void Off(Renderer r)
    {
        // A renderer already off, for whatever reason, is not recorded, so Show never switches on
        // one it did not switch off.
        if (r == null || r.forceRenderingOff)
            return;
        r.forceRenderingOff = true;
        s_hidden.Add(r);
    }

    private struct LightEntry
    {
        public Light Light;
        public int Index;
        public bool Distant;
    }

    private struct Lively
    {
        public ParticleSystemRenderer[] Renderers;
        public Transform Root;
        public int Index;
        public bool Distant;
    }

    private sealed class Parts
    {
        public ZNetView View;
        public Transform Root;
        public Renderer[] Renderers;
        public sbyte[] Level;
        public short[] Group;
        public Vector3[] GroupAt;
        public float[] GroupSize;
        public float[][] Heights;
        public bool Mover;
        public float ListedAt;
    }

    private struct Item
    {
        public Parts Parts;
        public bool Distant;
    }
}
