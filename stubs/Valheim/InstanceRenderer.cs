// Stand-in for Valheim's InstanceRenderer (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
// It draws many copies of one mesh (grass and other clutter) from its list of world matrices with
// Graphics.DrawMeshInstanced, fewer with distance from the game camera when it uses LOD, none when they lie out of the
// game camera's view and it culls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public partial class InstanceRenderer : MonoBehaviour
{
    private const int MaxBatch = 1023;

    public Mesh m_mesh;
    public Material m_material;
    public ShadowCastingMode m_shadowCasting;
    public bool m_receiveShadows = true;
    public bool m_useLod;
    public bool m_useXZLodDistance = true;
    public float m_lodMinDistance = 5f;
    public float m_lodMaxDistance = 30f;

    private Matrix4x4[] m_instances = new Matrix4x4[0];
    private int m_instanceCount;
    private BoundingSphere m_bounds;
    private bool m_dirtyBounds = true;
    private Matrix4x4[] m_batch;

    public void AddInstance(Vector3 position, Quaternion rotation, float scale)
    {
        if (m_instanceCount == m_instances.Length) Array.Resize(ref m_instances, Math.Max(16, m_instanceCount * 2));
        m_instances[m_instanceCount++] = Matrix4x4.TRS(position, rotation, Vector3.one * scale);
        m_dirtyBounds = true;
    }

    /// <summary>Draws the instances for this frame: all of them in one call, or in calls of 1023.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        Camera camera = Utils.GetMainCamera();
        if (m_instanceCount == 0 || m_mesh == null || m_material == null || camera == null) return;
        if (m_dirtyBounds) UpdateBounds();
        if (m_frustumCull && !Utils.InsideMainCamera(m_bounds)) return;
        int count = m_instanceCount;
        if (m_useLod)
        {
            Vector3 eye = camera.transform.position;
            float distance = m_useXZLodDistance ? Utils.DistanceXZ(eye, transform.position) : Vector3.Distance(eye, transform.position);
            count = Mathf.Clamp((int)((1f - Utils.LerpStep(m_lodMinDistance, m_lodMaxDistance, distance)) * count), 0, count);
        }
        if (count <= MaxBatch)
        {
            Graphics.DrawMeshInstanced(m_mesh, 0, m_material, m_instances, count, null, m_shadowCasting, m_receiveShadows, gameObject.layer);
            return;
        }
        if (m_batch == null) m_batch = new Matrix4x4[MaxBatch];
        for (int start = 0; start < count; start += MaxBatch)
        {
            int n = Math.Min(MaxBatch, count - start);
            Array.Copy(m_instances, start, m_batch, 0, n);
            Graphics.DrawMeshInstanced(m_mesh, 0, m_material, m_batch, n, null, m_shadowCasting, m_receiveShadows, gameObject.layer);
        }
    }

    // a sphere around the instances' positions, one unit of their scale beyond them
    private void UpdateBounds()
    {
        Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
        for (int i = 0; i < m_instanceCount; i++)
        {
            Vector3 p = m_instances[i].GetColumn(3);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        Vector3 center = (min + max) * 0.5f;
        float radius = 0f;
        for (int i = 0; i < m_instanceCount; i++)
            radius = Mathf.Max(radius, Vector3.Distance(center, m_instances[i].GetColumn(3)) + m_instances[i].lossyScale.magnitude);
        m_bounds = new BoundingSphere(center, radius);
        m_dirtyBounds = false;
    }
}
