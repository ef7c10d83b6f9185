// Stand-in for Valheim's Plant (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Plant : MonoBehaviour
{
}
