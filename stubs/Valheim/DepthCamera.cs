// Stand-in for Valheim's DepthCamera (a MonoBehaviour): the members that DorlaVan calls, reads or patches. At an
// interval its camera renders the world from m_offset above the game camera with a replacement shader into the
// sky-occlusion picture, m_texture, which the shaders then read with the place it was taken from.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DepthCamera : MonoBehaviour
{
    public Shader m_depthShader;
    public float m_updateInterval = 1f;
    public float m_offset = 50f;
    public RenderTexture m_texture;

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
        transform.SetPositionAndRotation(main.transform.position + Vector3.up * m_offset, Quaternion.Euler(90f, 0f, 0f));
        m_camera.targetTexture = m_texture;
        m_camera.RenderWithShader(m_depthShader, "RenderType");
        Shader.SetGlobalTexture(Shader.PropertyToID("_SkyAlphaTexture"), m_texture);
        Shader.SetGlobalVector(Shader.PropertyToID("_SkyAlphaPosition"), transform.position);
    }
}
