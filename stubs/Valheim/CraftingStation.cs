// Stand-in for Valheim's CraftingStation: a workbench; every two seconds it looks again for the extensions
// around it, and its base area (its effect area's sphere) grows with each one. It joins MonoUpdaters'
// CraftingStation pass while enabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_extraRangePerLevel = 4f;
    public Collider m_effectAreaCollider;

    private float m_updateExtensionTimer;
    private readonly List<StationExtension> m_attachedExtensions = new List<StationExtension>();

    private void OnEnable()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
    }

    public void CustomUpdate(float deltaTime, float time)
    {
        m_updateExtensionTimer += deltaTime;
        GetExtensions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<StationExtension> GetExtensions()
    {
        if (m_updateExtensionTimer >= 2f)
        {
            m_updateExtensionTimer = 0f;
            StationExtension.FindExtensions(this, transform.position, m_attachedExtensions);
            if (m_effectAreaCollider is SphereCollider sphere)
                sphere.radius = m_rangeBuild + m_extraRangePerLevel * m_attachedExtensions.Count;
        }
        return m_attachedExtensions;
    }
}
