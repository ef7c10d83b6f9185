// Stand-in for Valheim's StationExtension: a building piece that raises the level of the crafting station
// of its name within its reach.
using System.Collections.Generic;
using UnityEngine;

public partial class StationExtension : MonoBehaviour
{
    private static readonly List<StationExtension> s_allExtensions = new List<StationExtension>();

    public string m_craftingStationName = "";
    public float m_maxStationDistance = 5f;
    /// <summary>Whether its line to the station shows all the time, not only in use (nothing is drawn here).</summary>
    public bool m_continousConnection;

    private void Awake()
    {
        s_allExtensions.Add(this);
    }

    private void OnDestroy()
    {
        s_allExtensions.Remove(this);
    }

    public static void FindExtensions(CraftingStation station, Vector3 point, List<StationExtension> into)
    {
        into.Clear();
        foreach (StationExtension e in s_allExtensions)
            if (e.m_craftingStationName == station.m_name && Vector3.Distance(e.transform.position, point) <= e.m_maxStationDistance)
                into.Add(e);
    }
}
