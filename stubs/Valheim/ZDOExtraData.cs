// Stand-in for Valheim's ZDOExtraData: every ZDO's values, one map per value type keyed by ZDOID (each a
// BinarySearchDictionary from value hash to value), its connections, and the save path: PrepareSave clones
// the maps for the save thread, GetSaveData hands a ZDO's values from the clones (without the session-only
// keys), ClearSave drops them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class ZDOExtraData
{
    public enum ConnectionType : byte
    {
        None,
        Portal,
    }

    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    private static readonly Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    private static readonly Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
    private static readonly Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();
    /// <summary>Value keys that live for the session only and are never saved.</summary>
    private static readonly HashSet<int> s_sessionOnly = new HashSet<int>();

    private static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings;
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays;
    private static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections;

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> Map<T>()
    {
        object map = typeof(T) == typeof(float) ? s_floats : typeof(T) == typeof(Vector3) ? s_vec3 : typeof(T) == typeof(Quaternion) ? s_quats
            : typeof(T) == typeof(int) ? s_ints : typeof(T) == typeof(long) ? s_longs : typeof(T) == typeof(string) ? s_strings
            : typeof(T) == typeof(byte[]) ? (object)s_byteArrays : null;
        return (Dictionary<ZDOID, BinarySearchDictionary<int, T>>)map ?? throw new NotSupportedException("ZDO values of type " + typeof(T));
    }

    /// <summary>Sets a value; true when it changed.</summary>
    public static bool Set<T>(ZDOID id, int hash, T value)
    {
        Dictionary<ZDOID, BinarySearchDictionary<int, T>> map = Map<T>();
        if (!map.TryGetValue(id, out BinarySearchDictionary<int, T> values)) map[id] = values = new BinarySearchDictionary<int, T>();
        else if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value;
        return true;
    }

    internal static bool Get<T>(ZDOID id, int hash, out T value)
    {
        value = default(T);
        return Map<T>().TryGetValue(id, out BinarySearchDictionary<int, T> values) && values.TryGetValue(hash, out value);
    }

    public static bool GetFloat(ZDOID id, int hash, out float value) { return Get(id, hash, out value); }
    public static bool GetVec3(ZDOID id, int hash, out Vector3 value) { return Get(id, hash, out value); }

    internal static void SetConnectionData(ZDOID id, ZDOConnectionHashData data) { s_connectionsHashData[id] = data; }

    /// <summary>Forgets everything kept for a ZDO.</summary>
    public static void Release(ZDOID id)
    {
        s_floats.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
        s_connections.Remove(id);
        s_connectionsHashData.Remove(id);
    }

    /// <summary>The connections as the save stores them: the target's id turned into a hash that outlives the session.</summary>
    public static void RegenerateConnectionHashData()
    {
        foreach (KeyValuePair<ZDOID, ZDOConnection> pair in s_connections)
            s_connectionsHashData[pair.Key] = new ZDOConnectionHashData(pair.Value.m_type, pair.Value.m_target.GetHashCode());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PrepareSave()
    {
        RegenerateConnectionHashData();
        s_saveFloats = ZDOHelper.Clone(s_floats);
        s_saveVec3s = ZDOHelper.Clone(s_vec3);
        s_saveQuats = ZDOHelper.Clone(s_quats);
        s_saveInts = ZDOHelper.Clone(s_ints);
        s_saveLongs = ZDOHelper.Clone(s_longs);
        s_saveStrings = ZDOHelper.Clone(s_strings);
        s_saveByteArrays = ZDOHelper.Clone(s_byteArrays);
        s_saveConnections = ZDOHelper.Clone(s_connectionsHashData);
    }

    /// <summary>On the save thread: a ZDO's values from the save clones, without the session-only keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GetSaveData(ZDOID zid, out List<KeyValuePair<int, float>> floats, out List<KeyValuePair<int, Vector3>> vec3s,
        out List<KeyValuePair<int, Quaternion>> quats, out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> byteArray, out ZDOConnectionHashData connectionData)
    {
        floats = Saved(s_saveFloats, zid);
        vec3s = Saved(s_saveVec3s, zid);
        quats = Saved(s_saveQuats, zid);
        ints = Saved(s_saveInts, zid);
        longs = Saved(s_saveLongs, zid);
        strings = Saved(s_saveStrings, zid);
        byteArray = Saved(s_saveByteArrays, zid);
        connectionData = s_saveConnections.TryGetValue(zid, out ZDOConnectionHashData c) ? c : null;
    }

    private static List<KeyValuePair<int, T>> Saved<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> clone, ZDOID zid)
    {
        var list = new List<KeyValuePair<int, T>>();
        if (clone.TryGetValue(zid, out BinarySearchDictionary<int, T> values))
            foreach (KeyValuePair<int, T> pair in values)
                if (!s_sessionOnly.Contains(pair.Key)) list.Add(pair);
        return list;
    }

    public static void ClearSave()
    {
        s_saveFloats = null;
        s_saveVec3s = null;
        s_saveQuats = null;
        s_saveInts = null;
        s_saveLongs = null;
        s_saveStrings = null;
        s_saveByteArrays = null;
        s_saveConnections = null;
    }
}
