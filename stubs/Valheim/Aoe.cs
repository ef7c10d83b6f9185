// Stand-in for Valheim's Aoe (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Aoe : MonoBehaviour
{
}
