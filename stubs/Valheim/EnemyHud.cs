// Stand-in for Valheim's EnemyHud (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class EnemyHud : MonoBehaviour
{
}
