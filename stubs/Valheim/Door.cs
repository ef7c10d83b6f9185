// Stand-in for Valheim's Door: open or shut, as its ZDO says (0 shut, 1 or -1 open away from or towards the
// one who opened it); each frame its leaf is swung to match.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Door : MonoBehaviour
{
    private static readonly int s_state = "state".GetStableHashCode();

    public GameObject m_doorObject;
    public float m_openAngle = 90f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        if (m_doorObject == null || m_nview == null || !m_nview.IsValid()) return;
        int state = m_nview.GetZDO().GetInt(s_state);
        m_doorObject.transform.localRotation = Quaternion.Euler(0f, state * m_openAngle, 0f);
    }
}
