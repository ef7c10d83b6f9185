/*
 * Keeps a per-sector reference count keyed by WearNTearActiveModule.Key, so a sector stays in the
 * active set until every AddSector on it has been matched by a RemoveSector. Version changes only
 * when a key enters or leaves the set, not when its count moves between positive values, so a
 * reader comparing Version can tell when membership changed. The bulk overloads loop over the
 * single-sector calls and do nothing when given null.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace DorlaVan.Engine
{
    /// <summary>Reference-counted set of sectors in which WearNTear is active.</summary>
    public static class WearNTearActive
    {
        private static readonly Dictionary<int, int> s_refs = new Dictionary<int, int>();
        /// <summary>
        /// Bumped on membership edges only: two AddSector calls on one sector raise it once, and it
        /// rises again only when the second RemoveSector drops the count to zero.
        /// </summary>
        internal static int Version;
        /// <summary>Surplus RemoveSector calls that had no reference to release.</summary>
        public static long UnbalancedRemoves;

        public static bool Enabled => WearNTearActiveModule.Running;
        public static int Count => s_refs.Count;

        /// <summary>Takes a reference on a whole sector.</summary>
        public static void AddSector(Vector2s sector)
        {
            int key = WearNTearActiveModule.Key(sector);
            s_refs.TryGetValue(key, out int n);
            s_refs[key] = n + 1;
            // n is 0 when the key was absent, so only the first reference changes membership.
            if (n == 0) Version++;
        }

        /// <summary>Releases one reference taken by AddSector. A surplus release is
        /// ignored and kept in <see cref="UnbalancedRemoves"/> instead of invalidating
        /// a complete shared active set.</summary>
        public static void RemoveSector(Vector2s sector)
        {
            int key = WearNTearActiveModule.Key(sector);
            if (!s_refs.TryGetValue(key, out int n))
            {
                // Post-increment yields the old value, so only the first five surplus removes (0
                // through 4) are logged while all are counted.
                long unbalanced = UnbalancedRemoves++;
                if (unbalanced < 5)
                    EnginePlugin.Log?.LogWarning(
                        $"WearNTearActive: RemoveSector({sector}) without a matching AddSector; ignored");
                return;
            }
            // The last reference removes the key outright, so Count and Contains never see a zero
            // entry.
            if (n <= 1)
            {
                s_refs.Remove(key);
                Version++;
            }
            else
                s_refs[key] = n - 1;
        }

        public static void AddSectors(IEnumerable<Vector2s> sectors)
        {
            if (sectors == null) return;
            foreach (Vector2s z in sectors) AddSector(z);
        }

        public static void RemoveSectors(IEnumerable<Vector2s> sectors)
        {
            if (sectors == null) return;
            foreach (Vector2s z in sectors) RemoveSector(z);
        }

        public static void AddSectors(IEnumerable<ZoneSystem.SectorIndex> sectors)
        {
            if (sectors == null) return;
            // Entries whose Sector is 0 are skipped here and in RemoveSectors, so both overloads
            // stay balanced.
            foreach (ZoneSystem.SectorIndex s in sectors)
                if (s.Sector != 0) AddSector(ZoneSystem.IndexToSector(s.Sector));
        }

        public static void RemoveSectors(IEnumerable<ZoneSystem.SectorIndex> sectors)
        {
            if (sectors == null) return;
            foreach (ZoneSystem.SectorIndex s in sectors)
                if (s.Sector != 0) RemoveSector(ZoneSystem.IndexToSector(s.Sector));
        }

        public static int RefCount(Vector2s sector)
            => s_refs.TryGetValue(WearNTearActiveModule.Key(sector), out int n) ? n : 0;

        public static void ClearSectors()
        {
            // Skipping an already empty set keeps Version from changing when membership did not.
            if (s_refs.Count == 0) return;
            s_refs.Clear();
            Version++;
        }

        /// <summary>No-boxing membership probe by key.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool Contains(int key) => s_refs.Count != 0 && s_refs.ContainsKey(key);
    }
}
