// Stand-in for Valheim's GameCamera (a MonoBehaviour): the members that DorlaVan calls, reads or patches. After
// the frame's updates it places its camera behind and above the local player, looking where the player looks.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_height = 1.8f;

    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly()
    {
        return instance != null && instance.m_freeFly;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (m_freeFly || player == null) return;
        Transform body = player.transform;
        Follow(body.position, Vector3.up * m_height - body.forward * m_distance, Time.deltaTime);
        transform.SetPositionAndRotation(m_playerPos + m_currentBaseOffset, body.rotation);
    }
}
