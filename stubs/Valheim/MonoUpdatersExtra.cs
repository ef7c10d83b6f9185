// Stand-in for Valheim's MonoUpdatersExtra: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class MonoUpdatersExtra
{
}
