// Stand-in for Valheim's GlobalKeys: the world's global keys. Only their numbers are used here (the profile
// counts seconds per key), so none is named.
public enum GlobalKeys
{
}
