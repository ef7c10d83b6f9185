// Stand-in for Valheim's Game (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Game : MonoBehaviour
{
}
