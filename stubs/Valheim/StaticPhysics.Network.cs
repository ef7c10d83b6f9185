// Stand-in for Valheim's StaticPhysics, the part SpawnBudget reads: whether the object is falling to the ground.
using UnityEngine;

public partial class StaticPhysics : MonoBehaviour
{
    private bool m_falling;

    public bool IsFalling { get { return m_falling; } }
}
