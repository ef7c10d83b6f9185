// Stand-in for Valheim's ShipEffects (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ShipEffects : MonoBehaviour
{
}
