// Stand-in for Valheim's ZSFX (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZSFX : MonoBehaviour
{
}
