// Stand-in for Valheim's DepthCamera (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class DepthCamera : MonoBehaviour
{
}
