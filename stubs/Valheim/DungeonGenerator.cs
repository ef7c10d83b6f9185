// Stand-in for Valheim's DungeonGenerator (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class DungeonGenerator : MonoBehaviour
{
}
