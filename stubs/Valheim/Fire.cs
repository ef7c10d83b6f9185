// Stand-in for Valheim's Fire (a MonoBehaviour): SpawnBudget destroys objects that carry one at once.
using UnityEngine;

public partial class Fire : MonoBehaviour
{
}
