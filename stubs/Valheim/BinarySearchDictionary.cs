// Stand-in for Valheim's BinarySearchDictionary<TKey, TValue>: a small map kept as two arrays sorted by key
// (m_keys, m_values, m_length), found by binary search. The engine's save copy reads the arrays directly.
using System;
using System.Collections;
using System.Collections.Generic;

public partial class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    where TKey : IComparable<TKey>
{
    private TKey[] m_keys = new TKey[2];
    private TValue[] m_values = new TValue[2];
    private ushort m_length;

    public TValue this[TKey key]
    {
        get
        {
            int i = Find(key);
            if (i < 0) throw new KeyNotFoundException(key.ToString());
            return m_values[i];
        }
        set
        {
            int i = Find(key);
            if (i >= 0)
            {
                m_values[i] = value;
                return;
            }
            i = ~i;
            if (m_length == m_keys.Length)
            {
                Array.Resize(ref m_keys, m_length * 2);
                Array.Resize(ref m_values, m_length * 2);
            }
            Array.Copy(m_keys, i, m_keys, i + 1, m_length - i);
            Array.Copy(m_values, i, m_values, i + 1, m_length - i);
            m_keys[i] = key;
            m_values[i] = value;
            m_length++;
        }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        int i = Find(key);
        value = i >= 0 ? m_values[i] : default(TValue);
        return i >= 0;
    }

    public BinarySearchDictionary<TKey, TValue> Clone()
    {
        var copy = (BinarySearchDictionary<TKey, TValue>)MemberwiseClone();
        copy.m_keys = (TKey[])m_keys.Clone();
        copy.m_values = (TValue[])m_values.Clone();
        return copy;
    }

    // the index of the key, or the complement of where it would go
    private int Find(TKey key)
    {
        return Array.BinarySearch(m_keys, 0, m_length, key);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_length; i++) yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
}
