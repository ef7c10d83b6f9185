/*
 * Collects instance transforms into pages, one per FarRunKey of mesh, submesh, material, pass,
 * LOD, shadow mode and MPB bucket, and hands them out as draw runs of at most 1023 instances. Each
 * FarPage holds its matrices in persistent native memory with a parallel owner array and one
 * bounds box per chunk; Add, Set and RemoveAt keep count, owners and chunk bounds in step and bump
 * Version. FarDrawList keeps pages in creation order, GetRuns slices every page of one pass into
 * FarRun chunks, and FarMpbBuckets turns material states into the small bucket ids used in keys.
 * Pages free their native memory through DropEmpty or Dispose.
 */
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // Engine draw/view constants, in one place.
    internal static class FarDrawLimits
    {
        // GPU instancing carries up to 1023 instances per call, so pages are
        // chunked at no more than that ceiling.
        internal const int HardMaxInstances = 1023;
        /// <summary>
        /// The capacity of a page's first allocation; later growth doubles it.
        /// </summary>
        internal const int MinPageCapacity = 16;

        internal static string PassName(FarPass pass)
        {
            // Any pass other than ShadowCaster looks up the DEFERRED pass.
            return pass == FarPass.ShadowCaster ? "ShadowCaster" : "DEFERRED";
        }
    }

    /// <summary>
    /// Identity of one page: two keys match only for the same mesh and material objects and equal
    /// submesh, LOD, pass, shadow mode and bucket; the hash is computed once in the constructor.
    /// </summary>
    internal readonly struct FarRunKey : System.IEquatable<FarRunKey>
    {
        internal readonly Mesh Mesh;
        internal readonly Material Material;
        internal readonly int Submesh;
        internal readonly byte Lod;
        internal readonly FarPass Pass;
        internal readonly ShadowCastingMode Shadow;
        internal readonly int MpbBucket;
        private readonly int _hash;

        internal FarRunKey(Mesh mesh, int submesh, Material material, FarPass pass, byte lod, ShadowCastingMode shadow, int mpbBucket)
        {
            Mesh = mesh;
            Material = material;
            Submesh = submesh;
            Lod = lod;
            Pass = pass;
            Shadow = shadow;
            MpbBucket = mpbBucket;
            // The object casts test the reference itself rather than Unity's overloaded null
            // check; a null mesh or material adds 0 to the hash.
            int h = (object)mesh != null ? mesh.GetInstanceID() : 0;
            h = h * 31 + ((object)material != null ? material.GetInstanceID() : 0);
            h = h * 31 + submesh;
            h = h * 31 + lod;
            h = h * 31 + (byte)pass;
            h = h * 31 + (int)shadow;
            _hash = h * 31 + mpbBucket;
        }

        public bool Equals(FarRunKey o)
        {
            // Reference equality on mesh and material agrees with hashing by their instance IDs.
            return ReferenceEquals(Mesh, o.Mesh) && ReferenceEquals(Material, o.Material) && Submesh == o.Submesh
                && Lod == o.Lod && Pass == o.Pass && Shadow == o.Shadow && MpbBucket == o.MpbBucket;
        }
        public override bool Equals(object o) { return o is FarRunKey && Equals((FarRunKey)o); }
        public override int GetHashCode() { return _hash; }
        public override string ToString()
        {
            return ((object)Mesh != null ? Mesh.name : "-") + "[" + Submesh + "] " + ((object)Material != null ? Material.name : "-") + " " + Pass + " lod " + Lod + ' ' + Shadow + " mpb " + MpbBucket;
        }
    }

    /// <summary>
    /// One chunk ready to draw; Matrices is a slice of its page's native array, so it holds only
    /// while that page neither grows nor is disposed, and Version records the page's change count
    /// at slicing.
    /// </summary>
    internal struct FarRun
    {
        internal UnityEngine.Mesh Mesh;
        internal int Submesh;
        internal UnityEngine.Material Material;
        internal int PassIndex;
        internal FarPass Pass;
        internal byte Lod;
        internal UnityEngine.Rendering.ShadowCastingMode Shadow;
        internal int MpbBucket;
        internal Unity.Collections.NativeSlice<Matrix4x4> Matrices;
        internal Bounds Bounds;
        internal int Version;
        internal int Count { get { return Matrices.Length; } }
    }

    /// <summary>Growable native page for one complete drawable contract.</summary>
    internal sealed class FarPage : System.IDisposable
    {
        internal readonly FarRunKey Key;
        // Cached from Key.Pass. The pass is immutable, so exposing the cached
        // integer is safe and keeps the camera hot loop off Material.FindPass.
        internal readonly int PassIndex;
        /// <summary>
        /// Clamped to 1..1023: a request of 5000 becomes 1023 and 0 becomes 1.
        /// </summary>
        internal readonly int ChunkSize;
        internal int Version;
        private Unity.Collections.NativeArray<Matrix4x4> _matrices;
        /// <summary>
        /// Its length is the capacity; slots past the count hold -1.
        /// </summary>
        private int[] _owners = System.Array.Empty<int>();
        /// <summary>
        /// One box per chunk, valid only where the matching flag in _chunkHasBounds is set.
        /// </summary>
        private Bounds[] _chunkBounds = System.Array.Empty<Bounds>();
        private bool[] _chunkHasBounds = System.Array.Empty<bool>();
        private int _count;
        /// <summary>
        /// Local bounds of the keyed submesh, measured once and reused for every instance.
        /// </summary>
        private readonly Bounds _local;

        internal FarPage(in FarRunKey key, int chunkSize = FarDrawLimits.HardMaxInstances)
        {
            Key = key;
            ChunkSize = UnityEngine.Mathf.Clamp(chunkSize, 1, FarDrawLimits.HardMaxInstances);
            // -1 when there is no material or it lacks the pass; GetRuns skips such pages.
            PassIndex = key.Material != null && key.Material != null ? key.Material.FindPass(FarDrawLimits.PassName(key.Pass)) : -1;

            UnityEngine.Mesh mesh = key.Mesh;
            // An in-range submesh uses its own bounds, any other index the whole mesh, and no mesh
            // a zero-size box at the origin.
            _local = mesh != null && mesh != null ? (key.Submesh >= 0 && key.Submesh < mesh.subMeshCount ? mesh.GetSubMesh(key.Submesh).bounds : mesh.bounds) : new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.zero);
        }
        internal int Count { get { return _count; } }
        internal int Capacity { get { return _owners.Length; } }
        /// <summary>
        /// Rounds up: 2047 instances in chunks of 1023 make 3 chunks.
        /// </summary>
        internal int ChunkCount { get { return (_count + ChunkSize - 1) / ChunkSize; } }
        internal long NativeBytes
        {
            // Counts capacity, not live instances: 32 slots of 64-byte matrices give 2048 bytes.
            get { return _matrices.IsCreated ? _matrices.Length * (long)System.Runtime.InteropServices.Marshal.SizeOf<Matrix4x4>() : 0L; }
        }
        internal long ManagedBytes
        {
            // Array payloads only, without object headers.
            get { return _owners.Length * (long)sizeof(int) + _chunkBounds.Length * (long)System.Runtime.InteropServices.Marshal.SizeOf<Bounds>() + _chunkHasBounds.Length; }
        }

        // read one instance transform
        internal Matrix4x4 Matrix(int index)
        {
            return _matrices[index];
        }

        internal int Owner(int index) { return _owners[index]; }

        internal int Add(in Matrix4x4 m, int owner)
        {
            // Grows when every slot is used; the returned index can later change when RemoveAt
            // moves the last instance into a hole.
            if (_count == _owners.Length) Grow();
            int index = _count++;
            _matrices[index] = m;
            _owners[index] = owner;
            Encapsulate(index / ChunkSize, in m);
            ++Version;
            return index;
        }

        internal void Set(int index, in Matrix4x4 m)
        {
            if ((uint)index >= (uint)_count) throw new System.ArgumentOutOfRangeException("index");
            _matrices[index] = m;
            // Bounds only widen here, so the old position stays inside the chunk box until
            // RecomputeBounds runs.
            Encapsulate(index / ChunkSize, in m);
            ++Version;
        }

        /// <returns>The owner swapped into the removed slot's place, or -1.</returns>
        internal int RemoveAt(int index)
        {
            // Fills the hole with the last instance. With 5 instances, removing index 1 moves
            // instance 4's matrix and owner into slot 1 and returns that owner so its holder can
            // update its index; removing the last instance returns -1.
            if ((uint)index >= (uint)_count) throw new System.ArgumentOutOfRangeException("index");
            int last = --_count;
            int moved = -1;
            if (index != last)
            {
                Matrix4x4 m = _matrices[last];
                _matrices[index] = m;
                _owners[index] = moved = _owners[last];
                // The moved matrix widens its new chunk; the box of the chunk it left is not
                // shrunk.
                Encapsulate(index / ChunkSize, m);
            }
            _owners[last] = -1;
            int chunks = ChunkCount;
            // When the count falls to a whole number of chunks the trailing chunk is empty, so its
            // flag is cleared and the next Add there starts a fresh box; with chunks of 1023,
            // going from 1024 to 1023 clears flag 1.
            if (chunks < _chunkHasBounds.Length && _count % ChunkSize == 0) _chunkHasBounds[chunks] = false;
            ++Version;
            return moved;
        }

        internal void Clear()
        {
            // Keeps the native array and capacity for reuse; only owners, bounds flags and count
            // are reset.
            for (int i = 0; i < _count; ++i) _owners[i] = -1;
            System.Array.Clear(_chunkHasBounds, 0, _chunkHasBounds.Length);
            _count = 0;
            ++Version;
        }

        internal void Chunk(int chunk, out FarRun run)
        {
            // With 2500 instances in chunks of 1023, chunk 2 starts at 2046 and holds 454.
            int first = chunk * ChunkSize;
            int n = UnityEngine.Mathf.Min(ChunkSize, _count - first);
            // A negative chunk or one past the last live instance throws.
            if (chunk < 0 || n <= 0) throw new System.ArgumentOutOfRangeException("chunk");
            run = new FarRun
            {
                Mesh = Key.Mesh,
                Submesh = Key.Submesh,
                Material = Key.Material,
                PassIndex = PassIndex,
                Pass = Key.Pass,
                Lod = Key.Lod,
                Shadow = Key.Shadow,
                MpbBucket = Key.MpbBucket,
                Matrices = new Unity.Collections.NativeSlice<Matrix4x4>(_matrices, first, n),
                Bounds = _chunkBounds[chunk],
                Version = Version
            };
        }

        internal void RecomputeBounds()
        {
            // Rebuilds tight boxes from the live matrices, dropping the slack left by Set and
            // RemoveAt.
            System.Array.Clear(_chunkHasBounds, 0, _chunkHasBounds.Length);
            for (int i = 0; i < _count; ++i) { Matrix4x4 m = _matrices[i]; Encapsulate(i / ChunkSize, in m); }
            ++Version;
        }

        private void Grow()
        {
            // Doubles from 16: 16, 32, 64 and on.
            int capacity = System.Math.Max(FarDrawLimits.MinPageCapacity, _owners.Length * 2);
            Unity.Collections.NativeArray<Matrix4x4> m = new Unity.Collections.NativeArray<Matrix4x4>(capacity, Unity.Collections.Allocator.Persistent, Unity.Collections.NativeArrayOptions.UninitializedMemory);
            if (_matrices.IsCreated)
            {
                // Only the live instances are copied; the rest of the new array stays
                // uninitialized until Add writes it.
                Unity.Collections.NativeArray<Matrix4x4>.Copy(_matrices, m, _count);
                _matrices.Dispose();
            }
            _matrices = m;
            System.Array.Resize(ref _owners, capacity);
            for (int i = _count; i < capacity; ++i) _owners[i] = -1;
            // Chunk arrays only grow; 2048 slots in chunks of 1023 need 3.
            int chunks = (capacity + ChunkSize - 1) / ChunkSize;
            if (chunks > _chunkBounds.Length) { System.Array.Resize(ref _chunkBounds, chunks); System.Array.Resize(ref _chunkHasBounds, chunks); }
        }

        private void Encapsulate(int chunk, in Matrix4x4 m)
        {
            // The first instance in an unflagged chunk sets the box, later ones widen it.
            Bounds b = WorldBounds(in _local, in m);
            if (_chunkHasBounds[chunk]) _chunkBounds[chunk].Encapsulate(b);
            else { _chunkBounds[chunk] = b; _chunkHasBounds[chunk] = true; }
        }

        internal static Bounds WorldBounds(in Bounds local, in Matrix4x4 m)
        {
            // The center moves with the full transform, while each world extent sums the absolute
            // values of one row of the 3x3 part times the local extents, giving the axis-aligned
            // box around the rotated and scaled box; turning 90 degrees about Y maps extents
            // (1,2,3) to (3,2,1).
            UnityEngine.Vector3 e = m.MultiplyPoint3x4(local.center);
            UnityEngine.Vector3 ext = local.extents;
            UnityEngine.Vector3 w = new UnityEngine.Vector3(UnityEngine.Mathf.Abs(m.m00) * ext.x + UnityEngine.Mathf.Abs(m.m01) * ext.y + UnityEngine.Mathf.Abs(m.m02) * ext.z,
                UnityEngine.Mathf.Abs(m.m10) * ext.x + UnityEngine.Mathf.Abs(m.m11) * ext.y + UnityEngine.Mathf.Abs(m.m12) * ext.z,
                UnityEngine.Mathf.Abs(m.m20) * ext.x + UnityEngine.Mathf.Abs(m.m21) * ext.y + UnityEngine.Mathf.Abs(m.m22) * ext.z);
            return new Bounds(e, w * 2f);
        }

        /// <summary>Releases the persistent native memory explicitly instead of
        /// relying on a finalizer.</summary>
        public void Dispose()
        {
            if (_matrices.IsCreated) _matrices.Dispose();
            // Afterwards the page holds no instances and counts as empty.
            _owners = System.Array.Empty<int>(); _chunkBounds = System.Array.Empty<Bounds>(); _chunkHasBounds = System.Array.Empty<bool>(); _count = 0; ++Version;
        }
    }

    internal struct FarMaterialState : System.IEquatable<FarMaterialState>
    {
        internal float SnowLevel;
        internal int RandomSeed;
        internal bool AshlandsDamage;
        // the state no activation wrote
        internal static readonly FarMaterialState None = new FarMaterialState { SnowLevel = -1f, RandomSeed = -1 };

        /// <summary>
        /// float.Equals is used, so two NaN snow levels match each other.
        /// </summary>
        public bool Equals(FarMaterialState o) { return SnowLevel.Equals(o.SnowLevel) && RandomSeed == o.RandomSeed && AshlandsDamage == o.AshlandsDamage; }
        public override bool Equals(object o) { return o is FarMaterialState && Equals((FarMaterialState)o); }
        public override int GetHashCode() { return (SnowLevel.GetHashCode() * 31 + RandomSeed) * 31 + (AshlandsDamage ? 1 : 0); }
    }

    /// <summary>Stable MPB state bucket identifiers. Bucket 0 is deliberately FarMaterialState.None.</summary>
    internal sealed class FarMpbBuckets
    {
        /// <summary>
        /// Ids are handed out in first-seen order and never reused or removed; None is preset as 0.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<FarMaterialState, int> _ids = new System.Collections.Generic.Dictionary<FarMaterialState, int>();
        private readonly System.Collections.Generic.List<FarMaterialState> _states = new System.Collections.Generic.List<FarMaterialState>();
        internal FarMpbBuckets()
        {
            _ids.Add(FarMaterialState.None, 0);
            _states.Add(FarMaterialState.None);
        }
        internal int Count { get { return _states.Count; } }
        internal int Of(in FarMaterialState state)
        {
            int id;
            if (_ids.TryGetValue(state, out id)) return id;
            // A new state takes the next id, so the first state other than None gets 1.
            id = _states.Count;
            _ids.Add(state, id);
            _states.Add(state);
            return id;
        }
        internal FarMaterialState State(int bucket)
        {
            // An unknown bucket maps back to None.
            return bucket >= 0 && bucket < _states.Count ? _states[bucket] : FarMaterialState.None;
        }
    }

    /// <summary>Exact ordered union of all active owner runs before chunking.</summary>
    internal sealed class FarDrawList : System.IDisposable
    {
        /// <summary>
        /// Pages by key for lookup; _order keeps them in creation order, which is also the order
        /// GetRuns emits runs in.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<FarRunKey, FarPage> _pages =
            new System.Collections.Generic.Dictionary<FarRunKey, FarPage>();
        private readonly System.Collections.Generic.List<FarPage> _order = new System.Collections.Generic.List<FarPage>();
        internal int Version;
        // per-frame companions: grass spans and real renderers
        internal readonly System.Collections.Generic.List<FarGrassSpan> Grass = new System.Collections.Generic.List<FarGrassSpan>();
        internal readonly System.Collections.Generic.List<FarRealRenderer> Real = new System.Collections.Generic.List<FarRealRenderer>();
        // Stable MPB state bucket names.
        internal readonly FarMpbBuckets Buckets = new FarMpbBuckets();
        internal int PageCount { get { return _order.Count; } }
        internal FarPage PageAt(int i) { return _order[i]; }
        /// <summary>
        /// Sums live instances over all pages on each read.
        /// </summary>
        internal int InstanceCount { get { int n = 0; for (int i = 0; i < _order.Count; ++i) n += _order[i].Count; return n; } }
        internal long NativeBytes { get { long n = 0; for (int i = 0; i < _order.Count; ++i) n += _order[i].NativeBytes; return n; } }
        internal FarPage Page(in FarRunKey key, bool create, int chunkSize = FarDrawLimits.HardMaxInstances)
        {
            FarPage page;
            // Missing with create false yields null; chunkSize only applies to a page made here,
            // and an existing page keeps its own.
            if (_pages.TryGetValue(key, out page) || !create) return page;
            page = new FarPage(in key, chunkSize);
            _pages.Add(key, page);
            _order.Add(page);
            ++Version;
            return page;
        }
        internal int DropEmpty()
        {
            int removed = 0;
            // Walks backwards so RemoveAt does not skip the next page; each empty page is
            // disposed, and Version moves once if any went.
            for (int i = _order.Count - 1; i >= 0; --i)
            {
                FarPage page = _order[i];
                if (page.Count > 0) continue;
                _pages.Remove(page.Key);
                _order.RemoveAt(i);
                page.Dispose();
                ++removed;
            }
            if (removed > 0) ++Version;
            return removed;
        }
        internal void GetRuns(FarPass pass, System.Collections.Generic.List<FarRun> into)
        {
            // Appends to into without clearing it; pages of another pass, empty pages and pages
            // without a pass index add nothing.
            for (int p = 0; p < _order.Count; ++p)
            {
                FarPage page = _order[p];
                if (page.Key.Pass != pass || page.Count == 0 || page.PassIndex < 0) continue;
                int chunks = page.ChunkCount;
                for (int c = 0; c < chunks; ++c)
                {
                    FarRun run;
                    page.Chunk(c, out run);
                    into.Add(run);
                }
            }
        }
        /// <summary>
        /// Copies the spans, and null leaves the list empty; both setters bump Version.
        /// </summary>
        internal void SetGrass(System.Collections.Generic.List<FarGrassSpan> spans) { Grass.Clear(); if (spans != null) Grass.AddRange(spans); ++Version; }
        internal void SetReal(System.Collections.Generic.List<FarRealRenderer> renderers) { Real.Clear(); if (renderers != null) Real.AddRange(renderers); ++Version; }
        public void Dispose()
        {
            // Frees every page's native memory and empties all lists; the bucket table is kept.
            for (int i = 0; i < _order.Count; ++i) _order[i].Dispose();
            _order.Clear(); _pages.Clear(); Grass.Clear(); Real.Clear(); ++Version;
        }
    }
}
