// Stand-in for Valheim's ZNetView, the Env area's part: a view that syncs its initial scale keeps its object's scale in
// a new ZDO, and an instance made for a ZDO takes the scale kept there (a vector, else one number for all axes).
using UnityEngine;

public partial class ZNetView
{
    public bool m_syncInitialScale;

    private void SyncScale(bool instance)
    {
        if (!instance)
        {
            m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            return;
        }
        Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale != Vector3.zero)
        {
            transform.localScale = scale;
            return;
        }
        float scalar = m_zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
        if (scalar > 0f) transform.localScale = new Vector3(scalar, scalar, scalar);
    }
}
