// Stand-in for Valheim's GameCamera, the Env area's part: the player's position the camera follows and the offset it
// keeps from it, with the velocities of both (the camera follows without lag here).
using UnityEngine;

public partial class GameCamera
{
    private Vector3 m_playerPos;
    private Vector3 m_playerVel;
    private Vector3 m_currentBaseOffset;
    private Vector3 m_offsetBaseVel;

    private void Follow(Vector3 playerPos, Vector3 offset, float dt)
    {
        if (dt > 0f)
        {
            m_playerVel = (playerPos - m_playerPos) / dt;
            m_offsetBaseVel = (offset - m_currentBaseOffset) / dt;
        }
        m_playerPos = playerPos;
        m_currentBaseOffset = offset;
    }
}
