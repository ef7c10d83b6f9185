// Stand-in for Valheim's RandomMaterialValues (a MonoBehaviour): shader vectors of its object's materials drawn between
// a minimum and a maximum from a seed that the owner of the object's ZDO draws and keeps there ("RandMatSeed"), so that
// every client shows the same (nothing is drawn here: the values are kept).
using System.Collections.Generic;
using UnityEngine;

public partial class RandomMaterialValues : MonoBehaviour
{
    public class VectorVariationProperty
    {
        public string[] m_propertyNames = new string[0];
        public Vector4 m_minimum;
        public Vector4 m_maximum = Vector4.one;

        /// <summary>The value for a seed: the same seed gives the same value.</summary>
        public Vector4 GetValue(int seed)
        {
            var random = new System.Random(seed);
            return new Vector4(Mathf.Lerp(m_minimum.x, m_maximum.x, (float)random.NextDouble()),
                Mathf.Lerp(m_minimum.y, m_maximum.y, (float)random.NextDouble()),
                Mathf.Lerp(m_minimum.z, m_maximum.z, (float)random.NextDouble()),
                Mathf.Lerp(m_minimum.w, m_maximum.w, (float)random.NextDouble()));
        }
    }

    private static readonly int s_seedKey = "RandMatSeed".GetStableHashCode();

    public List<VectorVariationProperty> m_vectorProperties = new List<VectorVariationProperty>();

    private ZNetView m_nview;
    private Piece m_piece;
    private Vector4[] m_values;

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        if (m_nview != null) CheckMaterial();
    }

    private void Update()
    {
        if (m_values == null && m_nview != null) CheckMaterial();
    }

    /// <summary>Takes the seed the ZDO holds (the owner draws and stores one where there is none) and works out the
    /// values from it, property i from seed + i.</summary>
    private void CheckMaterial()
    {
        if (!m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        int seed = zdo.GetInt(s_seedKey, -1);
        if (seed < 0)
        {
            if (!m_nview.IsOwner()) return;
            seed = (int)Random.Range(0f, 1e9f);
            zdo.Set(s_seedKey, seed);
        }
        m_values = new Vector4[m_vectorProperties.Count];
        for (int i = 0; i < m_values.Length; i++) m_values[i] = m_vectorProperties[i].GetValue(seed + i);
    }
}
