// Stand-in for Valheim's InventoryGrid: a text per slot of the local player's inventory, its stack
// ("stack/max"), its quality, and the amount of a dragged item (kept here; nothing is drawn).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public string m_amount = "";
        public string m_quality = "";
    }

    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_inventory = player.GetInventory();
        UpdateGui(player, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        while (m_elements.Count < items.Count) m_elements.Add(new Element());
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData item = items[i];
            Element element = m_elements[i];
            if (item == dragItem)
                element.m_amount = item.m_stack.ToString();
            else if (item.m_shared.m_maxStackSize > 1)
                element.m_amount = string.Format("{0}/{1}", item.m_stack, item.m_shared.m_maxStackSize);
            else
                element.m_amount = "";
            element.m_quality = item.m_shared.m_maxQuality > 1 ? item.m_quality.ToString() : "";
        }
    }
}
