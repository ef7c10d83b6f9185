// Stand-in for Valheim's TerrainModifier (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class TerrainModifier : MonoBehaviour
{
}
