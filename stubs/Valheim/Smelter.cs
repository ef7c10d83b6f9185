// Stand-in for Valheim's Smelter: ore and fuel queued in its ZDO; once a second its owner turns one ore and
// m_fuelPerProduct fuel into a product for every m_secPerProduct seconds that passed.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    public float m_secPerProduct = 5f;
    public int m_fuelPerProduct = 1;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateSmelter", 1f, 1f);
    }

    public void AddOre(int count) { Add("queued", count, m_maxOre); }
    public void AddFuel(int count) { Add("fuel", count, m_maxFuel); }

    private void Add(string key, int count, int max)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(key, Mathf.Min(max, m_nview.GetZDO().GetInt(key) + count));
    }

    private void UpdateSmelter()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float now = Time.time;
        float progress = zdo.GetFloat("progress") + now - zdo.GetFloat("lastTime", now);
        zdo.Set("lastTime", now);
        int ore = zdo.GetInt("queued");
        int fuel = zdo.GetInt("fuel");
        int produced = zdo.GetInt("produced");
        for (; progress >= m_secPerProduct && ore > 0 && fuel >= m_fuelPerProduct; progress -= m_secPerProduct)
        {
            ore--;
            fuel -= m_fuelPerProduct;
            produced++;
        }
        if (ore == 0 || fuel < m_fuelPerProduct) progress = 0f;
        zdo.Set("progress", progress);
        zdo.Set("queued", ore);
        zdo.Set("fuel", fuel);
        zdo.Set("produced", produced);
    }
}
