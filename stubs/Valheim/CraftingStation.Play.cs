// Stand-in for Valheim's CraftingStation, the Play area's part: whether a character stands near enough to use
// the station (DorlaVan lets one through a portal count as near), the parts of its model that show its area,
// its being in use and its fire, and whether it needs a fire (kept as set).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation
{
    public float m_useDistance = 2f;
    public bool m_craftRequireFire;
    public GameObject m_areaMarker;
    public GameObject m_inUseObject;
    public GameObject m_haveFireObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }
}
