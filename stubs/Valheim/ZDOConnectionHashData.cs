// Stand-in for Valheim's ZDOConnectionHashData: a ZDO's connection as the save keeps it, its type and the
// hash of the ZDO it points at.
public partial class ZDOConnectionHashData
{
    public readonly ZDOExtraData.ConnectionType m_type;
    public readonly int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}
