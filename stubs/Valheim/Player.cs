// Stand-in for Valheim's Player (the Humanoid a person plays): the local player, where he is, and the state
// his profile saves. Other areas add their members in Player.<Area>.cs.
using UnityEngine;

public partial class Player : Humanoid
{
    private const int SaveVersion = 1;

    public static Player m_localPlayer;

    private bool m_teleporting;

    public bool IsTeleporting() { return m_teleporting; }

    /// <summary>The player's own state, as his profile keeps it.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(transform.position);
        pkg.Write(transform.rotation);
    }
}
