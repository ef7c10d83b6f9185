// Stand-in for Valheim's PlayerProfile: a character's profile (stats per difficulty, the per-world data with
// its map, name, id, the player's own saved state) and its file <name>.fch: the package, then its SHA-512,
// written by way of <name>.fch.new, the previous file kept as <name>.fch.old.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerProfile
{
    private const int FileVersion = 47;
    private const int DifficultySlots = 10;
    private const int GlobalKeyCount = 53;

    public static Action SavingStarted;
    public static Action SavingFinished;

    public class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint;
        public Vector3 m_spawnPoint;
        public bool m_haveLogoutPoint;
        public Vector3 m_logoutPoint;
        public bool m_haveDeathPoint;
        public Vector3 m_deathPoint;
        public Vector3 m_homePoint;
        public byte[] m_mapData;
    }

    public class PlayerStats
    {
        public const int StatCount = 205;
        public const int EnemyStatCount = 5;

        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float>[] m_enemyStats = new Dictionary<string, float>[EnemyStatCount];
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();

        public PlayerStats()
        {
            for (int i = 0; i < StatCount; i++) m_stats[(PlayerStatType)i] = 0f;
            for (int i = 0; i < EnemyStatCount; i++) m_enemyStats[i] = new Dictionary<string, float>();
        }

        // the string-keyed maps, in file order
        internal IEnumerable<Dictionary<string, float>> Before { get { return new[] { m_knownWorlds, m_knownWorldKeys, m_knownCommands }; } }
        internal IEnumerable<Dictionary<string, float>> After { get { return new[] { m_itemPickupStats, m_itemCraftStats, m_pickableStats, m_foodEatenStats, m_piecesPlacedStats }; } }
    }

    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public PlayerStats[] m_playerStats = new PlayerStats[DifficultySlots];
    public bool m_firstSpawn = true;
    public bool m_usedCheats;
    public DateTime m_dateCreated = DateTime.Now;

    private bool m_createBackupBeforeSaving;
    private DateTime m_lastSaveLoad = DateTime.Now;
    private string m_playerName;
    private long m_playerID = Utils.GenerateUID();
    private string m_startSeed = "";
    private byte[] m_playerData;
    private Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = filename;
        for (int i = 0; i < DifficultySlots; i++) m_playerStats[i] = new PlayerStats();
    }

    public string GetName() { return m_playerName; }

    public string GetPath() { return SaveSystem.GetCharacterFolderPath(m_fileSource) + m_filename + ".fch"; }

    public WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out WorldPlayerData data)) m_worldData[worldUID] = data = new WorldPlayerData();
        return data;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void SaveLogoutPoint()
    {
        if (!Player.m_localPlayer || !ZNet.instance) return;
        WorldPlayerData data = GetWorldData(ZNet.instance.GetWorldUID());
        data.m_haveLogoutPoint = true;
        data.m_logoutPoint = Player.m_localPlayer.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] GetMapData() { return GetWorldData(ZNet.instance.GetWorldUID()).m_mapData; }

    public void SetMapData(byte[] data) { GetWorldData(ZNet.instance.GetWorldUID()).m_mapData = data; }

    public bool Save()
    {
        if (m_filename == null) return false;
        bool ignore = false;
        SaveSystem.PreSaveCloudChecksAndOperations(m_filename, SaveDataType.Character, ref m_fileSource, ref m_createBackupBeforeSaving, ref ignore);
        return SavePlayerToDisk();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        SavingStarted?.Invoke();
        try
        {
            DateTime now = DateTime.Now;
            var pkg = new ZPackage();
            Serialize(pkg);
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = pkg.GetArray();
            byte[] hash = pkg.GenerateHash();
            var writer = new FileWriter(path + ".new", CloudStorageFileGrouping.SameFileEnding, FileHelpers.FileHelperType.Binary, m_fileSource);
            writer.m_binary.Write(data.Length);
            writer.m_binary.Write(data);
            writer.m_binary.Write(hash.Length);
            writer.m_binary.Write(hash);
            writer.Finish();
            if (writer.Status != FileWriter.WriterStatus.CloseSucceeded) return false;
            FileHelpers.ReplaceOldFile(path, path + ".new", path + ".old", CloudStorageFileGrouping.SameFileEnding, m_fileSource);
            SaveSystem.InvalidateCache(SaveDataType.Character);
            ZNet.ConsiderAutoBackup(m_filename, SaveDataType.Character, now);
            return true;
        }
        finally
        {
            SavingFinished?.Invoke();
        }
    }

    private void Serialize(ZPackage pkg)
    {
        pkg.Write(FileVersion);
        pkg.Write(PlayerStats.StatCount);
        pkg.Write(m_playerStats.Length);
        foreach (PlayerStats stats in m_playerStats)
        {
            for (int i = 0; i < PlayerStats.StatCount; i++) pkg.Write(stats.m_stats[(PlayerStatType)i]);
            foreach (Dictionary<string, float> dict in stats.Before) Write(pkg, dict);
            pkg.Write(stats.m_enemyStats.Length);
            foreach (Dictionary<string, float> dict in stats.m_enemyStats) Write(pkg, dict);
            foreach (Dictionary<string, float> dict in stats.After) Write(pkg, dict);
        }
        pkg.Write(m_firstSpawn);
        pkg.Write(m_worldData.Count);
        foreach (KeyValuePair<long, WorldPlayerData> pair in m_worldData)
        {
            WorldPlayerData w = pair.Value;
            pkg.Write(pair.Key);
            pkg.Write(w.m_haveCustomSpawnPoint);
            pkg.Write(w.m_spawnPoint);
            pkg.Write(w.m_haveLogoutPoint);
            pkg.Write(w.m_logoutPoint);
            pkg.Write(w.m_haveDeathPoint);
            pkg.Write(w.m_deathPoint);
            pkg.Write(w.m_homePoint);
            pkg.Write(w.m_mapData != null);
            if (w.m_mapData != null) pkg.Write(w.m_mapData);
        }
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_startSeed);
        int seconds = (int)(DateTime.Now - m_lastSaveLoad).TotalSeconds;
        m_lastSaveLoad = DateTime.Now;
        pkg.Write(m_usedCheats);
        pkg.Write(new DateTimeOffset(m_dateCreated).ToUnixTimeSeconds());
        if (ZNet.instance && ZoneSystem.instance && ZNet.World != null)
        {
            // the seconds played go to the world and to each of its global keys, overall and for its difficulty
            int difficulty = Achievements.GetCurrentAchievementDifficultyIndex();
            foreach (PlayerStats stats in new[] { m_playerStats[0], m_playerStats[difficulty] })
                Utils.IncrementOrSet(stats.m_knownWorlds, ZNet.instance.GetWorldName(), seconds);
            for (int k = 0; k < GlobalKeyCount; k++)
            {
                var key = (GlobalKeys)k;
                string name = key.ToString().ToLower() + " " + (ZoneSystem.instance.GetGlobalKey(key, out float value) ? value.ToString() : "default");
                foreach (PlayerStats stats in new[] { m_playerStats[0], m_playerStats[difficulty] })
                    Utils.IncrementOrSet(stats.m_knownWorldKeys, name, seconds);
            }
        }
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
    }

    private static void Write(ZPackage pkg, Dictionary<string, float> dict)
    {
        pkg.Write(dict.Count);
        foreach (KeyValuePair<string, float> pair in dict)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads the profile's file; false when it is not there, or its hash does not match.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadPlayerFromDisk()
    {
        string path = GetPath();
        if (!File.Exists(path)) return false;
        byte[] data, hash;
        // The file is opened with File.OpenRead and m_fileSource is not used, unlike the game,
        // whose loader opens the profile through its FileReader with the profile's file source.
        using (var reader = new BinaryReader(File.OpenRead(path)))
        {
            data = reader.ReadBytes(reader.ReadInt32());
            hash = reader.ReadBytes(reader.ReadInt32());
        }
        var pkg = new ZPackage(data);
        if (!pkg.GenerateHash().SequenceEqual(hash))
        {
            ZLog.LogError("Profile " + path + " does not match its hash");
            return false;
        }
        // Any version other than the current one is refused in this stub, unlike the game, whose
        // loader also reads older profile versions and skips or defaults the fields that those
        // versions lack.
        if (pkg.ReadInt() != FileVersion) return false;
        int statCount = pkg.ReadInt(), slots = pkg.ReadInt();
        for (int s = 0; s < slots; s++)
        {
            PlayerStats stats = s < m_playerStats.Length ? m_playerStats[s] : new PlayerStats();
            for (int i = 0; i < statCount; i++) stats.m_stats[(PlayerStatType)i] = pkg.ReadSingle();
            foreach (Dictionary<string, float> dict in stats.Before) Read(pkg, dict);
            int enemies = pkg.ReadInt();
            for (int i = 0; i < enemies; i++) Read(pkg, i < stats.m_enemyStats.Length ? stats.m_enemyStats[i] : new Dictionary<string, float>());
            foreach (Dictionary<string, float> dict in stats.After) Read(pkg, dict);
        }
        m_firstSpawn = pkg.ReadBool();
        m_worldData.Clear();
        int worlds = pkg.ReadInt();
        for (int i = 0; i < worlds; i++)
        {
            WorldPlayerData w = GetWorldData(pkg.ReadLong());
            w.m_haveCustomSpawnPoint = pkg.ReadBool();
            w.m_spawnPoint = pkg.ReadVector3();
            w.m_haveLogoutPoint = pkg.ReadBool();
            w.m_logoutPoint = pkg.ReadVector3();
            w.m_haveDeathPoint = pkg.ReadBool();
            w.m_deathPoint = pkg.ReadVector3();
            w.m_homePoint = pkg.ReadVector3();
            w.m_mapData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        }
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_startSeed = pkg.ReadString();
        m_usedCheats = pkg.ReadBool();
        m_dateCreated = DateTimeOffset.FromUnixTimeSeconds(pkg.ReadLong()).LocalDateTime;
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        m_lastSaveLoad = DateTime.Now;
        return true;
    }

    private static void Read(ZPackage pkg, Dictionary<string, float> dict)
    {
        dict.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) dict[pkg.ReadString()] = pkg.ReadSingle();
    }
}
