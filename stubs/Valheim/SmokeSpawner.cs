// Stand-in for Valheim's SmokeSpawner (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
}
