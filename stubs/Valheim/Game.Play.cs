// Stand-in for Valheim's Game, the Play area's part: the world's level (set by the world's modifiers; 0 is the
// normal world) and how much more health rocks and pieces get per level.
public partial class Game
{
    public static int m_worldLevel;

    public float m_worldLevelMineHPMultiplier = 2f;
    public float m_worldLevelPieceHPMultiplier = 1f;
}
