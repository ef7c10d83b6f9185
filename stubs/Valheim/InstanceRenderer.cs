// Stand-in for Valheim's InstanceRenderer (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class InstanceRenderer : MonoBehaviour
{
}
