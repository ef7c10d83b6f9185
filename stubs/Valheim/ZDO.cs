// Stand-in for Valheim's ZDO: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZDO
{
}
