// Stand-in for Valheim's WorldGenerator: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class WorldGenerator
{
}
