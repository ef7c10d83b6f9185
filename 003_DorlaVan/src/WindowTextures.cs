/*
 * Intercepts the ambient occlusion effect's render target allocation and release while a window
 * view renders, so targets are handed back and reused instead of being created and freed each
 * time. Outside a window render, both patches let the original run. At render level zero with the
 * pool flag on, targets go through the shared WindowRTPool, and s_pooled marks the ones that
 * belong to it so release can return them there. Otherwise a local stack per description holds up
 * to MaxSpare spares. Sweep must be called regularly to destroy spares whose description has gone
 * unused, and Clear destroys every local spare at once.
 */
using System.Collections.Generic;
using AmplifyOcclusion;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    /// Recycles the ambient occlusion render targets while a window renders, instead of
    /// creating and releasing them for every window view.
    [HarmonyPatch]
    internal static class WindowTextures
    {
        /// <summary>
        /// Describes a target by every property the effect allocates it with. As a struct of plain
        /// fields, two keys with equal values find the same dictionary entry, so only an exact
        /// match is reused.
        /// </summary>
        private struct Key
        {
            public string Name;
            public int W;
            public int H;
            public int Aa;
            public RenderTextureFormat Format;
            public FilterMode Filter;
            public bool Mips;
        }

        /// <summary>
        /// At most this many spares are held per description; sweeps run this many seconds apart; a
        /// description may go unused for this many seconds before its spares are destroyed.
        /// </summary>
        private const int MaxSpare = 2;
        private const float SweepEvery = 1f;
        private const float KeepClosed = 2f;

        /// <summary>
        /// Spare targets per description, and when each description was last allocated or released;
        /// Sweep reads the second to retire the first.
        /// </summary>
        private static readonly Dictionary<Key, Stack<RenderTexture>> s_pool = new Dictionary<Key, Stack<RenderTexture>>();
        private static readonly Dictionary<Key, float> s_usedAt = new Dictionary<Key, float>();
        private static readonly List<Key> s_drop = new List<Key>();
        /// <summary>
        /// Targets that came from, or were created for, the shared pool, so Release knows which
        /// ones go back there.
        /// </summary>
        private static readonly HashSet<RenderTexture> s_pooled = new HashSet<RenderTexture>();
        private static readonly List<RenderTexture> s_gone = new List<RenderTexture>();
        private static float s_sweepAt;
        /// <summary>
        /// Set by the prefix only when the original is about to create a target meant for the
        /// shared pool; the postfix consumes it.
        /// </summary>
        private static bool s_makingPooled;

        internal static bool InWindow;
        /// <summary>
        /// Counts of targets reused and newly created during window renders.
        /// </summary>
        internal static int LabReused;
        internal static int LabMade;

        private static bool Active
        {
            get { return InWindow || PortalRenderer.InWindowRender; }
        }

        /// The shared pool's key for a target of this description.
        private static WindowRTPool.Key PoolKey(string name, int width, int height, int antiAliasing, RenderTextureFormat format, FilterMode filter, bool mips)
        {
            // Depth is always 0 here, anti-aliasing is at least 1 and a null name reads as empty,
            // so the same description always builds the same key.
            return new WindowRTPool.Key
            {
                Name = name ?? "",
                W = width,
                H = height,
                Depth = 0,
                Aa = Mathf.Max(antiAliasing, 1),
                Format = format,
                Filter = filter,
                Mips = mips
            };
        }

        [HarmonyPrefix, HarmonyPatch(typeof(AmplifyOcclusionCommon), "SafeAllocateRT")]
        private static bool Allocate(string name, int width, int height, RenderTextureFormat format, FilterMode filterMode, int antiAliasing, bool aUseMipMap, ref RenderTexture __result)
        {
            // Reset first: a Harmony postfix also runs when the prefix skips the original, so a
            // flag left from an earlier call would otherwise add a reused or unrelated target to
            // s_pooled.
            s_makingPooled = false;
            if (!Active)
            {
                return true;
            }

            if (WindowFlags.RTPool && PortalRenderer.WindowRenderLevel == 0)
            {
                // Sizes are clamped to 1..65536 before keying. A hit skips the original and is
                // recorded as pooled; a miss lets the original create the target and flags it for
                // the postfix.
                RenderTexture pooled = WindowRTPool.Take(PoolKey(name, Mathf.Clamp(width, 1, 65536), Mathf.Clamp(height, 1, 65536), antiAliasing, format, filterMode, aUseMipMap), true);
                if (pooled != null)
                {
                    __result = pooled;
                    s_pooled.Add(pooled);
                    LabReused++;
                    return false;
                }

                LabMade++;
                s_makingPooled = true;
                return true;
            }

            Key key = new Key { Name = name, W = Mathf.Clamp(width, 1, 65536), H = Mathf.Clamp(height, 1, 65536), Aa = Mathf.Max(antiAliasing, 1), Format = format, Filter = filterMode, Mips = aUseMipMap };
            // Stamped on every request, hit or miss, so a description in steady use is not swept.
            s_usedAt[key] = Time.unscaledTime;
            if (s_pool.TryGetValue(key, out Stack<RenderTexture> stack))
            {
                // Spares that were destroyed elsewhere or are no longer created are popped and
                // dropped until a live one turns up; if none is left, the original allocates.
                while (stack.Count > 0)
                {
                    RenderTexture recycled = stack.Pop();
                    if (recycled != null && recycled.IsCreated())
                    {
                        __result = recycled;
                        LabReused++;
                        return false;
                    }
                }
            }

            LabMade++;
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(AmplifyOcclusionCommon), "SafeAllocateRT")]
        private static void Allocated(RenderTexture __result)
        {
            if (!s_makingPooled)
            {
                return;
            }

            s_makingPooled = false;
            if (__result != null)
            {
                s_pooled.Add(__result);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(AmplifyOcclusionCommon), "SafeReleaseRT")]
        private static bool Release(ref RenderTexture rt)
        {
            if (rt == null)
            {
                return true;
            }

            // Removed before the Active check so the set does not keep a target that leaves
            // through the original release.
            bool wasPooled = s_pooled.Remove(rt);
            if (!Active)
            {
                return true;
            }

            if (WindowFlags.RTPool && wasPooled)
            {
                // When Keep returns false the original release runs; when it returns true, nulling
                // the caller's reference and skipping the original hands the target to the pool.
                if (WindowRTPool.Keep(rt, PoolKey(rt.name, rt.width, rt.height, rt.antiAliasing, rt.format, rt.filterMode, rt.useMipMap), MaxSpare))
                {
                    rt = null;
                    return false;
                }
                return true;
            }

            // Targets not from the shared pool go to the local stack, including pooled ones once
            // the flag has been turned off.
            Key key = new Key { Name = rt.name, W = rt.width, H = rt.height, Aa = rt.antiAliasing, Format = rt.format, Filter = rt.filterMode, Mips = rt.useMipMap };
            if (!s_pool.TryGetValue(key, out Stack<RenderTexture> stack))
            {
                s_pool[key] = stack = new Stack<RenderTexture>();
            }

            // Once MaxSpare spares are held, the original release frees this one.
            if (stack.Count >= MaxSpare)
            {
                return true;
            }

            stack.Push(rt);
            s_usedAt[key] = Time.unscaledTime;
            // Nulling the caller's ref field leaves it no handle to a target that is now held as a
            // spare.
            rt = null;
            return false;
        }

        internal static void Sweep()
        {
            if (Time.unscaledTime < s_sweepAt)
            {
                return;
            }

            // Example: a description last touched at 10.0 s survives a sweep at 12.0 s, since 2 is
            // not above KeepClosed, and is dropped by the first sweep after that.
            s_sweepAt = Time.unscaledTime + SweepEvery;
            // Keys are collected first because a dictionary cannot be changed while it is
            // enumerated.
            s_drop.Clear();
            foreach (KeyValuePair<Key, float> entry in s_usedAt)
            {
                if (Time.unscaledTime - entry.Value > KeepClosed)
                {
                    s_drop.Add(entry.Key);
                }
            }

            foreach (Key key in s_drop)
            {
                s_usedAt.Remove(key);
                if (s_pool.TryGetValue(key, out Stack<RenderTexture> stack))
                {
                    foreach (RenderTexture rt in stack)
                    {
                        Kill(rt);
                    }

                    s_pool.Remove(key);
                }
            }

            // Pooled targets destroyed elsewhere leave dead entries behind.
            s_gone.Clear();
            foreach (RenderTexture rt in s_pooled)
            {
                // A destroyed Unity object compares equal to null while the reference itself
                // remains, so it can still be found and removed from the set.
                if (rt == null)
                {
                    s_gone.Add(rt);
                }
            }

            foreach (RenderTexture rt in s_gone)
            {
                s_pooled.Remove(rt);
            }

            WindowRTPool.Sweep();
        }

        internal static void Clear()
        {
            foreach (Stack<RenderTexture> stack in s_pool.Values)
            {
                foreach (RenderTexture rt in stack)
                {
                    Kill(rt);
                }
            }

            // Targets held in s_pooled are not destroyed here; the set only forgets them.
            s_pool.Clear();
            s_usedAt.Clear();
            s_pooled.Clear();
            WindowRTPool.Clear();
        }

        private static void Kill(RenderTexture rt)
        {
            if (rt == null)
            {
                return;
            }

            // Frees the GPU memory before destroying the object itself.
            rt.Release();
            UnityEngine.Object.Destroy(rt);
        }
    }
}
