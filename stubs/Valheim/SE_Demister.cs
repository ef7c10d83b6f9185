// Stand-in for Valheim's SE_Demister (a StatusEffect): while it lasts a ball (carrying a Demister) is made from its
// prefab; it is removed when the effect is over.
using UnityEngine;

public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;

    private GameObject m_ballInstance;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (IsDone())
        {
            if (m_ballInstance != null) Object.Destroy(m_ballInstance);
            m_ballInstance = null;
            return;
        }
        if (m_ballInstance == null && m_ballPrefab != null) m_ballInstance = Object.Instantiate(m_ballPrefab);
    }
}
