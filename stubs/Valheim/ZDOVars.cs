// Stand-in for Valheim's ZDOVars: the hashes of the ZDO values that DorlaVan and the game read and write.
public static partial class ZDOVars
{
    public static readonly int s_snow = "snow".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
}
