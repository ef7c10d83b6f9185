// Stand-in for Valheim's ZNet (a MonoBehaviour): the session (server here, its world and ZDOMan), the
// reference position the world is simulated around, the synced simulation distance, and the world save
// (ZDOMan.PrepareSave on the main thread, SaveChunks on a save thread, SaveCleanup once it is done).
using System;
using System.IO;
using System.Threading;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private static World s_world;
    private static bool s_isServer = true;

    /// <summary>Whether a dated backup is made of each save.</summary>
    public static bool m_autoBackups;

    private World m_world;
    private bool m_isServer;
    private ZDOMan m_zdoMan;
    private Thread m_saveThread;
    private bool m_publicReferencePosition;
    private SimulationDistance m_simulationDistance = SimulationDistance.OriginalDistance;

    public static World World { get { return s_world; } }

    /// <summary>Before the scene starts: the session's role and world.</summary>
    public static void SetServer(bool server, World world)
    {
        s_isServer = server;
        s_world = world;
    }

    private void Awake()
    {
        instance = this;
        m_world = s_world;
        m_isServer = s_isServer;
        m_zdoMan = new ZDOMan(ZoneSystem.GridWidth);
        // a server whose world has a save loads it at its start
        string db = m_world?.GetDBPath();
        if (m_isServer && db != null && File.Exists(db + SaveSystem.MainChunksFileName(false)))
            m_zdoMan.LoadChunks(db, m_world.m_fileSource, Version.World.Current);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_saveThread != null && !m_saveThread.IsAlive) SaveDone();
    }

    public bool IsServer() { return m_isServer || m_asServer; }

    // while set, this game answers as the server, which this process plays beside a client
    private bool m_asServer;

    /// <summary>Runs a routed call as the game it goes to: on a client, a call to the server (to anybody but this game)
    /// as the server handles it; a call to this game as this game.</summary>
    internal void AnswerAs(long targetPeerID, Action call)
    {
        bool was = m_asServer;
        m_asServer = !m_isServer && targetPeerID != ZDOMan.GetSessionID();
        try { call(); }
        finally { m_asServer = was; }
    }
    public long GetWorldUID() { return m_world != null ? m_world.m_uid : 0L; }
    public string GetWorldName() { return m_world?.m_name; }
    public bool IsReferencePositionPublic() { return m_publicReferencePosition; }
    public SimulationDistance GetSyncedSimulationDistance() { return m_simulationDistance; }

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero; // no player: the world's centre
    }

    /// <summary>Saves are held back while the previous world save is still being written.</summary>
    public bool HardSaveBlock() { return m_saveThread != null && m_saveThread.IsAlive; }

    public void SaveWorld(bool sync)
    {
        if (m_saveThread != null)
        {
            m_saveThread.Join();
            SaveDone();
        }
        WorldSaveStarted?.Invoke();
        m_world.SaveWorldMetaData(DateTime.Now);
        m_zdoMan.PrepareSave();
        m_saveThread = new Thread(SaveWorldThread) { Name = "saveWorldThread", IsBackground = true };
        m_saveThread.Start();
        if (sync)
        {
            m_saveThread.Join();
            SaveDone();
        }
    }

    private void SaveWorldThread()
    {
        if (!m_zdoMan.SaveChunks(m_world.GetDBPath(), m_world.m_fileSource)) m_zdoMan.SaveFailed();
    }

    private void SaveDone()
    {
        m_saveThread = null;
        m_zdoMan.SaveCleanup();
        ConsiderAutoBackup(m_world.m_name, SaveDataType.World, DateTime.Now);
    }

    /// <summary>Copies a save just written into a dated backup, when backups are asked for (m_autoBackups).</summary>
    public static void ConsiderAutoBackup(string saveName, SaveDataType type, DateTime now)
    {
        if (!m_autoBackups) return;
        string path = type == SaveDataType.Character
            ? SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local) + saveName + ".fch"
            : SaveSystem.GetWorldFolderPath(FileHelpers.FileSource.Local) + saveName + ".fwl";
        if (File.Exists(path)) File.Copy(path, path + "_backup_" + now.ToString("yyyyMMdd-HHmmss"), true);
    }
}
