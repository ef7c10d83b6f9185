// Stand-in for Valheim's FollowPlayer (a MonoBehaviour): keeps its object (a weather system) where the local player is,
// at its own height when locked, never above the highest height.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FollowPlayer : MonoBehaviour
{
    public bool m_lockYPos;
    public float m_maxYPos = 10000f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 pos = player.transform.position;
        if (m_lockYPos) pos.y = transform.position.y;
        if (pos.y > m_maxYPos) pos.y = m_maxYPos;
        transform.position = pos;
    }
}
