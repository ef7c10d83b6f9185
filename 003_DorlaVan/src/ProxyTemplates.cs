/*
 * Reduces a prefab to instanced-draw rows once per scene, then decodes each saved object's ZDO
 * into one of that template's variants. Templates are built on demand by Get, or queued by Peek
 * and built within a time budget by MakeQueued. Make runs Walk and then Publish. Walk reads the
 * root's decoders into toggles, claims particle subtrees, reviews every other component, settles
 * LODGroups and material containers, and emits one part per renderer slot. Publish writes the LOD
 * sets, parts and template row to ProxyTables. Decode copies the toggle defaults, applies each
 * decoder to the ZDO, keeps the parts whose toggles are all on, and interns the result as a
 * variant. All scratch lists are static and shared: Make clears them after every build, and a new
 * ZNetScene instance drops every cached template.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

/// <summary>
/// The decoded shape of a prefab: what its components say about which renderers are active, so
/// that turning a loaded object into instanced rows needs no GameObject at all.
/// </summary>
internal static class ProxyTemplates
{
    /// <summary>
    /// Caps both the variants interned per template (Intern refuses with Variants once reached) and
    /// the seeds cached per RandomMaterialValues in DecodeRmvs.
    /// </summary>
    internal const int MaxVariants = 4096;
    internal const float InteriorHeight = 3000f;

    /// <summary>
    /// Decoder ids passed to GoToggle; one object claimed by two different ids refuses the prefab,
    /// while repeats by the same decoder share one toggle.
    /// </summary>
    private const int OwnerWear = 1;
    private const int OwnerPick = 2;
    private const int OwnerRock = 3;
    private const int OwnerRock5 = 4;
    private const int OwnerChest = 5;

    /// <summary>
    /// Render state of one MeshRenderer, or of a combined MineRock5 hit area, that Key folds into a
    /// batch key together with the submesh and material.
    /// </summary>
    internal sealed class TRenderer
    {
        internal Mesh Mesh;
        internal ShadowCastingMode Shadows;
        internal bool Receive;
        internal bool StaticShadow;
        internal int Layer;
        internal LightProbeUsage LightProbes;
        internal ReflectionProbeUsage ReflectionProbes;
        internal MotionVectorGenerationMode Motion;
        internal uint RenderingLayers;
        /// <summary>
        /// Index of the renderer's object in s_transforms, the walk's transform list; container
        /// bits and MaterialVariation lookup use it to find the object again.
        /// </summary>
        internal int Go;
        /// <summary>
        /// Set only on the rows Rock5Parts builds from hit areas; those use Go 0, the root, and
        /// MaterialVariation lookup skips them.
        /// </summary>
        internal bool Combined;
    }

    /// <summary>The state objects and snow objects of a WearNTear. -1 = the object is not set on
    /// this prefab.</summary>
    internal sealed class WearDef
    {
        internal bool HasStates;
        internal bool HasSnow;
        /// <summary>
        /// The WearNTear's base health; DecodeWear scales it by world level before turning the
        /// stored health into a ratio.
        /// </summary>
        internal float Health;
        internal int New = -1;
        internal int Worn = -1;
        internal int Broken = -1;
        internal int Snow = -1;
        internal int SnowWorn = -1;
        internal int SnowBroken = -1;
    }

    internal sealed class PickDef
    {
        /// <summary>
        /// DefaultPicked is the fallback when the ZDO has no picked flag; Hide is the toggle of the
        /// object hidden while picked, or -1.
        /// </summary>
        internal bool DefaultPicked;
        internal float RespawnMinutes;
        internal int Hide = -1;
    }

    /// <summary>MineRock: its areas active while their stored health is above zero.</summary>
    internal sealed class RockDef
    {
        /// <summary>
        /// Areas: toggle per hit collider; Keys: the ZDO key per area, the stable hash of "Health"
        /// plus its index; Base: toggle of the base model, or -1 when there is none.
        /// </summary>
        internal int[] Areas;
        internal int[] Keys;
        internal float Health;
        internal int Base = -1;
        /// <summary>The renderers of every area, flat; MeshStart slices it per area.</summary>
        internal int[] MeshStart;
        /// <summary>
        /// Renderer toggles of every area's MeshRenderers, concatenated. MeshStart holds one start
        /// per area plus a closing count, so areas with 1, 0 and 2 renderers give MeshStart {0, 1,
        /// 1, 3}.
        /// </summary>
        internal int[] MeshToggles;
    }

    internal sealed class Rock5Def
    {
        /// <summary>
        /// One toggle per hit area, in the order Rock5Fields found the colliders; DecodeRock5 reads
        /// stored health entries in the same order.
        /// </summary>
        internal int[] Areas;
        internal float Health;
    }

    internal sealed class MatVarDef
    {
        /// <summary>
        /// Renderer indexes the template's Renderers; Slot is the material slot replaced; Key is
        /// the ZDO key holding the chosen index; Options are the candidate materials, indexed by
        /// that stored value.
        /// </summary>
        internal int Renderer;
        internal int Slot;
        internal int Key;
        internal Material[] Options;
    }

    internal sealed class RmvDef
    {
        /// <summary>
        /// Index into the walk's container list; the same index is the part's bit in
        /// TPart.Containers and the slot in s_containerValues.
        /// </summary>
        internal int Container;
        internal RandomMaterialValues Component;
        /// <summary>The material-property values computed for each seed seen so far.</summary>
        internal readonly Dictionary<int, ProxyMpbValue[]> BySeed = new Dictionary<int, ProxyMpbValue[]>();
    }

    /// <summary>A chest's open and closed objects; the one is the other's inverse.</summary>
    internal sealed class ChestDef
    {
        /// <summary>
        /// Toggle ids from GoToggle; a side left null on the Container stays -1 and Decode leaves
        /// it untouched.
        /// </summary>
        internal int Open = -1;
        internal int Closed = -1;
    }

    /// <summary>One prefab, reduced: the renderer rows, the conditions under which each is
    /// active, and the material-property values any container carries.</summary>
    internal sealed class VisualTemplate
    {
        internal int Prefab;
        internal GameObject Asset;
        internal string Name;
        /// <summary>
        /// The first refusal reason, with Why as its detail text; None means the template was
        /// published and can be drawn as rows.
        /// </summary>
        internal ProxyReal Real;
        internal string Why;
        /// <summary>
        /// The root's local scale at build time. RootOf reapplies it, since part matrices are taken
        /// relative to the root's world-to-local matrix, and the mirror check in Walk multiplies by
        /// it.
        /// </summary>
        internal Vector3 RootScale;
        internal bool SyncScale;
        /// <summary>
        /// Toggle defaults come from each toggled object's activeSelf or each toggled renderer's
        /// enabled flag in the prefab; Decode starts every object from this copy.
        /// </summary>
        internal int ToggleCount;
        internal bool[] ToggleDefault;
        /// <summary>
        /// SetReal keeps only the first reason, so once a template turns non-proxyable it stays
        /// that way.
        /// </summary>
        internal bool Proxyable => Real == ProxyReal.None;
        /// <summary>Flat: per part, its toggle ids; ReqStart/ReqCount slice it.</summary>
        internal int[] Req;
        internal TPart[] Parts;
        /// <summary>Per part: its transform relative to the root.</summary>
        internal Matrix4x4[] PartLocals;
        /// <summary>Per part: the LOD levels it draws at, as a bit mask.</summary>
        internal int[] PartLods;
        /// <summary>
        /// True only when every active LODGroup agrees and the shared one has at least one level;
        /// then LodGroup, LodLocal, LodLocalRef and LodSize describe that single set.
        /// </summary>
        internal bool HasLod;
        internal LODGroup LodGroup;
        /// <summary>
        /// The group's transform in root space; it carries the group's placement and scale, while
        /// LodLocalRef and LodSize stay in the group's own space.
        /// </summary>
        internal Matrix4x4 LodLocal;
        internal Vector3 LodLocalRef;
        internal float LodSize;
        internal int Rows;
        internal ProxyTemplates.TRenderer[] Renderers;
        /// <summary>
        /// Number of material containers, at most 30; a part's Containers bit c refers to the c-th.
        /// </summary>
        internal int ContainerCount;
        /// <summary>
        /// Set when a WearNTear has snow; the root is then the first container added, so DecodeWear
        /// writes the snow level into container 0.
        /// </summary>
        internal bool RootContainer;
        internal WearDef Wear;
        internal PickDef Pick;
        internal RockDef Rock;
        internal Rock5Def Rock5;
        internal MatVarDef[] MatVars;
        internal RmvDef[] Rmvs;
        internal ChestDef Chest;
        internal bool Tree;
        internal float TreeHealth;
        /// <summary>Every particle source on the active chain, and its offset from the root.</summary>
        internal GameObject[] FxSources;
        internal Matrix4x4[] FxLocals;
        /// <summary>
        /// One entry per particle source, parallel to FxSources and FxLocals; null when no LODGroup
        /// lists that source's renderers.
        /// </summary>
        internal FxLod[] FxLods;
        internal string FxWhy;
        /// <summary>The LODGroups of a prefab whose groups differ, and the LOD set of each.</summary>
        internal LODGroup[] Groups;
        internal int[] GroupSets;
        /// <summary>Per part, its group index in Groups; -1 for none, -2 for several.</summary>
        internal int[] PartGroups;
        /// <summary>
        /// Position in s_byId, which Publish checks against the id ProxyTables.AddTemplate returns;
        /// -1 when the template was never published or publishing failed.
        /// </summary>
        internal int Id = -1;
        /// <summary>
        /// LOD set id from ProxyTables.AddLodSet when HasLod; otherwise -1, and with Groups each
        /// group's set is in GroupSets instead.
        /// </summary>
        internal int LodSet = -1;
        /// <summary>
        /// Global variant ids from ProxyTables.AddVariant, in the order this template interned
        /// them.
        /// </summary>
        internal readonly List<int> Variants = new List<int>();
        /// <summary>Hash of a variant's content to its index in Variants.</summary>
        internal readonly Dictionary<long, int> VariantByHash = new Dictionary<long, int>();
    }

    /// <summary>The LODGroup a particle source's renderers belong to, read for every LOD.</summary>
    internal sealed class FxLod
    {
        /// <summary>
        /// Masks has one entry per renderer under the source, in GetComponentsInChildren order,
        /// with bit l set when LOD level l lists it; Heights and Fades are per level.
        /// </summary>
        internal int[] Masks;
        internal float[] Heights;
        internal float[] Fades;
        internal LODFadeMode FadeMode;
        internal bool Animate;
        internal Matrix4x4 GroupLocal;
        internal Vector3 RefLocal;
        internal float Size;
    }

    /// <summary>
    /// One drawn submesh and material of one renderer row, together with its slice of Req and its
    /// bounds.
    /// </summary>
    internal struct TPart
    {
        /// <summary>
        /// Renderer indexes Renderers; Slot is the material slot, or -1 for combined MineRock5
        /// parts; Submesh is the mesh submesh the slot draws.
        /// </summary>
        internal int Renderer;
        internal int Slot;
        internal int Submesh;
        internal Material Material;
        internal int ReqStart, ReqCount;
        /// <summary>Bit i: the part draws from the i-th material container.</summary>
        internal int Containers;
        /// <summary>
        /// The part's index in ProxyTables.Parts, filled in by Publish.
        /// </summary>
        internal int Global;
        /// <summary>
        /// Bounds in root space: the submesh bounds passed through the part's local matrix by
        /// FarPage.WorldBounds.
        /// </summary>
        internal Vector3 Center, Extents;
    }

    /// <summary>
    /// Keyed by prefab hash and holding refused templates too, so a prefab is evaluated at most
    /// once per scene.
    /// </summary>
    private static readonly Dictionary<int, VisualTemplate> s_byPrefab = new();
    /// <summary>
    /// Published templates only, indexed by their Id.
    /// </summary>
    private static readonly List<VisualTemplate> s_byId = new();
    /// <summary>
    /// The set blocks duplicates in the ordered queue that MakeQueued drains.
    /// </summary>
    private static readonly HashSet<int> s_requested = new();
    private static readonly List<int> s_requests = new();
    /// <summary>
    /// Materials that could not be drawn; Decode refuses any variant whose part uses one.
    /// </summary>
    private static readonly HashSet<Material> s_rejected = new();
    /// <summary>
    /// The scene the tables were built for; Sync compares the current instance against it by
    /// reference.
    /// </summary>
    private static ZNetScene s_scene;

    /// <summary>Bumped whenever the tables are cleared or the rejected-material set gains an entry.</summary>
    internal static int RejectVersion;

    /// <summary>
    /// Counters for Describe: templates made, templates proxyable, and the slowest Make in
    /// milliseconds.
    /// </summary>
    internal static int LabMade;
    internal static int LabProxyable;
    internal static double LabMakeMsMax;

    internal static int Count => s_byPrefab.Count;
    internal static int Pending => s_requests.Count;

    /// <summary>
    /// Builds the template synchronously on a cache miss; returns null only when no ZNetScene
    /// exists.
    /// </summary>
    internal static VisualTemplate Get(int prefab)
    {
        if (s_byPrefab.TryGetValue(prefab, out VisualTemplate t)) return t;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        Sync(scene);
        return Make(prefab, scene);
    }

    /// <summary>
    /// Never builds. On a miss it queues the prefab once, unless request is false, and returns null
    /// so the caller can try again after MakeQueued ran.
    /// </summary>
    internal static VisualTemplate Peek(int prefab, bool request = true)
    {
        if (s_byPrefab.TryGetValue(prefab, out VisualTemplate t)) return t;
        if (request && s_requested.Add(prefab)) s_requests.Add(prefab);
        return null;
    }

    internal static VisualTemplate ById(int id) => id >= 0 && id < s_byId.Count ? s_byId[id] : null;

    /// <summary>Build queued templates within a time budget; at least one is made per call.</summary>
    internal static int MakeQueued(double budgetMs)
    {
        if (s_requests.Count == 0) return 0;
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return 0;
        Sync(scene);
        long t0 = Stopwatch.GetTimestamp();
        double budgetTicks = budgetMs * Stopwatch.Frequency / 1000.0;
        int made = 0;
        int done = 0;
        for (; done < s_requests.Count; done++)
        {
            if (made > 0 && Stopwatch.GetTimestamp() - t0 > budgetTicks)
                break;
            int prefab = s_requests[done];
            // Removing it from the request set lets Peek queue it again later, though Peek finds
            // it cached once it is built.
            s_requested.Remove(prefab);
            if (!s_byPrefab.ContainsKey(prefab))
            {
                Make(prefab, scene);
                made++;
            }
        }
        // Drops the processed prefix in one call; anything past the break stays queued in order
        // for the next call.
        s_requests.RemoveRange(0, done);
        return made;
    }

    /// <summary>Record a render material that cannot be drawn.</summary>
    internal static void RejectMaterial(Material m)
    {
        // RejectVersion moves only when the set actually gains the material, so repeated reports
        // of one material cost nothing.
        if (m is not null && s_rejected.Add(m)) RejectVersion++;
    }

    /// <summary>
    /// The Count check skips the hash lookup in the usual case where nothing was rejected.
    /// </summary>
    internal static bool Rejected(Material m) => s_rejected.Count > 0 && m is not null && s_rejected.Contains(m);

    /// <summary>
    /// Prefab lookups and published tables belong to one scene; a different ZNetScene instance
    /// clears everything before any template is built for it.
    /// </summary>
    private static void Sync(ZNetScene scene)
    {
        if (ReferenceEquals(scene, s_scene)) return;
        Clear();
        s_scene = scene;
    }

    /// <summary>
    /// Resets the caches, the queue, the rejected set, the diagnostics and ProxyTables together,
    /// then bumps RejectVersion so holders of earlier ids can see that they changed.
    /// </summary>
    internal static void Clear()
    {
        s_byPrefab.Clear();
        s_byId.Clear();
        s_requested.Clear();
        s_requests.Clear();
        s_rejected.Clear();
        s_scene = null;
        Array.Clear(LabRealTemplates, 0, LabRealTemplates.Length);
        LabUnknownComponents.Clear();
        LabRealExamples.Clear();
        LabMade = LabProxyable = 0;
        ProxyTables.Clear();
        RejectVersion++;
    }

    /// <summary>Evaluate a prefab once, classify it, and publish it to the tables if it can be
    /// proxied.</summary>
    private static VisualTemplate Make(int prefab, ZNetScene scene)
    {
        long t0 = Stopwatch.GetTimestamp();
        GameObject asset = scene.GetPrefab(prefab);
        VisualTemplate t = new()
        {
            Prefab = prefab,
            Asset = asset,
            Name = asset != null ? asset.name : prefab.ToString(),
        };
        // An exception anywhere in Walk becomes a Structure refusal that carries the exception
        // type and message, and the finally block empties the shared scratch so the next Make
        // starts clean.
        try
        {
            Walk(t);
        }
        catch (Exception e)
        {
            SetReal(t, ProxyReal.Structure, $"template: {e.GetType().Name} {e.Message}");
        }
        finally
        {
            ClearScratch();
        }

        // Only proxyable templates are published. If Publish throws after appending the template
        // to s_byId, the entry is removed again so the position in s_byId keeps matching
        // ProxyTables' template count.
        if (t.Proxyable)
            try
            {
                Publish(t);
            }
            catch (Exception e)
            {
                if (s_byId.Count > ProxyTables.TemplateCount)
                    s_byId.RemoveAt(s_byId.Count - 1);
                t.Id = -1;
                SetReal(t, ProxyReal.Structure, $"publish: {e.GetType().Name} {e.Message}");
            }

        // Stored whether or not it can be proxied, so a refused prefab is not rebuilt on every
        // request.
        s_byPrefab[prefab] = t;
        ++LabMade;
        if (t.Proxyable)
            ++LabProxyable;
        else
        {
            // Component refusals are tallied by their detail, the component type name; other
            // refusals keep up to 60 readable examples for Describe.
            LabRealTemplates[(int)t.Real]++;
            if (t.Real == ProxyReal.Component && t.Why != null)
            {
                LabUnknownComponents.TryGetValue(t.Why, out int n);
                LabUnknownComponents[t.Why] = n + 1;
            }
            else if (LabRealExamples.Count < 60)
                LabRealExamples.Add($"{t.Name}: {t.Real} ({t.Why}" + (t.FxWhy != null ? $"; {t.FxWhy}" : "") + ")");
        }

        double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        if (ms > LabMakeMsMax) LabMakeMsMax = ms;
        return t;
    }

    /// <summary>
    /// Empties every list, set and map Walk fills; Make calls it in a finally block, so no build
    /// leaks state into the next.
    /// </summary>
    private static void ClearScratch()
    {
        s_transforms.Clear();
        s_index.Clear();
        s_components.Clear();
        s_goToggles.Clear();
        s_rendererToggles.Clear();
        s_forcedOff.Clear();
        s_forcedDisabled.Clear();
        s_toggleOwner.Clear();
        s_toggleDefaults.Clear();
        s_req.Clear();
        s_parts.Clear();
        s_renderers.Clear();
        s_lodMask.Clear();
        s_containerGos.Clear();
        s_partLocal.Clear();
        s_partLod.Clear();
        s_partGroup.Clear();
        s_rock5Areas.Clear();
    }

    /// <summary>
    /// Only the first reason is kept; later checks that also fail leave Real and Why alone.
    /// </summary>
    private static void SetReal(VisualTemplate t, ProxyReal why, string detail)
    {
        if (t.Real != ProxyReal.None) return;
        t.Real = why;
        t.Why = detail;
    }

    /// <summary>One toggle per object a decoder sets; an object set by two decoders refuses the
    /// prefab.</summary>
    private static int GoToggle(VisualTemplate t, GameObject go, int owner)
    {
        if (go == null) return -1;
        if (s_goToggles.TryGetValue(go, out int id))
        {
            if (s_toggleOwner.TryGetValue(go, out int o) && o != owner)
                SetReal(t, ProxyReal.Structure, "two decoders set " + go.name);
            return id;
        }

        id = s_toggleDefaults.Count;
        s_toggleDefaults.Add(go.activeSelf);
        s_goToggles.Add(go, id);
        s_toggleOwner[go] = owner;
        return id;
    }

    /// <summary>
    /// Shares the toggle id sequence with GoToggle; the default is the renderer's enabled flag in
    /// the prefab.
    /// </summary>
    private static int RendererToggle(Renderer r)
    {
        if (s_rendererToggles.TryGetValue(r, out int id)) return id;
        id = s_toggleDefaults.Count;
        s_toggleDefaults.Add(r.enabled);
        s_rendererToggles.Add(r, id);
        return id;
    }

    /// <summary>
    /// The order of steps matters: Decoders must run before the active flags, since those treat
    /// toggled objects as possibly active and forced-off objects as inactive, and every later step
    /// reads those flags.
    /// </summary>
    private static void Walk(VisualTemplate t)
    {
        GameObject asset = t.Asset;
        if (asset == null)
        {
            SetReal(t, ProxyReal.NoPrefab, "no prefab");
            return;
        }

        Transform root = asset.transform;
        // An inactive root has no visible state to reduce.
        if (!asset.activeSelf)
        {
            SetReal(t, ProxyReal.Structure, "inactive root");
            return;
        }
        t.RootScale = root.localScale;
        ZNetView view = asset.GetComponent<ZNetView>();
        if (view == null)
        {
            SetReal(t, ProxyReal.Structure, "no ZNetView on the root");
            return;
        }
        if (!view.m_persistent)
        {
            SetReal(t, ProxyReal.NotPersistent, "not persistent");
            return;
        }
        t.SyncScale = view.m_syncInitialScale;
        if (asset.GetComponent<TeleportWorld>() != null)
        {
            SetReal(t, ProxyReal.Portal, "portal");
            return;
        }

        // Lists inactive transforms too, since decoders may switch them on; s_index maps each
        // transform to its position, the index used by every parent and active array.
        root.GetComponentsInChildren(true, s_transforms);
        for (int i = 0; i < s_transforms.Count; i++)
            s_index[s_transforms[i]] = i;
        // Every part, LOD and particle matrix is taken relative to the root's world-to-local
        // matrix, so the root's own transform and scale are left out and RootOf supplies them per
        // object.
        Matrix4x4 rootInv = root.worldToLocalMatrix;
        Decoders(t, asset);
        if (!t.Proxyable) return;
        int n = s_transforms.Count;
        // An object counts as active when it is active in the prefab or toggled by a decoder, and
        // not forced off, and its parent counts as active. The loop reads the parent's entry,
        // which GetComponentsInChildren lists before its children.
        bool[] active = new bool[n];
        int[] parent = new int[n];
        for (int i = 0; i < n; i++)
        {
            Transform tr = s_transforms[i];
            parent[i] = tr == root ? -1 : s_index.TryGetValue(tr.parent, out int p) ? p : -1;
            GameObject go = tr.gameObject;
            bool own = (go.activeSelf || s_goToggles.ContainsKey(go)) && !s_forcedOff.Contains(go);
            active[i] = own && (parent[i] < 0 || active[parent[i]]);
        }

        // A particle source: the highest transform below the root whose subtree holds only
        // particles, always awake, and in at most one LODGroup. Its subtree is claimed and not
        // reviewed as structure.
        bool[] claimed = new bool[n];
        {
            List<GameObject> fxSources = null;
            List<Matrix4x4> fxLocals = null;
            List<FxLod> fxGroups = null;
            LODGroup[] lodGroups = asset.GetComponentsInChildren<LODGroup>(true);
            foreach (ParticleSystem p in asset.GetComponentsInChildren<ParticleSystem>(true))
            {
                int i = s_index[p.transform];
                // Skips systems that are inactive, inside a subtree another system already
                // claimed, or on the root itself, which is never a source.
                if (!active[i] || claimed[i] || p.transform == root) continue;

                Transform top = p.transform;
                while (top.parent != null && top.parent != root && OnlyParticles(top.parent)) top = top.parent;
                FxLod fl = null;
                // A failure records the reason in FxWhy and leaves the subtree unclaimed; the
                // review below then meets its ParticleSystem and refuses the prefab as Fx, with
                // FxWhy explaining why.
                string why = !OnlyParticles(top) ? $"not only particles under {top.name}: {NotParticle(top)}"
                    : !AlwaysAwake(s_index[top], parent) ? $"{top.name} switched"
                    : !LodOf(top, lodGroups, rootInv, out fl) ? $"{top.name} in two LODGroups"
                    : null;
                if (why != null)
                {
                    t.FxWhy = why;
                    continue;
                }

                // Claims every transform of the source's subtree so the component review and later
                // steps skip it.
                foreach (Transform c in top.GetComponentsInChildren<Transform>(true)) claimed[s_index[c]] = true;
                (fxSources ??= new List<GameObject>()).Add(top.gameObject);
                (fxLocals ??= new List<Matrix4x4>()).Add(rootInv * top.localToWorldMatrix);
                (fxGroups ??= new List<FxLod>()).Add(fl);
            }

            // Each array stays null when the prefab has no accepted particle source.
            t.FxSources = fxSources?.ToArray();
            t.FxLocals = fxLocals?.ToArray();
            t.FxLods = fxGroups?.ToArray();
        }

        // A component kind the review does not know refuses the prefab.
        for (int i = 0; i < n && t.Proxyable; i++)
        {
            if (!active[i] || claimed[i]) continue;
            s_transforms[i].GetComponents(s_components);
            for (int c = 0; c < s_components.Count; c++)
            {
                // onRoot lets decoder components pass only when they sit on the root object.
                ProxyReal r = Review(s_components[c], s_transforms[i] == root, out string why);
                if (r != ProxyReal.None)
                {
                    SetReal(t, r, why);
                    break;
                }
            }
        }

        if (!t.Proxyable) return;
        // Several LODGroups that agree share one LOD set; groups that differ keep one set each.
        LODGroup onlyLod = null;
        LOD[] lods = null;
        Vector3 lodPos = Vector3.zero;
        float lodSize = 0;
        bool uniformLods = true;
        List<LODGroup> groups = new();
        s_lodGroupOf.Clear();
        foreach (LODGroup lod in asset.GetComponentsInChildren<LODGroup>(true))
        {
            int at = s_index[lod.transform];
            if (!active[at]) continue;
            // A disabled group or a SpeedTree fade refuses the whole prefab.
            if (!lod.enabled) { SetReal(t, ProxyReal.Lod, "LODGroup off"); return; }
            if (lod.fadeMode == LODFadeMode.SpeedTree) { SetReal(t, ProxyReal.Lod, "SpeedTree LOD fade"); return; }
            // A packet row carries at most 8 LOD levels.
            LOD[] level = lod.GetLODs();
            if (level.Length > 8) { SetReal(t, ProxyReal.Lod, level.Length + " LOD levels"); return; }
            // Reference point and size in root space. The size grows with the largest axis scale:
            // size 10 under column magnitudes 1, 2 and 1 gives 20.
            Matrix4x4 lodLocal = rootInv * lod.transform.localToWorldMatrix;
            Vector3 pos = lodLocal.MultiplyPoint3x4(lod.localReferencePoint);
            float size = lod.size * Mathf.Max(lodLocal.GetColumn(0).magnitude,
                Mathf.Max(lodLocal.GetColumn(1).magnitude, lodLocal.GetColumn(2).magnitude));
            // The first active group becomes the reference. Any later one with different levels,
            // fade mode, cross-fade animation, a reference point more than 0.001 away (squared
            // distance 1e-6) or a size off by more than 1e-4 marks the groups as not uniform.
            if (onlyLod == null) { onlyLod = lod; lods = level; lodPos = pos; lodSize = size; }
            else if (!SameLods(lods, level) || lod.fadeMode != onlyLod.fadeMode
                || lod.animateCrossFading != onlyLod.animateCrossFading
                || (pos - lodPos).sqrMagnitude > 1e-6f || Mathf.Abs(size - lodSize) > 1e-4f)
                uniformLods = false;
            // A group on a path that can switch must contain all of its renderers, because they
            // would otherwise still draw while the group itself is off.
            if (!AlwaysAwake(at, parent) && !RenderersUnder(lod, level))
            { SetReal(t, ProxyReal.Lod, "switched LODGroup with renderers outside it"); return; }
            int gi = groups.Count;
            groups.Add(lod);
            for (int l = 0; l < level.Length; l++)
                if (level[l].renderers != null)
                    foreach (Renderer r in level[l].renderers)
                        if (r != null)
                        {
                            // Bit l is ORed into the renderer's mask for every level that lists
                            // it, so a renderer in levels 0 and 1 gets 3.
                            s_lodMask.TryGetValue(r, out int m);
                            s_lodMask[r] = m | (1 << l);
                            // -2: one renderer in two groups' lists
                            s_lodGroupOf[r] = s_lodGroupOf.TryGetValue(r, out int g) && g != gi ? -2 : gi;
                        }
        }

        // Differing groups keep one set each: HasLod stays false, every part records its group,
        // and Decode refuses an object whose active parts span two groups.
        if (onlyLod != null && !uniformLods)
        {
            t.Groups = groups.ToArray();
            t.HasLod = false;
        }
        else if (onlyLod != null)
        {
            // A uniform group with zero levels leaves HasLod false, and Publish then adds no LOD
            // set.
            t.HasLod = lods.Length > 0;
            t.LodGroup = onlyLod;
            t.LodLocal = rootInv * onlyLod.transform.localToWorldMatrix;
            t.LodLocalRef = onlyLod.localReferencePoint;
            t.LodSize = onlyLod.size;
        }

        // A MineRock5 needs its LODGroup on the root; its hit areas' children are LOD 0.
        int rock5Lod0 = 0;
        if (t.Rock5 != null)
        {
            // The combined hit-area parts are tied to LOD 0 of the one root-level group, so
            // without it the prefab is refused.
            if (onlyLod == null || onlyLod.transform != root || !t.HasLod)
            { SetReal(t, ProxyReal.Structure, "MineRock5 without its LODGroup"); return; }
            rock5Lod0 = Rock5Lod0(t, asset, root);
            if (!t.Proxyable) return;
        }

        // A WearNTear with snow makes the root a material container.
        var wear = asset.GetComponent<WearNTear>();
        // Added first, the root becomes container 0, and a RandomMaterialValues on the root later
        // reuses that index through IndexOf.
        if (wear != null && wear.m_snow != null)
        {
            s_containerGos.Add(asset);
            t.RootContainer = true;
        }
        // Every enabled RandomMaterialValues makes its object a material container.
        var rmvs = asset.GetComponentsInChildren<RandomMaterialValues>(true);
        var rmvDefs = new List<RmvDef>();
        foreach (RandomMaterialValues rmv in rmvs)
        {
            // Only enabled components on active objects count; several on one object share that
            // object's container.
            if (!active[s_index[rmv.transform]] || !rmv.enabled) continue;
            int container = s_containerGos.IndexOf(rmv.gameObject);
            if (container < 0)
            {
                container = s_containerGos.Count;
                s_containerGos.Add(rmv.gameObject);
            }
            rmvDefs.Add(new RmvDef { Container = container, Component = rmv });
        }

        // Containers are stored as bits of an int and as slots in 32 value lists; more than 30
        // refuses the prefab.
        if (s_containerGos.Count > 30) { SetReal(t, ProxyReal.Structure, s_containerGos.Count + " material containers"); return; }
        t.ContainerCount = s_containerGos.Count;
        t.Rmvs = rmvDefs.Count > 0 ? rmvDefs.ToArray() : null;

        for (int i = 0; i < n && t.Proxyable; i++)
        {
            if (!active[i]) continue;
            Transform tr = s_transforms[i];
            var mr = tr.GetComponent<MeshRenderer>();
            // Renderers listed as forced-disabled, the MineRock5 hit-area renderers, are drawn by
            // Rock5Parts instead and get no row here.
            if (mr == null || s_forcedDisabled.Contains(mr)) continue;
            // A toggled renderer is kept even while disabled in the prefab, because a decoder may
            // enable it; its toggle becomes the part's first requirement.
            int rt = s_rendererToggles.TryGetValue(mr, out int r) ? r : -1;
            if (rt < 0 && !mr.enabled) continue;
            if (mr.forceRenderingOff) continue;
            var mf = tr.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null || mesh.subMeshCount == 0) continue;
            // Extra vertex streams, probe anchors and proxy volumes refuse the prefab, because a
            // row carries only the state in TRenderer.
            if (mr.additionalVertexStreams != null || mr.enlightenVertexStream != null)
            { SetReal(t, ProxyReal.Renderer, "extra vertex streams on " + tr.name); break; }
            if (mr.probeAnchor != null || mr.lightProbeProxyVolumeOverride != null || mr.lightProbeUsage == LightProbeUsage.UseProxyVolume)
            { SetReal(t, ProxyReal.Renderer, "probe anchor or proxy volume on " + tr.name); break; }
            Material[] mats = mr.sharedMaterials;
            if (mats.Length == 0) continue;
            var tr0 = new TRenderer
            {
                Mesh = mesh,
                Shadows = mr.shadowCastingMode,
                Receive = mr.receiveShadows,
                StaticShadow = mr.staticShadowCaster,
                Layer = tr.gameObject.layer,
                LightProbes = mr.lightProbeUsage,
                ReflectionProbes = mr.reflectionProbeUsage,
                Motion = mr.motionVectorGenerationMode,
                RenderingLayers = mr.renderingLayerMask,
                Go = i,
            };
            int ri = s_renderers.Count;
            s_renderers.Add(tr0);
            // A renderer in no LODGroup draws at every level.
            int lm = onlyLod == null || !s_lodMask.TryGetValue(mr, out int m) ? 255 : m;
            // Passed to AddPart through a static field; only meaningful when groups differ.
            s_partGroupNow = t.Groups != null && s_lodGroupOf.TryGetValue(mr, out int g) ? g : -1;
            Matrix4x4 localP = rootInv * tr.localToWorldMatrix;
            // A negative determinant of the root-space matrix times the root scale product means
            // the part ends up mirrored: a child with x scale -1 under a root of scale (1, 1, 1)
            // gives a negative product and refuses the prefab.
            if (localP.determinant * t.RootScale.x * t.RootScale.y * t.RootScale.z < 0)
            { SetReal(t, ProxyReal.Renderer, "mirrored (negative scale) " + tr.name); break; }
            for (int s = 0; s < mats.Length; s++)
            {
                // Opaque records the refusal itself; breaking here ends the renderer, and the
                // outer loop's Proxyable check ends the scan.
                if (!Opaque(t, mats[s], tr.name)) break;
                // Material slots beyond the submesh count draw the last submesh again, matching
                // how Unity draws surplus materials.
                int sub = Math.Min(s, mesh.subMeshCount - 1);
                AddPart(t, ri, s, sub, mats[s], i, parent, rt, localP, lm);
            }
        }

        if (!t.Proxyable) return;
        // Runs after the normal renderers so the combined rows follow them in Renderers and
        // s_parts.
        if (t.Rock5 != null)
            Rock5Parts(t, asset, root, rootInv, parent, rock5Lod0);

        if (!t.Proxyable) return;
        // MaterialVariation: the stored index picks the material of one slot.
        var mvs = asset.GetComponentsInChildren<MaterialVariation>(true);
        var mvDefs = new List<MatVarDef>();
        foreach (MaterialVariation mv in mvs)
        {
            if (!active[s_index[mv.transform]]) continue;
            if (t.Rock5 != null) { SetReal(t, ProxyReal.Structure, "MaterialVariation on a MineRock5"); return; }
            if (mv.GetComponent<SkinnedMeshRenderer>() != null) { SetReal(t, ProxyReal.Animated, "MaterialVariation on a skinned renderer"); return; }
            var mr = mv.GetComponent<MeshRenderer>();
            int ri = -1;
            // Takes the last non-combined row on the variation's own object. ri stays -1 when that
            // renderer produced no row, for example because it was disabled, and then the
            // variation is checked but not recorded.
            for (int k = 0; k < s_renderers.Count; k++)
                if (!s_renderers[k].Combined && s_transforms[s_renderers[k].Go] == mv.transform) ri = k;
            if (mr == null || mv.m_materialIndex < 0 || mv.m_materialIndex >= mr.sharedMaterials.Length)
            { SetReal(t, ProxyReal.Structure, "MaterialVariation without its slot on " + mv.name); return; }
            var mats = new Material[mv.m_materials.Count];
            for (int k = 0; k < mats.Length; k++)
            {
                mats[k] = mv.m_materials[k].m_material;
                // The same opaque and instanceable tests as Opaque, applied to every candidate,
                // since any of them may be chosen per object.
                if (mats[k] != null && mats[k].renderQueue >= 2501) { SetReal(t, ProxyReal.Material, "transparent variation " + mats[k].name); return; }
                if (mats[k] != null && !ProxyDraw.Instanceable(mats[k]))
                { SetReal(t, ProxyReal.Material, "not instanceable variation " + mats[k].name); return; }
            }
            if (ri >= 0)
                mvDefs.Add(new MatVarDef { Renderer = ri, Slot = mv.m_materialIndex, Key = $"MatVar{mv.m_materialIndex}".GetStableHashCode(), Options = mats });
        }
        t.MatVars = mvDefs.Count > 0 ? mvDefs.ToArray() : null;

        // A part draws from every container on its own object or an ancestor.
        if (t.ContainerCount > 0)
            for (int i = 0; i < s_parts.Count; i++)
            {
                TPart p = s_parts[i];
                int go = p.Renderer >= 0 ? s_renderers[p.Renderer].Go : 0;
                int bits = 0;
                for (int c = 0; c < s_containerGos.Count; c++)
                {
                    int cg = s_index[s_containerGos[c].transform];
                    for (int u = go; u >= 0; u = parent[u])
                        if (u == cg) { bits |= 1 << c; break; }
                }
                p.Containers = bits;
                s_parts[i] = p;
            }

        // Copies the scratch into the template; every parallel array is in s_parts order.
        t.ToggleCount = s_toggleDefaults.Count;
        t.ToggleDefault = s_toggleDefaults.ToArray();
        t.Req = s_req.ToArray();
        t.Parts = s_parts.ToArray();
        t.PartLocals = s_partLocal.ToArray();
        t.PartLods = s_partLod.ToArray();
        t.PartGroups = t.Groups != null ? s_partGroup.ToArray() : null;
        t.Renderers = s_renderers.ToArray();
    }

    /// <summary>Whether a subtree holds nothing but transforms, particle systems, particle
    /// renderers and GlobalWind.</summary>
    private static bool OnlyParticles(Transform top)
    {
        foreach (Component c in top.GetComponentsInChildren<Component>(true))
            if (c is not (Transform or ParticleSystem or ParticleSystemRenderer or GlobalWind))
                return false;
        return true;
    }

    /// <summary>
    /// Reports the first component that breaks the particle-only test, for the FxWhy text; a null
    /// component stands for a missing script.
    /// </summary>
    private static string NotParticle(Transform top)
    {
        foreach (Component c in top.GetComponentsInChildren<Component>(true))
            if (c is not (Transform or ParticleSystem or ParticleSystemRenderer or GlobalWind))
                return c == null ? "missing script" : c.GetType().Name + " on " + c.name;
        return "-";
    }

    /// <summary>The one LODGroup listing renderers of a source, with its levels; false when two
    /// groups list them.</summary>
    private static bool LodOf(Transform top, LODGroup[] groups, Matrix4x4 rootInv, out FxLod lod)
    {
        lod = null;
        var rs = top.GetComponentsInChildren<Renderer>(true);
        LODGroup g = null;
        var masks = new int[rs.Length];
        foreach (LODGroup lg in groups)
        {
            LOD[] levels = lg.GetLODs();
            for (int l = 0; l < levels.Length; l++)
                if (levels[l].renderers != null)
                    foreach (Renderer r in levels[l].renderers)
                    {
                        int i = r != null ? Array.IndexOf(rs, r) : -1;
                        if (i < 0) continue;
                        // A second group listing any renderer of the same source fails the source.
                        if (g != null && g != lg) return false;
                        g = lg;
                        masks[i] |= 1 << l;
                    }
        }

        if (g == null) return true;
        LOD[] lods = g.GetLODs();
        lod = new FxLod
        {
            Masks = masks,
            Heights = new float[lods.Length],
            Fades = new float[lods.Length],
            FadeMode = g.fadeMode,
            Animate = g.animateCrossFading,
            GroupLocal = rootInv * g.transform.localToWorldMatrix,
            RefLocal = g.localReferencePoint,
            Size = g.size,
        };
        for (int i = 0; i < lods.Length; i++)
        {
            lod.Heights[i] = lods[i].screenRelativeTransitionHeight;
            lod.Fades[i] = lods[i].fadeTransitionWidth;
        }

        return true;
    }

    /// <summary>
    /// Levels match when the counts are equal and each height and fade width differs by no more
    /// than 1e-6.
    /// </summary>
    private static bool SameLods(LOD[] a, LOD[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
            if (Mathf.Abs(a[i].screenRelativeTransitionHeight - b[i].screenRelativeTransitionHeight) > 1e-6f
                || Mathf.Abs(a[i].fadeTransitionWidth - b[i].fadeTransitionWidth) > 1e-6f)
                return false;
        return true;
    }

    /// <summary>Whether every renderer of every LOD level lies under the group's transform.</summary>
    private static bool RenderersUnder(LODGroup g, LOD[] lods)
    {
        foreach (LOD l in lods)
            if (l.renderers != null)
                foreach (Renderer r in l.renderers)
                    if (r != null && !r.transform.IsChildOf(g.transform)) return false;
        return true;
    }

    /// <summary>Whether every transform on the path to the root is active in the prefab and
    /// never toggled or forced off.</summary>
    private static bool AlwaysAwake(int i, int[] parent)
    {
        for (; i >= 0; i = parent[i])
        {
            GameObject go = s_transforms[i].gameObject;
            if (!go.activeSelf || s_goToggles.ContainsKey(go) || s_forcedOff.Contains(go))
                return false;
        }

        return true;
    }

    /// <summary>The material must exist, be opaque, and be drawable instanced.</summary>
    private static bool Opaque(VisualTemplate t, Material m, string where)
    {
        if (m == null || m.shader == null) { SetReal(t, ProxyReal.Material, "missing material on " + where); return false; }
        // A render queue above 2500 counts as transparent; each failure records its own detail and
        // returns false.
        if (m.renderQueue > 2500) { SetReal(t, ProxyReal.Material, "transparent " + m.name + " on " + where); return false; }
        if (!ProxyDraw.Instanceable(m)) { SetReal(t, ProxyReal.Material, "not instanceable " + m.name + " on " + where); return false; }
        return true;
    }

    /// <summary>A part's own toggle first, then every toggled ancestor's; an ancestor that is
    /// inactive for good drops the part.</summary>
    private static void AddPart(VisualTemplate t, int ri, int slot, int submesh, Material m,
        int go, int[] parent, int rendererToggle, in Matrix4x4 local, int lodMask)
    {
        // The part's requirements are appended to s_req from start on; IndexOf from start skips an
        // id already listed for this part, and an inactive or forced-off untoggled ancestor rolls
        // the slice back and adds no part.
        int start = s_req.Count;
        if (rendererToggle >= 0) s_req.Add(rendererToggle);
        for (int u = go; u >= 0; u = parent[u])
        {
            GameObject o = s_transforms[u].gameObject;
            if (s_goToggles.TryGetValue(o, out int id))
            {
                if (s_req.IndexOf(id, start) < 0) s_req.Add(id);
            }
            else if (!o.activeSelf || s_forcedOff.Contains(o))
            {
                s_req.RemoveRange(start, s_req.Count - start);
                return;
            }
        }

        // The submesh bounds move into root space through the part's matrix, so Center and Extents
        // are relative to the root.
        SubMeshDescriptor sub = s_renderers[ri].Mesh.GetSubMesh(submesh);
        Bounds b = sub.bounds;
        b = FarPage.WorldBounds(in b, in local);
        s_parts.Add(new TPart
        {
            Renderer = ri,
            Slot = slot,
            Submesh = submesh,
            Material = m,
            ReqStart = start,
            ReqCount = s_req.Count - start,
            Center = b.center,
            Extents = b.extents
        });
        // These three lists must stay the same length as s_parts; Walk turns them into PartLocals,
        // PartLods and PartGroups by index.
        s_partLocal.Add(local);
        s_partLod.Add(lodMask);
        s_partGroup.Add(s_partGroupNow);
    }

    /// <summary>Write a template's LOD sets, parts and row to the shared tables.</summary>
    private static void Publish(VisualTemplate t)
    {
        // Without LODs the set keeps LodCount 0 and an identity LodLocal, and no LOD set is added.
        ProxyTemplateData data = new ProxyTemplateData { Prefab = t.Prefab, LodCount = 0, LodLocal = Matrix4x4.identity };
        if (t.HasLod)
        {
            LODGroup group = t.LodGroup;
            LOD[] lods = group.GetLODs();
            data.LodCount = lods.Length;
            data.FadeMode = (int)group.fadeMode;
            data.AnimateCrossFading = group.animateCrossFading;
            data.LodSize = t.LodSize;
            data.LodLocalRef = t.LodLocalRef;
            data.LodLocal = t.LodLocal;
            for (int l = 0; l < lods.Length; l++)
            {
                // A set holds up to 8 levels in two arrays of four: levels 0 to 3 go to HeightsA
                // and FadeA, levels 4 to 7 to HeightsB and FadeB.
                if (l < 4)
                {
                    data.HeightsA[l] = lods[l].screenRelativeTransitionHeight;
                    data.FadeA[l] = lods[l].fadeTransitionWidth;
                }
                else
                {
                    data.HeightsB[l - 4] = lods[l].screenRelativeTransitionHeight;
                    data.FadeB[l - 4] = lods[l].fadeTransitionWidth;
                }
            }
        }
        // A LodFadeInOut anywhere in the prefab marks the main set and every group set.
        data.LodFadeInOut = t.Asset.GetComponentInChildren<LodFadeInOut>(true) != null;
        if (t.HasLod)
            t.LodSet = ProxyTables.AddLodSet(in data);

        // One LOD set per differing group, indexed like Groups, so Decode can choose by the group
        // its active parts used.
        if (t.Groups != null)
        {
            t.GroupSets = new int[t.Groups.Length];
            Matrix4x4 rootInv = t.Asset.transform.worldToLocalMatrix;
            for (int g = 0; g < t.Groups.Length; g++)
            {
                LODGroup group = t.Groups[g];
                LOD[] lods = group.GetLODs();
                ProxyTemplateData set = new ProxyTemplateData
                {
                    Prefab = t.Prefab,
                    LodCount = lods.Length,
                    FadeMode = (int)group.fadeMode,
                    AnimateCrossFading = group.animateCrossFading,
                    LodSize = group.size,
                    LodLocalRef = group.localReferencePoint,
                    LodLocal = rootInv * group.transform.localToWorldMatrix,
                    LodFadeInOut = data.LodFadeInOut,
                };
                for (int l = 0; l < lods.Length; l++)
                {
                    if (l < 4)
                    {
                        set.HeightsA[l] = lods[l].screenRelativeTransitionHeight;
                        set.FadeA[l] = lods[l].fadeTransitionWidth;
                    }
                    else
                    {
                        set.HeightsB[l - 4] = lods[l].screenRelativeTransitionHeight;
                        set.FadeB[l - 4] = lods[l].fadeTransitionWidth;
                    }
                }
                t.GroupSets[g] = ProxyTables.AddLodSet(in set);
            }
        }

        // Id is assigned before the parts are added because every part row carries it as its
        // Template.
        t.Id = s_byId.Count;
        s_byId.Add(t);
        data.PartStart = ProxyTables.PartCount;
        data.PartCount = t.Parts.Length;
        for (int i = 0; i < t.Parts.Length; i++)
        {
            TPart p = t.Parts[i];
            // Parts that share mesh, submesh, material and render state intern to one batch id.
            ProxyBatchKey key = Key(t.Renderers[p.Renderer], p.Submesh, p.Material);
            int batch = ProxyTables.InternBatch(in key);
            ProxyPartData part = new ProxyPartData
            {
                Local = t.PartLocals[i],
                Center = p.Center,
                Extents = p.Extents,
                Batch = batch,
                LodMask = t.PartLods[i],
                Template = t.Id,
            };
            // TPart is a struct, so the copy carrying Global is written back into the array.
            p.Global = ProxyTables.AddPart(in part);
            t.Parts[i] = p;
        }

        // Template ids in ProxyTables and positions in s_byId must move together; a mismatch
        // throws, and Make turns that into a refusal.
        if (ProxyTables.AddTemplate(in data) != t.Id)
            throw new InvalidOperationException("template tables out of step");
    }

    private static ProxyBatchKey Key(TRenderer r, int submesh, Material m)
        => new ProxyBatchKey(r.Mesh, submesh, m, r.Shadows, r.Receive, r.Layer, r.LightProbes, r.ReflectionProbes, r.Motion, r.RenderingLayers, r.StaticShadow);

    /// <summary>Judge one component of an active object: None when it does not stop proxying.</summary>
    private static ProxyReal Review(Component c, bool onRoot, out string detail)
    {
        detail = null;
        if (c == null)
        {
            detail = "missing script";
            return ProxyReal.Component;
        }

        if (c is Transform or MeshFilter or MeshRenderer or LODGroup or BoxCollider or SphereCollider
            or CapsuleCollider or MeshCollider or Piece or MaterialVariation or RandomMaterialValues
            or LodFadeInOut or StaticPhysics or ItemStyle or HoverText or Chair or Ladder or Bed
            or CircleProjector or DropOnDestroyed or SpawnOnDamaged)
            return ProxyReal.None;

        if (c is ZNetView or WearNTear or Pickable or MineRock or MineRock5 or TreeBase or CraftingStation or Container)
        {
            if (onRoot) return ProxyReal.None;
            detail = c.GetType().Name + " off the root";
            return ProxyReal.Structure;
        }

        // A Destructible with a time to live is refused, since it removes itself; without one it
        // counts as a root decoder.
        if (c is Destructible destructible)
        {
            if (destructible.m_ttl > 0f)
            {
                detail = "Destructible with a time to live";
                return ProxyReal.Behaviour;
            }
            return onRoot ? ProxyReal.None : ProxyReal.Structure;
        }

        if (c is StationExtension extension)
        {
            if (extension.m_continousConnection)
            {
                detail = "StationExtension drawing its connection";
                return ProxyReal.Behaviour;
            }
            return ProxyReal.None;
        }

        if (c is TeleportWorld)
        {
            detail = "portal";
            return ProxyReal.Portal;
        }

        if (c is Character or BaseAI or ItemDrop or Fish or RandomFlyingBird)
        {
            detail = c.GetType().Name;
            return ProxyReal.Life;
        }

        if (c is ParticleSystem or ParticleSystemRenderer or Light or LightFlicker or LightLod or AudioSource or ZSFX or ReflectionProbe)
        {
            detail = c.GetType().Name;
            return ProxyReal.Fx;
        }

        if (c is SkinnedMeshRenderer or Cloth)
        {
            detail = c.GetType().Name;
            return ProxyReal.Animated;
        }

        if (c is Rigidbody or ZSyncTransform or Floating)
        {
            detail = c.GetType().Name;
            return ProxyReal.Physics;
        }

        if (c is Renderer)
        {
            detail = c.GetType().Name;
            return ProxyReal.Renderer;
        }

        // Types that are not referenced directly are matched by their full name.
        string type = c.GetType().FullName;
        if (type == "UnityEngine.AI.NavMeshObstacle") return ProxyReal.None;
        if (type == "UnityEngine.Animator" || type == "UnityEngine.Animation")
        {
            detail = type;
            return ProxyReal.Animated;
        }

        detail = type;
        return ProxyReal.Component;
    }

    /// <summary>Read the root's decoders (wear, pickable, rocks, tree, crafting station,
    /// container) into toggles and definitions.</summary>
    private static void Decoders(VisualTemplate t, GameObject asset)
    {
        WearNTear wear = asset.GetComponent<WearNTear>();
        if (wear != null)
        {
            var def = new WearDef { Health = wear.m_health };
            // WearNTear states are all or none: new and worn set with broken null gives 2 and
            // refuses.
            int states = (wear.m_new != null ? 1 : 0) + (wear.m_worn != null ? 1 : 0) + (wear.m_broken != null ? 1 : 0);
            if (states != 0 && states != 3)
            {
                SetReal(t, ProxyReal.Structure, "WearNTear with part of its states");
                return;
            }
            if (wear.m_new == asset || wear.m_worn == asset || wear.m_broken == asset)
            {
                SetReal(t, ProxyReal.Structure, "WearNTear state on the root");
                return;
            }
            def.HasStates = states == 3;
            if (def.HasStates)
            {
                def.New = GoToggle(t, wear.m_new, OwnerWear);
                def.Worn = GoToggle(t, wear.m_worn, OwnerWear);
                def.Broken = GoToggle(t, wear.m_broken, OwnerWear);
            }
            // HasSnow follows the plain snow object only; the worn and broken snow objects get
            // toggles when present.
            def.HasSnow = wear.m_snow != null;
            if (wear.m_snow != null)
                def.Snow = GoToggle(t, wear.m_snow.gameObject, OwnerWear);
            if (wear.m_snowWorn != null)
                def.SnowWorn = GoToggle(t, wear.m_snowWorn.gameObject, OwnerWear);
            if (wear.m_snowBroken != null)
                def.SnowBroken = GoToggle(t, wear.m_snowBroken.gameObject, OwnerWear);
            t.Wear = def;
        }

        Pickable pick = asset.GetComponent<Pickable>();
        if (pick != null)
        {
            t.Pick = new PickDef { DefaultPicked = pick.m_defaultPicked, RespawnMinutes = pick.m_respawnTimeMinutes };
            if (pick.m_hideWhenPicked != null)
            {
                if (pick.m_hideWhenPicked == asset)
                {
                    SetReal(t, ProxyReal.Structure, "Pickable hides its root");
                    return;
                }
                t.Pick.Hide = GoToggle(t, pick.m_hideWhenPicked, OwnerPick);
            }
        }

        MineRock rock = asset.GetComponent<MineRock>();
        if (rock != null)
            RockFields(t, asset, rock);
        if (!t.Proxyable) return;

        MineRock5 rock5 = asset.GetComponent<MineRock5>();
        if (rock5 != null)
        {
            // A MineRock5 must be the only decoder of its kind among wear, pickable and mine rock.
            if (rock != null || wear != null || pick != null)
            {
                SetReal(t, ProxyReal.Structure, "MineRock5 with other decoders");
                return;
            }
            Rock5Fields(t, asset, rock5);
        }
        if (!t.Proxyable) return;

        TreeBase tree = asset.GetComponent<TreeBase>();
        if (tree != null)
        {
            t.Tree = true;
            t.TreeHealth = tree.m_health;
        }

        CraftingStation station = asset.GetComponent<CraftingStation>();
        if (station != null)
        {
            // The area marker and in-use object are forced off, so they and their children are
            // treated as inactive and never drawn.
            if (station.m_areaMarker != null) s_forcedOff.Add(station.m_areaMarker);
            if (station.m_inUseObject != null) s_forcedOff.Add(station.m_inUseObject);
            if (station.m_craftRequireFire && station.m_haveFireObject != null)
            {
                SetReal(t, ProxyReal.Behaviour, "CraftingStation showing fire");
                return;
            }
        }

        Container chest = asset.GetComponent<Container>();
        if (chest != null)
        {
            if (chest.m_rootObjectOverride != null)
            {
                SetReal(t, ProxyReal.Structure, "Container with a root override");
                return;
            }
            if (chest.m_autoDestroyEmpty)
            {
                SetReal(t, ProxyReal.Behaviour, "Container destroying itself when empty");
                return;
            }
            // GoToggle returns -1 for a null side, so a chest with only one of the two objects
            // still decodes.
            if (chest.m_open != null || chest.m_closed != null)
                t.Chest = new ChestDef { Open = GoToggle(t, chest.m_open, OwnerChest), Closed = GoToggle(t, chest.m_closed, OwnerChest) };
        }
    }

    private static void RockFields(VisualTemplate t, GameObject asset, MineRock rock)
    {
        // Hit areas are the colliders under m_areaRoot, or under the root without one, that are
        // active in the prefab.
        Transform areaRoot = rock.m_areaRoot != null ? rock.m_areaRoot.transform : asset.transform;
        var areas = new List<Collider>();
        foreach (Collider area in areaRoot.GetComponentsInChildren<Collider>(true))
            if (ActiveInPrefab(area.transform, asset.transform))
                areas.Add(area);

        var def = new RockDef { Areas = new int[areas.Count], Keys = new int[areas.Count], Health = rock.m_health };
        var meshStart = new List<int>();
        var meshToggles = new List<int>();
        for (int i = 0; i < areas.Count; i++)
        {
            if (areas[i].gameObject == asset)
            {
                SetReal(t, ProxyReal.Structure, "MineRock area on the root");
                return;
            }
            def.Areas[i] = GoToggle(t, areas[i].gameObject, OwnerRock);
            def.Keys[i] = ("Health" + i).GetStableHashCode();
            meshStart.Add(meshToggles.Count);
            // Area renderers get toggles only when a base model exists, since DecodeRock then
            // shows them exactly when some area broke.
            if (rock.m_baseModel != null)
                foreach (MeshRenderer mr in areas[i].GetComponents<MeshRenderer>())
                    meshToggles.Add(RendererToggle(mr));
        }
        // The closing entry lets area i's renderers be read as MeshToggles from MeshStart[i] up to
        // MeshStart[i + 1].
        meshStart.Add(meshToggles.Count);

        if (rock.m_baseModel != null)
        {
            if (rock.m_baseModel == asset)
            {
                SetReal(t, ProxyReal.Structure, "MineRock base model on the root");
                return;
            }
            def.Base = GoToggle(t, rock.m_baseModel, OwnerRock);
        }
        def.MeshStart = meshStart.ToArray();
        def.MeshToggles = meshToggles.ToArray();
        t.Rock = def;
    }

    private static void Rock5Fields(VisualTemplate t, GameObject asset, MineRock5 rock)
    {
        // Areas are kept in a static list because Rock5Lod0 and Rock5Parts read the same list
        // later in the walk.
        s_rock5Areas.Clear();
        foreach (Collider area in asset.GetComponentsInChildren<Collider>(true))
            if (ActiveInPrefab(area.transform, asset.transform))
                s_rock5Areas.Add(area);

        if (s_rock5Areas.Count == 0)
        {
            SetReal(t, ProxyReal.Structure, "MineRock5 without hit areas");
            return;
        }

        var def = new Rock5Def { Areas = new int[s_rock5Areas.Count], Health = rock.m_health };
        for (int i = 0; i < s_rock5Areas.Count; i++)
        {
            Collider area = s_rock5Areas[i];
            MeshFilter mf = area.GetComponent<MeshFilter>();
            MeshRenderer mr = area.GetComponent<MeshRenderer>();
            if (mf == null || mr == null || mf.sharedMesh == null || area.gameObject == asset)
            {
                SetReal(t, ProxyReal.Structure, "MineRock5 hit area without its mesh");
                return;
            }
            def.Areas[i] = GoToggle(t, area.gameObject, OwnerRock5);
            // The area's own renderer is excluded from the renderer loop; Rock5Parts draws its
            // mesh as a combined part instead.
            s_forcedDisabled.Add(mr);
        }
        t.Rock5 = def;
    }

    /// <summary>LOD 0 of a MineRock5 is the renderers under its hit areas' children; returns the
    /// LOD mask of the combined hit-area parts.</summary>
    private static int Rock5Lod0(VisualTemplate t, GameObject asset, Transform root)
    {
        foreach (Renderer r in new List<Renderer>(s_lodMask.Keys))
            s_lodMask[r] &= ~1;

        for (int a = 0; a < s_rock5Areas.Count; a++)
        {
            Transform area = s_rock5Areas[a].transform;
            for (int c = 0; c < area.childCount; c++)
                foreach (Renderer r in area.GetChild(c).GetComponentsInChildren<Renderer>(true))
                    if (ActiveInPrefab(r.transform, root))
                    {
                        s_lodMask.TryGetValue(r, out int m);
                        s_lodMask[r] = m | 1;
                    }
        }

        foreach (Renderer r in new List<Renderer>(s_lodMask.Keys))
            if (s_lodMask[r] == 0)
                s_lodMask.Remove(r);
        return 1;
    }

    /// <summary>The hit areas' meshes as combined parts, each gated by its area's toggle.</summary>
    private static void Rock5Parts(VisualTemplate t, GameObject asset, Transform root, Matrix4x4 rootInv, int[] parent, int lodMask)
    {
        Material[] mats = null;
        foreach (Collider area in s_rock5Areas)
        {
            Material[] own = area.GetComponent<MeshRenderer>().sharedMaterials;
            if (mats == null || own.Length > mats.Length)
                mats = own;
        }
        if (mats == null || mats.Length == 0) return;
        for (int i = 0; i < mats.Length; i++)
            if (!Opaque(t, mats[i], "MineRock5 combined"))
                return;

        Material first = mats[0];
        var shape = new TRenderer
        {
            Mesh = null,
            Shadows = ShadowCastingMode.On,
            Receive = true,
            StaticShadow = false,
            Layer = asset.layer,
            LightProbes = LightProbeUsage.BlendProbes,
            ReflectionProbes = ReflectionProbeUsage.BlendProbes,
            Motion = MotionVectorGenerationMode.Object,
            RenderingLayers = 1u,
            Go = 0,
        };
        for (int a = 0; a < s_rock5Areas.Count; a++)
        {
            Collider area = s_rock5Areas[a];
            Mesh mesh = area.GetComponent<MeshFilter>().sharedMesh;
            Material[] own = area.GetComponent<MeshRenderer>().sharedMaterials;
            // Each submesh needs its own material to choose between the first material and the
            // rest.
            if (own.Length < mesh.subMeshCount)
            {
                SetReal(t, ProxyReal.Structure, "MineRock5 hit area with fewer materials than submeshes");
                return;
            }
            int ri = s_renderers.Count;
            s_renderers.Add(new TRenderer
            {
                Mesh = mesh,
                Shadows = shape.Shadows,
                Receive = shape.Receive,
                StaticShadow = shape.StaticShadow,
                Layer = shape.Layer,
                LightProbes = shape.LightProbes,
                ReflectionProbes = shape.ReflectionProbes,
                Motion = shape.Motion,
                RenderingLayers = shape.RenderingLayers,
                Go = 0,
                Combined = true,
            });
            Matrix4x4 local = rootInv * area.transform.localToWorldMatrix;
            int toggle = t.Rock5.Areas[a];
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                int kind = own[sub] == first ? 0 : 1;
                for (int slot = 0; slot < mats.Length; slot++)
                {
                    if (Math.Min(slot, 1) != kind) continue;
                    int start = s_req.Count;
                    s_req.Add(toggle);
                    SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
                    Bounds bounds = descriptor.bounds;
                    Bounds b = FarPage.WorldBounds(in bounds, in local);
                    s_parts.Add(new TPart
                    {
                        Renderer = ri,
                        Slot = -1,
                        Submesh = sub,
                        Material = mats[slot],
                        ReqStart = start,
                        ReqCount = 1,
                        Center = b.center,
                        Extents = b.extents
                    });
                    s_partLocal.Add(local);
                    s_partLod.Add(lodMask);
                    s_partGroup.Add(-1);
                }
            }
        }
    }

    /// <summary>
    /// Walks up from the transform until the root, failing on the first inactive object; reaching
    /// the top without meeting the root also counts as active.
    /// </summary>
    private static bool ActiveInPrefab(Transform tr, Transform root)
    {
        for (Transform u = tr; u != null; u = u.parent)
        {
            if (!u.gameObject.activeSelf) return false;
            if (u == root) return true;
        }
        return true;
    }

    private static List<ProxyMpbValue>[] MakeContainerLists()
    {
        // 32 lists, one per container bit, each with room for 8 values at first.
        var lists = new List<ProxyMpbValue>[32];
        for (int i = 0; i < lists.Length; i++)
            lists[i] = new List<ProxyMpbValue>(8);
        return lists;
    }

    /// <summary>Decode one object's ZDO into the variant of its template it shows; a value other
    /// than None says why it must stay real.</summary>
    internal static ProxyReal Decode(VisualTemplate t, ZDO zdo, out int variant)
    {
        variant = -1;
        if (!t.Proxyable) return t.Real;
        Game game = Game.instance;
        if (game == null) return ProxyReal.Data;

        int toggles = t.ToggleCount;
        // Scratch arrays grow by doubling but never below the need: 64 slots and 100 toggles give
        // 128.
        if (s_toggles.Length < toggles)
            s_toggles = new bool[Math.Max(toggles, s_toggles.Length * 2)];
        Array.Copy(t.ToggleDefault, s_toggles, toggles);
        int parts = t.Parts.Length;
        if (s_partMats.Length < parts)
            s_partMats = new Material[Math.Max(parts, s_partMats.Length * 2)];
        for (int i = 0; i < parts; i++)
            s_partMats[i] = t.Parts[i].Material;
        // Only the containers this template uses are cleared; SetValue fills them during decoding.
        for (int c = 0; c < t.ContainerCount; c++)
            s_containerValues[c].Clear();

        ProxyReal real;
        if (t.Wear != null && (real = DecodeWear(t, zdo, game)) != ProxyReal.None) return real;
        if (t.Pick != null && (real = DecodePick(t, zdo)) != ProxyReal.None) return real;
        if (t.Rock != null) DecodeRock(t, zdo, game);
        if (t.Rock5 != null && (real = DecodeRock5(t, zdo, game)) != ProxyReal.None) return real;
        if (t.Tree)
        {
            // Health grows with world level: base 100, world level 2 and multiplier 0.5 give 100 +
            // 2 × 100 × 0.5 = 200. Only the owner treats a stored health of zero or less as a
            // reason to stay real.
            float health = t.TreeHealth + Game.m_worldLevel * t.TreeHealth * game.m_worldLevelMineHPMultiplier;
            if (zdo.IsOwner() && zdo.GetFloat(ZDOVars.s_health, health) <= 0f)
                return ProxyReal.Behaviour;
        }
        if (t.Chest != null)
        {
            // Shown open only on a peer that does not own the ZDO while the stored in-use value is
            // 1; otherwise the closed side is on.
            bool open = !zdo.IsOwner() && zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            if (t.Chest.Open >= 0) s_toggles[t.Chest.Open] = open;
            if (t.Chest.Closed >= 0) s_toggles[t.Chest.Closed] = !open;
        }
        if (t.MatVars != null && (real = DecodeMatVars(t, zdo)) != ProxyReal.None) return real;
        if (t.Rmvs != null && (real = DecodeRmvs(t, zdo)) != ProxyReal.None) return real;

        // A container with no values gets block 0, which means no block for the parts below it.
        for (int c = 0; c < t.ContainerCount; c++)
            s_containerMpb[c] = s_containerValues[c].Count > 0 ? ProxyTables.InternMpb(s_containerValues[c]) : 0;

        s_variant.Clear();
        // The hash mixes each active part's index, batch and block by XOR and multiply, so two
        // objects with equal active parts, materials and blocks hash alike.
        long hash = 1469598103934665603L;
        int group = -1;
        for (int i = 0; i < parts; i++)
        {
            TPart p = t.Parts[i];
            bool on = true;
            for (int r = 0; r < p.ReqCount && on; r++)
                on = s_toggles[t.Req[p.ReqStart + r]];
            if (!on) continue;

            if (t.PartGroups != null)
            {
                int g = t.PartGroups[i];
                // A part listed in several groups refuses the object, as does a second distinct
                // group among the active parts; the first group seen is kept.
                if (g == -2 || g >= 0 && group >= 0 && g != group) return ProxyReal.Lod;
                if (g >= 0) group = g;
            }

            Material mat = s_partMats[i];
            if (mat == null) return ProxyReal.Material;
            if (Rejected(mat)) return ProxyReal.Material;
            int batch;
            // A material swapped by MaterialVariation needs its own batch; an unchanged one reuses
            // the batch Publish stored for the part.
            if (!ReferenceEquals(mat, p.Material))
            {
                ProxyBatchKey key = Key(t.Renderers[p.Renderer], p.Submesh, mat);
                batch = ProxyTables.InternBatch(in key);
            }
            else
                batch = ProxyTables.Parts[p.Global].Batch;

            int mpb = 0;
            if (p.Containers != 0)
                for (int c = 0; c < t.ContainerCount; c++)
                    if ((p.Containers & (1 << c)) != 0 && s_containerMpb[c] != 0)
                    {
                        // One part can take only one block, so two containers on its path that
                        // both carry values refuse the object.
                        if (mpb != 0) return ProxyReal.MpbOverlap;
                        mpb = s_containerMpb[c];
                    }

            s_variant.Add(new ProxyVariantPart { Part = p.Global, Batch = batch, Mpb = mpb, LodMask = ProxyTables.Parts[p.Global].LodMask });
            hash = (hash ^ i) * 1099511628211L;
            hash = (hash ^ batch) * 1099511628211L;
            hash = (hash ^ mpb) * 1099511628211L;
        }

        // With differing groups the set is the one group the active parts used, or -1 if none used
        // any; otherwise it is the template's single set.
        int lodSet = t.GroupSets != null ? (group >= 0 ? t.GroupSets[group] : -1) : t.LodSet;
        return Intern(t, hash, lodSet, out variant);
    }

    /// <summary>
    /// Probes from the hash and compares contents at each hit; a collision with different parts
    /// moves on to the next key value. A miss adds the parts, their bounds union and the LOD set as
    /// a new variant, unless the template already holds MaxVariants.
    /// </summary>
    private static ProxyReal Intern(VisualTemplate t, long hash, int lodSet, out int variant)
    {
        long key = hash;
        while (t.VariantByHash.TryGetValue(key, out int at))
        {
            int id = t.Variants[at];
            if (SameVariant(id))
            {
                variant = id;
                return ProxyReal.None;
            }
            key++;
        }

        variant = -1;
        if (t.Variants.Count >= MaxVariants) return ProxyReal.Variants;

        var data = new ProxyVariantData { Template = t.Id, PartStart = ProxyTables.VariantPartCount, PartCount = s_variant.Count, LodSet = lodSet };
        bool any = false;
        Bounds bounds = default;
        for (int i = 0; i < s_variant.Count; i++)
        {
            ProxyVariantPart part = s_variant[i];
            ProxyTables.AddVariantPart(part);
            ProxyPartData pd = ProxyTables.Parts[part.Part];
            // Bounds takes a size, so the stored extents are doubled; the first part sets the
            // bounds and later ones are merged in.
            var b = new Bounds(pd.Center, pd.Extents * 2f);
            if (any) bounds.Encapsulate(b);
            else
            {
                bounds = b;
                any = true;
            }
        }
        data.Center = bounds.center;
        data.Extents = bounds.extents;
        variant = ProxyTables.AddVariant(in data);
        // Maps the key actually used, possibly bumped past collisions, to the variant's position
        // in Variants.
        t.VariantByHash.Add(key, t.Variants.Count);
        t.Variants.Add(variant);
        return ProxyReal.None;
    }

    /// <summary>
    /// Compares part, batch and block per entry; LodMask is not compared since it follows from the
    /// part.
    /// </summary>
    private static bool SameVariant(int id)
    {
        ProxyVariantData data = ProxyTables.Variants[id];
        if (data.PartCount != s_variant.Count) return false;
        for (int i = 0; i < s_variant.Count; i++)
        {
            ProxyVariantPart stored = ProxyTables.VariantParts[data.PartStart + i];
            ProxyVariantPart now = s_variant[i];
            if (stored.Part != now.Part || stored.Batch != now.Batch || stored.Mpb != now.Mpb)
                return false;
        }
        return true;
    }

    /// <summary>
    /// -1 means the decoder's object was absent, so nothing is set.
    /// </summary>
    private static void SetToggle(int id, bool on)
    {
        if (id >= 0) s_toggles[id] = on;
    }

    /// <summary>
    /// A stored health equal to the default while random initial damage is on means the object has
    /// not settled its health, so it stays real. The ratio to the world-level maximum picks the
    /// state: base 400, world level 1 and multiplier 0.5 give a maximum of 600, and a stored 300
    /// gives 0.5, the worn state.
    /// </summary>
    private static ProxyReal DecodeWear(VisualTemplate t, ZDO zdo, Game game)
    {
        WearDef w = t.Wear;
        float health = w.Health;
        float stored = zdo.GetFloat(ZDOVars.s_health, health);
        if (stored.Equals(health) && WearNTear.m_randomInitialDamage) return ProxyReal.RandomInit;
        float max = health;
        if (Game.m_worldLevel > 0)
            max += Game.m_worldLevel * game.m_worldLevelPieceHPMultiplier * max;
        float ratio = Mathf.Clamp01(stored / max);

        if (w.HasStates)
        {
            if (ratio > 0.75f)
            {
                // The inequality guards cover one object serving as two states: switching the
                // others off must not clear the state being turned on.
                if (w.Worn != w.New) SetToggle(w.Worn, false);
                if (w.Broken != w.New) SetToggle(w.Broken, false);
                SetToggle(w.New, true);
            }
            else if (ratio > 0.25f)
            {
                if (w.New != w.Worn) SetToggle(w.New, false);
                if (w.Broken != w.Worn) SetToggle(w.Broken, false);
                SetToggle(w.Worn, true);
            }
            else
            {
                if (w.New != w.Broken) SetToggle(w.New, false);
                if (w.Worn != w.Broken) SetToggle(w.Worn, false);
                SetToggle(w.Broken, true);
            }
        }

        // All snow objects start off; at most one is switched on below, and only while snow is
        // above 0.25.
        SetToggle(w.Snow, false);
        SetToggle(w.SnowWorn, false);
        SetToggle(w.SnowBroken, false);
        if (w.HasSnow)
        {
            float snow = zdo.GetFloat(ZDOVars.s_snow, 0f);
            // The broken snow object needs a ratio of 0.25 or less and must exist; the worn one
            // needs 0.75 or less, must exist and yields to broken. Otherwise the plain snow object
            // shows.
            bool broken = ratio <= 0.25f && w.SnowBroken >= 0;
            bool worn = ratio <= 0.75f && w.SnowWorn >= 0 && !broken;
            SetToggle(w.Snow, !worn && !broken && snow > 0.25f);
            SetToggle(w.SnowWorn, worn && !broken && snow > 0.25f);
            SetToggle(w.SnowBroken, !worn && broken && snow > 0.25f);
            // The snow level goes to container 0 as a float, which is the root when RootContainer
            // is set.
            if (snow > 0.25f && t.RootContainer)
                SetValue(0, s_snowLevel, ProxyMpbValue.Float, new Vector4(Mathf.Clamp01(Utils.Remap(snow, 0.25f, 1f, 0f, 1f)), 0f, 0f, 0f));
        }

        return ProxyReal.None;
    }

    /// <summary>
    /// One entry per shader property id in a container: a later value replaces an earlier one,
    /// otherwise it is appended.
    /// </summary>
    private static void SetValue(int container, int id, byte kind, Vector4 value)
    {
        List<ProxyMpbValue> values = s_containerValues[container];
        for (int i = 0; i < values.Count; i++)
            if (values[i].Id == id)
            {
                values[i] = new ProxyMpbValue { Id = id, Kind = kind, Value = value };
                return;
            }
        values.Add(new ProxyMpbValue { Id = id, Kind = kind, Value = value });
    }

    private static ProxyReal DecodePick(VisualTemplate t, ZDO zdo)
    {
        PickDef p = t.Pick;
        // With a hide object, that object shows only while the plant is not picked and still
        // enabled. Without one, a picked plant that never respawns stays real; that check reads
        // the picked flag with a default of false rather than DefaultPicked.
        bool picked = zdo.GetBool(ZDOVars.s_picked, p.DefaultPicked);
        bool enabled = zdo.GetBool(ZDOVars.s_enabled, true);
        if (p.Hide >= 0)
            SetToggle(p.Hide, !picked && enabled);
        else if (p.RespawnMinutes <= 0f && zdo.GetBool(ZDOVars.s_picked, false))
            return ProxyReal.Behaviour;
        return ProxyReal.None;
    }

    /// <summary>
    /// An area is alive while its stored health, defaulting to the world-level maximum, is above
    /// zero. The base model shows only while no area broke, and the area renderers only once one
    /// did.
    /// </summary>
    private static void DecodeRock(VisualTemplate t, ZDO zdo, Game game)
    {
        RockDef r = t.Rock;
        float health = r.Health + Game.m_worldLevel * r.Health * game.m_worldLevelMineHPMultiplier;
        bool anyBroken = false;
        for (int i = 0; i < r.Areas.Length; i++)
        {
            bool alive = zdo.GetFloat(r.Keys[i], health) > 0f;
            SetToggle(r.Areas[i], alive);
            anyBroken |= !alive;
        }
        if (r.Base < 0) return;
        SetToggle(r.Base, !anyBroken);
        for (int i = 0; i < r.MeshToggles.Length; i++)
            SetToggle(r.MeshToggles[i], anyBroken);
    }

    /// <summary>The stored health is a base64 int32 count followed by that many floats.</summary>
    private static ProxyReal DecodeRock5(VisualTemplate t, ZDO zdo, Game game)
    {
        Rock5Def r = t.Rock5;
        int areas = r.Areas.Length;
        // Every area starts at full world-level health; areas missing from the stored data keep
        // it.
        if (s_rock5Health.Length < areas)
            s_rock5Health = new float[Math.Max(areas, s_rock5Health.Length * 2)];
        float health = r.Health + Game.m_worldLevel * r.Health * game.m_worldLevelMineHPMultiplier;
        for (int i = 0; i < areas; i++)
            s_rock5Health[i] = health;

        string data = zdo.GetString(ZDOVars.s_health, "");
        if (data.Length > 0)
        {
            // Room for the decoded bytes: four characters carry at most three bytes, and one extra
            // group is allowed, so 12 characters reserve 12 bytes.
            int size = (data.Length / 4 + 1) * 3;
            byte[] bytes;
            if (size > s_base64.Length)
            {
                if (s_base64Big == null || s_base64Big.Length < size)
                    s_base64Big = new byte[size * 2];
                bytes = s_base64Big;
            }
            else
                bytes = s_base64;

            // Undecodable text, fewer than 4 bytes, a negative count or a count needing more bytes
            // than were written returns Data. Count 3 needs 4 + 12 = 16 bytes; entries beyond the
            // area count are ignored.
            if (!Convert.TryFromBase64String(data, bytes, out int written) || written < 4)
                return ProxyReal.Data;
            int count = BitConverter.ToInt32(bytes, 0);
            if (count < 0 || 4L + count * 4L > written)
                return ProxyReal.Data;
            for (int i = 0; i < count; i++)
                if (i < areas)
                    s_rock5Health[i] = BitConverter.ToSingle(bytes, 4 + i * 4);
        }

        for (int i = 0; i < areas; i++)
            SetToggle(r.Areas[i], s_rock5Health[i] > 0f);
        return ProxyReal.None;
    }

    /// <summary>
    /// A missing index makes the owner stay real until one is stored, while other peers keep the
    /// default materials. An index past the options refuses the object; a valid one replaces the
    /// material of every part on that renderer and slot.
    /// </summary>
    private static ProxyReal DecodeMatVars(VisualTemplate t, ZDO zdo)
    {
        foreach (MatVarDef v in t.MatVars)
        {
            int index = zdo.GetInt(v.Key, -1);
            if (index < 0)
            {
                if (zdo.IsOwner()) return ProxyReal.RandomInit;
                continue;
            }
            if (index >= v.Options.Length) return ProxyReal.Structure;
            Material m = v.Options[index];
            for (int i = 0; i < t.Parts.Length; i++)
                if (t.Parts[i].Renderer == v.Renderer && t.Parts[i].Slot == v.Slot)
                    s_partMats[i] = m;
        }
        return ProxyReal.None;
    }

    private static ProxyReal DecodeRmvs(VisualTemplate t, ZDO zdo)
    {
        // One seed per object drives every RandomMaterialValues; a missing seed keeps the owner
        // real and leaves other peers with no values.
        int seed = zdo.GetInt(s_matSeedKey, -1);
        if (seed < 0)
            return zdo.IsOwner() ? ProxyReal.RandomInit : ProxyReal.None;

        foreach (RmvDef d in t.Rmvs)
        {
            if (!d.BySeed.TryGetValue(seed, out ProxyMpbValue[] values))
            {
                var list = new List<ProxyMpbValue>();
                List<RandomMaterialValues.VectorVariationProperty> props = d.Component.m_vectorProperties;
                for (int i = 0; i < props.Count; i++)
                {
                    // Property i is evaluated with seed plus i, and its value is written to every
                    // shader property name it lists.
                    Vector4 value = props[i].GetValue(seed + i);
                    foreach (string name in props[i].m_propertyNames)
                        list.Add(new ProxyMpbValue { Id = Shader.PropertyToID(name), Kind = ProxyMpbValue.Vector, Value = value });
                }
                values = list.ToArray();
                // At most MaxVariants seeds are cached per component; beyond that the values are
                // recomputed for each decode.
                if (d.BySeed.Count < MaxVariants)
                    d.BySeed[seed] = values;
            }

            foreach (ProxyMpbValue v in values)
                SetValue(d.Container, v.Id, v.Kind, v.Value);
        }
        return ProxyReal.None;
    }

    internal static bool MayProxy(VisualTemplate t) => t != null && t.Proxyable;

    /// <summary>
    /// A non-zero synced vector wins; otherwise a stored scalar that differs from the x scale
    /// becomes a uniform scale. RootScale (1, 1, 1) with no vector and scalar 1.5 gives (1.5, 1.5,
    /// 1.5).
    /// </summary>
    internal static Matrix4x4 RootOf(VisualTemplate t, ZDO zdo)
    {
        Vector3 scale = t.RootScale;
        if (t.SyncScale)
        {
            Vector3 synced = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (synced != Vector3.zero)
                scale = synced;
            else
            {
                float s = zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x);
                if (!scale.x.Equals(s))
                    scale = new Vector3(s, s, s);
            }
        }
        return Matrix4x4.TRS(zdo.GetPosition(), zdo.GetRotation(), scale);
    }

    internal static string Describe()
    {
        var sb = new StringBuilder();
        sb.Append($"templates {s_byPrefab.Count} (proxyable {LabProxyable}, queued {s_requests.Count}, slowest make {LabMakeMsMax:0.00} ms), batches {ProxyTables.BatchCount - 1}, "
            + $"blocks {ProxyTables.MpbCount - 1}, variants {ProxyTables.VariantCount}, rejected materials {s_rejected.Count}; real templates:");
        // Counts are listed per refusal kind from index 1 up, skipping None, and at most 12
        // unknown component types are shown.
        for (int i = 1; i < 20; i++)
            if (LabRealTemplates[i] > 0)
                sb.Append(' ').Append((ProxyReal)i).Append(' ').Append(LabRealTemplates[i]);

        if (LabUnknownComponents.Count > 0)
        {
            sb.Append("; unreviewed components:");
            int shown = 0;
            foreach (KeyValuePair<string, int> e in LabUnknownComponents)
            {
                if (shown++ >= 12) break;
                sb.Append(' ').Append(e.Key).Append(" x").Append(e.Value);
            }
        }

        if (LabRealExamples.Count > 0)
            sb.Append("; kept real: ").Append(string.Join("; ", LabRealExamples));
        return sb.ToString();
    }

    /// <summary>
    /// ZDO key read by DecodeRmvs for the per-object material seed.
    /// </summary>
    private static readonly int s_matSeedKey = "RandMatSeed".GetStableHashCode();
    // Per refusal kind, how many templates were kept real.
    internal static readonly int[] LabRealTemplates = new int[20];
    internal static readonly Dictionary<string, int> LabUnknownComponents = new();
    internal static readonly List<string> LabRealExamples = new();

    /// <summary>
    /// Walk scratch: every transform of the prefab and its position, plus a reusable list for one
    /// object's components.
    /// </summary>
    private static readonly List<Transform> s_transforms = new();
    private static readonly Dictionary<Transform, int> s_index = new();
    private static readonly List<Component> s_components = new();

    /// <summary>
    /// Object toggles keyed by object; Walk and AlwaysAwake also use the keys to treat toggled
    /// objects as possibly active.
    /// </summary>
    private static readonly Dictionary<GameObject, int> s_goToggles = new();
    private static readonly Dictionary<Renderer, int> s_rendererToggles = new();
    private static readonly HashSet<GameObject> s_forcedOff = new();
    /// <summary>Renderers a decoder draws itself; they get no part of their own.</summary>
    private static readonly HashSet<Renderer> s_forcedDisabled = new();

    /// <summary>The decoder that owns each toggled object.</summary>
    private static readonly Dictionary<GameObject, int> s_toggleOwner = new();

    /// <summary>
    /// One default per toggle id, from both GoToggle and RendererToggle, in id order.
    /// </summary>
    private static readonly List<bool> s_toggleDefaults = new();
    /// <summary>
    /// Every part's required toggle ids back to back; each part keeps its start and count.
    /// </summary>
    private static readonly List<int> s_req = new();
    private static readonly List<TPart> s_parts = new();
    /// <summary>The local transform of each part, in s_parts order.</summary>
    private static readonly List<Matrix4x4> s_partLocal = new();
    private static readonly List<int> s_partLod = new();
    private static readonly List<int> s_partGroup = new();
    /// <summary>The LODGroup a renderer is listed in. -2 = several.</summary>
    private static readonly Dictionary<Renderer, int> s_lodGroupOf = new();
    /// <summary>
    /// The current renderer's group index, set in the renderer loop and read by AddPart.
    /// </summary>
    private static int s_partGroupNow = -1;
    private static readonly List<TRenderer> s_renderers = new();
    /// <summary>Renderer to its LOD level mask: bit i set on level i's renderers.</summary>
    private static readonly Dictionary<Renderer, int> s_lodMask = new();
    /// <summary>
    /// Position in this list is the container index and the part's Containers bit.
    /// </summary>
    private static readonly List<GameObject> s_containerGos = new();
    private static readonly List<Collider> s_rock5Areas = new();

    /// <summary>
    /// Decode scratch, grown on demand and reused for every object.
    /// </summary>
    private static bool[] s_toggles = new bool[64];
    private static Material[] s_partMats = new Material[256];
    /// <summary>
    /// One value list per container bit, cleared at the start of each decode for the containers in
    /// use.
    /// </summary>
    private static readonly List<ProxyMpbValue>[] s_containerValues = MakeContainerLists();
    private static readonly int[] s_containerMpb = new int[32];

    private static readonly List<ProxyVariantPart> s_variant = new(256);
    /// <summary>
    /// Decode buffer for most MineRock5 health strings; longer ones use s_base64Big, grown to twice
    /// the needed size.
    /// </summary>
    private static readonly byte[] s_base64 = new byte[1024];
    private static byte[] s_base64Big;
    private static float[] s_rock5Health = new float[64];
    /// <summary>
    /// Shader property id of the snow level DecodeWear writes to the root container.
    /// </summary>
    private static readonly int s_snowLevel = Shader.PropertyToID("_SnowLevel");
}
