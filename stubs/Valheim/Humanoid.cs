// Stand-in for Valheim's Humanoid (a Character that carries items): its inventory and the weapon it picks.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    private ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>
    /// Takes the first item whose AI target is at hand: one for friends when a friend is near, one for a hurt
    /// friend when one is hurt, else one against the enemy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character targetCreature, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            ItemDrop.ItemData.AiTarget target = item.m_shared.m_aiTargetType;
            if (target == ItemDrop.ItemData.AiTarget.FriendHurt && hurtFriend != null
                || target == ItemDrop.ItemData.AiTarget.Friends && friend != null)
            {
                best = item;
                break;
            }
            if (target == ItemDrop.ItemData.AiTarget.Enemy && targetCreature != null && best == null) best = item;
        }
        m_rightItem = best;
    }
}
