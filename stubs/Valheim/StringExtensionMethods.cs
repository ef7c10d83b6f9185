// Stand-in for Valheim's StringExtensionMethods: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class StringExtensionMethods
{
}
