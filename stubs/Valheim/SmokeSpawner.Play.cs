// Stand-in for Valheim's SmokeSpawner, the Play area's part: every few seconds, while the main camera is within
// 64 m, it puffs one smoke, fading out the oldest puff in the world first when there are too many.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SmokeSpawner
{
    private const int MaxSmoke = 100;

    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;

    private void Awake()
    {
        InvokeRepeating("Spawn", m_interval, m_interval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn()
    {
        Camera camera = Utils.GetMainCamera();
        if (m_smokePrefab == null || camera == null || Vector3.Distance(camera.transform.position, transform.position) > 64f) return;
        if (Smoke.GetTotalSmoke() > MaxSmoke) Smoke.FadeOldest();
        Instantiate(m_smokePrefab, transform.position, transform.rotation);
    }
}
