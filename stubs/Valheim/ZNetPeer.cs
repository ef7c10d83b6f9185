// Stand-in for Valheim's ZNetPeer: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZNetPeer
{
}
