// Stand-in for Valheim's ZPackage: a growable little-endian byte package (the network's and the save files'
// unit), written and read in order.
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(byte v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v); }

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
        m_writer.Write(v.w);
    }

    public void Write(ZDOID v)
    {
        m_writer.Write(v.UserID);
        m_writer.Write(v.ID);
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public void WriteCompressed(ZPackage pkg) { Write(Utils.Compress(pkg.GetArray())); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }

    public Quaternion ReadQuaternion()
    {
        return new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    }

    public ZDOID ReadZDOID() { return new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    /// <summary>SHA-512 of the package's bytes.</summary>
    public byte[] GenerateHash()
    {
        using (SHA512 sha = SHA512.Create()) return sha.ComputeHash(GetArray());
    }
}
