// Stand-in for Valheim's Inventory: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Inventory
{
}
