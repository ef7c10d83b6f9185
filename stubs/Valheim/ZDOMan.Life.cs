// Stand-in for Valheim's ZDOMan, the least that issue 5's game objects use: this session's id, new ZDOs
// owned by it, and the portals by sector (none are placed here).
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly long m_sessionID;
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO();
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        return zdo;
    }
}
