// Stand-in for Valheim's Player: the local player, which the game camera follows.
public partial class Player
{
    /// <summary>The player this game plays, or null.</summary>
    public static Player m_localPlayer;
}
