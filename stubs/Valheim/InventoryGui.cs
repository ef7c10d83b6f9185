// Stand-in for Valheim's InventoryGui: the inventory screen and the container open in it. Each frame the
// container is closed again once the local player is farther from it than he may use it from.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public float m_autoCloseDistance = 4f;

    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateContainer(player);
    }

    public bool IsContainerOpen() { return m_currentContainer != null; }

    /// <summary>Opens the screen on a container.</summary>
    public void Show(Container container)
    {
        CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
    }

    public void CloseContainer()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (!m_currentContainer || Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
            CloseContainer();
    }
}
