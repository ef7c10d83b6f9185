// Stand-in for Valheim's RandEventSystem (a MonoBehaviour): the random event running somewhere in the world and the one
// forced where the player is; the active event is the forced one, else the random one while the player is within its
// range (and not in an interior, high above the world). A random event ends after its duration.
using UnityEngine;

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_randomEvent;
    private RandomEvent m_forcedEvent;
    private RandomEvent m_activeEvent;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetActiveEvent() { return m_activeEvent; }

    /// <summary>The active event when a boss brought it, else null.</summary>
    public RandomEvent GetBossEvent() { return m_activeEvent != null && m_activeEvent.m_bossEvent ? m_activeEvent : null; }

    private void Update()
    {
        if (m_randomEvent != null)
        {
            m_randomEvent.m_time += Time.deltaTime;
            if (m_randomEvent.m_time > m_randomEvent.m_duration) m_randomEvent = null;
        }
        Player player = Player.m_localPlayer;
        RandomEvent near = null;
        if (m_randomEvent != null && player != null)
        {
            Vector3 at = player.transform.position;
            if (at.y <= 3000f && Utils.DistanceXZ(at, m_randomEvent.m_pos) < m_randomEvent.m_eventRange) near = m_randomEvent;
        }
        m_activeEvent = m_forcedEvent ?? near;
    }
}
