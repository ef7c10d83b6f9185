// Stand-in for Valheim's BaseAI: a creature's mind, ticked at 20 Hz by MonoUpdaters while this client owns
// the creature. It keeps away from fire, wanders around where it was spawned, makes its idle sound now and
// then, and can look for friends around it. It walks to a point along a path (found again at most once a
// second; the stand-in's path is the straight line), sees what lies in its view cone (all around once alerted)
// with nothing in between, and hears the players whose noise reaches it.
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

    public float m_viewAngle = 90f;
    public float m_hearRange = 40f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_animator;
    /// <summary>Asleep until it hears or sees a player.</summary>
    public bool m_sleeping;
    protected bool m_alerted;
    private readonly List<Vector3> m_path = new List<Vector3>();
    private float m_lastFindPathTime = -10f;
    private Vector3 m_lastFindPathTarget;
    private Vector3 m_spawnPoint;
    private float m_wanderAngle;
    private float m_idleSoundTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<ZSyncAnimation>();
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

    public bool IsAlerted() { return m_alerted; }

    public bool IsSleeping() { return m_sleeping; }

    public void StopMoving() { m_character.SetMoveDir(Vector3.zero); }

    /// <summary>Walks (or runs) in a direction.</summary>
    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetRun(run);
        m_character.SetMoveDir(new Vector3(dir.x, 0f, dir.z).normalized);
    }

    /// <summary>Goes towards the point along its path; true once within dist of it (it then stands).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        FindPath(point);
        Vector3 next = m_path.Count > 0 ? m_path[0] : point;
        MoveTowards(next - transform.position, run);
        return false;
    }

    private void FindPath(Vector3 target)
    {
        if (Time.time - m_lastFindPathTime < 1f && (target - m_lastFindPathTarget).sqrMagnitude < 1f) return;
        m_lastFindPathTime = Time.time;
        m_lastFindPathTarget = target;
        m_path.Clear();
        m_path.Add(target);
    }

    /// <summary>Whether the target is within view range, in the view cone (or anywhere once alerted) and, with
    /// the ray test, nothing solid stands between the eyes and the target's eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool isAlerted, bool useRaycast, Character target)
    {
        Vector3 head = target.m_eye.position;
        Vector3 to = head - eyePoint;
        if (to.magnitude > viewRange) return false;
        if (!isAlerted && Vector3.Angle(me.forward, new Vector3(to.x, 0f, to.z)) > viewAngle * 0.5f) return false;
        if (!useRaycast) return true;
        RaycastHit[] hits = Physics.RaycastAll(eyePoint, to, to.magnitude, s_solidMask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Character c = hit.collider.GetComponentInParent<Character>();
            if (c != target && c != m_character) return false;
        }
        return true;
    }

    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");

    /// <summary>Whether the target is a player within hearing range whose noise reaches this far.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Transform me, float hearRange, Character target)
    {
        if (!target.IsPlayer()) return false;
        float d = Vector3.Distance(me.position, target.transform.position);
        return d <= hearRange && d <= target.GetNoiseRange();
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
