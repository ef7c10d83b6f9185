// Stand-in for Valheim's Game (a MonoBehaviour): the session's player profile (loaded at start when saved
// before), the portal prefabs, the autosave timer and the profile save.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance { get; private set; }

    private static string s_profileFilename = "player";
    private static FileHelpers.FileSource s_profileFileSource = FileHelpers.FileSource.Local;

    public float m_saveInterval = 1200f;
    public float m_saveTimer;

    private PlayerProfile m_playerProfile;
    private bool m_shuttingDown;

    /// <summary>The prefab hashes of the portals (ZDOMan keeps their ZDOs on per-sector lists).</summary>
    public List<int> PortalPrefabHash { get; } = new List<int>();

    /// <summary>Before the scene starts: the profile the session plays.</summary>
    public static void SetProfile(string filename, FileHelpers.FileSource fileSource)
    {
        s_profileFilename = filename;
        s_profileFileSource = fileSource;
    }

    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(s_profileFilename, s_profileFileSource);
        if (File.Exists(m_playerProfile.GetPath())) m_playerProfile.LoadPlayerFromDisk();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer < m_saveInterval || m_shuttingDown) return;
        SavePlayerProfile(false, false);
        if (ZNet.instance) ZNet.instance.SaveWorld(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    public bool IsShuttingDown() { return m_shuttingDown; }

    /// <summary>The session ends: the profile and the world are saved when asked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save)
    {
        if (m_shuttingDown) return;
        if (save)
        {
            SavePlayerProfile(true, false);
            if (ZNet.instance) ZNet.instance.SaveWorld(true);
        }
        m_shuttingDown = true;
    }

    /// <summary>The player's state and map into the profile, then the profile to disk.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc)
    {
        m_saveTimer = 0f;
        if (Player.m_localPlayer)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
            if (Minimap.instance) Minimap.instance.SaveMapData();
            if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        }
        m_playerProfile.Save();
    }
}
