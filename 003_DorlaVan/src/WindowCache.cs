/*
 * Recycles render targets for portal windows and keeps a record of each window's last capture. Get
 * takes a free texture from the list for a Key built from size, depth, antialiasing, format,
 * filter, mips and name. When none is free it makes a new one, and it remembers the key of every
 * texture it hands out, so Return can put the texture back in its list or destroy it. Free bytes
 * are counted against MaxFreeBytes, whole keys are evicted least recently used first, and Sweep
 * drops keys left idle. Clear destroys the free textures and turns caching off until the next Get.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Pool for window render targets, kept apart from Unity's temporary render texture
    /// pool. Free textures are grouped by key, budgeted in bytes, and dropped once idle.
    /// </summary>
    public static class WindowRTPool
    {
        public struct Key : IEquatable<Key>
        {
            public int W, H, Depth, Aa;
            public RenderTextureFormat Format;
            public FilterMode Filter;
            public bool Mips;
            public string Name;
            /// <summary>
            /// Compares all eight fields; string.Equals makes two null names equal.
            /// </summary>
            public bool Equals(Key o)
            {
                return W == o.W && H == o.H && Depth == o.Depth && Aa == o.Aa && Format == o.Format &&
                       Filter == o.Filter && Mips == o.Mips && string.Equals(Name, o.Name);
            }
            public override bool Equals(object o) { return o is Key k && Equals(k); }
            /// <summary>
            /// Multiplies by 397 and xors in each field in turn, with unchecked overflow wrapping.
            /// A null Name leaves the hash of the other seven fields unchanged.
            /// </summary>
            public override int GetHashCode()
            {
                int h = W;
                h = h * 397 ^ H;
                h = h * 397 ^ Depth;
                h = h * 397 ^ (int)Format;
                h = h * 397 ^ Aa;
                h = h * 397 ^ (int)Filter;
                h = h * 397 ^ (Mips ? 1 : 0);
                return Name == null ? h : h * 397 ^ Name.GetHashCode();
            }
        }

        /// <summary>
        /// Take creates an empty Free even on a miss, so a key stays here, with its UsedAt
        /// refreshed by misses too, until Sweep removes it.
        /// </summary>
        static readonly Dictionary<Key, Free> s_free = new Dictionary<Key, Free>();
        /// <summary>
        /// Holds each texture Get handed out and that has not been returned yet, with the key it
        /// was made under.
        /// </summary>
        static readonly Dictionary<RenderTexture, Key> s_views = new Dictionary<RenderTexture, Key>();
        /// <summary>
        /// Scratch list so Sweep can remove keys without changing s_free while it enumerates it.
        /// </summary>
        static readonly List<Key> s_drop = new List<Key>();
        public static float IdleSeconds = 10f;
        public static float LargeIdleSeconds = 2f; // per-key: only large keys age quickly
        public static long MaxFreeBytes = 128L * 1024 * 1024;
        public static long LargeBytes = 16L * 1024 * 1024;
        public static int Made, Reused, Freed, Evicted;

        /// <summary>
        /// Bytes is the sum of the entries' Bytes. UsedAt moves on every Take and every successful
        /// Keep.
        /// </summary>
        sealed class Free
        {
            public float UsedAt;
            public long Bytes;
            public readonly List<Entry> List = new List<Entry>(2);
        }

        struct Entry
        {
            public RenderTexture Rt;
            public long Bytes;
        }

        static float s_sweepAt;
        static long s_freeBytes;
        static bool s_draining;
        public static long FreeBytes { get { return s_freeBytes; } }
        public static int ViewsOut { get { return s_views.Count; } }
        static float Now { get { return Time.realtimeSinceStartup; } }

        public static RenderTexture Get(int width, int height, int depth, RenderTextureFormat format)
        {
            s_draining = false; // new demand: caching resumes
            // Aa is always 1, Mips is false and Name is null here, so Get can only reuse textures
            // filed under keys like its own.
            var key = new Key { W = width, H = height, Depth = depth, Aa = 1,
                Format = format, Filter = FilterMode.Bilinear };
            RenderTexture rt = Take(key, false);
            if (rt == null)
            {
                rt = new RenderTexture(width, height, depth, format)
                {
                    name = "DorlaVan view " + width + "x" + height,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                Made++;
            }
            s_views[rt] = key;
            return rt;
        }

        public static void Return(RenderTexture rt)
        {
            if (rt == null) return;
            Key key;
            if (!s_views.TryGetValue(rt, out key))
            {
                // not ours: hand it back to Unity's temporary pool
                RenderTexture.ReleaseTemporary(rt);
                return;
            }
            s_views.Remove(rt);
            // A key holds at most eight free textures; past that the returned one is destroyed.
            if (!Keep(rt, key, 8))
                Destroy(rt);
        }

        /// <summary>
        /// Pops entries from the end, last kept first out. Their bytes come off the counters before
        /// the null and IsCreated checks, so skipped entries leave the totals consistent.
        /// </summary>
        public static RenderTexture Take(Key key, bool requireCreated)
        {
            Free f;
            if (!s_free.TryGetValue(key, out f))
                s_free[key] = f = new Free();
            f.UsedAt = Now;
            while (f.List.Count > 0)
            {
                Entry e = f.List[f.List.Count - 1];
                f.List.RemoveAt(f.List.Count - 1);
                s_freeBytes -= e.Bytes;
                f.Bytes -= e.Bytes;
                if (e.Rt == null) continue;
                if (requireCreated && !e.Rt.IsCreated())
                {
                    // native texture is gone: not reusable
                    Destroy(e.Rt);
                    continue;
                }
                Reused++;
                return e.Rt;
            }
            return null;
        }

        /// <summary>
        /// False means the pool did not take the texture and the caller must dispose of it. A
        /// 1920x1080 ARGB32 target with depth costs 1920*1080*(4+4) = 16,588,800 bytes. With 120
        /// MiB already free, that passes the 128 MiB budget, so other keys get evicted first.
        /// </summary>
        public static bool Keep(RenderTexture rt, Key key, int max)
        {
            if (rt == null || s_draining) return false;
            Free f;
            if (!s_free.TryGetValue(key, out f))
                s_free[key] = f = new Free();
            long b = Bytes(rt);
            if (f.List.Count >= max) return false;
            if (s_freeBytes + b > MaxFreeBytes)
            {
                MakeRoom(b, f);
                // Refuses only if the budget is still exceeded and this key already holds
                // textures; an empty list always accepts one.
                if (s_freeBytes + b > MaxFreeBytes && f.List.Count > 0) return false;
            }
            f.List.Add(new Entry { Rt = rt, Bytes = b });
            f.UsedAt = Now;
            f.Bytes += b;
            s_freeBytes += b;
            return true;
        }

        // Evicts whole keys, least recently used first, until the new bytes fit.
        static void MakeRoom(long bytes, Free keep)
        {
            // Never evicts the key being filled. It stops when no other key has entries, even if
            // the budget is still exceeded.
            while (s_freeBytes + bytes > MaxFreeBytes)
            {
                Free oldest = null;
                foreach (Free f in s_free.Values)
                    if (f != keep && f.List.Count > 0 && (oldest == null || f.UsedAt < oldest.UsedAt))
                        oldest = f;
                if (oldest == null) return;
                FreeAll(oldest);
                Evicted++;
            }
        }

        /// <summary>
        /// Empties the list but leaves the key in s_free.
        /// </summary>
        static void FreeAll(Free f)
        {
            for (int i = 0; i < f.List.Count; i++)
            {
                s_freeBytes -= f.List[i].Bytes;
                Destroy(f.List[i].Rt);
            }
            f.List.Clear();
            f.Bytes = 0;
        }

        public static void Sweep()
        {
            float now = Now;
            // Returns early when less than a second has passed since the last sweep. A scheduled
            // time more than two seconds ahead of now does not block the sweep.
            if (now < s_sweepAt && now > s_sweepAt - 2f) return;
            s_sweepAt = now + 1f;
            s_drop.Clear();
            foreach (var kv in s_free)
            {
                float idle = now - kv.Value.UsedAt;
                // A key holding 20 MiB goes after 2 idle seconds, because it is at least
                // LargeBytes; a key holding 4 MiB waits the full 10.
                if (idle > IdleSeconds || (idle > LargeIdleSeconds && kv.Value.Bytes >= LargeBytes))
                    s_drop.Add(kv.Key);
            }
            for (int i = 0; i < s_drop.Count; i++)
            {
                FreeAll(s_free[s_drop[i]]);
                s_free.Remove(s_drop[i]);
            }
        }

        /// <summary>
        /// Textures still handed out stay in s_views. Their later Return reaches Keep, which
        /// refuses while draining, so they are destroyed.
        /// </summary>
        public static void Clear()
        {
            foreach (Free f in s_free.Values)
                for (int i = 0; i < f.List.Count; i++)
                    Destroy(f.List[i].Rt);
            s_free.Clear();
            s_freeBytes = 0;
            s_draining = true; // in-flight returns destroy instead of re-populating
        }

        /// <summary>
        /// Frees the native texture, then the object, and counts it in Freed.
        /// </summary>
        static void Destroy(RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            PortalMath.Kill(rt);
            Freed++;
        }

        /// <summary>
        /// Estimates size as width*height*(bytes per pixel plus 4 when a depth buffer exists),
        /// ignoring mips and antialiasing. A 1024x512 ARGBHalf with depth gives 1024*512*12 =
        /// 6,291,456.
        /// </summary>
        internal static long Bytes(RenderTexture rt)
        {
            int bpp;
            switch (rt.format)
            {
                case RenderTextureFormat.ARGBFloat: bpp = 16; break;
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR:
                case RenderTextureFormat.ARGB64:
                case RenderTextureFormat.RGFloat: bpp = 8; break;
                case RenderTextureFormat.RHalf:
                case RenderTextureFormat.RG16:
                case RenderTextureFormat.R16: bpp = 2; break;
                case RenderTextureFormat.R8: bpp = 1; break;
                default: bpp = 4; break;
            }
            int depthBytes = rt.depth > 0 ? 4 : 0; // depth attachment
            return (long)rt.width * rt.height * (bpp + depthBytes);
        }
    }

    /// <summary>
    /// One window's last capture: the textures it rendered, the pose and projection it was
    /// rendered with, its rect and size, the tier and effects it had, and the depth
    /// statistics read back for it. Valid while it holds a capture.
    /// </summary>
    public sealed class WindowCache
    {
        public RenderTexture Color, Depth, Normal;
        public Matrix4x4 VP;            // the capture's view-projection (over its rect)
        public Matrix4x4 MainVP;        // the game camera's, at the capture
        /// <summary>
        /// Pair is the mapping the capture was rendered with; PairBase is the plain pairing of the
        /// two frames at that time.
        /// </summary>
        public Matrix4x4 Pair;          // the portal mapping the capture used
        public Matrix4x4 PairBase;      // the plain pair of the two frames then
        public float ViewScale = 1f;
        public Vector3 Eye, Forward;
        public float Near, Far;
        public Rect Rect;
        public int Width, Height;
        /// <summary>
        /// -100 means no capture. Valid requires Frame to be zero or above.
        /// </summary>
        public int Frame = -100;
        public float Time = -100f;
        public int RectPx;
        public WindowTier Tier;
        public int Slot = -1;
        public bool Ao, PointLightShadows;
        public float ShadowDistanceCap = -1f;
        public int ShadowCascadesCap = -1;

        // Depth statistics of the capture, read back a frame or two later.
        public float ZNear, ZFar;
        public float WaterFrac;
        public bool StatsKnown;
        public int StatsIndex = -1;
        public int StatsFrame = -100;

        /// <summary>A capture is held: rendered at some frame and its colour still there.</summary>
        public bool Valid => Frame >= 0 && Color != null;

        /// <summary>Forgets the capture; the textures belong to the window and go with it.</summary>
        public void Drop()
        {
            // Resets only what Valid and the stats depend on. Matrices, pose, tier and slot keep
            // their old values, and the textures are not released here.
            Color = Depth = Normal = null;
            Frame = -100;
            Time = -100f;
            RectPx = 0;
            StatsKnown = false;
            StatsIndex = -1;
        }
    }
}
