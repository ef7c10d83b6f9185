// Stand-in for Valheim's Demister (a MonoBehaviour): clears the mist around it; the enabled ones are listed for
// ParticleMist.
using System.Collections.Generic;
using UnityEngine;

public partial class Demister : MonoBehaviour
{
    private static readonly List<Demister> m_instances = new List<Demister>();

    /// <summary>The field that pushes the mist's particles away.</summary>
    public ParticleSystemForceField m_forceField;

    public static List<Demister> GetDemisters() { return m_instances; }

    private void OnEnable() { m_instances.Add(this); }

    private void OnDisable() { m_instances.Remove(this); }
}
