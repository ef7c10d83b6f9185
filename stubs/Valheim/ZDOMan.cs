// Stand-in for Valheim's ZDOMan: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class ZDOMan
{
}
