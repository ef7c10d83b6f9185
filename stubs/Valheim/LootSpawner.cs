// Stand-in for Valheim's LootSpawner: puts its items out (one of each) when a player comes near and none of
// them is left there; again only once its respawn time has passed since the last time (kept in its ZDO).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LootSpawner : MonoBehaviour
{
    private static readonly int s_spawnTime = "spawn_time".GetStableHashCode();

    public List<GameObject> m_items = new List<GameObject>();
    public float m_respawnTimeMinutes = 10f;
    public float m_triggerDistance = 20f;

    private ZNetView m_nview;
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawner", 10f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawner()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_spawned.RemoveAll(go => go == null);
        if (m_spawned.Count > 0 || !Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        ZDO zdo = m_nview.GetZDO();
        float now = (float)ZNet.instance.GetTimeSeconds();
        if (now - zdo.GetFloat(s_spawnTime, float.NegativeInfinity) < m_respawnTimeMinutes * 60f) return;
        zdo.Set(s_spawnTime, now);
        foreach (GameObject item in m_items)
            m_spawned.Add(Instantiate(item, transform.position + Vector3.up * 0.5f, Quaternion.identity));
    }
}
