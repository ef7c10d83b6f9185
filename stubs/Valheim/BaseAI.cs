// Stand-in for Valheim's BaseAI: a creature's mind, ticked at 20 Hz by MonoUpdaters while this client owns
// the creature. It keeps away from fire, wanders around where it was spawned, makes its idle sound now and
// then, and can look for friends around it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour, IUpdateAI
{
    private static readonly List<IUpdateAI> s_instances = new List<IUpdateAI>();

    public static List<IUpdateAI> Instances { get { return s_instances; } }

    public float m_viewRange = 30f;
    public float m_randomMoveRange = 8f;
    public EffectList m_idleSound = new EffectList();
    public float m_idleSoundInterval = 5f;

    protected Character m_character;
    protected ZNetView m_nview;
    private Vector3 m_spawnPoint;
    private float m_wanderAngle;
    private float m_idleSoundTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        m_wanderAngle = GetInstanceID() % 360;
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
    }

    /// <summary>One tick; false when this client does not run the creature's mind.</summary>
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead())
            return false;
        EffectArea fire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire, 3f);
        if (fire != null)
        {
            Vector3 away = transform.position - fire.transform.position;
            away.y = 0f;
            m_character.SetMoveDir(away.sqrMagnitude > 0f ? away.normalized : Vector3.forward);
            return false;
        }
        return true;
    }

    protected void MoveTowards(Vector3 point, float stopDistance)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        m_character.SetMoveDir(dir.magnitude > stopDistance ? dir.normalized : Vector3.zero);
    }

    // walks from point to point around the spawn point, a golden angle further each time
    protected void RandomMovement(float dt)
    {
        Vector3 target = m_spawnPoint + Quaternion.Euler(0f, m_wanderAngle, 0f) * Vector3.forward * m_randomMoveRange;
        if ((target - transform.position).sqrMagnitude < 1f) m_wanderAngle = (m_wanderAngle + 137.5f) % 360f;
        MoveTowards(target, 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DoIdleSound(float dt)
    {
        m_idleSoundTimer += dt;
        if (m_idleSoundTimer < m_idleSoundInterval) return;
        m_idleSoundTimer = 0f;
        m_idleSound.Create(transform.position, transform.rotation, null, 1f, -1, default(ZDOID));
    }

    public static bool IsEnemy(Character a, Character b)
    {
        return a.m_faction != b.m_faction;
    }

    /// <summary>The first hurt friend and the first friend within range (null where there is none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void HaveFriendsInRange(float range, out Character hurtFriend, out Character friend)
    {
        hurtFriend = null;
        friend = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || IsEnemy(m_character, c)) continue;
            if (Vector3.Distance(c.transform.position, transform.position) > range) continue;
            if (friend == null) friend = c;
            if (hurtFriend == null && c.GetHealth() < c.GetMaxHealth()) hurtFriend = c;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool HaveFriendInRange(List<Character> characters, float range)
    {
        foreach (Character c in characters)
            if (c != m_character && !IsEnemy(m_character, c) && Vector3.Distance(c.transform.position, transform.position) <= range)
                return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool HaveHurtFriendInRange(List<Character> characters, float range)
    {
        foreach (Character c in characters)
            if (c != m_character && !IsEnemy(m_character, c) && c.GetHealth() < c.GetMaxHealth()
                && Vector3.Distance(c.transform.position, transform.position) <= range)
                return true;
        return false;
    }
}
