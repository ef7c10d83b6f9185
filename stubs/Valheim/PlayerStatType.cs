// Stand-in for Valheim's PlayerStatType: the kinds of player statistic. Only their number is used here
// (PlayerProfile.PlayerStats.StatCount), so none is named.
public enum PlayerStatType
{
}
