// Stand-in for Valheim's MineRock (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class MineRock : MonoBehaviour
{
}
