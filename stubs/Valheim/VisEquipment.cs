// Stand-in for Valheim's VisEquipment (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class VisEquipment : MonoBehaviour
{
}
