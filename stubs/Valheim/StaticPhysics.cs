// Stand-in for Valheim's StaticPhysics (a MonoBehaviour): an object that rests on the terrain. Every second or
// so its owner, while it lies in the active area, lets it drop onto the terrain when it floats above it.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class StaticPhysics : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("SUpdate", Random.Range(0.5f, 1.5f), 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        Vector3 p = transform.position;
        if (ZNetScene.OutsideActiveArea(p, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()))) return;
        Heightmap hmap = Heightmap.FindHeightmap(p);
        float ground = p.y;
        m_falling = hmap != null && hmap.GetWorldHeight(p, out ground) && p.y > ground + 0.05f;
        if (m_falling) transform.position = new Vector3(p.x, ground, p.z);
    }
}
