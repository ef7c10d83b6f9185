// Stand-in for Valheim's ZRpc: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZRpc
{
}
