// Stand-in for Valheim's GameCamera (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
}
