// Stand-in for Valheim's Utils: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class Utils
{
}
