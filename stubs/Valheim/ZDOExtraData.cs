// Stand-in for Valheim's ZDOExtraData: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class ZDOExtraData
{
}
