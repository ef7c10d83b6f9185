// Stand-in for Valheim's ZSyncAnimation (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
}
