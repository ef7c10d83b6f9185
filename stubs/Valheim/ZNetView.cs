// Stand-in for Valheim's ZNetView (a MonoBehaviour): an object's tie to its ZDO. An instance made by
// ZNetScene.CreateObject takes its ZDO in Awake; an object placed in the world makes a new ZDO of its prefab
// there, unless m_forceDisableInit is set while it is made. Either way it is listed in the scene.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO the instance being made stands for (ZNetScene.CreateObject).</summary>
    public static ZDO m_initZDO;

    /// <summary>While set, objects being made get no ZDO.</summary>
    public static bool m_forceDisableInit;

    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private Rigidbody m_body;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        bool instance = m_initZDO != null;
        if (instance)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        m_zdo.Created = true;
        if (m_syncInitialScale) SyncScale(instance);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    /// <summary>A view destroyed while it still stands for its ZDO leaves the ZDO without an instance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_zdo != null) m_zdo.Created = false;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }

    /// <summary>The view no longer stands for its ZDO.</summary>
    public void ResetZDO()
    {
        if (m_zdo != null) m_zdo.Created = false;
        m_zdo = null;
    }
}
