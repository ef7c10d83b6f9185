// Stand-in for Valheim's DUtils: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class DUtils
{
}
