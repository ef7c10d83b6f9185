// Stand-in for Valheim's SlowUpdate (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class SlowUpdate : MonoBehaviour
{
}
