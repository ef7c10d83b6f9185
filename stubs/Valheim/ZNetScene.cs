// Stand-in for Valheim's ZNetScene (a MonoBehaviour): the registered prefabs and the instances standing for
// ZDOs. At 30 Hz it makes instances for the ZDOs around the reference position (the near ones nearest
// first, then the distant ones, a few per pass) and removes the instances whose ZDOs left the area.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    private float m_createDestroyTimer;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        ZDOMan.instance.m_onZDODestroyed += OnZDODestroyed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The world closes: every instance goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values)
        {
            if (!view) continue;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
        enabled = false;
    }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null; }

    public bool HaveInstance(ZDO zdo) { return m_instances.ContainsKey(zdo); }

    public ZNetView FindInstance(ZDO zdo) { return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null; }

    /// <summary>Whether any listed instance that is not distant stands in the zone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveInstanceInSector(Vector2s sector)
    {
        foreach (ZNetView view in m_instances.Values)
        {
            if (!view || view.m_distant) continue;
            if (ZoneSystem.GetZone(view.transform.position) == sector) return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview) { m_instances[zdo] = nview; }

    /// <summary>An instance of the ZDO's prefab at its place; its ZNetView takes the ZDO in Awake.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>Destroys a networked object: its instance leaves the table and the ZDO is destroyed when owned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (!view) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer < 1f / 30f) return;
        m_createDestroyTimer = 0f;
        CreateDestroyObjects();
    }

    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null || ZoneSystem.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        int maxCreatedPerFrame = Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() ? 100 : 10;
        int created = 0;
        CreateObjectsSorted(m_tempCurrentObjects, maxCreatedPerFrame, ref created);
        CreateDistantObjects(m_tempCurrentDistantObjects, maxCreatedPerFrame, ref created);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    /// <summary>The near ZDOs without an instance, highest type first and nearest first within a type, at most
    /// max(pending / 100, maxCreatedPerFrame) of them; a ZDO whose prefab is unknown is destroyed on the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (!ZoneSystem.instance.IsActiveAreaLoaded()) return;
        m_tempCurrentObjects2.Clear();
        Vector3 reference = ZNet.instance.GetReferencePosition();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (zdo.Created) continue;
            zdo.m_tempSortValue = Utils.DistanceSqr(reference, zdo.GetPosition());
            m_tempCurrentObjects2.Add(zdo);
        }
        int max = Mathf.Max(m_tempCurrentObjects2.Count / 100, maxCreatedPerFrame);
        m_tempCurrentObjects2.Sort((a, b) => a.Type != b.Type ? b.Type.CompareTo(a.Type) : Utils.CompareFloats(a.m_tempSortValue, b.m_tempSortValue));
        foreach (ZDO zdo in m_tempCurrentObjects2)
        {
            if (!ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
            if (CreateObject(zdo) != null)
            {
                if (++created > max) break;
            }
            else if (ZNet.instance.IsServer())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZLog.Log("Destroyed invalid prefab ZDO:" + zdo.m_uid);
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    /// <summary>The distant ZDOs without an instance, when the near pass left room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDistantObjects(List<ZDO> objects, int maxCreatedPerFrame, ref int created)
    {
        if (created > maxCreatedPerFrame) return;
        foreach (ZDO zdo in objects)
        {
            if (zdo.Created) continue;
            if (CreateObject(zdo) != null)
            {
                if (++created > maxCreatedPerFrame) break;
            }
            else if (ZNet.instance.IsServer())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZLog.Log("Destroyed invalid predab ZDO:" + zdo.m_uid + "  prefab hash:" + zdo.GetPrefab());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    /// <summary>Every instance whose ZDO is on neither list leaves the table and is destroyed; an owned ZDO that
    /// is not persistent goes with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        byte mark = (byte)(Time.frameCount & 255);
        foreach (ZDO zdo in currentNearObjects) zdo.TempRemoveEarmark = mark;
        foreach (ZDO zdo in currentDistantObjects) zdo.TempRemoveEarmark = mark;
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (pair.Key.TempRemoveEarmark != mark) m_tempRemoved.Add(pair.Value);
        for (int i = 0; i < m_tempRemoved.Count; i++)
        {
            ZNetView view = m_tempRemoved[i];
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }
}
