// Stand-in for Valheim's ParticleMist (a MonoBehaviour with a particle system): the mist of its biomes around the
// player, near (within the local range) and as a distant belt, kept away by demisters and thickened around misters.
// Every tenth of a second of its time it measures how high the mist reaches over the ground around it and which
// misters and demisters reach it (particles are not simulated here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ParticleMist : MonoBehaviour
{
    private static ParticleMist m_instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Mistlands;
    public float m_localRange = 10f;
    public float m_maxDistance = 50f;
    public float m_distantMaxRange = 100f;
    public float m_distantThickness = 4f;
    public float m_maxMistAltitude = 50f;

    private float m_accumulator;
    private float m_minMistHeight;
    private float m_maxMistHeight;
    private readonly List<Mister> m_nearMisters = new List<Mister>();
    private readonly List<Demister> m_nearDemisters = new List<Demister>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_accumulator += Time.deltaTime;
        while (m_accumulator >= 0.1f)
        {
            m_accumulator -= 0.1f;
            FindMaxMistAlltitude(m_localRange, out m_minMistHeight, out m_maxMistHeight);
            Vector3 at = transform.position;
            m_nearMisters.Clear();
            foreach (Mister mister in Mister.m_instances)
            {
                if (mister == null) continue;
                float reach = m_distantMaxRange + m_distantThickness + mister.m_radius;
                if ((mister.transform.position - at).sqrMagnitude < reach * reach) m_nearMisters.Add(mister);
            }
            m_nearDemisters.Clear();
            foreach (Demister demister in Demister.GetDemisters())
                if (demister != null && (demister.transform.position - at).sqrMagnitude < m_maxDistance * m_maxDistance)
                    m_nearDemisters.Add(demister);
        }
    }

    /// <summary>The lowest ground of twenty random points within the range, and their mean height plus the mist's
    /// altitude; a point where no ground is built yet counts at its own height.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindMaxMistAlltitude(float testRange, out float minMistHeight, out float maxMistHeight)
    {
        Vector3 around = transform.position;
        float sum = 0f;
        minMistHeight = float.MaxValue;
        for (int i = 0; i < 20; i++)
        {
            Vector2 sample = Random.insideUnitCircle;
            Vector3 point = around + new Vector3(sample.x, 0f, sample.y) * testRange;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out float ground)) ground = point.y;
            sum += ground;
            minMistHeight = Mathf.Min(minMistHeight, ground);
        }
        maxMistHeight = sum / 20f + m_maxMistAltitude;
    }
}
