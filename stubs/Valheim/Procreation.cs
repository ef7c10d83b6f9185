// Stand-in for Valheim's Procreation: tamed creatures breed. Every ten seconds the owner of a tamed, calm one
// with a tamed partner of its kind near, and fewer of its kind around than the most allowed, makes it pregnant;
// once the pregnancy has run its time the offspring is born beside it (the start lives in its ZDO).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Procreation : MonoBehaviour
{
    private static readonly int s_pregnant = "pregnant".GetStableHashCode();

    public float m_updateInterval = 10f;
    public float m_partnerCheckRange = 3f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_pregnancyDuration = 60f;
    public GameObject m_offspring;

    private ZNetView m_nview;
    private Character m_character;
    private BaseAI m_ai;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_ai = GetComponent<BaseAI>();
        InvokeRepeating("Procreate", Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()
            || m_offspring == null || m_ai != null && m_ai.IsAlerted()) return;
        ZDO zdo = m_nview.GetZDO();
        float now = (float)ZNet.instance.GetTimeSeconds();
        float since = zdo.GetFloat(s_pregnant, -1f);
        if (since >= 0f)
        {
            if (now - since < m_pregnancyDuration) return;
            zdo.Set(s_pregnant, -1f);
            Instantiate(m_offspring, transform.position - transform.forward * 0.5f, transform.rotation);
            return;
        }
        int kin = 0;
        bool partner = false;
        string kind = Utils.GetPrefabName(gameObject.name);
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || Utils.GetPrefabName(c.gameObject.name) != kind) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d <= m_totalCheckRange) kin++;
            if (d <= m_partnerCheckRange && c.IsTamed()) partner = true;
        }
        if (partner && kin + 1 < m_maxCreatures) zdo.Set(s_pregnant, now);
    }
}
