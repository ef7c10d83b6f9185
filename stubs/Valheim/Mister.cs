// Stand-in for Valheim's Mister (a MonoBehaviour): a place with mist around it within its radius; the enabled ones
// are listed for ParticleMist.
using System.Collections.Generic;
using UnityEngine;

public partial class Mister : MonoBehaviour
{
    internal static List<Mister> m_instances = new List<Mister>();

    public float m_radius = 50f;

    private void OnEnable() { m_instances.Add(this); }

    private void OnDisable() { m_instances.Remove(this); }
}
