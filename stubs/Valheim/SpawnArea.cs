// Stand-in for Valheim's SpawnArea: a spawner that keeps creatures around it (a greydwarf nest). Every two
// seconds its owner, while it lies in the active area and a player is within its trigger distance, counts its
// spawn time; when due it spawns one of its creatures within its spawn radius, unless as many as it keeps are
// already near, or as many as it allows in all within its far radius. SpawnBudget destroys objects that carry
// one at once.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnArea : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 256f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 30f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;

    private ZNetView m_nview;
    private float m_spawnTimer;
    private int m_spawned;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawn", 2f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSpawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_prefabs.Count == 0) return;
        if (ZNetScene.instance.OutsideActiveArea(transform.position)) return;
        if (!Player.IsPlayerInRange(transform.position, m_triggerDistance)) return;
        m_spawnTimer += 2f;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        SpawnOne();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnOne()
    {
        int near = 0, total = 0;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!m_prefabs.Exists(p => p.name == Utils.GetPrefabName(c.gameObject.name))) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= m_nearRadius) near++;
            if (d <= m_farRadius) total++;
        }
        if (near >= m_maxNear || total >= m_maxTotal) return false;
        GameObject prefab = m_prefabs[m_spawned++ % m_prefabs.Count];
        Vector3 at = transform.position + Quaternion.Euler(0f, m_spawned * 137.5f, 0f) * Vector3.forward * m_spawnRadius;
        Instantiate(prefab, at, Quaternion.Euler(0f, m_spawned * 137.5f, 0f)).name = prefab.name;
        return true;
    }
}
