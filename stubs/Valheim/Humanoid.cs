// Stand-in for Valheim's Humanoid (a Character that carries items): its inventory, picking items up, the weapon
// it picks and its attacks (a bow draws while the attack is held and shoots when it is let go, other weapons
// attack at once; an attack lasts its weapon's attack duration).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    private ItemDrop.ItemData m_rightItem;
    private bool m_attackHold;
    private float m_attackEnd;

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    /// <summary>Takes the item lying there into the inventory if it all fits; the object leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData)) return false;
        if (autoequip && m_rightItem == null) m_rightItem = drop.m_itemData;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    /// <summary>The attack button, pressed or let go.</summary>
    public void SetAttackHold(bool hold)
    {
        bool bow = IsBow(m_rightItem);
        if (hold && !m_attackHold && !bow || !hold && m_attackHold && bow) StartAttack();
        m_attackHold = hold;
    }

    public bool IsDrawingBow() { return m_attackHold && IsBow(m_rightItem); }

    public bool InAttack() { return Time.time < m_attackEnd; }

    private static bool IsBow(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
    }

    private void StartAttack()
    {
        if (m_rightItem == null || InAttack()) return;
        Attack attack = m_rightItem.m_shared.m_attack;
        if (attack.Start(this)) m_attackEnd = Time.time + attack.m_attackDuration;
    }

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
