// Stand-in for Valheim's MineRock5: a rock of many parts (the colliders under it). The health of every part
// is kept in the rock's ZDO as one base64 string (an int32 count, then that many floats); a part with none left
// is hidden.
using System;
using System.IO;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;

    private ZNetView m_nview;
    private Collider[] m_areas = new Collider[0];

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_areas = GetComponentsInChildren<Collider>();
    }

    private void Start()
    {
        UpdateAreas();
    }

    private float[] LoadHealth()
    {
        var health = new float[m_areas.Length];
        for (int i = 0; i < health.Length; i++) health[i] = m_health;
        string data = m_nview.GetZDO().GetString(ZDOVars.s_health, "");
        if (data.Length == 0) return health;
        using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(data))))
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count && i < health.Length; i++) health[i] = reader.ReadSingle();
        }
        return health;
    }

    private void UpdateAreas()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float[] health = LoadHealth();
        for (int i = 0; i < m_areas.Length; i++)
            if (m_areas[i] != null && m_areas[i].gameObject != gameObject) m_areas[i].gameObject.SetActive(health[i] > 0f);
    }
}
