// Stand-in for Valheim's ItemDrop (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
}
