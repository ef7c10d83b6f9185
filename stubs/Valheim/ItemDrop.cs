// Stand-in for Valheim's ItemDrop: an item lying in the world (its ItemData), which stacks with the same
// items lying around it when it lands, can be picked up by the client that owns it, and every second is put
// back on the ground if it fell through.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum AiTarget { Enemy, FriendHurt, Friends }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public AiTarget m_aiTargetType;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();

        public float GetWeight() { return m_shared.m_weight * m_stack; }

        /// <summary>A copy of the stack that shares the item's kind.</summary>
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private const int c_itemMask = 1 << 12;

    public ItemData m_itemData = new ItemData();
    public bool m_autoStack = true;
    public bool m_autoPickup = true;

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        s_instances.Add(this);
        InvokeRepeating("SlowUpdate", 1f, 1f);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    /// <summary>An item that is part of a built piece.</summary>
    public bool IsPiece() { return GetComponent<Piece>() != null; }

    /// <summary>Only the owner picks an item up, and with the delay not one dropped within the last half second.</summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return true;
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_nview.IsOwner();
    }

    /// <summary>Asks for the item's ZDO (the peers of the stand-in share this process, so it is taken at once).</summary>
    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>The owner puts an item that fell through the ground back onto it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 p = transform.position;
        if (ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y < ground - 1f) transform.position = new Vector3(p.x, ground + 0.5f, p.z);
    }

    private void Start()
    {
        if (m_autoStack && m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) AutoStackItems();
    }

    /// <summary>Takes into this stack the same items (same quality) lying within 4 m, up to the stack size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoStackItems()
    {
        int max = m_itemData.m_shared.m_maxStackSize;
        if (max <= 1 || m_itemData.m_stack >= max) return;
        Collider[] colliders = Physics.OverlapSphere(transform.position, 4f, c_itemMask);
        foreach (Collider collider in colliders)
        {
            ItemDrop other = collider.GetComponentInParent<ItemDrop>();
            if (other == null || other == this || other.m_itemData.m_stack <= 0
                || other.m_itemData.m_shared.m_name != m_itemData.m_shared.m_name
                || other.m_itemData.m_quality != m_itemData.m_quality) continue;
            int moved = Math.Min(max - m_itemData.m_stack, other.m_itemData.m_stack);
            m_itemData.m_stack += moved;
            other.m_itemData.m_stack -= moved;
            if (other.m_itemData.m_stack == 0) ZNetScene.instance.Destroy(other.gameObject);
            if (m_itemData.m_stack >= max) break;
        }
    }
}
