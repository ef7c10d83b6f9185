// Stand-in for Valheim's CraftingStation (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
}
