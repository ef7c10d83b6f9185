// Stand-in for Valheim's SEMan: the status effects on one character; they run out after their time.
using System.Collections.Generic;
using UnityEngine;

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect)
    {
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            m_statusEffects[i].UpdateStatusEffect(dt);
            if (m_statusEffects[i].IsDone()) m_statusEffects.RemoveAt(i);
        }
    }
}
