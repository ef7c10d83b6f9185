// Stand-in for Valheim's ItemDrop: an item lying in the world (its ItemData), which stacks with the same
// items lying around it when it lands.
using System;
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
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
    }

    private const int c_itemMask = 1 << 12;

    public ItemData m_itemData = new ItemData();
    public bool m_autoStack = true;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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
