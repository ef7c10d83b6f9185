// Stand-in for Valheim's CookingStation: a grill with slots; each slot's item, cooked time and status are
// kept in the station's ZDO under "slot" + index and "slotstatus" + index, and the owner cooks them once a
// second until done.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    public int m_slots = 4;
    public float m_cookTime = 5f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateCooking", 1f, 1f);
    }

    /// <summary>Puts a raw item on the first free slot; false when all are taken.</summary>
    public bool AddItem(string itemName)
    {
        if (!m_nview.IsValid()) return false;
        int slot = GetFreeSlot();
        if (slot < 0) return false;
        SetSlot(slot, itemName, 0f, 0);
        return true;
    }

    private void UpdateCooking()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || IsEmpty()) return;
        for (int i = 0; i < m_slots; i++)
        {
            GetSlot(i, out string itemName, out float cookedTime, out int status);
            if (itemName == "" || status != 0) continue;
            cookedTime += 1f;
            if (cookedTime >= m_cookTime) SetSlot(i, itemName + "_cooked", cookedTime, 1);
            else SetSlot(i, itemName, cookedTime, 0);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSlot(int slot, out string itemName, out float cookedTime, out int status)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot);
        cookedTime = zdo.GetFloat("slot" + slot);
        status = zdo.GetInt("slotstatus" + slot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlot(int slot, string itemName, float cookedTime, int status)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slot" + slot, cookedTime);
        zdo.Set("slotstatus" + slot, status);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEmpty()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
            if (zdo.GetString("slot" + i) != "") return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetFreeSlot()
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots; i++)
            if (zdo.GetString("slot" + i) == "") return i;
        return -1;
    }
}
