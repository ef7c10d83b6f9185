// Stand-in for Valheim's InventoryGrid (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
}
