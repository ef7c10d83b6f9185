// Stand-in for Valheim's WearNTear (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
}
