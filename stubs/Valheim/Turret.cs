// Stand-in for Valheim's Turret: a ballista loaded with one of its allowed ammo types (kept in its ZDO);
// each physics step it shows the bolt of the loaded type while it has ammo.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Turret : MonoBehaviour
{
    [Serializable]
    public class AmmoType
    {
        public ItemDrop m_ammo;
        public GameObject m_visual;
    }

    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    public int m_maxAmmo = 40;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Valheim's Turret also aims and shoots here; this stub only shows the loaded bolt.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_nview.IsValid()) UpdateVisualBolt();
    }

    /// <summary>Loads ammo of one type (the ammo of another type is taken out).</summary>
    public void AddAmmo(string ammoName, int count)
    {
        ZDO zdo = m_nview.GetZDO();
        int have = zdo.GetString("ammoType") == ammoName ? zdo.GetInt("ammo") : 0;
        zdo.Set("ammoType", ammoName);
        zdo.Set("ammo", Math.Min(m_maxAmmo, have + count));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisualBolt()
    {
        ZDO zdo = m_nview.GetZDO();
        string loaded = zdo.GetString("ammoType");
        bool hasAmmo = zdo.GetInt("ammo") > 0;
        foreach (AmmoType ammoType in m_allowedAmmo)
        {
            bool show = hasAmmo && ammoType.m_ammo.name == loaded;
            if (ammoType.m_visual != null && ammoType.m_visual.activeSelf != show) ammoType.m_visual.SetActive(show);
        }
    }
}
