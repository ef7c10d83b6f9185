// Stand-in for Valheim's WorldGenerator, the Env area's part: the biome map's sector at a world point.
using UnityEngine;

public partial class WorldGenerator
{
    public BiomeSector GetBiomeSector(Vector3 point, bool computeMissing) { return GetBiomeSector(point.x, point.z, computeMissing); }
}
