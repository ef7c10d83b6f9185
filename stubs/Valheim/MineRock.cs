// Stand-in for Valheim's MineRock: a rock made of parts (its hit areas, by default the colliders under its area
// root); each part's health is kept in the rock's ZDO under "Health" + index, and a part with none left is
// hidden, as is the whole-rock base model once any part is gone.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MineRock : MonoBehaviour
{
    public float m_health = 50f;
    public GameObject[] m_hitAreas = new GameObject[0];
    public GameObject m_areaRoot;
    public GameObject m_baseModel;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_hitAreas.Length == 0 && m_areaRoot != null)
        {
            Collider[] areas = m_areaRoot.GetComponentsInChildren<Collider>();
            m_hitAreas = new GameObject[areas.Length];
            for (int i = 0; i < areas.Length; i++) m_hitAreas[i] = areas[i].gameObject;
        }
    }

    private void Start()
    {
        UpdateVisability();
    }

    /// <summary>A hit on one part.</summary>
    public void Damage(int hitArea, float damage)
    {
        if (!m_nview.IsValid() || hitArea < 0 || hitArea >= m_hitAreas.Length) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("Health" + hitArea, m_health);
        zdo.Set("Health" + hitArea, Mathf.Max(0f, health - damage));
        UpdateVisability();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisability()
    {
        if (!m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        bool whole = true;
        for (int i = 0; i < m_hitAreas.Length; i++)
        {
            bool standing = zdo.GetFloat("Health" + i, m_health) > 0f;
            whole &= standing;
            if (m_hitAreas[i] != null && m_hitAreas[i].activeSelf != standing) m_hitAreas[i].SetActive(standing);
        }
        if (m_baseModel != null && m_baseModel.activeSelf != whole) m_baseModel.SetActive(whole);
    }
}
