// Stand-in for Valheim's ZRoutedRpc: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZRoutedRpc
{
}
