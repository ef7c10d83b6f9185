// Stand-in for Valheim's LocationProxy (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class LocationProxy : MonoBehaviour
{
}
