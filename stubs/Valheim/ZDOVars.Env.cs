// Stand-in for Valheim's ZDOVars, the Env area's part: the hashes of the ZDO values that DorlaVan's proxies and far
// areas read (s_location: the location a location proxy stands for).
public static partial class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}
