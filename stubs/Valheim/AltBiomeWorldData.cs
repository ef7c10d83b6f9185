// Stand-in for Valheim's AltBiomeWorldData: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class AltBiomeWorldData
{
}
