// Stand-in for Valheim's EffectArea (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
}
