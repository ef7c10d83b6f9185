// Stand-in for Valheim's TriggerSpawner (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class TriggerSpawner : MonoBehaviour
{
}
