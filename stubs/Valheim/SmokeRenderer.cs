// Stand-in for Valheim's SmokeRenderer (a MonoBehaviour): the smoke puffs are drawn chunk by chunk, each chunk of the
// world by one particle system of its own; after the frame's updates the puffs are sorted into their chunks again,
// a system is made for a chunk that got puffs and removed from one that has none left.
using System.Collections.Generic;
using UnityEngine;

public partial class SmokeRenderer : MonoBehaviour
{
    public static SmokeRenderer Instance { get; private set; }

    public float m_chunkSize = 32f;

    private readonly Dictionary<Vector3Int, List<Smoke>> m_chunkedSmoke = new Dictionary<Vector3Int, List<Smoke>>();
    private readonly Dictionary<Vector3Int, ParticleSystem> m_chunkedParticleSystems = new Dictionary<Vector3Int, ParticleSystem>();
    private readonly List<Vector3Int> m_empty = new List<Vector3Int>();

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    private void LateUpdate()
    {
        foreach (List<Smoke> puffs in m_chunkedSmoke.Values) puffs.Clear();
        foreach (IMonoUpdater updater in Smoke.Instances)
        {
            if (!(updater is Smoke smoke) || smoke == null) continue;
            Vector3Int chunk = Vector3Int.FloorToInt(smoke.transform.position / m_chunkSize);
            if (!m_chunkedSmoke.TryGetValue(chunk, out List<Smoke> puffs)) m_chunkedSmoke[chunk] = puffs = new List<Smoke>();
            puffs.Add(smoke);
            if (m_chunkedParticleSystems.ContainsKey(chunk)) continue;
            var system = new GameObject("smoke chunk " + chunk);
            system.transform.SetParent(transform);
            system.transform.position = (Vector3)chunk * m_chunkSize;
            m_chunkedParticleSystems[chunk] = system.AddComponent<ParticleSystem>();
        }
        m_empty.Clear();
        foreach (KeyValuePair<Vector3Int, List<Smoke>> chunk in m_chunkedSmoke)
            if (chunk.Value.Count == 0) m_empty.Add(chunk.Key);
        foreach (Vector3Int chunk in m_empty)
        {
            m_chunkedSmoke.Remove(chunk);
            if (m_chunkedParticleSystems.TryGetValue(chunk, out ParticleSystem system) && system != null) Object.Destroy(system.gameObject);
            m_chunkedParticleSystems.Remove(chunk);
        }
    }
}
