// Stand-in for Valheim's CharacterAnimEvent: takes the animation events of a character's animator; a
// walk clip's "FootStep" event puts a foot down. It joins MonoUpdaters' CharacterAnimEvent pass while
// enabled: there, while the main camera is within the foot IK range, feet that sank below the terrain are
// set on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public Transform[] m_feet = new Transform[0];
    public float m_footIKRange = 20f;

    private global::FootStep m_footStep;
    private ZNetView m_nview;

    private void Awake()
    {
        m_footStep = GetComponentInParent<global::FootStep>();
        m_nview = GetComponentInParent<ZNetView>();
    }

    public void CustomLateUpdate(float deltaTime)
    {
        UpdateFootIK();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFootIK()
    {
        Camera camera = Utils.GetMainCamera();
        if (m_feet.Length == 0 || camera == null || Vector3.Distance(transform.position, camera.transform.position) > m_footIKRange) return;
        foreach (Transform foot in m_feet)
        {
            if (foot != null && ZoneSystem.instance.GetGroundHeight(foot.position, out float ground) && foot.position.y < ground)
                foot.position = new Vector3(foot.position.x, ground, foot.position.z);
        }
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

    // a step of a clip that is only faintly blended in is not taken
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FootStep(AnimationEvent e)
    {
        if (e.animatorClipInfo.weight < 0.33f || m_footStep == null) return;
        m_footStep.OnFoot(transform);
    }
}
