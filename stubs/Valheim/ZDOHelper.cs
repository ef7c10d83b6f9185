// Stand-in for Valheim's ZDOHelper: deep copies of ZDOExtraData's maps for the save thread.
using System.Collections.Generic;

public static partial class ZDOHelper
{
    public static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Clone<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> map)
    {
        var copy = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(map.Count);
        foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, T>> pair in map) copy.Add(pair.Key, pair.Value.Clone());
        return copy;
    }

    public static Dictionary<ZDOID, ZDOConnectionHashData> Clone(Dictionary<ZDOID, ZDOConnectionHashData> map)
    {
        return new Dictionary<ZDOID, ZDOConnectionHashData>(map);
    }
}
