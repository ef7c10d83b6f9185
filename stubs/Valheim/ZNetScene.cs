// Stand-in for Valheim's ZNetScene (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
}
