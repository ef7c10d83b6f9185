// Stand-in for Valheim's CreatureSpawner (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class CreatureSpawner : MonoBehaviour
{
}
