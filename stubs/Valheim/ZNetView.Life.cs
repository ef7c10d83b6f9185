// Stand-in for Valheim's ZNetView, the least that issue 5's game objects use: each one gets a new ZDO owned
// by this session when it wakes.
using UnityEngine;

public partial class ZNetView
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
}
