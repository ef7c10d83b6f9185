// Stand-in for Valheim's GameCamera, the Play area's part: the followed player position and base offset with
// their smoothing velocities. The stand-in camera follows the player without smoothing, so they keep what is
// set on them (DorlaVan turns them through a portal with the player).
using UnityEngine;

public partial class GameCamera
{
    private Vector3 m_playerPos;
    private Vector3 m_playerVel;
    private Vector3 m_currentBaseOffset;
    private Vector3 m_offsetBaseVel;
}
