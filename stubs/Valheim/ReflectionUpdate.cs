// Stand-in for Valheim's ReflectionUpdate (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
// Every interval it moves its next probe (of two, in turn) to m_reflectionHeight above the game camera and renders it.
// A freshly rendered probe takes over from the other over m_transitionDuration seconds, its weight rising as
// (time / m_transitionDuration) ^ m_power (probes are not blended here: nothing is drawn).
using UnityEngine;

public partial class ReflectionUpdate : MonoBehaviour
{
    public static ReflectionUpdate instance;

    public ReflectionProbe m_probe1;
    public ReflectionProbe m_probe2;
    public float m_interval = 3f;
    public float m_reflectionHeight = 5f;
    public float m_transitionDuration = 3f;
    public float m_power = 1f;

    private float m_updateTimer;
    private bool m_second;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        m_updateTimer += Time.deltaTime;
        Camera camera = Utils.GetMainCamera();
        if (m_updateTimer < m_interval || camera == null) return;
        m_updateTimer = 0f;
        ReflectionProbe probe = m_second ? m_probe2 : m_probe1;
        m_second = !m_second;
        if (probe == null) return;
        probe.transform.position = camera.transform.position + Vector3.up * m_reflectionHeight;
        probe.RenderProbe();
    }
}
