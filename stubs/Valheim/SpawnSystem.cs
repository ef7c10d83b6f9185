// Stand-in for Valheim's SpawnSystem (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
}
