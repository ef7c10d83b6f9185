// Stand-in for Valheim's ZDOConnectionHashData: the members that DorlaVan uses.
using UnityEngine;

public partial struct ZDOConnectionHashData
{
}
