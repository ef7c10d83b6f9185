/*
 * Gathers what a portal window's virtual view draws and records it into command buffers: the
 * proxies from ProxyDraw, the terrain heightmap patches, and the built objects near the far
 * portal. Begin runs once per view. It resolves the far portal, builds the shadow-casting volume,
 * and fills _draw, tagging each entry as visible, casting, or both. RecordBody and RecordCasters
 * then replay that list for the body pass and for each shadow cascade, and End empties it. The
 * nested Core class keeps a per-far-portal object list across frames and refreshes it in small
 * time slices on the main thread.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>The window screen's Unity implementation. Drawing: Proxies records, plus every
    /// map patch and the ZNetView core objects near the far portal. Component-free.</summary>
    internal sealed class WindowScreenContent : IWindowScreenContent
    {
        private readonly PortalSystem _sys;
        /// <summary>
        /// Far portal resolved by Begin for the current view; ProxyDraw and Core both collect
        /// around it.
        /// </summary>
        private ZDOID _far;
        private int _frame = -1;
        /// <summary>
        /// Whether ProxyDraw collected anything for this view; both record methods skip the proxy
        /// pass when false.
        /// </summary>
        private bool _proxies;
        /// <summary>
        /// Rebuilt on every successful Begin: heightmap entries first, then core object entries
        /// appended by Core.Collect.
        /// </summary>
        private readonly List<Drawable> _draw = new List<Drawable>(256);

        internal WindowScreenContent(PortalSystem sys) => _sys = sys;

        /// <summary>
        /// Returns false with a reason, before touching _draw, when proxies are not drawing or the
        /// window has no far portal.
        /// </summary>
        public bool Begin(in VirtualView v, out string why)
        {
            why = null;
            if (!FarProxies.Drawing) { why = "Far.Proxies not drawing"; return false; }
            if (!_sys.WindowFarPortal(v.Window, out _far))
            { why = "no far portal for the window"; return false; }
            _frame = Time.frameCount;
            _draw.Clear();

            _proxies = ProxyDraw.CollectVirtual(v, _far);

            // Distance-to-screen-size factor for LOD selection. With lodBias 1 and a 60° field of
            // view, tan(30°)≈0.577, so k≈1/1.155≈0.866. LevelOf multiplies an object's size by
            // k/distance to compare it with LOD transition heights.
            float k = QualitySettings.lodBias / (2f * Mathf.Tan(v.FieldOfView * 0.5f * Mathf.Deg2Rad));
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Must run before both collectors, because they test CastsIntoView against the planes
            // it fills; without it they would use the previous view's volume.
            CasterVolume(v);
            CollectMaps(v);
            // Counted before Core appends, so the remainder of _draw is the core count.
            int maps = _draw.Count;
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            Core.Collect(_sys, _far, v, k, _draw);
            long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
            // Slot 3 accumulates caster-volume and heightmap time, slot 4 core collection time,
            // converted from stopwatch ticks to milliseconds.
            WindowScreen.LabProf[3] += (t1 - t0) * WindowScreen.TickMs;
            WindowScreen.LabProf[4] += (t2 - t1) * WindowScreen.TickMs;
            LabMaps = maps; LabCore = _draw.Count - maps; LabRenders++;
            return true;
        }

        public Light Sun => EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        /// <summary>
        /// Resolution chosen by the portal system for the current sun light.
        /// </summary>
        public int ShadowMapSize => _sys.VirtualShadowRes(Sun);

        public int RecordBody(CommandBuffer cb, in VirtualView v)
        {
            // The Proxies first.
            int n = _proxies ? ProxyDraw.RecordVirtualBody(cb) : 0;

            // Body pass draws only entries flagged InView; casting-only entries are left for
            // RecordCasters.
            for (int i = 0; i < _draw.Count; i++)
            {
                var d = _draw[i];
                if (!d.InView) continue;
                n += Draw(cb, d, false);
            }
            return n;
        }

        // Scene shadow maps: everything that casts into the view, even what's outside it,
        // as long as the cascade receives it.
        public int RecordCasters(CommandBuffer cb, in VirtualView v, in VirtualCascade c)
        {
            // Entries must both cast into the view volume and fall inside this cascade's casting
            // test, so one list serves every cascade.
            int n = _proxies ? ProxyDraw.RecordVirtualCasters(cb, c) : 0;
            for (int i = 0; i < _draw.Count; i++)
            {
                var d = _draw[i];
                if (!d.Casts) continue;
                if (!c.Casts(d.Center, d.Radius)) continue;
                n += Draw(cb, d, true);
            }
            return n;
        }

        public ReflectionProbe Probe(in VirtualView v) => _sys.VirtualProbeAt(v.Eye);

        public Material Fog(in VirtualView v, Vector3[] corners, out int pass)
            => FogCommandBuffer.Virtual(corners, out pass);

        /// <summary>
        /// Drops the frame's renderer and mesh references once the view is done.
        /// </summary>
        public void End() => _draw.Clear();

        // ------------------------------------------------------------------ draw

        private static int Draw(CommandBuffer cb, in Drawable d, bool caster)
        {
            // Returns the number of submesh draws recorded; an entry with a destroyed renderer or
            // no mesh records nothing.
            var r = d.Renderer;
            if (r == null || d.Mesh == null) return 0;

            // Core entries carry one material per slot; heightmap entries carry a single Material
            // and count as one slot.
            int subs = d.Materials != null ? d.Materials.Length : 1;
            int meshSubs = d.Mesh.subMeshCount;
            int drawn = 0;
            Matrix4x4 m = r.localToWorldMatrix;

            for (int s = 0; s < subs; s++)
            {
                var mat = d.Materials != null ? d.Materials[s] : d.Material;
                if (mat == null) continue;
                // Queues above 2500 are beyond the opaque range, so they get no deferred or caster
                // draw; skips are counted only in the body pass, so a slot counts once per view.
                if (mat.renderQueue > 2500) { if (!caster) LabSkipped++; continue; } // transparent
                
                // Cached per material: x is the deferred pass, y the shadow-caster pass, -1 when
                // absent.
                var vp = VirtualPasses.Of(mat);
                int pass = caster ? vp.y : vp.x;
                if (pass < 0) { if (!caster) LabSkipped++; continue; } // no Unity-side pass for this variant

                // The static block is shared by every draw, so it is cleared per slot to keep one
                // renderer's properties from reaching the next.
                s_block.Clear();
                if (r.HasPropertyBlock()) r.GetPropertyBlock(s_block); // the renderer's own block
                if (!caster) WindowScreen.AddAmbient(s_block, 0);

                // Extra material slots beyond the mesh's submeshes are clamped to the last
                // submesh, e.g. three materials on a two-submesh mesh draw slot 2 with submesh 1.
                cb.DrawMesh(d.Mesh, m, mat, Mathf.Min(s, meshSubs - 1), pass, s_block);
                drawn++;
            }
            return drawn;
        }

        // ------------------------------------------------- scene shadows

        // One frame's casting volume as plane vectors, swept along the sun ray by ProxyDraw.Sweep.
        private static Unity.Collections.NativeArray<Vector4> s_casterPlanes;
        /// <summary>
        /// Zero means no volume this frame, and CastsIntoView then rejects everything.
        /// </summary>
        private static int s_casterCount;
        private static Vector3 s_casterRay;
        private const float CasterReach = 1000f;

        /// <summary>
        /// Fills seven planes: the first five view planes, a far cap at the shadow distance, and
        /// the exit plane. ProxyDraw.Sweep tests bounds swept 1000 units along the sun's direction
        /// against them.
        /// </summary>
        private void CasterVolume(in VirtualView v)
        {
            s_casterCount = 0;
            var sun = Sun;
            if (!WindowScreenShadows.Casting(sun)) return; // no shadow pass either way
            // Allocated once with a persistent allocator and reused by every later view.
            if (!s_casterPlanes.IsCreated) s_casterPlanes = new Unity.Collections.NativeArray<Vector4>(
                7, Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.ClearMemory);

            var planes = v.ViewPlanes;
            for (int i = 0; i < 5; i++)
                s_casterPlanes[i] = new Vector4(planes[i].normal.x, planes[i].normal.y,
                    planes[i].normal.z, planes[i].distance);
            var fwd = v.Forward; // exact shadow distance, inwards
            // Keeps points where fwd·(p−eye) ≤ ShadowDistance. With the eye at the origin, forward
            // +z and shadow distance 50, a point at z=60 gives −60+50=−10 and lies outside.
            s_casterPlanes[5] = new Vector4(-fwd.x, -fwd.y, -fwd.z, Vector3.Dot(fwd, v.Eye) + v.ShadowDistance);
            s_casterPlanes[6] = v.ExitPlane; // near end at the entrance plane
            s_casterRay = sun.transform.forward * CasterReach;
            s_casterCount = 7;
        }

        /// <summary>
        /// Bounds are tested as a sphere of radius r around c, moved along the sun ray.
        /// </summary>
        private static bool CastsIntoView(Vector3 c, float r) =>
            s_casterCount > 0 && ProxyDraw.Sweep(s_casterPlanes, 0, s_casterCount, c, r, s_casterRay);

        /// <summary>
        /// Harmony field refs read the Heightmap's private renderer and mesh filter fields directly
        /// on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, MeshRenderer> s_mapRenderer =
            AccessTools.FieldRefAccess<Heightmap, MeshRenderer>("m_meshRenderer");
        private static readonly AccessTools.FieldRef<Heightmap, MeshFilter> s_mapFilter =
            AccessTools.FieldRefAccess<Heightmap, MeshFilter>("m_meshFilter");
        private static readonly MaterialPropertyBlock s_block = new MaterialPropertyBlock();

        private void CollectMaps(in VirtualView v)
        {
            var maps = Heightmap.GetAllHeightmaps(); // the game's own static list: no scene walk
            for (int i = 0; i < maps.Count; i++)
            {
                var h = maps[i];
                if (h == null || !h.isActiveAndEnabled) continue;
                var r = s_mapRenderer(h);
                var f = s_mapFilter(h);
                if (r == null || f == null || !r.enabled || r.forceRenderingOff || f.sharedMesh == null) continue;
                // The renderer's layer must be in the view's culling mask, the same test the core
                // collector applies.
                if ((v.CullingMask & (1 << r.gameObject.layer)) == 0) continue;

                var b = r.bounds;
                float rad = b.extents.magnitude;
                // ShadowsOnly renderers are never drawn in the body, and renderers with shadows
                // Off never cast; an entry neither visible nor casting is not listed.
                bool vis = r.shadowCastingMode != ShadowCastingMode.ShadowsOnly && InView(v, b.center, b.extents, rad);
                bool cast = r.shadowCastingMode != ShadowCastingMode.Off && CastsIntoView(b.center, rad);
                if (!vis && !cast) continue;
                _draw.Add(new Drawable { Renderer = r, Mesh = f.sharedMesh, Material = r.sharedMaterial,
                    Center = b.center, Radius = rad, InView = vis, Casts = cast });
            }
        }

        /// <summary>
        /// Two stages: a sphere test against the exit plane rejects centres more than rad behind
        /// it; then a box test against six view planes. For normal (0,1,0) and extents (2,3,4), the
        /// projected half-size e is 3, so the box is outside when its centre's signed distance is
        /// below −3.
        /// </summary>
        internal static bool InView(in VirtualView v, Vector3 c, Vector3 ext, float rad)
        {
            var x = v.ExitPlane;
            if (x.x * c.x + x.y * c.y + x.z * c.z + x.w < -rad) return false;
            var p = v.ViewPlanes;
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = p[i].normal;
                float e = Mathf.Abs(n.x) * ext.x + Mathf.Abs(n.y) * ext.y + Mathf.Abs(n.z) * ext.z;
                if (Vector3.Dot(n, c) + p[i].distance < -e) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------ core patches

        /// <summary>Every built object near the far portal, from the mainthread list refresh:
        /// every ZNetView found through the sector registry, remembered per window.</summary>
        private static class Core
        {
            /// <summary>
            /// Per-far-portal state kept across frames. Sector and RowAt form a resume cursor into
            /// the sector walk, Pass numbers completed sweeps, Listed turns true after the first
            /// full sweep, and UsedAt drives expiry.
            /// </summary>
            private sealed class Area
            {
                internal ZDOID Far;
                internal readonly Dictionary<int, Obj> ByRow = new Dictionary<int, Obj>();
                internal readonly List<Obj> List = new List<Obj>();
                internal int Pass = 1;
                internal int Sector, RowAt;
                internal bool Listed;
                internal float UsedAt;
            }
            private static readonly List<Area> s_areas = new List<Area>();
            /// <summary>
            /// After the first sweep each frame spends about 0.15 ms refreshing; the first sweep
            /// may take up to 20 ms so a new window fills quickly.
            /// </summary>
            private const double SliceMs = 0.15, FirstMs = 20.0;
            /// <summary>
            /// An area unused for 30 seconds is removed along with its object list.
            /// </summary>
            private const float DropSeconds = 30f;
            private static Area AreaOf(ZDOID far)
            {
                for (int i = 0; i < s_areas.Count; i++) if (s_areas[i].Far == far) return s_areas[i];
                var a = new Area { Far = far };
                s_areas.Add(a);
                return a;
            }

            private static readonly List<MeshRenderer> s_renderers = new List<MeshRenderer>();
            private static readonly List<LODGroup> s_groups = new List<LODGroup>();
            private static readonly List<Obj> s_drop = new List<Obj>();
            private static readonly System.Diagnostics.Stopwatch s_watch = new System.Diagnostics.Stopwatch();

            /// <summary>
            /// Arrays indexed by renderer position: Group holds the LOD group index or −1, and
            /// Levels is a bitmask of the LOD indices that include the renderer. Level holds one
            /// entry per group, recomputed per view.
            /// </summary>
            private sealed class Obj
            {
                internal ZNetView View;
                internal int Row, Seen;
                internal Vector3 Center;
                internal float Radius;
                internal MeshRenderer[] Renderers;
                internal Mesh[] Meshes;
                internal Material[][] Materials;
                internal int[] Group;
                internal int[] Levels;
                internal LODGroup[] Groups;
                internal float[][] Heights; // per group, per LOD — the transition heights
                internal int[] Level;
            }

            internal static void Collect(PortalSystem sys, ZDOID far, in VirtualView v, float k, List<Drawable> into)
            {
                var a = AreaOf(far);
                a.UsedAt = Time.unscaledTime;
                // Runs after UsedAt is refreshed, so the current area always survives; the loop
                // walks backwards so RemoveAt keeps the remaining indices valid.
                for (int i = s_areas.Count - 1; i >= 0; i--)
                    if (Time.unscaledTime - s_areas[i].UsedAt > DropSeconds) s_areas.RemoveAt(i);
                List(sys, a);

                int maxLod = QualitySettings.maximumLODLevel;
                for (int j = 0; j < a.List.Count; j++)
                {
                    var o = a.List[j];
                    if (o.View == null || !o.View.isActiveAndEnabled) continue;
                    // Gates: within reach of the eye, or else inside the view bounds.
                    float n = 2f * v.ShadowDistance + o.Radius;
                    // An object passes when within 2×ShadowDistance plus its radius of the eye, or
                    // when its radius cube is in view. With shadow distance 40 and radius 5, that
                    // reach is 85.
                    if ((o.Center - v.Eye).sqrMagnitude >= n * n
                        && !WindowScreenContent.InView(v, o.Center, Vector3.one * o.Radius, o.Radius)) continue;

                    for (int g = 0; g < o.Groups.Length; g++)
                        o.Level[g] = LevelOf(o, g, v.Eye, k, maxLod);
                    for (int mi = 0; mi < o.Renderers.Length; mi++)
                    {
                        var r = o.Renderers[mi];
                        if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy
                            || o.Meshes[mi] == null) continue;
                        if ((v.CullingMask & (1 << r.gameObject.layer)) == 0) continue;
                        int gi = o.Group[mi];
                        // A renderer in an enabled group is skipped when the group is culled (−1)
                        // or its Levels bit for the chosen LOD is clear; −2 means the group is
                        // disabled and the renderer draws as is.
                        if (gi >= 0 && o.Level[gi] != -2
                            && (o.Level[gi] < 0 || (o.Levels[mi] & (1 << o.Level[gi])) == 0)) continue;
                        var b = r.bounds;
                        float rad = b.extents.magnitude;
                        bool vis = r.shadowCastingMode != ShadowCastingMode.ShadowsOnly
                            && WindowScreenContent.InView(v, b.center, b.extents, rad);
                        bool cast = r.shadowCastingMode != ShadowCastingMode.Off
                            && WindowScreenContent.CastsIntoView(b.center, rad);
                        if (!vis && !cast) continue;
                        into.Add(new Drawable
                        {
                            Renderer = r, Mesh = o.Meshes[mi], Materials = o.Materials[mi],
                            Center = b.center, Radius = rad, InView = vis, Casts = cast
                        });
                    }
                }

                // Totals objects listed across all live areas, not only the current one.
                int total = 0;
                for (int i = 0; i < s_areas.Count; i++) total += s_areas[i].List.Count;
                LabCoreObjects = total;
            }

            /// <summary>Which LOD shows at this camera: -2 no enabled group (its renderers draw
            /// as they are), -1 culled, else the LOD index.</summary>
            private static int LevelOf(Obj o, int g, Vector3 eye, float k, int maxLod)
            {
                // Screen size is lg.size scaled by the largest absolute lossy scale, times k over
                // the distance to the reference point. The search starts at min(maxLod, last LOD),
                // so the quality setting caps detail. Size 10, k 0.866 and distance 50 give 0.173;
                // with heights [0.6, 0.15, 0.01], LOD 1 is the first where 0.173 ≥ h. A size below
                // every height returns −1, and a zero distance picks the first allowed LOD.
                var lg = o.Groups[g];
                if (lg == null || !lg.enabled) return -2;
                var t = lg.transform;
                var s = t.lossyScale;
                float size = lg.size * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
                float d = Vector3.Distance(eye, t.TransformPoint(lg.localReferencePoint));
                float screenSize = d > 1e-6f ? size * k / d : float.MaxValue;
                var h = o.Heights[g];
                for (int i = Mathf.Min(maxLod, h.Length - 1); i < h.Length; i++)
                    if (screenSize >= h[i]) return i;
                return -1;
            }

            /// <summary>List refresh: walks the far area's sectors row by row within a
            /// time budget, listing each live, created row's ZNetView; a full pass drops what
            /// was not seen again. MAINTHREAD ONLY: collection calls the game.</summary>
            private static void List(PortalSystem sys, Area a)
            {
                // Nothing is refreshed while the registry, the far portal's sector set or the
                // scene is missing, or when the set has no sectors.
                var reg = FarProxies.Registry;
                var set = sys.Areas.SectorsOf(a.Far);
                var scene = ZNetScene.instance;
                if (reg == null || set == null || scene == null) return;
                int total = set.NearRecs.Length + set.RingRecs.Length;
                if (total == 0) return;

                double budget = a.Listed ? SliceMs : FirstMs;
                s_watch.Restart();
                // The guard limits a call to total+1 steps, about one sector or wrap each, so a
                // budget that never runs out cannot loop forever.
                for (int guard = 0; s_watch.Elapsed.TotalMilliseconds < budget
                     && guard++ < total + 1;)
                {
                    // End of a sweep: objects not seen during this pass, or whose view was
                    // destroyed, are dropped before Pass advances. After the very first sweep the
                    // call returns at once; later wraps keep going within the slice budget.
                    if (a.Sector >= total)
                    {
                        for (int i = a.List.Count - 1; i >= 0; i--)
                        {
                            var o = a.List[i];
                            if (o.Seen != a.Pass || o.View == null)
                            {
                                a.ByRow.Remove(o.Row);
                                a.List.RemoveAt(i);
                            }
                        }
                        a.Pass++;
                        a.Sector = 0;
                        a.RowAt = 0;
                        if (!a.Listed) { a.Listed = true; return; }
                        budget = SliceMs;
                    }
                    // Sector indices cover NearRecs first, then RingRecs.
                    int rec = a.Sector < set.NearRecs.Length
                        ? set.NearRecs[a.Sector] : set.RingRecs[a.Sector - set.NearRecs.Length];
                    var sec = reg.RecAt(rec);
                    if (sec == null || !sec.Built)
                    {
                        a.Sector++;
                        a.RowAt = 0;
                        continue;
                    }
                    while (a.RowAt < sec.Count)
                    {
                        // Rows that list nothing still count as slice work, so a long
                        // sector is bounded time, not O(rows).
                        if ((a.RowAt & 63) == 63 && s_watch.Elapsed.TotalMilliseconds >= budget) break;
                        int row = sec.Rows[a.RowAt];
                        if (reg.RowLive(row) && reg.RowCreated(row)
                            && FarProxies.ReasonOf(row, out var why) && Static(why))
                        {
                            // Only rows whose instance the scene currently holds are listed.
                            var view = scene.FindInstance(reg.RowZdo(row));
                            if (view != null)
                            {
                                // A known row with the same view is just marked seen this pass; a
                                // row whose view changed is rebuilt from scratch.
                                if (a.ByRow.TryGetValue(row, out var o) && o.View == view)
                                    o.Seen = a.Pass;
                                else
                                {
                                    if (o != null) { a.ByRow.Remove(row); a.List.Remove(o); }
                                    o = Make(view, row);
                                    // Make returns null for objects without mesh renderers; such
                                    // rows stay unlisted and are tried again on the next sweep.
                                    if (o != null) { o.Seen = a.Pass; a.ByRow[row] = o; a.List.Add(o); }
                                }
                            }
                        }
                        a.RowAt++;
                    }
                    if (a.RowAt >= sec.Count)
                    {
                        a.Sector++;
                        a.RowAt = 0;
                    }
                }
            }

            /// <summary>Whether the row's real object is listed: not for none, active-area,
            /// life or animated reasons, nor for incomplete physics or a missing prefab.</summary>
            private static bool Static(ProxyReal why)
            {
                switch (why)
                {
                    case ProxyReal.None:
                    case ProxyReal.ActiveArea:
                    case ProxyReal.Life:
                    case ProxyReal.Animated:
                        return false;
                    default:
                        return why != ProxyReal.Physics && why != ProxyReal.NoPrefab;
                }
            }

            /// <summary>One pass over the object, in the renderers' order: per renderer its
            /// mesh and sharedMaterials, the LOD groups and levels it belongs to, and
            /// bounds/center/radius from the active renderers.</summary>
            private static Obj Make(ZNetView view, int row)
            {
                // The scratch lists are static and reused; ToArray gives each Obj its own arrays.
                // Inactive children are included so they can be checked per view through
                // activeInHierarchy.
                s_renderers.Clear();
                view.GetComponentsInChildren<MeshRenderer>(true, s_renderers);
                if (s_renderers.Count == 0) return null;

                s_groups.Clear();
                view.GetComponentsInChildren<LODGroup>(true, s_groups);
                int n = s_renderers.Count;
                var o = new Obj
                {
                    View = view, Row = row, Renderers = s_renderers.ToArray(),
                    Meshes = new Mesh[n], Materials = new Material[n][], Group = new int[n],
                    Levels = new int[n], Groups = s_groups.ToArray(),
                    Heights = new float[s_groups.Count][], Level = new int[s_groups.Count]
                };

                bool any = false;
                Bounds b = default;
                for (int i = 0; i < n; i++)
                {
                    var r = o.Renderers[i];
                    var f = r.GetComponent<MeshFilter>();
                    o.Meshes[i] = f != null ? f.sharedMesh : null;
                    o.Materials[i] = r.sharedMaterials;
                    o.Group[i] = -1;
                    // Bounds come only from renderers in the active tree, so hidden parts do not
                    // inflate the centre or radius.
                    if (r.gameObject.activeInHierarchy) // active-tree renderers only
                    {
                        if (!any) b = r.bounds;
                        else b.Encapsulate(r.bounds);
                        any = true;
                    }
                }
                for (int gi = 0; gi < o.Groups.Length; gi++)
                {
                    var lods = o.Groups[gi].GetLODs(); // engine-copied array
                    o.Heights[gi] = new float[lods.Length];
                    for (int li = 0; li < lods.Length; li++)
                    {
                        o.Heights[gi][li] = lods[li].screenRelativeTransitionHeight;
                        var rs = lods[li].renderers;
                        if (rs == null) continue;
                        for (int x = 0; x < rs.Length; x++)
                        {
                            // The LOD's renderers are matched by position in o.Renderers; entries
                            // that are not MeshRenderers give −1 and are skipped.
                            int mi = Array.IndexOf(o.Renderers, rs[x] as MeshRenderer);
                            if (mi < 0) continue;
                            o.Group[mi] = gi;
                            // Only LOD indices 0–30 are recorded, so the shift stays inside an
                            // int; a renderer only in higher LODs never matches.
                            if (li < 31) o.Levels[mi] |= 1 << li;
                        }
                    }
                }
                // Without any active renderer the object falls back to its transform position and
                // radius 8. A 4-unit margin is always added, so extents (3,4,0) give 5+4=9.
                o.Center = any ? b.center : view.transform.position;
                o.Radius = (any ? b.extents.magnitude : 8f) + 4f;
                return o;
            }

        }

        /// <summary>
        /// Core entries fill Materials, heightmap entries fill Material; InView and Casts select
        /// the passes in which the entry draws.
        /// </summary>
        private struct Drawable
        {
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public Material[] Materials;
            public Material Material;
            public Vector3 Center;
            public float Radius;
            public bool InView, Casts;
        }

        // Diagnostics-panel counters: maps/core objects per view, skipped material slots.
        internal static long LabRenders;
        /// <summary>
        /// Set on each successful Begin: heightmap and core entry counts for the latest view.
        /// </summary>
        internal static int LabMaps, LabCore;
        internal static int LabCoreObjects;
        /// <summary>
        /// Material slots skipped in body passes, either transparent or lacking a deferred pass.
        /// </summary>
        internal static long LabSkipped;

        // ---------------------------------------------------- IWindowScreenContent explicit

        bool IWindowScreenContent.Begin(in VirtualView v, out string why) => Begin(v, out why);
        int IWindowScreenContent.RecordBody(CommandBuffer cb, in VirtualView v) => RecordBody(cb, v);
        int IWindowScreenContent.RecordCasters(CommandBuffer cb, in VirtualView v, in VirtualCascade c) => RecordCasters(cb, v, c);
        ReflectionProbe IWindowScreenContent.Probe(in VirtualView v) => Probe(v);
        Material IWindowScreenContent.Fog(in VirtualView v, Vector3[] corners, out int pass) => Fog(v, corners, out pass);
    }
}
