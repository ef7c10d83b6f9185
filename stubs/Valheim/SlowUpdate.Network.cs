// Stand-in for Valheim's SlowUpdate, the part SpawnBudget uses: the registry of slow-updated objects with each
// one's index in it.
using System.Collections.Generic;
using UnityEngine;

public partial class SlowUpdate : MonoBehaviour
{
    private static readonly List<SlowUpdate> s_allInstances = new List<SlowUpdate>();

    private int m_myIndex = -1;

    public static List<SlowUpdate> GetAllInstaces() { return s_allInstances; }
}
