// Stand-in for Valheim's ZNet, the Terrain area's part: whether this is a dedicated server (the host runs the
// game with a player).
public partial class ZNet
{
    public bool IsDedicated() { return false; }
}
