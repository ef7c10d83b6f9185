// Stand-in for Valheim's FootStep: a character's steps. A step is sent to every client as the "Step" RPC
// (here: delivered to this client), and each client makes the step's effects where the foot came down. A
// character whose animator sends no foot events steps every step length it walks, while the main camera is
// within the footstep cull distance.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FootStep : MonoBehaviour, IMonoUpdater
{
    [Serializable]
    public class StepEffect
    {
        public string m_name = "";
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public List<StepEffect> m_effects = new List<StepEffect>();
    public float m_footstepCullDistance = 20f;
    public float m_stepLength = 1.5f;

    private ZNetView m_nview;
    private Character m_character;
    private bool m_animatedFeet;
    private Vector3 m_lastStep;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animatedFeet = GetComponentInChildren<CharacterAnimEvent>() != null;
        m_lastStep = transform.position;
    }

    public void CustomUpdate(float deltaTime, float time)
    {
        if (!m_animatedFeet) UpdateFootstep(deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFootstep(float dt)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || Vector3.Distance(transform.position, camera.transform.position) > m_footstepCullDistance) return;
        if (Vector3.Distance(m_lastStep, transform.position) < m_stepLength) return;
        m_lastStep = transform.position;
        OnFoot(null);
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

    /// <summary>A foot came down: the step (the ground's effect, the first one) goes to everybody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFoot(Transform foot)
    {
        if (m_nview == null || !m_nview.IsValid() || m_effects.Count == 0) return;
        Vector3 point = foot != null ? foot.position : transform.position;
        // This always uses the first effect and calls RPC_Step directly. Valheim picks the effect
        // by the ground's material and sends the Step RPC to everybody.
        RPC_Step(ZDOMan.GetSessionID(), 0, point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Step(long sender, int effectIndex, Vector3 point)
    {
        if (effectIndex < 0 || effectIndex >= m_effects.Count) return;
        foreach (GameObject prefab in m_effects[effectIndex].m_effectPrefabs)
            if (prefab != null) Instantiate(prefab, point, Quaternion.identity);
    }
}
