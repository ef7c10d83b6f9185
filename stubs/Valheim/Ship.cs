// Stand-in for Valheim's Ship (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Ship : MonoBehaviour
{
}
