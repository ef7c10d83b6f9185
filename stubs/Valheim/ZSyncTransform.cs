// Stand-in for Valheim's ZSyncTransform (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour
{
}
