// Stand-in for Valheim's MaterialVariation (a MonoBehaviour): one material slot of its renderer takes one of several
// materials, drawn by weight by the owner of the object's ZDO and kept there ("MatVar" and the slot), so that every
// client shows the same (nothing is drawn here: the chosen one is kept).
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialVariation : MonoBehaviour
{
    public class MaterialEntry
    {
        public Material m_material;
        public float m_weight = 1f;
    }

    public int m_materialIndex;
    public List<MaterialEntry> m_materials = new List<MaterialEntry>();

    private ZNetView m_nview;
    private int m_variation = -1;

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        CheckMaterial();
    }

    private void Update()
    {
        if (m_variation < 0) CheckMaterial();
    }

    /// <summary>Takes the variation the ZDO holds; the owner draws and stores one where there is none yet.</summary>
    private void CheckMaterial()
    {
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || m_materials.Count == 0) return;
        ZDO zdo = m_nview.GetZDO();
        string key = "MatVar" + m_materialIndex;
        int variation = zdo.GetInt(key, -1);
        if (variation < 0 && m_nview.IsOwner())
        {
            variation = Draw();
            zdo.Set(key, variation);
        }
        m_variation = Mathf.Min(variation, m_materials.Count - 1);
    }

    private int Draw()
    {
        float total = 0f;
        foreach (MaterialEntry entry in m_materials) total += entry.m_weight;
        float draw = Random.Range(0f, total), sum = 0f;
        for (int i = 0; i < m_materials.Count; i++)
        {
            sum += m_materials[i].m_weight;
            if (draw <= sum) return i;
        }
        return m_materials.Count - 1;
    }
}
