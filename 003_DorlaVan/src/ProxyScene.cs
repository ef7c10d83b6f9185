/*
 * Holds the renderer's shared proxy data: per-instance records, batch keys, interned property sets
 * and static tables kept in growable native arrays. Templates, LOD sets, parts, variants and
 * variant parts are appended through grow-on-write arrays whose used length lives in the matching
 * count field. Every reallocation and every Clear disposes the old arrays and bumps Version, so an
 * array handle read before a Version change may already be disposed. Batches and property blocks
 * are interned into lists whose slot 0 is a null sentinel, so id 0 means none and the lookups
 * return null for it. Each variant part is tied to a run that pairs one batch with one property
 * block.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

/// <summary>
/// One proxy instance: its draw matrix, bounding sphere, LOD reference, the template,
/// variant and LOD set it draws with, its gate flags and its data-store row.
/// </summary>
internal struct ProxyInst
{
    /// <summary>Draw matrix.</summary>
    internal Matrix4x4 Root;
    /// <summary>World-space bounding sphere.</summary>
    internal Vector3 Center;
    internal float Radius;
    /// <summary>World reference point for the LOD distance.</summary>
    internal Vector3 LodRef;
    internal float LodSize;
    /// <summary>Template record.</summary>
    internal int Template;
    /// <summary>Variant record; 0 for a plain instance.</summary>
    internal int Variant;
    internal int LodSet;
    internal uint Flags;
    /// <summary>The instance's data-store row.</summary>
    internal int Row;

    /// <summary>
    /// Drawn only while the low three flag bits are all clear: Flags 8 still draws, while Flags 1,
    /// 2 or 4 does not.
    /// </summary>
    internal bool Drawn => (Flags & 7u) == 0;
}

/// <summary>
/// Everything that makes two instances indistinguishable in a draw call: mesh, submesh,
/// material, shadows, layer, probes, motion vectors and rendering layers.
/// </summary>
internal sealed class ProxyBatch
{
    /// <summary>
    /// Equals this batch's index in the batch list, which starts at 1.
    /// </summary>
    internal int Id;
    internal Mesh Mesh;
    internal int Submesh;
    internal Material Material;
    internal ShadowCastingMode Shadows;
    internal bool ReceiveShadows;
    internal int Layer;
    internal LightProbeUsage LightProbes;
    internal ReflectionProbeUsage ReflectionProbes;
    internal MotionVectorGenerationMode MotionVectors;
    internal uint RenderingLayerMask;
    internal bool StaticShadowCaster;
    public override string ToString() => $"{(Mesh is not null ? Mesh.name : "-")}[{Submesh}] {(Material is not null ? Material.name : "-")} layer {Layer} {Shadows}";
}

/// <summary>
/// The values that identify a <see cref="ProxyBatch"/>.
/// </summary>
internal readonly struct ProxyBatchKey : IEquatable<ProxyBatchKey>
{
    internal readonly Mesh Mesh;
    internal readonly Material Material;
    internal readonly int Submesh;
    internal readonly int Layer;
    internal readonly ShadowCastingMode Shadows;
    internal readonly bool Receive;
    internal readonly bool StaticShadow;
    internal readonly LightProbeUsage LightProbes;
    internal readonly ReflectionProbeUsage ReflectionProbes;
    internal readonly MotionVectorGenerationMode Motion;
    internal readonly uint RenderingLayers;
    /// <summary>
    /// Computed once in the constructor, since every field is readonly.
    /// </summary>
    private readonly int _hash;

    internal ProxyBatchKey(Mesh mesh, int submesh, Material material, ShadowCastingMode shadows,
        bool receive, int layer, LightProbeUsage lightProbes, ReflectionProbeUsage reflectionProbes,
        MotionVectorGenerationMode motion, uint renderingLayers, bool staticShadow)
    {
        Mesh = mesh;
        Submesh = submesh;
        Material = material;
        Shadows = shadows;
        Receive = receive;
        Layer = layer;
        LightProbes = lightProbes;
        ReflectionProbes = reflectionProbes;
        Motion = motion;
        RenderingLayers = renderingLayers;
        StaticShadow = staticShadow;
        // Folds each field in with multiply-by-31, a null mesh or material counting as 0; the two
        // bools share one step as 1 and 2, so receive-only and static-only keys add different
        // values.
        int h = mesh is not null ? mesh.GetInstanceID() : 0;
        h = (h * 31) + (material is not null ? material.GetInstanceID() : 0);
        h = (h * 31) + submesh;
        h = (h * 31) + layer;
        h = (h * 31) + (int)shadows;
        h = (h * 31) + (receive ? 1 : 0) + (staticShadow ? 2 : 0);
        h = (h * 31) + (int)lightProbes;
        h = (h * 31) + (int)reflectionProbes;
        h = (h * 31) + (int)motion;
        _hash = (h * 31) + (int)renderingLayers;
    }

    /// <summary>
    /// Mesh and material match by reference, which agrees with the hash built from their instance
    /// ids; every compared field also feeds the hash, so equal keys always hash equally.
    /// </summary>
    public bool Equals(ProxyBatchKey o) =>
        ReferenceEquals(Mesh, o.Mesh) && ReferenceEquals(Material, o.Material) && Submesh == o.Submesh && Layer == o.Layer &&
        Shadows == o.Shadows && Receive == o.Receive && StaticShadow == o.StaticShadow &&
        LightProbes == o.LightProbes && ReflectionProbes == o.ReflectionProbes && Motion == o.Motion &&
        RenderingLayers == o.RenderingLayers;

    public override bool Equals(object o) => o is ProxyBatchKey b && Equals(b);
    public override int GetHashCode() => _hash;
}

/// <summary>
/// One per-instance material property, set by property id.
/// </summary>
internal struct ProxyMpbValue : IEquatable<ProxyMpbValue>
{
    /// <summary>
    /// InternMpb calls SetInt for Int, SetFloat for Float and SetVector for Vector or any other
    /// kind byte; scalars travel in Value.x.
    /// </summary>
    internal const byte Float = 0, Vector = 1, Int = 2;
    internal int Id;
    internal byte Kind;
    internal Vector4 Value;

    /// <summary>
    /// Kind takes part, so the same property id stored as Float and as Int counts as two different
    /// values.
    /// </summary>
    public bool Equals(ProxyMpbValue o) => Id == o.Id && Kind == o.Kind && Value.Equals(o.Value);
}

/// <summary>
/// An interned set of <see cref="ProxyMpbValue"/>s and the property block built from them.
/// </summary>
internal sealed class ProxyMpb
{
    internal int Id;
    /// <summary>
    /// Sorted by property id, as InternMpb leaves them.
    /// </summary>
    internal ProxyMpbValue[] Values;
    internal MaterialPropertyBlock Block;
}

/// <summary>
/// A template as the static tables hold it: its prefab, its range in the part table and
/// its LOD settings.
/// </summary>
internal struct ProxyTemplateData
{
    internal int Prefab;
    internal int PartStart;
    internal int PartCount;
    internal int LodCount;
    internal int FadeMode;
    internal bool AnimateCrossFading;
    internal bool LodFadeInOut;
    internal float LodSize;
    internal Vector3 LodLocalRef;
    internal Matrix4x4 LodLocal;
    internal Vector4 HeightsA;
    internal Vector4 HeightsB;
    internal Vector4 FadeA;
    internal Vector4 FadeB;

    /// <summary>
    /// Levels 0 to 3 read HeightsA and levels 4 to 7 read HeightsB; level 5, for example, reads
    /// HeightsB[1].
    /// </summary>
    internal float Height(int level) => level < 4 ? HeightsA[level] : HeightsB[level - 4];
    internal float FadeWidth(int level) => level < 4 ? FadeA[level] : FadeB[level - 4];
}

/// <summary>
/// The renderer's shared tables: templates, LOD sets, parts, variants and variant parts in
/// native arrays, plus the interned batches, property blocks and the runs that pair them.
/// </summary>
internal static class ProxyTables
{
    /// <summary>
    /// Both arrays hold the same struct; the slots past their counts are unwritten capacity.
    /// </summary>
    internal static NativeArray<ProxyTemplateData> Templates, LodSets;
    internal static int LodSetCount;
    internal static NativeArray<ProxyPartData> Parts;
    internal static NativeArray<ProxyVariantData> Variants;
    internal static NativeArray<ProxyVariantPart> VariantParts;
    internal static int TemplateCount, PartCount, VariantCount, VariantPartCount;
    /// <summary>Bumps whenever a table is reallocated or cleared.</summary>
    internal static int Version;

    /// <summary>
    /// Slot 0 is a null sentinel, so real batch ids start at 1 and Batch(0) returns null.
    /// </summary>
    private static readonly List<ProxyBatch> s_batches = new() { null };
    private static readonly Dictionary<ProxyBatchKey, int> s_batchIds = new();
    private static readonly List<ProxyMpb> s_mpbs = new() { null };
    private static readonly Dictionary<long, int> s_mpbIds = new();
    /// <summary>
    /// Parallel lists indexed by run: the batch and the property block id of each distinct pairing.
    /// </summary>
    private static readonly List<int> s_runBatch = new(), s_runMpb = new();
    private static readonly Dictionary<long, int> s_runIds = new();

    /// <summary>
    /// Indexed by batch id: layer in the low 8 bits and shadow mode from bit 8 up, with entry 0 set
    /// to -1. Layer 9 with Shadows On (1) packs to 9 | 256 = 265.
    /// </summary>
    internal static NativeArray<int> BatchDraw;
    internal static int BatchCount => s_batches.Count;
    internal static int MpbCount => s_mpbs.Count;
    internal static int RunCount => s_runBatch.Count;
    internal static int RunBatch(int run) => s_runBatch[run];
    internal static int RunMpb(int run) => s_runMpb[run];
    internal static ProxyBatch Batch(int id) => id > 0 && id < s_batches.Count ? s_batches[id] : null;
    internal static MaterialPropertyBlock Mpb(int id) => id > 0 && id < s_mpbs.Count ? s_mpbs[id].Block : null;
    internal static ProxyMpb MpbOf(int id) => id > 0 && id < s_mpbs.Count ? s_mpbs[id] : null;

    /// <summary>
    /// An existing key returns its id; otherwise the batch is appended, recorded in the dictionary
    /// and its BatchDraw entry is written.
    /// </summary>
    internal static int InternBatch(in ProxyBatchKey key)
    {
        if (s_batchIds.TryGetValue(key, out int id)) return id;
        id = s_batches.Count;
        s_batches.Add(new ProxyBatch
        {
            Id = id, Mesh = key.Mesh, Submesh = key.Submesh, Material = key.Material,
            Shadows = key.Shadows, ReceiveShadows = key.Receive, Layer = key.Layer,
            LightProbes = key.LightProbes, ReflectionProbes = key.ReflectionProbes,
            MotionVectors = key.Motion, RenderingLayerMask = key.RenderingLayers,
            StaticShadowCaster = key.StaticShadow,
        });
        s_batchIds.Add(key, id);
        Ensure(ref BatchDraw, id + 1);
        // Ensure leaves fresh memory uninitialized, so entry 0 is written here rather than being
        // left to whatever the allocation held.
        BatchDraw[0] = -1;
        BatchDraw[id] = (key.Layer & 255) | ((int)key.Shadows << 8);
        return id;
    }

    /// <summary>
    /// Sorts the caller's list in place by property id with an insertion sort, so the same
    /// properties given in any order reach the same hash and set. An empty list interns to 0.
    /// </summary>
    internal static int InternMpb(List<ProxyMpbValue> values)
    {
        int n = values.Count;
        if (n == 0) return 0;
        for (int i = 1; i < n; i++)
        {
            var v = values[i];
            int j = i - 1;
            while (j >= 0 && values[j].Id > v.Id)
            {
                values[j + 1] = values[j];
                j--;
            }

            values[j + 1] = v;
        }

        // Mixes each value's id, kind and vector hash into h by xor followed by multiply; the
        // arithmetic is unchecked, so overflow wraps.
        long h = 1469598103934665603L;
        for (int i = 0; i < n; i++)
        {
            var v = values[i];
            h = unchecked((h ^ v.Id) * 1099511628211L);
            h = unchecked((h ^ v.Kind) * 1099511628211L);
            h = unchecked((h ^ v.Value.GetHashCode()) * 1099511628211L);
        }

        // Hash collisions are resolved by probing h, h+1, h+2 and onward until a key is free or
        // holds an equal set.
        while (s_mpbIds.TryGetValue(h, out int id))
        {
            if (Same(s_mpbs[id].Values, values)) return id;
            h++;
        }

        // The property block is filled once here; an Int value is cast from Value.x, which
        // truncates a value such as 3.7 to 3.
        var set = new ProxyMpb { Id = s_mpbs.Count, Values = values.ToArray(), Block = new MaterialPropertyBlock() };
        foreach (var v in set.Values)
        {
            switch (v.Kind)
            {
                case ProxyMpbValue.Int: set.Block.SetInt(v.Id, (int)v.Value.x); break;
                case ProxyMpbValue.Float: set.Block.SetFloat(v.Id, v.Value.x); break;
                default: set.Block.SetVector(v.Id, v.Value); break;
            }
        }

        s_mpbs.Add(set);
        s_mpbIds.Add(h, set.Id);
        return set.Id;
    }

    /// <summary>
    /// Compares element by element in order, which works because both sides are sorted by id.
    /// </summary>
    private static bool Same(ProxyMpbValue[] a, List<ProxyMpbValue> b)
    {
        if (a.Length != b.Count) return false;
        for (int i = 0; i < a.Length; i++) if (!a[i].Equals(b[i])) return false;
        return true;
    }

    internal static int AddLodSet(in ProxyTemplateData t)
    {
        Ensure(ref LodSets, LodSetCount + 1);
        LodSets[LodSetCount] = t;
        return LodSetCount++;
    }

    /// <summary>Appends one template, growing the backing array when it is full; a growth
    /// bumps <see cref="Version"/>.</summary>
    internal static int AddTemplate(in ProxyTemplateData t)
    {
        // Allocates LodSets (at least 256 slots) even when no LOD set has been added, so the array
        // exists once any template does.
        Ensure(ref LodSets, Math.Max(LodSetCount, 1));
        Ensure(ref Templates, TemplateCount + 1);
        Templates[TemplateCount] = t;
        return TemplateCount++;
    }

    /// <summary>
    /// Overwrites in place without growing the array or bumping Version.
    /// </summary>
    internal static void SetTemplate(int i, in ProxyTemplateData t) => Templates[i] = t;

    internal static int AddPart(in ProxyPartData p)
    {
        Ensure(ref Parts, PartCount + 1);
        Parts[PartCount] = p;
        return PartCount++;
    }

    internal static int AddVariant(in ProxyVariantData v)
    {
        Ensure(ref Variants, VariantCount + 1);
        Variants[VariantCount] = v;
        return VariantCount++;
    }

    /// <summary>
    /// The key puts the batch in the high 32 bits and the property block id, taken as unsigned, in
    /// the low 32 bits; batch 3 with block 5 gives 0x0000000300000005. A new pairing gets the next
    /// run index.
    /// </summary>
    internal static int AddVariantPart(ProxyVariantPart p)
    {
        long k = ((long)p.Batch << 32) | (uint)p.Mpb;
        if (!s_runIds.TryGetValue(k, out int run))
        {
            run = s_runBatch.Count;
            s_runBatch.Add(p.Batch);
            s_runMpb.Add(p.Mpb);
            s_runIds.Add(k, run);
        }

        // p is a by-value copy, so the run is set on the copy that gets stored, not on the
        // caller's struct.
        p.Run = run;
        Ensure(ref VariantParts, VariantPartCount + 1);
        VariantParts[VariantPartCount] = p;
        return VariantPartCount++;
    }

    /// <summary>
    /// Grow-on-write, doubling from 256; each growth is a fresh array and a new
    /// <see cref="Version"/>.
    /// </summary>
    private static void Ensure<T>(ref NativeArray<T> a, int need) where T : struct
    {
        int cap = a.IsCreated ? a.Length : 0;
        if (need <= cap) return;
        // The new capacity is the larger of 256 and twice the current one, then doubled until it
        // fits: cap 256 with need 300 gives 512, and cap 0 with need 1000 gives 1024.
        int c = Math.Max(256, cap * 2);
        while (c < need) c *= 2;
        var b = new NativeArray<T>(c, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        if (a.IsCreated)
        {
            // Only the old capacity is copied; the old handle is then disposed, so any copy of it
            // held elsewhere becomes invalid.
            NativeArray<T>.Copy(a, b, cap);
            a.Dispose();
        }

        a = b;
        Version++;
    }

    /// <summary>
    /// Disposes every native array and zeroes the counts. Each list gets its null sentinel back, so
    /// new ids start at 1 again; the next add or intern allocates fresh arrays.
    /// </summary>
    internal static void Clear()
    {
        if (Templates.IsCreated) Templates.Dispose();
        if (LodSets.IsCreated) LodSets.Dispose();
        LodSetCount = 0;
        if (Parts.IsCreated) Parts.Dispose();
        if (Variants.IsCreated) Variants.Dispose();
        if (VariantParts.IsCreated) VariantParts.Dispose();
        TemplateCount = PartCount = VariantCount = VariantPartCount = 0;
        if (BatchDraw.IsCreated) BatchDraw.Dispose();
        s_runBatch.Clear();
        s_runMpb.Clear();
        s_runIds.Clear();
        s_batches.Clear();
        s_batches.Add(null);
        s_batchIds.Clear();
        s_mpbs.Clear();
        s_mpbs.Add(null);
        s_mpbIds.Clear();
        Version++;
    }

    /// <summary>The tables' allocations, in bytes.</summary>
    internal static long NativeBytes =>
        (Templates.IsCreated ? Templates.Length * 160L : 0) +
        (LodSets.IsCreated ? LodSets.Length * 160L : 0) +
        (Parts.IsCreated ? Parts.Length * 96L : 0) +
        (Variants.IsCreated ? Variants.Length * 36L : 0) +
        (VariantParts.IsCreated ? VariantParts.Length * 20L : 0) +
        (BatchDraw.IsCreated ? BatchDraw.Length * 4L : 0);
}
