// Stand-in for Valheim's CookingStation (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
}
