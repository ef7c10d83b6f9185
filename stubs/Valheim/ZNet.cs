// Stand-in for Valheim's ZNet (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
}
