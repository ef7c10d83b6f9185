// Stand-in for Valheim's Achievements: the difficulty slot of the player's stats for the current world. The
// worlds here have no difficulty modifiers, so they count as the default (slot 0).
public static class Achievements
{
    public static int GetCurrentAchievementDifficultyIndex() { return 0; }
}
