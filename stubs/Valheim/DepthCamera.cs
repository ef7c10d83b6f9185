// Stand-in for Valheim's DepthCamera (a MonoBehaviour): the members that DorlaVan calls, reads or patches. At an
// interval its camera renders the world from above the game camera with a replacement shader (the sky-occlusion
// picture).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DepthCamera : MonoBehaviour
{
    public Shader m_depthShader;
    public float m_updateInterval = 1f;
    public float m_height = 50f;

    private Camera m_camera;

    private void Awake()
    {
        m_camera = GetComponent<Camera>();
    }

    private void Start()
    {
        InvokeRepeating(nameof(RenderDepth), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RenderDepth()
    {
        Camera main = Utils.GetMainCamera();
        if (main == null || m_camera == null) return;
        transform.SetPositionAndRotation(main.transform.position + Vector3.up * m_height, Quaternion.Euler(90f, 0f, 0f));
        m_camera.RenderWithShader(m_depthShader, "RenderType");
    }
}
