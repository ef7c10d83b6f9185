// Stand-in for Valheim's Inventory: a grid of a given size holding items.
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }
}
