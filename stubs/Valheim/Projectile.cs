// Stand-in for Valheim's Projectile: flies with gravity; each physics step it casts from where it was to
// where it is (a ray, or a sphere of m_rayRadius) and hits the nearest character or piece on the way.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public float m_damage = 10f;
    public float m_gravity;
    public float m_rayRadius;
    public float m_ttl = 4f;

    private const int c_rayMask = 1 | 1 << 9;

    private Vector3 m_vel;
    private Character m_owner;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        float distance = m_vel.magnitude * dt;
        transform.position = from + m_vel * dt;
        RaycastHit[] hits = m_rayRadius == 0f
            ? Physics.RaycastAll(from, m_vel, distance, c_rayMask)
            : Physics.SphereCastAll(from, m_rayRadius, m_vel, distance, c_rayMask);
        Collider nearest = null;
        float nearestDistance = float.MaxValue;
        Vector3 point = Vector3.zero;
        foreach (RaycastHit hit in hits)
        {
            if (m_owner != null && hit.collider.GetComponentInParent<Character>() == m_owner) continue;
            if (hit.distance < nearestDistance)
            {
                nearest = hit.collider;
                nearestDistance = hit.distance;
                point = hit.point;
            }
        }
        if (nearest != null) OnHit(nearest, point);
    }

    private void OnHit(Collider collider, Vector3 point)
    {
        m_didHit = true;
        transform.position = point;
        Character character = collider.GetComponentInParent<Character>();
        if (character != null) character.Damage(m_damage);
        ZNetScene.instance.Destroy(gameObject);
    }
}
