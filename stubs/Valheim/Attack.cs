// Stand-in for Valheim's Attack: how a weapon attacks (its type) and the character that swings it. A melee
// attack hits the enemies in front of the attacker within its range, an area attack those around it, a
// projectile attack shoots its projectile from the attacker's eyes.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public float m_damage = 10f;
    public float m_attackDuration = 1f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 40f;

    private Humanoid m_character;

    /// <summary>The character starts this attack; it hits (or shoots) at once.</summary>
    public bool Start(Humanoid character)
    {
        m_character = character;
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType == AttackType.Horizontal || m_attackType == AttackType.Vertical) DoMeleeAttack();
        else if (m_attackType == AttackType.Projectile) return FireProjectile();
        return true;
    }

    private bool FireProjectile()
    {
        if (m_attackProjectile == null) return false;
        Transform eye = m_character.m_eye;
        GameObject shot = Object.Instantiate(m_attackProjectile, eye.position + eye.forward * 0.5f, eye.rotation);
        shot.GetComponent<Projectile>()?.Setup(m_character, eye.forward * m_projectileVel);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            if (c == m_character || !BaseAI.IsEnemy(m_character, c)) continue;
            Vector3 to = c.transform.position - t.position;
            if (to.magnitude <= m_attackRange && Vector3.Angle(t.forward, to) <= m_attackAngle * 0.5f) c.Damage(m_damage);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (c != m_character && BaseAI.IsEnemy(m_character, c)
                && Vector3.Distance(c.transform.position, m_character.transform.position) <= m_attackRange) c.Damage(m_damage);
    }
}
