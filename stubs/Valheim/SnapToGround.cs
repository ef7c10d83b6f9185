// Stand-in for Valheim's SnapToGround (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class SnapToGround : MonoBehaviour
{
}
