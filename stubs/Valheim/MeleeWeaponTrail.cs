// Stand-in for Valheim's MeleeWeaponTrail (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class MeleeWeaponTrail : MonoBehaviour
{
}
