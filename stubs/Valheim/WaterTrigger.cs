// Stand-in for Valheim's WaterTrigger (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class WaterTrigger : MonoBehaviour
{
}
