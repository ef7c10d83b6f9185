// Stand-in for Valheim's MonsterAI (the BaseAI of creatures that fight): while a player is near it looks for
// enemies (asleep, it first has to hear or see a player); it goes for the nearest enemy it sees (a lit one
// from farther) and is alerted while it has one, picks its weapon once a second, and when it has no enemy it
// looks for an item it eats, makes its idle sounds and wanders.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1.5f;
    public float m_consumeSearchRange = 6f;
    public float m_consumeSearchInterval = 2f;

    private const int c_itemMask = 1 << 12;

    private Character m_targetCreature;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_updateWeaponTimer;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        UpdateTarget(dt);
        if (m_targetCreature != null)
        {
            if (m_character is Humanoid humanoid) SelectBestAttack(humanoid, dt);
            MoveTowards(m_targetCreature.transform.position, 2f);
            return true;
        }
        if (UpdateConsumeItem(dt)) return true;
        DoIdleSound(dt);
        RandomMovement(dt);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        m_targetCreature = null;
        if (!Player.IsPlayerInRange(transform.position, Mathf.Max(m_viewRange, m_hearRange)))
        {
            m_alerted = false;
            return;
        }
        if (m_sleeping)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (CanHearTarget(transform, m_hearRange, p)
                    || CanSeeTarget(transform, m_character.m_eye.position, m_viewRange, m_viewAngle, false, true, p))
                    m_sleeping = false;
            if (m_sleeping) return;
        }
        m_targetCreature = FindEnemy();
        m_alerted = m_targetCreature != null;
    }

    // the nearest enemy within view range; one in the dark only within half of it
    private Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d > m_viewRange || d >= bestDistance) continue;
            float light = StealthSystem.instance != null ? StealthSystem.instance.GetLightLevel(c.transform.position) : 1f;
            if (light <= 0f && d > m_viewRange * 0.5f) continue;
            best = c;
            bestDistance = d;
        }
        return best;
    }

    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer >= m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (Vector3.Distance(m_consumeTarget.transform.position, transform.position) <= m_consumeRange)
        {
            m_character.SetHealth(m_character.GetMaxHealth());
            GetComponent<Tameable>()?.OnConsumedItem();
            ZNetScene.instance.Destroy(m_consumeTarget.gameObject);
            m_consumeTarget = null;
            return true;
        }
        MoveTowards(m_consumeTarget.transform.position, 0f);
        return true;
    }

    /// <summary>The nearest item on the ground within range that this creature eats, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        Collider[] colliders = Physics.OverlapSphere(transform.position, maxRange, c_itemMask);
        ItemDrop best = null;
        float bestDistance = float.MaxValue;
        foreach (Collider collider in colliders)
        {
            ItemDrop item = collider.GetComponentInParent<ItemDrop>();
            if (item == null || !Eats(item)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d < bestDistance)
            {
                best = item;
                bestDistance = d;
            }
        }
        return best;
    }

    private bool Eats(ItemDrop item)
    {
        foreach (ItemDrop food in m_consumeItems)
            if (food.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SelectBestAttack(Humanoid humanoid, float dt)
    {
        m_updateWeaponTimer -= dt;
        if (m_updateWeaponTimer > 0f) return;
        m_updateWeaponTimer = 1f;
        HaveFriendsInRange(m_viewRange, out Character hurtFriend, out Character friend);
        humanoid.EquipBestWeapon(m_targetCreature, hurtFriend, friend);
    }
}
