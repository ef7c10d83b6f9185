// Stand-in for Valheim's ZDOMan: the session's ZDOs by id and by sector, a pool of released ZDOs, the portal
// lists per sector, the peers' updates and destroys, and the world save and load in chunk files (a main
// file listing the chunks, one file per chunk of zones; only chunks that changed are written again).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly int m_width;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector;
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private readonly Stack<ZDO> m_pool = new Stack<ZDO>();
    private readonly HashSet<ZoneSystem.ChunkIndex> m_dirtyChunks = new HashSet<ZoneSystem.ChunkIndex>();
    private Dictionary<ZoneSystem.ChunkIndex, string> m_chunkSaveMapping = new Dictionary<ZoneSystem.ChunkIndex, string>();
    private Dictionary<ZoneSystem.ChunkIndex, string> m_chunkSaveMappingCurrent;
    private SaveData m_saveData;

    /// <summary>Called for a ZDO that is about to be destroyed (ZNetScene takes its instance away).</summary>
    public Action<ZDO> m_onZDODestroyed;

    /// <summary>What one world save writes: the ZDOs of each changed chunk.</summary>
    private sealed class SaveData
    {
        public List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> m_objectsByChunk;
    }

    public ZDOMan(int width)
    {
        instance = this;
        m_width = width;
        m_sessionID = Utils.GenerateUID();
        m_objectsBySector = new List<ZDO>[width * width];
    }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public int NrOfObjects() { return m_objectsByID.Count; }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>A new ZDO of this session, owned by it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = CreateNewZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefabHash);
        zdo.SetOwnerInternal(m_sessionID);
        return zdo;
    }

    private ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        ZDO zdo = m_pool.Count > 0 ? m_pool.Pop() : new ZDO();
        zdo.Init(uid, position, prefabHash);
        m_objectsByID[uid] = zdo;
        InitialAddToSector(zdo, zdo.GetSectorIndex());
        MarkDirty(zdo.GetSectorIndex());
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    // ---- sectors ----

    private List<ZDO> SectorList(Vector2s zone)
    {
        int x = zone.x + m_width / 2, y = zone.y + m_width / 2;
        return x < 0 || y < 0 || x >= m_width || y >= m_width ? null : m_objectsBySector[y * m_width + x];
    }

    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        (m_objectsBySector[sectorIndex.Sector] ??= new List<ZDO>()).Add(zdo);
        MarkDirty(sectorIndex);
    }

    /// <summary>A new or loaded ZDO joins its sector (a load leaves the chunk as saved).</summary>
    public void InitialAddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        (m_objectsBySector[sectorIndex.Sector] ??= new List<ZDO>()).Add(zdo);
    }

    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex)
    {
        List<ZDO> list = m_objectsBySector[sectorIndex.Sector];
        if (list != null && list.Remove(zdo)) MarkDirty(sectorIndex);
    }

    /// <summary>The ZDOs of the sectors around <paramref name="sector"/>: all of them within the active area,
    /// the distant ones in the rings beyond it up to the total distance.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.NearSimulationDistance, total = distance.TotalSimulationDistance;
        for (int y = -total; y <= total; y++)
        {
            for (int x = -total; x <= total; x++)
            {
                bool inNear = Math.Abs(x) <= near && Math.Abs(y) <= near;
                List<ZDO> list = inNear || distantSectorObjects != null ? SectorList(new Vector2s(sector.x + x, sector.y + y)) : null;
                if (list == null) continue;
                foreach (ZDO zdo in list)
                {
                    if (inNear) sectorObjects.Add(zdo);
                    else if (zdo.Distant) distantSectorObjects.Add(zdo);
                }
            }
        }
    }

    // ---- portals ----

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() { return m_portalObjects; }

    /// <summary>Lists a ZDO of a portal prefab on its sector's portal list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddIfPortal(ZDO zdo, int prefabHash)
    {
        if (Game.instance == null || !Game.instance.PortalPrefabHash.Contains(prefabHash)) return;
        ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
        if (!m_portalObjects.TryGetValue(sector, out List<ZDO> list)) m_portalObjects[sector] = list = new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    // ---- destroying ----

    /// <summary>Destroys a ZDO this session owns.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner()) HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
        RemoveFromSector(zdo, sector);
        if (m_portalObjects.TryGetValue(sector, out List<ZDO> portals)) portals.Remove(zdo);
        m_objectsByID.Remove(uid);
        ZDOExtraData.Release(uid);
        zdo.Reset();
        m_pool.Push(zdo);
    }

    // ---- the peers ----

    /// <summary>Another peer's ZDO updates: per ZDO its id, owner, revisions and its data (ZDO.Deserialize's layout).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDOID uid = pkg.ReadZDOID();
            long owner = pkg.ReadLong();
            uint dataRevision = pkg.ReadUInt();
            ZPackage data = pkg.ReadPackage();
            ZDO zdo = GetZDO(uid);
            if (zdo != null && dataRevision <= zdo.DataRevision) continue; // nothing new
            zdo ??= CreateNewZDO(uid, Vector3.zero, 0);
            zdo.Deserialize(data);
            if (zdo.GetOwner() != owner) zdo.SetOwnerInternal(owner);
            zdo.SetDataRevision(dataRevision);
            AddIfPortal(zdo, zdo.GetPrefab());
        }
    }

    /// <summary>Another peer destroyed ZDOs: their ids.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    /// <summary>The world closes: every ZDO is released.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            ZDOExtraData.Release(zdo.m_uid);
            zdo.Reset();
        }
        m_objectsByID.Clear();
        Array.Clear(m_objectsBySector, 0, m_objectsBySector.Length);
        m_portalObjects.Clear();
        m_dirtyChunks.Clear();
        if (instance == this) instance = null;
    }

    // ---- save ----

    internal void MarkDirty(ZoneSystem.SectorIndex sector)
    {
        m_dirtyChunks.Add(ZoneSystem.GetChunkIndex(ZoneSystem.IndexToSector(sector.Sector)));
    }

    /// <summary>On the main thread: the persistent ZDOs of every changed chunk, then ZDOExtraData's copy of their values.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        var chunks = new List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>>();
        foreach (ZoneSystem.ChunkIndex chunk in m_dirtyChunks.OrderBy(c => c.y).ThenBy(c => c.x))
        {
            var zdos = new List<ZDO>();
            for (int y = 0; y < ZoneSystem.ChunkZones; y++)
                for (int x = 0; x < ZoneSystem.ChunkZones; x++)
                {
                    List<ZDO> list = SectorList(new Vector2s(chunk.x * ZoneSystem.ChunkZones + x, chunk.y * ZoneSystem.ChunkZones + y));
                    if (list != null) zdos.AddRange(list.Where(z => z.Persistent));
                }
            chunks.Add(Tuple.Create(chunk, zdos));
        }
        m_dirtyChunks.Clear();
        m_saveData = new SaveData { m_objectsByChunk = chunks };
        m_chunkSaveMappingCurrent = null;
        ZDOExtraData.PrepareSave();
    }

    /// <summary>On the save thread: a file per prepared chunk in the folder <paramref name="path"/>, then the main
    /// file listing every chunk file of the world (replaced by way of .new, the previous one kept as .old).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SaveChunks(string path, FileHelpers.FileSource source)
    {
        try
        {
            Directory.CreateDirectory(path);
            var mapping = new Dictionary<ZoneSystem.ChunkIndex, string>(m_chunkSaveMapping);
            foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in m_saveData.m_objectsByChunk)
            {
                var pkg = new ZPackage();
                pkg.Write(chunk.Item2.Count);
                foreach (ZDO zdo in chunk.Item2)
                {
                    var one = new ZPackage();
                    zdo.Save(one);
                    pkg.Write(one);
                }
                string name = chunk.Item1 + ".chunk";
                if (!WriteFile(path + name, pkg.GetArray(), source)) return false;
                mapping[chunk.Item1] = name;
            }
            var main = new ZPackage();
            main.Write(Version.World.Current.Number);
            main.Write(mapping.Count);
            foreach (KeyValuePair<ZoneSystem.ChunkIndex, string> pair in mapping.OrderBy(p => p.Key.y).ThenBy(p => p.Key.x))
            {
                main.Write(pair.Key.x);
                main.Write(pair.Key.y);
                main.Write(pair.Value);
            }
            string mainPath = path + SaveSystem.MainChunksFileName(false);
            if (!WriteFile(path + SaveSystem.MainChunksFileName(true), main.GetArray(), source)) return false;
            FileHelpers.ReplaceOldFile(mainPath, path + SaveSystem.MainChunksFileName(true), mainPath + ".old", CloudStorageFileGrouping.SameFileEnding, source);
            m_chunkSaveMappingCurrent = mapping;
            return true;
        }
        catch (Exception e)
        {
            ZLog.LogError("World save to " + path + " did not complete: " + e.Message);
            return false;
        }
    }

    internal static bool WriteFile(string path, byte[] data, FileHelpers.FileSource source)
    {
        var writer = new FileWriter(path, CloudStorageFileGrouping.SameFileEnding, FileHelpers.FileHelperType.Binary, source);
        writer.m_binary.Write(data);
        writer.Finish();
        return writer.Status == FileWriter.WriterStatus.CloseSucceeded;
    }

    /// <summary>The save thread's SaveChunks reported a failure: its chunk list is not taken over.</summary>
    internal void SaveFailed() { m_chunkSaveMappingCurrent = null; }

    /// <summary>On the main thread, the save thread done: a saved world's chunk list is taken over, a failed save's
    /// chunks stay dirty for the next one, and the copies are dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveCleanup()
    {
        if (m_chunkSaveMappingCurrent != null) m_chunkSaveMapping = m_chunkSaveMappingCurrent;
        else if (m_saveData != null)
            foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in m_saveData.m_objectsByChunk) m_dirtyChunks.Add(chunk.Item1);
        m_chunkSaveMappingCurrent = null;
        m_saveData = null;
        ZDOExtraData.ClearSave();
    }

    // ---- load ----

    /// <summary>Loads a world saved by SaveChunks from the folder <paramref name="path"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks(string path, FileHelpers.FileSource source, Version.World version)
    {
        var main = new ZPackage(File.ReadAllBytes(path + SaveSystem.MainChunksFileName(false)));
        var fileVersion = new Version.World(main.ReadInt());
        var mapping = new Dictionary<ZoneSystem.ChunkIndex, string>();
        int count = main.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var chunk = new ZoneSystem.ChunkIndex(main.ReadInt(), main.ReadInt());
            mapping[chunk] = main.ReadString();
            using (var reader = new BinaryReader(File.OpenRead(path + mapping[chunk]))) Load(reader, fileVersion);
        }
        m_chunkSaveMapping = mapping;
    }

    /// <summary>Loads the ZDOs of one saved stream (a count, then each ZDO's package).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(BinaryReader reader, Version.World version)
    {
        var pkg = new ZPackage(reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position)));
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = m_pool.Count > 0 ? m_pool.Pop() : new ZDO();
            zdo.Load(pkg.ReadPackage(), version);
            if (m_objectsByID.ContainsKey(zdo.m_uid))
            {
                zdo.Reset();
                m_pool.Push(zdo);
                continue;
            }
            m_objectsByID[zdo.m_uid] = zdo;
            InitialAddToSector(zdo, zdo.GetSectorIndex());
            AddIfPortal(zdo, zdo.GetPrefab());
        }
    }
}
