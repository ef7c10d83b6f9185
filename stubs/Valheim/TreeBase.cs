// Stand-in for Valheim's TreeBase: a standing tree and the health it starts with.
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 30f;

    private ZNetView m_nview;

    /// <summary>
    /// Unlike Valheim's TreeBase, this stub registers no damage handling, so the tree never falls.
    /// </summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
