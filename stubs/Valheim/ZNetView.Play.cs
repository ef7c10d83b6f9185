// Stand-in for Valheim's ZNetView, the Play area's part: an object whose scale is synced keeps it in its ZDO:
// the first instance stores its scale there, later instances take it from there.
using UnityEngine;

public partial class ZNetView
{
    public bool m_syncInitialScale;

    private void Start()
    {
        if (!m_syncInitialScale || !IsValid()) return;
        Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale != Vector3.zero) transform.localScale = scale;
        else if (IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
    }
}
