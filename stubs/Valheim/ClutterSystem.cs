// Stand-in for Valheim's ClutterSystem (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
}
