// Stand-in for Valheim's CreatureSpawner: a spot that keeps one creature. Every two seconds its owner looks
// whether its creature still lives; once it is gone and the respawn time has passed, a new one is spawned when
// a player is near enough (and, when the spawner wants noise, makes enough of it). The stand-in remembers the
// creature for the session only. SpawnBudget destroys objects that carry one at once.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CreatureSpawner : MonoBehaviour
{
    private static readonly int s_aliveTime = "alive_time".GetStableHashCode();

    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinutes = 20f;
    public float m_triggerDistance = 60f;
    public float m_triggerNoise;

    private ZNetView m_nview;
    private ZNetView m_spawned;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawner", Random.Range(2f, 4f), 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_creaturePrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        float now = (float)ZNet.instance.GetTimeSeconds();
        if (m_spawned != null)
        {
            zdo.Set(s_aliveTime, now);
            return;
        }
        float alive = zdo.GetFloat(s_aliveTime, float.NegativeInfinity);
        if (now - alive < m_respawnTimeMinutes * 60f) return;
        bool near = m_triggerNoise > 0f
            ? Player.IsPlayerInRange(transform.position, m_triggerDistance, m_triggerNoise)
            : Player.IsPlayerInRange(transform.position, m_triggerDistance);
        if (near) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZNetView Spawn()
    {
        GameObject go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        m_spawned = go.GetComponent<ZNetView>();
        m_nview.GetZDO().Set(s_aliveTime, (float)ZNet.instance.GetTimeSeconds());
        return m_spawned;
    }
}
