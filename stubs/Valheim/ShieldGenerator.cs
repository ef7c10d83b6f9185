// Stand-in for Valheim's ShieldGenerator (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class ShieldGenerator : MonoBehaviour
{
}
