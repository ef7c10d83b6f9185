// Stand-in for Valheim's Vine (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class Vine : MonoBehaviour
{
}
