// Stand-in for Valheim's ZDOConnection: a ZDO's live connection to another ZDO, by id.
public partial class ZDOConnection
{
    public readonly ZDOExtraData.ConnectionType m_type;
    public readonly ZDOID m_target;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}
