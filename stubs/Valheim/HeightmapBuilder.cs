// Stand-in for Valheim's HeightmapBuilder: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class HeightmapBuilder
{
}
