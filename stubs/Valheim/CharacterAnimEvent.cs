// Stand-in for Valheim's CharacterAnimEvent: takes the animation events of a character's animator; a
// walk clip's "FootStep" event puts a foot down. It joins MonoUpdaters' CharacterAnimEvent pass while
// enabled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour, IMonoUpdater
{
    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    private global::FootStep m_footStep;

    private void Awake()
    {
        m_footStep = GetComponentInParent<global::FootStep>();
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
