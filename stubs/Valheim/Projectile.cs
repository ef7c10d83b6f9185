// Stand-in for Valheim's Projectile (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
}
