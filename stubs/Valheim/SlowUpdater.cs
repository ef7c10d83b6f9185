// Stand-in for Valheim's SlowUpdater (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class SlowUpdater : MonoBehaviour
{
}
