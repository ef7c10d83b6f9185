// Stand-in for Valheim's FastNoise: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class FastNoise
{
}
