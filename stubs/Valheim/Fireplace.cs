// Stand-in for Valheim's Fireplace (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
}
