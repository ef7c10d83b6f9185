// Stand-in for Valheim's ZDOExtraData, the Play area's part: a ZDO's live connection, set and read.
public static partial class ZDOExtraData
{
    public static ZDOConnection GetConnection(ZDOID id)
    {
        return s_connections.TryGetValue(id, out ZDOConnection connection) ? connection : null;
    }

    /// <summary>Sets or (to none) removes the connection; true when it changed.</summary>
    public static bool SetConnection(ZDOID id, ConnectionType type, ZDOID target)
    {
        ZDOConnection old = GetConnection(id);
        if (target.IsNone())
        {
            s_connectionsHashData.Remove(id);
            return s_connections.Remove(id);
        }
        if (old != null && old.m_type == type && old.m_target == target) return false;
        s_connections[id] = new ZDOConnection(type, target);
        return true;
    }
}
