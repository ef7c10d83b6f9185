// Stand-in for Valheim's Inventory: a grid of a given size holding items, each at its slot; items of one name
// stack up to their stack size; moving between inventories takes what fits and leaves the rest.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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

    /// <summary>Adds the whole stack: onto stacks of its kind with room, the rest into the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack == 0) return true;
            if (!Stacks(other, item)) continue;
            int moved = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack == 0) return true;
        item.m_gridPos = FindEmptySlot();
        m_inventory.Add(item);
        return true;
    }

    /// <summary>True when the whole stack fits: onto stacks of its kind, else into a free slot.</summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        if (FindEmptySlot().x >= 0) return true;
        int room = 0;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (Stacks(other, item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room >= item.m_stack;
    }

    /// <summary>Whether everything in it may go through a portal.</summary>
    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    /// <summary>Moves an amount of an item of another inventory to a slot here: into the empty slot, or onto
    /// the stack of its kind there; false when the slot holds something else or is off the grid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0 || !fromInventory.m_inventory.Contains(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData moved = amount == item.m_stack ? item : item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            if (moved == item) fromInventory.RemoveItem(item);
            else item.m_stack -= amount;
            m_inventory.Add(moved);
            return true;
        }
        if (!Stacks(there, item)) return false;
        amount = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
        there.m_stack += amount;
        item.m_stack -= amount;
        if (item.m_stack == 0) fromInventory.RemoveItem(item);
        return amount > 0;
    }

    /// <summary>Moves a whole item of another inventory here, if it all fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory.m_inventory.Contains(item) && AddItem(item)) fromInventory.RemoveItem(item);
    }

    /// <summary>Moves everything of another inventory that fits here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray()) MoveItemToThis(fromInventory, item);
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}
