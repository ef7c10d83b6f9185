// Stand-in for Valheim's Hud (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
}
