// Stand-in for Valheim's ZoneSystem (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
}
