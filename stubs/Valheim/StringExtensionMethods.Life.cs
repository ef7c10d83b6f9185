// Stand-in for Valheim's StringExtensionMethods, the part the HUD uses: its number texts.
using UnityEngine;

public static partial class StringExtensionMethods
{
    public static string ToFastString(this int value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
