// Stand-in for Valheim's WispSpawner (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class WispSpawner : MonoBehaviour
{
}
