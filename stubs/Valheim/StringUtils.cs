// Stand-in for Valheim's StringUtils: the text a stable hash was made from, for the strings hashed so far.
using System.Collections.Generic;

public static partial class StringUtils
{
    private static readonly Dictionary<int, string> s_known = new Dictionary<int, string>();

    internal static void Remember(int hash, string text)
    {
        lock (s_known) s_known[hash] = text;
    }

    public static string StringFromHash(int hash)
    {
        lock (s_known) return s_known.TryGetValue(hash, out string text) ? text : hash.ToString();
    }
}
