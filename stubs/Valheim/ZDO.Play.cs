// Stand-in for Valheim's ZDO, the Play area's part: the owner's revision, flags (kept as ints), values asked by
// name, and the ZDO's connection to another (a portal to its partner).
public partial class ZDO
{
    public ushort OwnerRevision { get { return m_ownerRevision; } }

    public bool GetBool(int hash, bool defaultValue = false) { return GetInt(hash, defaultValue ? 1 : 0) != 0; }

    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }

    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }

    public UnityEngine.Vector3 GetVec3(string name, UnityEngine.Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }

    /// <summary>The ZDO this one is connected to by a connection of that type, or none.</summary>
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOConnection connection = ZDOExtraData.GetConnection(m_uid);
        return connection != null && connection.m_type == type ? connection.m_target : ZDOID.None;
    }

    /// <summary>Connects this ZDO to another (none: the connection goes).</summary>
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (ZDOExtraData.SetConnection(m_uid, type, target)) IncreaseDataRevision();
    }
}
