// Stand-in for Valheim's GlobalKeys: the world's global keys. The profile counts seconds per key by number;
// the keys DorlaVan asks for by name are named (TeleportAll is 35, the number DorlaVan's reach also uses).
public enum GlobalKeys
{
    TeleportAll = 35,
    NoPortals = 36,
    NoBossPortals = 37,
    activeBosses = 38,
}
