// Stand-in for Valheim's World: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class World
{
}
