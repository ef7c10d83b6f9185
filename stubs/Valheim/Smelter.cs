// Stand-in for Valheim's Smelter (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
}
