// Stand-in for Valheim's FileHelpers: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public static partial class FileHelpers
{
}
