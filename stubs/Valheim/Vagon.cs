// Stand-in for Valheim's Vagon: a cart; the carts in the world are listed while they exist.
using System.Collections.Generic;
using UnityEngine;

public partial class Vagon : MonoBehaviour
{
    private static readonly List<Vagon> m_instances = new List<Vagon>();

    private void Awake()
    {
        m_instances.Add(this);
    }

    private void OnDestroy()
    {
        m_instances.Remove(this);
    }
}
