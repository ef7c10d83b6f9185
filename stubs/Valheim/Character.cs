// Stand-in for Valheim's Character: a creature or a player, with its health and level (kept in its ZDO), a
// faction, status effects, and the walking that MonoUpdaters steps while this client owns it.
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

    protected ZNetView m_nview;
    private readonly SEMan m_seman = new SEMan();
    private Vector3 m_moveDir;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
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
        if (m_moveDir != Vector3.zero) transform.position += m_moveDir * (m_walkSpeed * fixedDeltaTime);
    }

    /// <summary>The direction the character walks in (zero: it stands).</summary>
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir; }

    public float GetMaxHealth() { return m_health; }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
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
