// Stand-in for Valheim's Heightmap (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
}
