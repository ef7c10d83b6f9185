// Stand-in for Valheim's Character: a creature or a player, with its health and level (kept in its ZDO), a
// faction, status effects, its eyes, and the walking that MonoUpdaters steps while this client owns it (what it
// moved, where it looks, how much noise it makes).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IMonoUpdater
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public int m_level = 1;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;
    public float m_eyeHeight = 1.6f;
    public Transform m_eye;
    public GameObject m_visual;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    private BaseAI m_baseAI;
    private readonly SEMan m_seman = new SEMan();
    private Vector3 m_moveDir;
    private bool m_run;
    private Vector3 m_currentVel;
    private Vector3 m_lookDir = Vector3.forward;
    private Quaternion m_lookYaw = Quaternion.identity;
    private Vector3 m_lastPos;
    private Vector3 m_lazyPos;
    private Vector3 m_lastGroundPoint;
    private float m_maxAirAltitude;
    private float m_noiseRange;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = Vector3.up * m_eyeHeight;
        }
        m_lastPos = m_lazyPos = m_lastGroundPoint = transform.position;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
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

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_seman.Update(fixedDeltaTime);
        m_lastPos = transform.position;
        if (m_moveDir != Vector3.zero)
        {
            transform.position += m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * fixedDeltaTime);
            Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
            if (flat.sqrMagnitude > 0f)
            {
                m_lookDir = flat.normalized;
                m_lookYaw = Quaternion.LookRotation(m_lookDir);
            }
        }
        m_currentVel = fixedDeltaTime > 0f ? (transform.position - m_lastPos) / fixedDeltaTime : Vector3.zero;
        m_lazyPos = Vector3.Lerp(m_lazyPos, transform.position, Mathf.Clamp01(fixedDeltaTime * 5f));
        m_lastGroundPoint = transform.position;
        m_maxAirAltitude = transform.position.y;
        UpdateNoise(fixedDeltaTime);
    }

    /// <summary>The direction the character walks in (zero: it stands), running or not.</summary>
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir; }

    public void SetRun(bool run) { m_run = run; }

    public virtual bool IsPlayer() { return false; }

    public virtual bool IsCrouching() { return false; }

    /// <summary>Sitting, lying or standing on something that carries it (nothing in the stand-in does).</summary>
    public virtual bool IsAttached() { return false; }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    }

    public BaseAI GetBaseAI() { return m_baseAI; }

    /// <summary>The middle of its body: the centre of its collider, else a metre up.</summary>
    public Vector3 GetCenterPoint()
    {
        Collider body = GetComponent<Collider>();
        return body != null && body.bounds.size != Vector3.zero ? body.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : m_currentVel; }

    public GameObject GetVisual() { return m_visual; }

    /// <summary>How far it is heard: the louder the faster it moves (running loudest, crouching least); the
    /// noise dies down over a second or two.</summary>
    public float GetNoiseRange() { return m_noiseRange; }

    private void UpdateNoise(float dt)
    {
        float speed = GetVelocity().magnitude;
        float noise = speed <= 0.1f ? 0f : (m_run ? 30f : 15f) * (IsCrouching() ? 0.5f : 1f);
        m_noiseRange = noise > m_noiseRange ? noise : Mathf.Max(noise, m_noiseRange - 10f * dt);
    }

    public float GetMaxHealth() { return m_health; }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public int GetLevel() { return m_level; }

    public bool IsDead() { return GetHealth() <= 0f; }

    /// <summary>Takes damage; at no health left the character dies and is removed.</summary>
    public void Damage(float damage)
    {
        if (IsDead()) return;
        SetHealth(GetHealth() - damage);
        if (IsDead()) ZNetScene.instance.Destroy(gameObject);
    }

    public SEMan GetSEMan() { return m_seman; }
}
