/*
 * Keeps proxy instances in persistent native pages, with each sector slot owning one contiguous
 * block whose capacity is a power of two. A handle packs the page index above the low 20 bits and
 * the position within the page below them. The row table maps a row to its handle, and each page's
 * Rows array maps a position back to its row, so both must change together whenever an instance
 * moves. Add appends and grows by moving into a larger block; Remove fills the gap from the end.
 * Every mutation bumps the span's Version and the store's Version.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace DorlaVan;

/// The store as paged blocks: one contiguous block of ~112-byte instances per sector slot,
/// sized in power-of-two classes with freed blocks recycled, so bounding boxes and copies are
/// exact non-allocating ranges and growth never moves a live page; a row index maps each row
/// to its handle.
internal sealed class ProxyStore : IDisposable
{
    /// <summary>
    /// New pages hold 4096 instances, or exactly one block when the block is larger; smaller blocks
    /// are carved side by side, so a class 0 page yields 256 blocks of 16.
    /// </summary>
    internal const int PageSize = 4096;
    private const int MinBlock = 16;
    /// <summary>
    /// A handle is page &lt;&lt; 20 | index; for example page 3, index 40 gives 3145768.
    /// </summary>
    private const int IndexBits = 20;
    private const int IndexMask = (1 << IndexBits) - 1;
    /// <summary>
    /// Class c has blocks of 16 &lt;&lt; c, so class 12 holds 65536.
    /// </summary>
    private const int Classes = 13; // 16 to 64K

    /// A block in a page.
    internal struct Span
    {
        internal int Page;
        internal int Start, Capacity, Count;
        internal Bounds Bounds;
        internal bool HasBounds, Built, Queued;
        /// <summary>
        /// InActive counts instances whose flag bit 2 is set; Add, Remove, Set and SetFlags keep it
        /// current and Clear resets it.
        /// </summary>
        internal int InActive;
        internal int Version;
        internal int Builds;
    }

    private sealed class Page
    {
        internal NativeArray<ProxyInst> Data;
        internal int[] Rows = null!;
        /// <summary>
        /// Carved starts at 1 because the page is created to hand out its block 0.
        /// </summary>
        internal int Block, Carved;
    }

    private readonly List<Page> _pages = new();
    private readonly List<long>[] _free = new List<long>[Classes]; // page | (start << 32)
    /// <summary>
    /// The page currently carving blocks for each class, or -1 when there is none yet.
    /// </summary>
    private readonly int[] _carving = new int[Classes];
    private Span[] _spans = new Span[64];
    private int[] _rowInst = new int[256];
    private bool _disposed;

    internal ProxyStore()
    {
        // A -1 in a span's Page or in the row table means no block or no instance.
        for (int c = 0; c < Classes; c++) { _free[c] = new(); _carving[c] = -1; }
        for (int i = 0; i < _spans.Length; i++) _spans[i].Page = -1;
        for (int i = 0; i < _rowInst.Length; i++) _rowInst[i] = -1;
    }

    internal int Count;
    internal int Version;
    internal int SpanCapacity => _spans.Length;

    /// <summary>
    /// The returned ref points into the current array; a later EnsureSpan that resizes it leaves
    /// that ref on the old copy.
    /// </summary>
    internal ref Span SpanAt(int slot)
    {
        EnsureSpan(slot);
        return ref _spans[slot];
    }

    internal bool HasSpan(int slot) => (uint)slot < (uint)_spans.Length;

    private bool HasBlock(in Span s) => s.Page >= 0 && s.Page < _pages.Count;

    /// <summary>
    /// Returns -1 for a row beyond the table or one that holds no instance.
    /// </summary>
    internal int HandleOf(int row) => (uint)row < (uint)_rowInst.Length ? _rowInst[row] : -1;
    internal ProxyInst Get(int handle) => _pages[handle >> IndexBits].Data[handle & IndexMask];

    /// <summary>
    /// The slot must be the one owning the handle; the box here only grows, never shrinks.
    /// </summary>
    internal void Set(int handle, in ProxyInst inst, int slot)
    {
        Page p = _pages[handle >> IndexBits];
        int i = handle & IndexMask;
        CountInActive(ref _spans[slot], p.Data[i].Flags, inst.Flags);
        p.Data[i] = inst;
        Encapsulate(ref _spans[slot], in inst);
        _spans[slot].Version++;
        Version++;
    }

    internal void SetFlags(int handle, uint flags, int slot)
    {
        Page p = _pages[handle >> IndexBits];
        int i = handle & IndexMask;
        ProxyInst it = p.Data[i];
        // Equal flags return before the version bumps, so readers see no change.
        if (it.Flags == flags) return;
        CountInActive(ref _spans[slot], it.Flags, flags);
        it.Flags = flags;
        p.Data[i] = it;
        _spans[slot].Version++;
        Version++;
    }

    private static void CountInActive(ref Span s, uint was, uint now)
    {
        bool b = (was & 2u) != 0, a = (now & 2u) != 0;
        if (b != a) s.InActive += a ? 1 : -1;
    }

    /// <summary>
    /// On true the caller reads page[start .. start + count); it returns false before the span is
    /// Built, when it is empty, or after Dispose.
    /// </summary>
    internal bool SpanData(int slot, out NativeArray<ProxyInst> page, out int start, out int count,
        out Bounds bounds)
    {
        page = default;
        start = count = 0;
        bounds = default;
        if ((uint)slot >= (uint)_spans.Length) return false;
        ref Span s = ref _spans[slot];
        if (_disposed || !s.Built || s.Count == 0 || !HasBlock(in s)) return false;
        page = _pages[s.Page].Data;
        start = s.Start;
        count = s.Count;
        bounds = s.Bounds;
        return true;
    }

    internal int RowAt(int slot, int index)
    {
        ref Span s = ref _spans[slot];
        return _pages[s.Page].Rows[s.Start + index];
    }

    internal int HandleAt(int slot, int index)
    {
        ref Span s = ref _spans[slot];
        return (s.Page << IndexBits) | (s.Start + index);
    }

    internal int Add(int slot, in ProxyInst inst)
    {
        EnsureSpan(slot);
        EnsureRow(inst.Row);
        ref Span s = ref _spans[slot];
        // A full block grows to hold Count + 1; a span of 16 in class 0 moves to a 32 block.
        if (!HasBlock(in s) || s.Count == s.Capacity) Grow(ref s, s.Count + 1);
        Page p = _pages[s.Page];
        int i = s.Start + s.Count++;
        p.Data[i] = inst;
        p.Rows[i] = inst.Row;
        int h = (s.Page << IndexBits) | i;
        _rowInst[inst.Row] = h;
        if ((inst.Flags & 2u) != 0) s.InActive++;
        Encapsulate(ref s, in inst);
        s.Version++;
        Count++;
        Version++;
        return h;
    }

    // swap with the sector's last in place
    internal void Remove(int slot, int row)
    {
        // The slot is not checked against the handle, so it must be the row's own slot.
        int h = HandleOf(row);
        if (h < 0 || (uint)slot >= (uint)_spans.Length) return;
        ref Span s = ref _spans[slot];
        Page p = _pages[h >> IndexBits];
        int i = h & IndexMask;
        if ((p.Data[i].Flags & 2u) != 0) s.InActive--;
        // Example: Start 32, Count 5, removing position 33: last is 36, the instance at 36 moves
        // to 33 and its row is repointed to the freed handle.
        int last = s.Start + --s.Count;
        if (i != last)
        {
            ProxyInst l = p.Data[last];
            p.Data[i] = l;
            p.Rows[i] = l.Row;
            _rowInst[l.Row] = h;
        }
        p.Rows[last] = -1;
        _rowInst[row] = -1;
        s.Version++;
        Count--;
        Version++;
        // RecomputeBounds is the caller's after its batch
    }

    /// <summary>
    /// Clear keeps the block and its capacity so refilling reuses it; Free also returns the block.
    /// </summary>
    internal void Clear(int slot)
    {
        if ((uint)slot >= (uint)_spans.Length) return;
        ref Span s = ref _spans[slot];
        if (HasBlock(in s))
        {
            Page p = _pages[s.Page];
            for (int i = 0; i < s.Count; i++)
            {
                int row = p.Rows[s.Start + i];
                if ((uint)row < (uint)_rowInst.Length) _rowInst[row] = -1;
                p.Rows[s.Start + i] = -1;
            }
        }
        Count -= s.Count;
        s.Count = 0;
        s.HasBounds = false;
        s.Bounds = default;
        s.InActive = 0;
        s.Built = false;
        s.Version++;
        Version++;
    }

    internal void Free(int slot)
    {
        if ((uint)slot >= (uint)_spans.Length) return;
        Clear(slot);
        ref Span s = ref _spans[slot];
        if (HasBlock(in s)) FreeBlock(s.Page, s.Start, s.Capacity);
        s.Page = -1;
        s.Start = s.Capacity = 0;
        s.Queued = false;
        s.Builds = 0;
    }

    /// After a batch of removals: the box from the survivors.
    internal void RecomputeBounds(int slot)
    {
        ref Span s = ref _spans[slot];
        // Resetting first lets the first survivor seed the box; an empty span ends with HasBounds
        // false.
        s.HasBounds = false;
        if (!HasBlock(in s)) return;
        Page p = _pages[s.Page];
        for (int i = 0; i < s.Count; i++)
        {
            ref Span r = ref s;
            ProxyInst it = p.Data[s.Start + i];
            Encapsulate(ref r, in it);
        }
    }

    private static void Encapsulate(ref Span s, in ProxyInst inst)
    {
        // Each instance contributes a cube of side 2 × Radius around its Center.
        Bounds b = new(inst.Center, new Vector3(inst.Radius, inst.Radius, inst.Radius) * 2f);
        if (s.HasBounds) s.Bounds.Encapsulate(b);
        else { s.Bounds = b; s.HasBounds = true; }
    }

    private void EnsureSpan(int slot)
    {
        if (slot < _spans.Length) return;
        int old = _spans.Length, cap = old;
        while (cap <= slot) cap *= 2;
        Array.Resize(ref _spans, cap);
        for (int i = old; i < cap; i++) _spans[i].Page = -1;
    }

    private void EnsureRow(int row)
    {
        if (row < _rowInst.Length) return;
        int old = _rowInst.Length, cap = old;
        while (cap <= row) cap *= 2;
        Array.Resize(ref _rowInst, cap);
        for (int i = old; i < cap; i++) _rowInst[i] = -1;
    }

    private void Grow(ref Span s, int need)
    {
        int c = 0;
        while (MinBlock << c < need && c < Classes - 1) c++;
        int cap = MinBlock << c;
        if (cap < need) throw new InvalidOperationException($"a sector with {need} proxies");
        bool had = HasBlock(in s);
        Alloc(c, out int page, out int start);
        // Data and rows are copied, the old rows cleared, and each moved row's handle rewritten to
        // its new page and position.
        if (had && s.Count > 0)
        {
            Page from = _pages[s.Page], to = _pages[page];
            NativeArray<ProxyInst>.Copy(from.Data, s.Start, to.Data, start, s.Count);
            Array.Copy(from.Rows, s.Start, to.Rows, start, s.Count);
            for (int i = 0; i < s.Count; i++)
            {
                int row = to.Rows[start + i];
                from.Rows[s.Start + i] = -1;
                if ((uint)row < (uint)_rowInst.Length) _rowInst[row] = (page << IndexBits) | (start + i);
            }
        }
        // The old block joins its class's free list only after the copy, since Alloc above could
        // otherwise have handed it back.
        if (had) FreeBlock(s.Page, s.Start, s.Capacity);
        s.Page = page;
        s.Start = start;
        s.Capacity = cap;
    }

    private void Alloc(int c, out int page, out int start)
    {
        List<long> f = _free[c];
        // Freed blocks are reused first, last freed first out, with page in the high 32 bits and
        // start in the low.
        if (f.Count > 0)
        {
            long at = f[^1];
            f.RemoveAt(f.Count - 1);
            page = (int)(at >> 32);
            start = (int)(at & 0xFFFFFFFF);
            return;
        }
        int block = MinBlock << c;
        int k = _carving[c];
        if (k >= 0)
        {
            Page p = _pages[k];
            // For blocks of 4096 or more the page holds exactly one block, so this test fails and
            // a new page is made.
            if ((p.Carved + 1) * block <= p.Data.Length)
            {
                page = k;
                start = p.Carved++ * block;
                return;
            }
        }
        int n = Math.Max(PageSize, block);
        // At most 2048 pages keeps page << 20 inside a positive int.
        if (_pages.Count >= 1 << (31 - IndexBits)) throw new InvalidOperationException("proxy store full");
        Page np = new()
        {
            Data = new NativeArray<ProxyInst>(n, Allocator.Persistent),
            Rows = new int[n],
            Block = block,
            Carved = 1,
        };
        // Rows start at -1 so unused positions map to no row.
        for (int i = 0; i < n; i++) np.Rows[i] = -1;
        _pages.Add(np);
        page = _pages.Count - 1;
        _carving[c] = page;
        start = 0;
    }

    private void FreeBlock(int page, int start, int capacity)
    {
        int c = 0;
        while (MinBlock << c < capacity && c < Classes - 1) c++;
        _free[c].Add(((long)page << 32) | (uint)start);
    }

    internal long NativeBytes
    {
        get
        {
            long b = 0;
            // Estimates 112 bytes per native instance.
            foreach (Page p in _pages) b += p.Data.Length * 112L;
            return b;
        }
    }

    internal long ManagedBytes
    {
        get
        {
            // Estimates 64 bytes per Span and 4 per int entry.
            long b = _rowInst.Length * 4L + _spans.Length * 64L;
            foreach (Page p in _pages) b += p.Rows.Length * 4L;
            return b;
        }
    }

    internal int PageCount => _pages.Count;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Spans and the row table are left as they are; SpanData checks _disposed and returns
        // false afterwards.
        foreach (Page p in _pages) if (p.Data.IsCreated) p.Data.Dispose();
        _pages.Clear();
        Count = 0;
        Version++;
    }
}
