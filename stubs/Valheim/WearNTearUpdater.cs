// Stand-in for Valheim's WearNTearUpdater (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class WearNTearUpdater : MonoBehaviour
{
}
