// Stand-in for Valheim's StringExtensionMethods: the hash the game keys its values by, the same in every
// run, and the HUD's number texts.
using UnityEngine;

public static partial class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }

    public static string ToFastString(this int value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
