// Stand-in for Valheim's ZSyncTransform (a MonoBehaviour): keeps an object's transform and its ZDO in step.
// The owner writes where the object is (OwnerSync); the others move the transform to where the ZDO says,
// ahead by the owner's velocity for as long as no new position came (ClientSync, up to 2 s). MonoUpdaters
// calls the sync in its late update pass, over the enabled instances.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZSyncTransform : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private const float MaxExtrapolation = 2f;

    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Projectile m_projectile;
    private bool m_isKinematicBody;
    private bool m_useGravity = true;
    private bool m_wasOwner;
    private Vector3 m_positionCached;
    private Vector3 m_velocityCached;
    private uint m_posRevision = uint.MaxValue;
    private float m_targetPosTimer;
    private int m_lastUpdateFrame = -1;
    private bool m_haveTempRelPos;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_projectile = GetComponent<Projectile>();
        if (m_body)
        {
            m_isKinematicBody = m_body.isKinematic;
            m_useGravity = m_body.useGravity;
        }
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    public void CustomLateUpdate(float deltaTime)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.IsOwner()) OwnerSync();
        else ClientSync(deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        Instances.Remove(this);
        m_wasOwner = false;
        m_haveTempRelPos = false;
    }

    /// <summary>Writes what changed of the object's position, velocity, rotation and body to its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (!zdo.IsOwner()) return;
        Transform t = transform;
        if (t.position.y < -5000f)
        {
            ZNetScene.instance.Destroy(gameObject); // fell out of the world
            return;
        }
        if (m_syncPosition)
        {
            Vector3 position = m_body ? m_body.position : t.position;
            Vector3 velocity = m_body ? m_body.linearVelocity : Vector3.zero;
            if (!m_wasOwner || !m_positionCached.Equals(position) || !m_velocityCached.Equals(velocity))
            {
                zdo.SetPosition(position);
                zdo.Set(ZDOVars.s_velHash, velocity);
                m_positionCached = position;
                m_velocityCached = velocity;
            }
        }
        if (m_syncRotation && (t.hasChanged || !m_wasOwner)) zdo.SetRotation(t.rotation);
        if (m_body)
        {
            if (m_syncBodyVelocity)
            {
                zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
                zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
            }
            m_body.useGravity = m_useGravity;
        }
        t.hasChanged = false;
        m_wasOwner = true;
    }

    /// <summary>Moves the transform to the ZDO's position (ahead by its velocity while an owner drives it) and rotation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientSync(float dt)
    {
        m_wasOwner = false;
        int frame = Time.frameCount;
        if (m_lastUpdateFrame == frame) return;
        m_lastUpdateFrame = frame;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision != m_posRevision)
        {
            m_posRevision = zdo.DataRevision;
            m_targetPosTimer = 0f;
        }
        bool hasOwner = zdo.HasOwner();
        if (hasOwner) m_targetPosTimer = Mathf.Min(m_targetPosTimer + dt, MaxExtrapolation);
        Transform t = transform;
        if (m_syncPosition)
        {
            Vector3 target = zdo.GetPosition();
            if (hasOwner) target += zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero) * m_targetPosTimer;
            if (Vector3.Distance(t.position, target) > 0.001f) t.position = target;
        }
        if (m_syncRotation && Quaternion.Angle(t.rotation, zdo.GetRotation()) > 0.001f) t.rotation = zdo.GetRotation();
        m_haveTempRelPos = false;
    }
}
