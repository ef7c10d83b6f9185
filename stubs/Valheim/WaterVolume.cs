// Stand-in for Valheim's WaterVolume (a MonoBehaviour): a body of water and its surface's renderer; the enabled ones
// are listed.
using System.Collections.Generic;
using UnityEngine;

public partial class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances { get; } = new List<WaterVolume>();

    public MeshRenderer m_waterSurface;

    private void OnEnable() { Instances.Add(this); }

    private void OnDisable() { Instances.Remove(this); }
}
