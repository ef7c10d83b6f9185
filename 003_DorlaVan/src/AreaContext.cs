using System.Collections.Generic;

namespace DorlaVan
{
    /// <summary>
    /// A group of far areas whose simulated regions reach into each other, so they load,
    /// sleep and wake together. Made again by the area policy whenever the area list changes.
    /// </summary>
    internal sealed class AreaContext
    {
        private static readonly List<AreaContext> s_all = new List<AreaContext>();
        private static int s_serial;

        internal readonly int Id;
        internal readonly List<FarArea> Areas = new List<FarArea>(2);

        private AreaContext(int id) => Id = id;

        /// <summary>The contexts standing now.</summary>
        internal static IReadOnlyList<AreaContext> All => s_all;

        /// <summary>Groups the areas: two areas whose zones lie within reach of each other's simulated
        /// region share a context.</summary>
        internal static void Build(List<FarArea> areas, int reach)
        {
            Clear();
            int n = areas.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    Vector2s a = areas[i].Zone, b = areas[j].Zone;
                    if (System.Math.Max(System.Math.Abs(a.x - b.x), System.Math.Abs(a.y - b.y)) > reach) continue;
                    int ri = Root(parent, i), rj = Root(parent, j);
                    if (ri != rj) parent[rj] = ri;
                }
            var byRoot = new Dictionary<int, AreaContext>();
            for (int i = 0; i < n; i++)
            {
                int r = Root(parent, i);
                if (!byRoot.TryGetValue(r, out AreaContext c))
                {
                    c = new AreaContext(++s_serial);
                    byRoot[r] = c;
                    s_all.Add(c);
                }
                c.Areas.Add(areas[i]);
                areas[i].Context = c;
            }
        }

        /// <summary>Every context goes; the areas forget theirs.</summary>
        internal static void Clear()
        {
            foreach (AreaContext c in s_all)
                foreach (FarArea a in c.Areas)
                    if (a.Context == c) a.Context = null;
            s_all.Clear();
        }

        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }
    }
}
