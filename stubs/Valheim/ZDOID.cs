// Stand-in for Valheim's ZDOID: the members that DorlaVan uses.
using UnityEngine;

public partial struct ZDOID
{
}
