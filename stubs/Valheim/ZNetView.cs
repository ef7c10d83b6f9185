// Stand-in for Valheim's ZNetView (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
}
