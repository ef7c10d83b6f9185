// Stand-in for Valheim's StaticPhysics (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class StaticPhysics : MonoBehaviour
{
}
