// Stand-in for Valheim's SpawnArea (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class SpawnArea : MonoBehaviour
{
}
