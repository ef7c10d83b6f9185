// Stand-in for Valheim's SpawnSystem: every four seconds its owner goes through its spawn lists; each
// spawner's last spawn time is kept in the ZDO under a hash of the list's salt, the prefab's name and the
// spawner's index. A due spawner spawns one creature around the system, unless its creatures are already
// there, the place is in a player's base or monsters are kept out of it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public float m_spawnInterval = 30f;
        public int m_maxSpawned = 2;
        public float m_spawnDistance = 10f;
        /// <summary>It spawns only in one of these environments (any, when empty).</summary>
        public List<string> m_requiredEnvironments = new List<string>();
    }

    public List<List<SpawnData>> m_spawnLists = new List<List<SpawnData>>();

    private ZNetView m_nview;
    private readonly List<GameObject> m_spawned = new List<GameObject>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSpawning", 0f, 4f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawning()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_spawned.RemoveAll(go => go == null);
        for (int i = 0; i < m_spawnLists.Count; i++)
        {
            UpdateSpawnList(m_spawnLists[i], string.Format("spawnlist{0}_", i));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawnList(List<SpawnData> spawners, string salt)
    {
        ZDO zdo = m_nview.GetZDO();
        float now = Time.time;
        for (int i = 0; i < spawners.Count; i++)
        {
            SpawnData data = spawners[i];
            if (!data.m_enabled || data.m_prefab == null) continue;
            if (data.m_requiredEnvironments.Count > 0 && (EnvMan.instance == null || !EnvMan.instance.IsEnvironment(data.m_requiredEnvironments))) continue;
            int key = (salt + data.m_prefab.name + i).GetStableHashCode();
            if (now - zdo.GetFloat(key, float.NegativeInfinity) < data.m_spawnInterval) continue;
            zdo.Set(key, now);
            if (CountSpawned(data.m_prefab.name) >= data.m_maxSpawned) continue;
            Vector3 point = transform.position + Quaternion.Euler(0f, m_spawned.Count * 137.5f, 0f) * Vector3.forward * data.m_spawnDistance;
            if (EffectArea.IsPointInsideArea(point, EffectArea.Type.NoMonsters, 0f) != null || EffectArea.GetBaseValue(point, 20f) > 0) continue;
            Spawn(data, point);
        }
    }

    /// <summary>Debugging: while set, nothing spawns.</summary>
    public static bool m_nospawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(SpawnData critter, Vector3 spawnPoint)
    {
        if (m_nospawn) return;
        GameObject go = Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        go.name = critter.m_prefab.name;
        m_spawned.Add(go);
    }

    private int CountSpawned(string name)
    {
        int n = 0;
        foreach (GameObject go in m_spawned)
            if (go != null && go.name == name) n++;
        return n;
    }
}
