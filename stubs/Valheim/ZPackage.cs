// Stand-in for Valheim's ZPackage: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZPackage
{
}
