// Stand-in for Valheim's MonoUpdaters: the one behaviour whose Unity callbacks step the game's components
// (each type keeps its live instances in a static Instances list), and ticks the creature AIs at 20 Hz.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonoUpdaters : MonoBehaviour
{
    private readonly List<IMonoUpdater> m_update = new List<IMonoUpdater>();
    private readonly List<IUpdateAI> m_ai = new List<IUpdateAI>();
    private float m_updateAITimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float fixedDeltaTime = Time.fixedDeltaTime;
        MonoUpdatersExtra.CustomFixedUpdate(m_update, Character.Instances, "MonoUpdaters.FixedUpdate.Character", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, Floating.Instances, "MonoUpdaters.FixedUpdate.Floating", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, Fish.Instances, "MonoUpdaters.FixedUpdate.Fish", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, Ship.Instances, "MonoUpdaters.FixedUpdate.Ship", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, RandomFlyingBird.Instances, "MonoUpdaters.FixedUpdate.RandomFlyingBird", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, Aoe.Instances, "MonoUpdaters.FixedUpdate.Aoe", fixedDeltaTime);
        MonoUpdatersExtra.CustomFixedUpdate(m_update, ZSyncTransform.Instances, "MonoUpdaters.FixedUpdate.ZSyncTransform", fixedDeltaTime);
        m_updateAITimer += fixedDeltaTime;
        if (m_updateAITimer >= 0.05f)
        {
            MonoUpdatersExtra.UpdateAI(m_ai, BaseAI.Instances, "MonoUpdaters.FixedUpdate.BaseAI", 0.05f);
            m_updateAITimer -= 0.05f;
        }
        MonoUpdatersExtra.CustomFixedUpdate(m_update, WaterTrigger.Instances, "MonoUpdaters.FixedUpdate.WaterTrigger", fixedDeltaTime);
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        float time = Time.time;
        MonoUpdatersExtra.CustomUpdate(m_update, Smoke.Instances, "MonoUpdaters.Update.Smoke", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, SmokeSpawner.Instances, "MonoUpdaters.Update.SmokeSpawner", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, ZSFX.Instances, "MonoUpdaters.Update.ZSFX", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, VisEquipment.Instances, "MonoUpdaters.Update.VisEquipment", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, FootStep.Instances, "MonoUpdaters.Update.FootStep", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, InstanceRenderer.Instances, "MonoUpdaters.Update.InstanceRenderer", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, EffectArea.Instances, "MonoUpdaters.Update.EffectArea", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, CraftingStation.Instances, "MonoUpdaters.Update.CraftingStation", deltaTime, time);
        MonoUpdatersExtra.CustomUpdate(m_update, LightFlicker.Instances, "MonoUpdaters.Update.LightFlicker", deltaTime, time);
    }

    private void LateUpdate()
    {
        float deltaTime = Time.deltaTime;
        MonoUpdatersExtra.CustomLateUpdate(m_update, ZSyncTransform.Instances, "MonoUpdaters.LateUpdate.ZSyncTransform", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, ZSyncAnimation.Instances, "MonoUpdaters.LateUpdate.ZSyncAnimation", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, CharacterAnimEvent.Instances, "MonoUpdaters.LateUpdate.CharacterAnimEvent", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, Heightmap.Instances, "MonoUpdaters.LateUpdate.Heightmap", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, ShipEffects.Instances, "MonoUpdaters.LateUpdate.ShipEffects", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, Tail.Instances, "MonoUpdaters.LateUpdate.Tail", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, LineAttach.Instances, "MonoUpdaters.LateUpdate.LineAttach", deltaTime);
        MonoUpdatersExtra.CustomLateUpdate(m_update, MeleeWeaponTrail.Instances, "MonoUpdaters.LateUpdate.MeleeWeaponTrail", deltaTime);
    }

    private void OnDestroy()
    {
        m_update.Clear();
        m_ai.Clear();
    }
}
