// Stand-in for Valheim's ZDO, the least that issue 5's game objects keep in it: their owner, position and
// named values (a name is kept by its stable hash, each value type apart, as the game does).
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 position) { m_position = position; }

    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }

    public int GetInt(string name, int defaultValue = 0) { return m_ints.TryGetValue(name.GetStableHashCode(), out int v) ? v : defaultValue; }
    public void Set(string name, int value) { m_ints[name.GetStableHashCode()] = value; }

    public string GetString(string name, string defaultValue = "") { return m_strings.TryGetValue(name.GetStableHashCode(), out string v) ? v : defaultValue; }
    public void Set(string name, string value) { m_strings[name.GetStableHashCode()] = value; }
}
