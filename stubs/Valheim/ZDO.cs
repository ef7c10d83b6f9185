// Stand-in for Valheim's ZDO: one networked object's record (id, prefab, position and sector, rotation,
// owner, revisions, flags), its values kept in ZDOExtraData. ZDOs are pooled by ZDOMan: a destroyed one is
// Reset and reused. The preloader marks the sector and revision methods NoInlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType : byte
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid;
    public float m_tempSortValue;
    private int m_prefab;
    private Vector3 m_position;
    private Vector3 m_rotation;
    private long m_owner;
    private uint m_dataRevision;
    private ushort m_ownerRevision;
    private ZoneSystem.SectorIndex m_sector;

    public ObjectType Type { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    /// <summary>An instance of the object stands in the scene.</summary>
    public bool Created { get; set; }
    public byte TempRemoveEarmark { get; set; }

    public ZDO()
    {
        Reset();
    }

    public void Reset()
    {
        m_uid = ZDOID.None;
        m_tempSortValue = 0f;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Vector3.zero;
        m_owner = 0L;
        m_dataRevision = 0u;
        m_ownerRevision = 0;
        m_sector = default(ZoneSystem.SectorIndex);
        Type = ObjectType.Default;
        Persistent = false;
        Distant = false;
        Created = false;
        TempRemoveEarmark = 0;
    }

    internal void Init(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetSectorIndex(position);
        m_prefab = prefab;
    }

    public bool IsValid() { return !m_uid.IsNone(); }
    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return Quaternion.Euler(m_rotation); }
    public ZoneSystem.SectorIndex GetSectorIndex() { return m_sector; }
    public Vector2s GetSector() { return ZoneSystem.IndexToSector(m_sector.Sector); }
    public uint DataRevision { get { return m_dataRevision; } }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner != 0L && m_owner == ZDOMan.GetSessionID(); }

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        IncreaseOwnerRevision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
    }

    public void SetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos)) return;
        InternalSetPosition(pos);
        IncreaseDataRevision();
    }

    internal void InternalSetPosition(Vector3 pos)
    {
        m_position = pos;
        SetSector(ZoneSystem.GetSectorIndex(pos));
    }

    public void SetRotation(Quaternion rot)
    {
        Vector3 euler = rot.eulerAngles;
        if (m_rotation.Equals(euler)) return;
        m_rotation = euler;
        IncreaseDataRevision();
    }

    /// <summary>Moves the ZDO to another sector's list.</summary>
    public void SetSector(ZoneSystem.SectorIndex sector)
    {
        if (m_sector == sector) return;
        ZDOMan man = ZDOMan.instance;
        man.RemoveFromSector(this, m_sector);
        m_sector = sector;
        man.AddToSector(this, m_sector);
        man.ZDOSectorInvalidated(this);
    }

    /// <summary>The data changed: a new revision, and the ZDO's save chunk is dirty.</summary>
    public void IncreaseDataRevision()
    {
        m_dataRevision++;
        ZDOMan.instance?.MarkDirty(m_sector);
    }

    /// <summary>A peer's revision of the data it sent.</summary>
    internal void SetDataRevision(uint revision)
    {
        m_dataRevision = revision;
        ZDOMan.instance?.MarkDirty(m_sector);
    }

    public void IncreaseOwnerRevision()
    {
        m_ownerRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return ZDOExtraData.GetFloat(m_uid, hash, out float value) ? value : defaultValue;
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return ZDOExtraData.GetVec3(m_uid, hash, out Vector3 value) ? value : defaultValue;
    }

    public void Set(int hash, float value)
    {
        if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision();
    }

    public void Set(int hash, Vector3 value)
    {
        if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision();
    }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return ZDOExtraData.Get(m_uid, hash, out int value) ? value : defaultValue;
    }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }

    public string GetString(int hash, string defaultValue = "")
    {
        return ZDOExtraData.Get(m_uid, hash, out string value) ? value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, int value)
    {
        if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision();
    }

    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }

    public void Set(int hash, string value)
    {
        if (ZDOExtraData.Set(m_uid, hash, value)) IncreaseDataRevision();
    }

    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }

    // ---- packages: the save files and the network carry the same layout ----

    /// <summary>The ZDO as the world save writes it: its id, then its data (its values as GetSaveData hands them).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write((byte)Type);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        ZDOExtraData.GetSaveData(m_uid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vec3s,
            out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
            out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArrays, out ZDOConnectionHashData connection);
        WriteValues(pkg, floats, pkg.Write);
        WriteValues(pkg, vec3s, pkg.Write);
        WriteValues(pkg, quats, pkg.Write);
        WriteValues(pkg, ints, pkg.Write);
        WriteValues(pkg, longs, pkg.Write);
        WriteValues(pkg, strings, pkg.Write);
        WriteValues(pkg, byteArrays, pkg.Write);
        pkg.Write(connection != null);
        if (connection != null)
        {
            pkg.Write((byte)connection.m_type);
            pkg.Write(connection.m_hash);
        }
    }

    private static void WriteValues<T>(ZPackage pkg, List<KeyValuePair<int, T>> values, Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    /// <summary>A saved ZDO back from its package (its id, then its data).</summary>
    internal void Load(ZPackage pkg, Version.World version)
    {
        if (version.Number > Version.World.Current.Number) throw new NotSupportedException("world version " + version.Number);
        m_uid = pkg.ReadZDOID();
        Deserialize(pkg);
    }

    /// <summary>Takes the data part of a package (the layout Save writes after the id): the record and all values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        Vector3 position = pkg.ReadVector3();
        if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this) InternalSetPosition(position); // listed: it moves
        else Init(m_uid, position, m_prefab);
        m_rotation = pkg.ReadVector3();
        Type = (ObjectType)pkg.ReadByte();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        ZDOExtraData.Release(m_uid);
        ReadValues(pkg, pkg.ReadSingle);
        ReadValues(pkg, pkg.ReadVector3);
        ReadValues(pkg, pkg.ReadQuaternion);
        ReadValues(pkg, pkg.ReadInt);
        ReadValues(pkg, pkg.ReadLong);
        ReadValues(pkg, pkg.ReadString);
        ReadValues(pkg, pkg.ReadByteArray);
        if (pkg.ReadBool())
        {
            var type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
            ZDOExtraData.SetConnectionData(m_uid, new ZDOConnectionHashData(type, pkg.ReadInt()));
        }
    }

    private void ReadValues<T>(ZPackage pkg, Func<T> read)
    {
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            int key = pkg.ReadInt();
            ZDOExtraData.Set(m_uid, key, read());
        }
    }
}
