// Stand-in for Valheim's Turret (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Turret : MonoBehaviour
{
}
