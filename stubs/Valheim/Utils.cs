// Stand-in for Valheim's Utils: the helpers DorlaVan and the game call.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static partial class Utils
{
    private static readonly System.Random s_random = new System.Random();

    public static float DistanceSqr(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude; }

    /// <summary>The largest of the distances along the ground's axes (x and z).</summary>
    public static float ChebyshevDistance(Vector3 a, Vector3 b) { return Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.z - b.z)); }

    /// <summary>An instance's prefab name: its name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject) { return GetPrefabName(gameObject.name); }

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float Abs(float v) { return v < 0f ? -v : v; }

    public static int CompareFloats(float a, float b) { return a.CompareTo(b); }

    /// <summary>A new random 64-bit id (sessions, worlds, players).</summary>
    public static long GenerateUID()
    {
        lock (s_random)
        {
            long id;
            do id = s_random.NextInt64(); while (id == 0L);
            return id;
        }
    }

    /// <summary>The folder the game keeps its saves in (worlds, characters): the program's persistent data path.</summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) { return Application.persistentDataPath; }

    /// <summary>Gzip, fastest level.</summary>
    public static byte[] Compress(byte[] data)
    {
        using (var output = new MemoryStream())
        {
            using (var gz = new GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true)) gz.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static void IncrementOrSet(Dictionary<string, float> dict, string key, float amount)
    {
        dict.TryGetValue(key, out float value);
        dict[key] = value + amount;
    }

    public static T[] ToSingleArray<T>(T item) { return new[] { item }; }
}
