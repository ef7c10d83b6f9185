// Stand-in for Valheim's ZPackage, the Play area's part: zone coordinates, and where reading stands.
public partial class ZPackage
{
    public void Write(Vector2s v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public Vector2s ReadVector2s() { return new Vector2s(m_reader.ReadInt16(), m_reader.ReadInt16()); }

    /// <summary>The byte at which the next read starts.</summary>
    public int GetPos()
    {
        m_writer.Flush();
        return (int)m_stream.Position;
    }
}
