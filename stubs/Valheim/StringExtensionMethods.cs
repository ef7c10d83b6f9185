// Stand-in for Valheim's StringExtensionMethods: the stable string hash the game keys prefabs and ZDO values
// with (32-bit FNV-1a over the string's chars, the same in every run).
public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        // Valheim's own GetStableHashCode is not FNV-1a, so these values differ from the game's.
        uint hash = 2166136261u;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619u;
        }
        int result = (int)hash;
        StringUtils.Remember(result, text);
        return result;
    }
}
