// Stand-in for Valheim's EffectList: the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class EffectList
{
}
