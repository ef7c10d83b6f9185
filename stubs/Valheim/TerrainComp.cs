// Stand-in for Valheim's TerrainComp (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class TerrainComp : MonoBehaviour
{
}
