// Stand-in for Valheim's Pathfinding (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Pathfinding : MonoBehaviour
{
}
