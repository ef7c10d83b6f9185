/*
 * Hooks the game's creature footstep and idle-sound paths through Harmony so that duplicate or
 * unseen, unheard cosmetic effects are skipped. Install binds the config, caches private field
 * accessors, and patches CharacterAnimEvent.FootStep, FootStep.OnFoot and FootStep.RPC_Step; it
 * also transpiles BaseAI.DoIdleSound so that its effect creation goes through IdleCreate. Both
 * cull paths reduce effect prefabs to a cached reach via Measure. Judge or IdleInaudible then
 * compare that reach with the distances to the camera and audio listener, which Viewer caches once
 * per frame, and Elsewhere keeps anything near a portal. Verify mode hands a FootStep from the
 * OnFoot prefix to the RPC_Step prefix through s_expect, and the OnFoot postfix clears it again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine;

/// <summary>
/// Leaves creatures' animation-event footsteps to their owner while the owner's steps
/// arrive, and drops purely cosmetic footstep effects and idle sounds that are out of
/// sight and earshot. A step near a portal (DorlaVan loaded, or the KeepElsewhere
/// hook) is kept.
/// </summary>
[EngineModule]
public static class FootstepCullModule
{
    /// <summary>
    /// Read by BeforeAnimStep, and it gates NoteOwnerStep inside BeforeRpcStep; switching it either
    /// way empties the owner-step timestamps.
    /// </summary>
    public static readonly Feature OwnerOnlyFeature = Features.Register(
        "FootstepOwnerOnly", false,
        "Animation-event footsteps of creatures you do not own are left to their owner's broadcast while the owner's steps are arriving (the game makes one per animating client, duplicates in multiplayer); when the owner sends none you broadcast your own as the game does. No change in single-player.");

    /// <summary>
    /// Gates both the sender-side skip in BeforeOnFoot, which acts only with no peers, and the
    /// receiver-side cull in BeforeRpcStep; turning it on empties the prefab cache.
    /// </summary>
    public static readonly Feature CullFeature = Features.Register(
        "FootstepCull", false,
        "Purely cosmetic footstep effects farther from the camera than the game's own footstep distance and out of earshot are not instantiated (alone, the step is not even sent).");

    /// <summary>
    /// The transpiler swap stays in place whatever this says; when off, IdleCreate just forwards to
    /// EffectList.Create.
    /// </summary>
    public static readonly Feature IdleFeature = Features.Register(
        "IdleSoundCull", false,
        "Creature idle sounds (every 5 s per creature) that are only a sound are not instantiated when the creature is out of their hearing distance; the game's random draw is kept.");

    /// <summary>
    /// Acts only where BeforeOnFoot would have skipped the send: the send goes ahead and the
    /// FootStep is parked in s_expect for BeforeRpcStep to check.
    /// </summary>
    public static readonly Feature VerifyFeature = Features.Register(
        "FootstepCullVerify", false,
        "Lab: alone, steps the owner would not send are sent anyway and checked against the receiver's cull (FootstepCull's two halves must agree). Slower.");

    /// <summary>
    /// Metres from the game camera beyond which a footstep effect is not shown
    /// (when also out of earshot). 0: each creature's own m_footstepCullDistance
    /// (20 m by default), the one the game uses for its own curve-driven footsteps.
    /// </summary>
    public static float StepDistance;

    /// <summary>
    /// When set, Elsewhere calls this with the effect position and radius instead of doing the
    /// DorlaVan portal check; true keeps the effect, and an exception from it also counts as keep.
    /// </summary>
    public static Func<Vector3, float, bool> KeepElsewhere;

    /// <summary>
    /// Metres added in Judge and IdleInaudible; the config binding overwrites this initial value
    /// when a config file is found.
    /// </summary>
    public static float SoundMargin = 10f;
    /// <summary>
    /// Threshold used by SourceReach; a change through config also empties the measurement cache,
    /// because cached reaches depend on it.
    /// </summary>
    public static float FloorGain = 0.005f;
    /// <summary>
    /// Compared against Time.unscaledTime differences, so game time scaling does not stretch it.
    /// </summary>
    public static float OwnerStepWindow = 1.2f;

    /// <summary>
    /// Replaced by the Harmony instance's Id in Install; ForeignTranspiler treats transpilers from
    /// this id, and from the literal default, as its own.
    /// </summary>
    private static string s_harmonyId = "valheim.dorlavan.engine";

    /// <summary>
    /// Statistics only: they are incremented and read by Report, and nothing here resets them.
    /// </summary>
    public static long AnimSteps, OwnerOnlySkipped, OwnerSilent, OwnerStepsSeen;
    public static long SendsSkipped, StepsSeen, StepsCulled;
    public static long StepsKeptAudible, StepsKeptElsewhere, StepsKeptNotCosmetic;
    public static long IdleCalls, IdleCulled, IdleKeptElsewhere;
    public static long VerifyChecks, VerifyMismatches, HookErrors;
    public static int PrefabsMeasured, PrefabsNotCosmetic;
    /// <summary>
    /// Whether each Harmony patch was applied; IdleSwapped is separate because the transpiler can
    /// be installed yet leave the method unchanged.
    /// </summary>
    public static bool OwnerOnlyPatched, SendPatched, StepPatched, IdlePatched, IdleSwapped;
    public static string IdleStatus = "not patched";

    /// <summary>
    /// FootStep instance ID mapped to the unscaled time of the latest step RPC received from the
    /// creature's current owner.
    /// </summary>
    private static readonly Dictionary<int, float> s_ownerStepAt = new Dictionary<int, float>();
    /// <summary>
    /// Reused scratch list, so pruning neither allocates nor removes entries from the dictionary
    /// while enumerating it.
    /// </summary>
    private static readonly List<int> s_pruneKeys = new List<int>();
    private static float s_pruneAt;

    /// <summary>
    /// Accessors to private game fields, bound by name in Install; only the portal map is wrapped
    /// in a try, so its absence is just logged.
    /// </summary>
    private static AccessTools.FieldRef<CharacterAnimEvent, FootStep> s_caeFootStep;
    private static AccessTools.FieldRef<FootStep, ZNetView> s_fsView;
    private static AccessTools.FieldRef<FootStep, Character> s_fsCharacter;
    private static AccessTools.FieldRef<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>> s_portals;

    private const string DorlaVanGuid = "valheim.dorlavan";

    /// <summary>
    /// Combined reach of a set of effect prefabs: the largest hearing distance, the largest shake
    /// range, and Never when any prefab is networked or not purely cosmetic. default(Reach) is zero
    /// reach and not Never.
    /// </summary>
    private struct Reach
    {
        public float Sound;
        public float Shake;
        public bool Never;

        /// <summary>
        /// p.Reach may be positive infinity, which later makes Judge return KeepAudible for this
        /// step.
        /// </summary>
        public Reach Max(PrefabInfo p) => new Reach
        {
            Sound = Mathf.Max(Sound, p.Reach),
            Shake = Mathf.Max(Shake, p.Shake),
            Never = Never || p.Networked || !p.Cosmetic,
        };

        public Reach Max(Reach r) => new Reach
        {
            Sound = Mathf.Max(Sound, r.Sound),
            Shake = Mathf.Max(Shake, r.Shake),
            Never = Never || r.Never,
        };
    }

    /// <summary>
    /// Only Cull drops a step; the Keep variants exist so callers can count why a step stayed.
    /// </summary>
    private enum Verdict
    {
        Keep,
        KeepNotCosmetic,
        KeepAudible,
        KeepElsewhere,
        Cull,
    }

    /// <summary>
    /// Config is bound before any patch so the first hooked calls already see configured values;
    /// each target is patched independently, so one missing method leaves the others working.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        s_harmonyId = harmony.Id;
        BindConfig();
        s_caeFootStep = AccessTools.FieldRefAccess<CharacterAnimEvent, FootStep>("m_footStep");
        s_fsView = AccessTools.FieldRefAccess<FootStep, ZNetView>("m_nview");
        s_fsCharacter = AccessTools.FieldRefAccess<FootStep, Character>("m_character");
        try
        {
            s_portals = AccessTools.FieldRefAccess<ZDOMan,
                    Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects");
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogWarning("FootstepCull: ZDOMan.m_portalObjects not found (" +
                e.Message + "); with DorlaVan and no KeepElsewhere hook nothing is culled.");
        }

        // Prefix only; a false return from BeforeAnimStep skips the game's animation-event step.
        OwnerOnlyPatched = Patch(harmony, AccessTools.DeclaredMethod(
            typeof(CharacterAnimEvent), "FootStep", new[] { typeof(AnimationEvent) }),
            nameof(BeforeAnimStep), null);
        // The prefix and postfix together bracket OnFoot, so s_expect is set only while OnFoot
        // runs.
        SendPatched = Patch(harmony, AccessTools.DeclaredMethod(
            typeof(FootStep), "OnFoot", new[] { typeof(Transform) }),
            nameof(BeforeOnFoot), nameof(AfterOnFoot));
        StepPatched = Patch(harmony, AccessTools.DeclaredMethod(
            typeof(FootStep), "RPC_Step", new[] { typeof(long), typeof(int), typeof(Vector3) }),
            nameof(BeforeRpcStep), null);
        try
        {
            var m = AccessTools.DeclaredMethod(typeof(BaseAI), "DoIdleSound");
            if (m == null)
            {
                EnginePlugin.Log.LogWarning("FootstepCull: BaseAI.DoIdleSound not found, idle sounds left as they are.");
            }
            else
            {
                // Priority.Last makes this transpiler run after others, and IdleTranspiler backs
                // off if any foreign transpiler is present.
                harmony.Patch(m, transpiler: new HarmonyMethod(
                    AccessTools.DeclaredMethod(typeof(FootstepCullModule), nameof(IdleTranspiler)))
                { priority = Priority.Last });
                IdlePatched = true;
            }
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogError("FootstepCull: BaseAI.DoIdleSound not patched: " + e);
        }

        // Cached measurements are dropped each time a cull is enabled, so prefabs are measured
        // again under the current settings.
        CullFeature.Switched += on => { if (on) ClearMeasured(); };
        IdleFeature.Switched += on => { if (on) ClearMeasured(); };
        // Dropping timestamps either way keeps old owner steps from counting as current once the
        // feature is on again.
        OwnerOnlyFeature.Switched += _ => s_ownerStepAt.Clear();
    }

    /// <summary>
    /// Returns whether patching worked; a null target or a Harmony exception is logged and turned
    /// into false instead of propagating, so Install carries on.
    /// </summary>
    private static bool Patch(Harmony harmony, System.Reflection.MethodInfo original, string prefix, string postfix)
    {
        if (original == null)
        {
            EnginePlugin.Log.LogWarning("FootstepCull: a target for " + prefix + " not found, left as it is.");
            return false;
        }
        try
        {
            harmony.Patch(original,
                new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FootstepCullModule), prefix)) { priority = Priority.Last },
                postfix == null ? null : new HarmonyMethod(AccessTools.DeclaredMethod(typeof(FootstepCullModule), postfix))
                { priority = Priority.Last });
            return true;
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogError("FootstepCull: " + original.DeclaringType?.Name + "." +
                original.Name + " not patched: " + e);
            return false;
        }
    }

    /// <summary>
    /// Fetches EnginePlugin's ConfigFile from the BepInEx manager object; when none is available,
    /// every tunable keeps its field initializer, and StepDistance stays 0.
    /// </summary>
    private static void BindConfig()
    {
        ConfigFile config = null;
        try { config = Chainloader.ManagerObject != null
                ? Chainloader.ManagerObject.GetComponent<EnginePlugin>()?.Config : null; }
        catch { }
        if (config == null)
        {
            return;
        }
        Bind(config, "Engine.Footsteps", "FootstepCullDistance", 0f, 0f, 500f,
            "Metres from the game camera beyond which a footstep effect is not shown (when also out of earshot). 0: each creature's own footstep distance (20 m by default), the one the game uses for its own curve-driven footsteps.",
            v => StepDistance = v);
        Bind(config, "Engine.Footsteps", "SoundMargin", 10f, 0f, 100f,
            "Metres added to a sound's hearing distance (and to a camera shake's range) before a footstep or idle sound is dropped (you move while it plays).",
            v => SoundMargin = v);
        Bind(config, "Engine.Footsteps", "SoundFloorGain", 0.005f, 0f, 1f,
            "A sound that never fades below this share of full volume (Logarithmic rolloff floor, or the end of a custom curve) counts as audible at any distance and is never dropped. 0.005 is about -46 dB. Higher drops more; check by ear first.",
            v => { FloorGain = v; ClearMeasured(); });
        Bind(config, "Engine.Footsteps", "OwnerStepWindow", 1.2f, 0.2f, 10f,
            "FootstepOwnerOnly: seconds since the owner's last footstep within which your own copy of a creature's step is left to the owner. Longer: fewer duplicates for slow walkers, a longer gap when the owner stops sending.",
            v => OwnerStepWindow = v);
    }

    /// <summary>
    /// Applies the value at once and again on every change; AcceptableValueRange keeps entries
    /// within min..max.
    /// </summary>
    private static void Bind(ConfigFile config, string section, string key, float def,
                             float min, float max, string description, Action<float> set)
    {
        var entry = config.Bind(section, key, def,
            new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        set(entry.Value);
        entry.SettingChanged += (_, __) => set(entry.Value);
    }

    // A client that does not own the creature skips its own animation-event step while
    // the owner's steps are arriving by RPC; when the owner sends none, the game's own
    // step stays.
    private static bool BeforeAnimStep(CharacterAnimEvent __instance, AnimationEvent e, bool __runOriginal)
    {
        // An earlier prefix already skipped the original; returning false keeps it skipped.
        if (!__runOriginal)
        {
            return false;
        }
        if (!OwnerOnlyFeature.On)
        {
            return true;
        }
        FootStep fs = s_caeFootStep(__instance);
        // Events with a missing FootStep or with animator clip weight below 0.33 go to the game
        // untouched and are not counted.
        if (!fs || e == null || e.animatorClipInfo.weight < 0.33)
        {
            return true;
        }
        ZNetView nview = s_fsView(fs);
        if (nview == null || !nview.IsValid() || nview.IsOwner())
        {
            return true;
        }
        ++AnimSteps;
        ZDO zdo = nview.GetZDO();
        // An owner ID of 0 means nobody owns the creature. Example with OwnerStepWindow 1.2: an
        // owner step at t=10.0 makes an event at t=11.0 be skipped (1.0 ≤ 1.2), while one at
        // t=11.5 runs the game's own step.
        if (zdo == null || zdo.GetOwner() == 0L || !OwnerSending(fs))
        {
            ++OwnerSilent;
            return true;
        }
        ++OwnerOnlySkipped;
        return false;
    }

    private static bool OwnerSending(FootStep fs) =>
        s_ownerStepAt.TryGetValue(fs.GetInstanceID(), out float t) &&
        Time.unscaledTime - t <= OwnerStepWindow;

    /// <summary>
    /// Records only RPCs received on a non-owner whose sender equals the ZDO's current owner, so a
    /// client's own step broadcasts never count as the owner's.
    /// </summary>
    private static void NoteOwnerStep(FootStep fs, long sender)
    {
        ZNetView nview = s_fsView(fs);
        if (nview == null || !nview.IsValid() || nview.IsOwner())
        {
            return;
        }
        ZDO zdo = nview.GetZDO();
        if (zdo == null || sender == 0L || sender != zdo.GetOwner())
        {
            return;
        }
        float now = Time.unscaledTime;
        s_ownerStepAt[fs.GetInstanceID()] = now;
        ++OwnerStepsSeen;
        // Pruning runs only above 256 entries and at most every 10 s. It drops entries older than
        // the window plus 1 s; with the default window that means entries older than 2.2 s.
        if (s_ownerStepAt.Count > 256 && now >= s_pruneAt)
        {
            s_pruneAt = now + 10f;
            s_pruneKeys.Clear();
            foreach (var kv in s_ownerStepAt)
            {
                if (now - kv.Value > OwnerStepWindow + 1f)
                {
                    s_pruneKeys.Add(kv.Key);
                }
            }
            foreach (var id in s_pruneKeys)
            {
                s_ownerStepAt.Remove(id);
            }
        }
    }

    /// <summary>
    /// Sender side: a step is skipped before it is broadcast only when there are no peers, so
    /// nobody else loses it. The local player's steps always go out.
    /// </summary>
    private static bool BeforeOnFoot(FootStep __instance, bool __runOriginal)
    {
        if (!__runOriginal)
        {
            return false;
        }
        if (!CullFeature.On || !Alone() || IsLocalPlayer(__instance))
        {
            return true;
        }
        ZNetView nview = s_fsView(__instance);
        if (nview == null || !nview.IsValid())
        {
            return true;
        }
        // No effect index is known here, so the union of all the creature's step effects is
        // judged. count:false keeps this check out of the receiver statistics.
        if (Judge(__instance, AllEffectsReach(__instance), count: false) != Verdict.Cull)
        {
            return true;
        }
        if (VerifyFeature.On)
        {
            // Verify mode lets the send happen and marks it, so BeforeRpcStep can confirm the
            // receiver's own cull agrees.
            s_expect = __instance;
            return true;
        }
        ++SendsSkipped;
        return false;
    }

    private static FootStep s_expect;

    /// <summary>
    /// Clearing here keeps a later, unrelated RPC_Step from being matched against this OnFoot.
    /// </summary>
    private static void AfterOnFoot()
    {
        s_expect = null;
    }

    /// <summary>
    /// False when there is no ZNet instance, so the sender-side skip needs a live network with zero
    /// peers.
    /// </summary>
    private static bool Alone()
    {
        ZNet net = ZNet.instance;
        return net != null && net.GetPeers().Count == 0;
    }

    private static bool IsLocalPlayer(FootStep fs)
    {
        var local = Player.m_localPlayer;
        return local != null && ReferenceEquals(s_fsCharacter(fs), local);
    }

    private static bool BeforeRpcStep(FootStep __instance, long sender, int effectIndex,
                                      bool __runOriginal)
    {
        // The expectation is consumed and the owner step is noted before the __runOriginal check,
        // so both happen even when another prefix has already skipped the RPC.
        bool expected = s_expect != null && ReferenceEquals(s_expect, __instance);
        if (expected)
        {
            s_expect = null;
        }
        if (OwnerOnlyFeature.On && __instance != null)
        {
            NoteOwnerStep(__instance, sender);
        }
        if (!__runOriginal)
        {
            return false;
        }
        if (!CullFeature.On || IsLocalPlayer(__instance))
        {
            return true;
        }
        IReadOnlyList<FootStep.StepEffect> effects = __instance.m_effects;
        // An out-of-range or null effect entry goes to the game untouched and is not counted.
        if (effects == null || effectIndex < 0 || effectIndex >= effects.Count ||
            effects[effectIndex] == null)
        {
            return true;
        }
        ++StepsSeen;
        // Unlike the sender, only the chosen effect's prefabs are measured; default starts the
        // fold from zero reach.
        var verdict = Judge(__instance, EffectReach(effects[effectIndex].m_effectPrefabs, default), count: true);
        if (expected)
        {
            ++VerifyChecks;
            if (verdict != Verdict.Cull)
            {
                ++VerifyMismatches;
                // Only the first 20 mismatches are logged; the counter keeps counting past that.
                if (VerifyMismatches <= 20)
                {
                    EnginePlugin.Log.LogWarning("FootstepCullVerify: " + __instance.name +
                        " step " + effectIndex + ": the sender would have skipped it but the receiver keeps it (" +
                        verdict + ").");
                }
            }
        }
        if (verdict != Verdict.Cull)
        {
            return true;
        }
        ++StepsCulled;
        return false;
    }

    /// <summary>
    /// Keeps in this order: not cosmetic, no camera, within camera reach, infinite sound, within
    /// sound reach of the listener, near a portal; anything else is Cull. The camera check uses the
    /// camera position, the sound check uses the listener position.
    /// </summary>
    private static Verdict Judge(FootStep fs, Reach reach, bool count)
    {
        if (reach.Never)
        {
            if (count)
            {
                ++StepsKeptNotCosmetic;
            }
            return Verdict.KeepNotCosmetic;
        }
        if (!Viewer(out Vector3 eye, out Vector3 ear))
        {
            return Verdict.Keep;
        }
        Vector3 p = fs.transform.position;
        float stepDist;
        if (StepDistance > 0f)
        {
            stepDist = StepDistance;
        }
        else
        {
            stepDist = fs.m_footstepCullDistance > 0f ? fs.m_footstepCullDistance : 20f;
        }
        // A shake widens the camera radius. Example: stepDist 20, Shake 15, margin 10 gives
        // max(20, 25) = 25 m.
        float reachCam = reach.Shake > 0f ? Mathf.Max(stepDist, reach.Shake + SoundMargin) : stepDist;
        if ((p - eye).sqrMagnitude <= reachCam * reachCam)
        {
            return Verdict.Keep;
        }
        float ear_r = stepDist;
        float sound = reach.Sound;
        if (sound > 0f)
        {
            if (float.IsPositiveInfinity(sound))
            {
                if (count)
                {
                    ++StepsKeptAudible;
                }
                return Verdict.KeepAudible;
            }
            // Example: Sound 30, margin 10 gives 40 m. A creature 45 m from the camera but 35 m
            // from the listener is KeepAudible; at 50 m the portal check runs with radius max(20,
            // 40) = 40.
            float soundR = sound + SoundMargin;
            if ((p - ear).sqrMagnitude <= soundR * soundR)
            {
                if (count)
                {
                    ++StepsKeptAudible;
                }
                return Verdict.KeepAudible;
            }
            ear_r = Mathf.Max(ear_r, soundR);
        }
        if (Elsewhere(p, ear_r))
        {
            if (count)
            {
                ++StepsKeptElsewhere;
            }
            return Verdict.KeepElsewhere;
        }
        return Verdict.Cull;
    }

    /// <summary>
    /// A null entry measures as s_unknown, which is not cosmetic, so it makes the whole Reach
    /// Never.
    /// </summary>
    private static Reach EffectReach(GameObject[] prefabs, Reach reach)
    {
        if (prefabs == null)
        {
            return reach;
        }
        foreach (var p in prefabs)
        {
            reach = reach.Max(Measure(p));
        }
        return reach;
    }

    private static Reach AllEffectsReach(FootStep fs)
    {
        var reach = new Reach();
        IReadOnlyList<FootStep.StepEffect> effects = fs.m_effects;
        if (effects == null)
        {
            return reach;
        }
        for (int i = 0; i < effects.Count; ++i)
        {
            FootStep.StepEffect se = effects[i];
            if (se != null)
            {
                reach = EffectReach(se.m_effectPrefabs, reach);
            }
        }
        return reach;
    }

    // Swaps DoIdleSound's single EffectList.Create call (its result discarded) for
    // IdleCreate; stands down when another patcher also transpiles the method.
    private static IEnumerable<CodeInstruction> IdleTranspiler(
        IEnumerable<CodeInstruction> code, System.Reflection.MethodBase original)
    {
        var instructions = new List<CodeInstruction>(code);
        string foreign = ForeignTranspiler(original);
        if (foreign != null)
        {
            // When Harmony reapplies patches this runs again, so IdleSwapped and the status are
            // set on every pass.
            IdleSwapped = false;
            ReportIdle("stood down: BaseAI.DoIdleSound is also transpiled by " + foreign);
            return instructions;
        }
        var create = AccessTools.DeclaredMethod(typeof(EffectList), nameof(EffectList.Create));
        var wrap = AccessTools.DeclaredMethod(typeof(FootstepCullModule), nameof(IdleCreate));
        int found = 0;
        int at = -1;
        for (int i = 0; i < instructions.Count; ++i)
        {
            if (create != null && instructions[i].Calls(create))
            {
                ++found;
                at = i;
            }
        }
        if (found == 1 && at + 1 < instructions.Count && instructions[at + 1].opcode == System.Reflection.Emit.OpCodes.Pop)
        {
            instructions[at].opcode = System.Reflection.Emit.OpCodes.Call;
            instructions[at].operand = wrap;
            IdleSwapped = true;
            ReportIdle("EffectList.Create -> IdleCreate");
        }
        else
        {
            IdleSwapped = false;
            ReportIdle(found + " EffectList.Create call(s) (the game has 1, result discarded); left as it is");
        }
        return instructions;
    }

    /// <summary>
    /// Logs only when the status text changes, so repeated transpiler runs do not spam the log.
    /// </summary>
    private static void ReportIdle(string status)
    {
        if (status == IdleStatus)
        {
            return;
        }
        IdleStatus = status;
        EnginePlugin.Log.LogInfo("FootstepCull: idle sounds: " + status);
    }

    /// <summary>
    /// Returns the owner of the first transpiler not from this module, or null; any exception while
    /// reading patch info counts as none.
    /// </summary>
    private static string ForeignTranspiler(System.Reflection.MethodBase original)
    {
        try
        {
            Patches info = original == null ? null : Harmony.GetPatchInfo(original);
            if (info == null)
            {
                return null;
            }
            foreach (var p in info.Transpilers)
            {
                if (p.owner != s_harmonyId && p.owner != "valheim.dorlavan.engine")
                {
                    return p.owner;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>EffectList.Create, unless the idle sound is out of earshot and near
    /// no portal; then nothing is instantiated.</summary>
    public static GameObject[] IdleCreate(EffectList list, Vector3 basePos,
        Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID exclusive)
    {
        if (IdleFeature.On && list != null)
        {
            ++IdleCalls;
            if (IdleInaudible(list, basePos))
            {
                ++IdleCulled;
                // Returning null instead of the created objects is fine here because the swapped
                // call site pops the result.
                return null;
            }
        }
        return list.Create(basePos, baseRot, baseParent, scale, variant, exclusive);
    }

    /// <summary>
    /// Culls only when every enabled prefab is sound-only, not networked, and has a finite positive
    /// reach. Disabled entries are ignored, and a list with none enabled is kept.
    /// </summary>
    private static bool IdleInaudible(EffectList list, Vector3 pos)
    {
        EffectList.EffectData[] prefabs = list.m_effectPrefabs;
        if (prefabs == null)
        {
            return false;
        }
        float reach = 0f;
        bool anyEnabled = false;
        foreach (var d in prefabs)
        {
            if (d == null || !d.m_enabled)
            {
                continue;
            }
            var p = Measure(d.m_prefab);
            if (!p.SoundOnly || p.Networked || p.Reach <= 0f ||
                float.IsPositiveInfinity(p.Reach))
            {
                return false;
            }
            anyEnabled = true;
            if (p.Reach > reach)
            {
                reach = p.Reach;
            }
        }
        if (!anyEnabled || !Viewer(out Vector3 eye, out Vector3 ear))
        {
            return false;
        }
        // Example: loudest reach 40, margin 10 gives r = 50. Only the listener distance matters
        // here, and the portal check uses the same 50 m.
        float r = reach + SoundMargin;
        if ((pos - ear).sqrMagnitude <= r * r)
        {
            return false;
        }
        if (Elsewhere(pos, r))
        {
            ++IdleKeptElsewhere;
            return false;
        }
        return true;
    }

    private static readonly Dictionary<int, PrefabInfo> s_measured = new Dictionary<int, PrefabInfo>();
    /// <summary>
    /// Infinite reach with Cosmetic and SoundOnly left false: prefabs that are missing or fail to
    /// measure are never culled by either path.
    /// </summary>
    private static readonly PrefabInfo s_unknown = new PrefabInfo { Reach = float.PositiveInfinity };

    /// <summary>Prefabs are measured again after a cull switch is turned on or
    /// FloorGain changes.</summary>
    private static void ClearMeasured()
    {
        s_measured.Clear();
        PrefabsMeasured = 0;
        PrefabsNotCosmetic = 0;
    }

    /// <summary>
    /// Reach is the largest source hearing distance, 0 with no source and infinite when any source
    /// never fades. Cosmetic is lost to a ZNetView or any unrecognised component, and SoundOnly
    /// also to visuals or shakes.
    /// </summary>
    private struct PrefabInfo
    {
        public float Reach;
        public float Shake;
        public bool Cosmetic;
        public bool SoundOnly;
        public bool Networked;
    }

    private enum Kind
    {
        Neutral,
        Sound,
        SoundHelper,
        Visual,
        Shake,
        Networked,
        Other,
    }

    /// <summary>
    /// Results are cached by instance ID, failures included, so a failing prefab is logged once.
    /// GetComponentsInChildren(true) includes inactive children. Null prefabs are not cached.
    /// </summary>
    private static PrefabInfo Measure(GameObject prefab)
    {
        if (prefab == null)
        {
            return s_unknown;
        }
        int id = prefab.GetInstanceID();
        if (s_measured.TryGetValue(id, out PrefabInfo info))
        {
            return info;
        }
        try
        {
            info = new PrefabInfo { Cosmetic = true, SoundOnly = true };
            float reach = 0f;
            var comps = prefab.GetComponentsInChildren<Component>(true);
            foreach (var c in comps)
            {
                var kind = Classify(c);
                if (kind == Kind.Neutral || kind == Kind.SoundHelper)
                {
                    continue;
                }
                if (kind == Kind.Sound)
                {
                    reach = Mathf.Max(reach, SourceReach((AudioSource)c));
                    continue;
                }
                if (kind == Kind.Visual)
                {
                    info.SoundOnly = false;
                    continue;
                }
                if (kind == Kind.Shake)
                {
                    info.SoundOnly = false;
                    info.Shake = Mathf.Max(info.Shake, Mathf.Max(0f, ((CamShaker)c).m_range));
                    continue;
                }
                if (kind == Kind.Networked)
                {
                    info.Networked = true;
                    info.Cosmetic = false;
                    info.SoundOnly = false;
                    continue;
                }
                info.Cosmetic = false;
                info.SoundOnly = false;
            }
            info.Reach = reach;
        }
        catch (Exception e)
        {
            info = s_unknown;
            EnginePlugin.Log.LogWarning("FootstepCull: " + prefab.name +
                " not measured, never culled: " + e.Message);
        }
        s_measured[id] = info;
        PrefabsMeasured = s_measured.Count;
        if (!info.Cosmetic)
        {
            ++PrefabsNotCosmetic;
        }
        return info;
    }

    /// <summary>
    /// Any component type not listed falls to Other, which makes the prefab non-cosmetic.
    /// </summary>
    private static Kind Classify(Component c)
    {
        if (c == null)
        {
            return Kind.Other;
        }
        if (c is Transform)
        {
            return Kind.Neutral;
        }
        if (c is AudioSource)
        {
            return Kind.Sound;
        }
        if (c is ZSFX || c is TimedDestruction || c is AudioLowPassFilter ||
            c is AudioHighPassFilter || c is AudioReverbFilter || c is AudioEchoFilter ||
            c is AudioDistortionFilter || c is AudioChorusFilter)
        {
            return Kind.SoundHelper;
        }
        if (c is Renderer || c is MeshFilter || c is ParticleSystem || c is Light ||
            c is LODGroup || c is LightFlicker || c is LightLod || c is EffectFade ||
            c is ParticleDecal)
        {
            return Kind.Visual;
        }
        if (c is CamShaker)
        {
            return Kind.Shake;
        }
        if (c is ZNetView)
        {
            return Kind.Networked;
        }
        return Kind.Other;
    }

    /// <summary>Hearing distance of a source; 0 without a source, positive infinity
    /// when it never fades below FloorGain (2D, unbounded or a high floor).</summary>
    private static float SourceReach(AudioSource s)
    {
        if (s == null)
        {
            return 0f;
        }
        float maxD = s.maxDistance;
        // Sources below 0.99 spatial blend, or with unusable max distance, never count as out of
        // earshot.
        if (s.spatialBlend < 0.99f || maxD <= 0f ||
            float.IsInfinity(maxD) || float.IsNaN(maxD))
        {
            return float.PositiveInfinity;
        }
        var zsfx = s.GetComponent<ZSFX>();
        // With a ZSFX present, the larger of its two volumes is taken as the peak; otherwise the
        // source volume is used.
        float peak = zsfx != null ? Mathf.Max(zsfx.m_maxVol, zsfx.m_minVol) : s.volume;
        switch (s.rolloffMode)
        {
            case AudioRolloffMode.Logarithmic:
                // Level at maxD is about minDistance/maxD × peak. With min 1, max 50, peak 1 that
                // is 0.02, above 0.005, so the source stays audible everywhere; with min 0.2 it is
                // 0.004, so the reach is 50.
                return s.minDistance / maxD * peak <= FloorGain ? maxD : float.PositiveInfinity;
            case AudioRolloffMode.Linear:
                return maxD;
            default:
                var curve = s.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                // The curve's value at its end, times the peak, is the floor; an empty curve gives
                // a floor of 0 and so a reach of maxD.
                float floor = curve is { length: > 0 } ? curve.Evaluate(1f) : 0f;
                return floor * peak <= FloorGain ? maxD : float.PositiveInfinity;
        }
    }

    private static int s_viewFrame = -1;
    private static Vector3 s_eye, s_ear;
    private static bool s_viewOk;

    /// <summary>
    /// Computed once per frame and shared by every step and idle check in that frame; without an
    /// active listener, the ear falls back to the camera position.
    /// </summary>
    private static bool Viewer(out Vector3 eye, out Vector3 ear)
    {
        int frame = Time.frameCount;
        if (frame != s_viewFrame)
        {
            s_viewFrame = frame;
            Camera cam = Utils.GetMainCamera();
            s_viewOk = cam != null;
            if (s_viewOk)
            {
                s_eye = cam.transform.position;
                AudioMan am = AudioMan.instance;
                AudioListener al = am != null ? am.GetActiveAudioListener() : null;
                s_ear = al != null ? al.transform.position : s_eye;
            }
        }
        eye = s_eye;
        ear = s_ear;
        return s_viewOk;
    }

    private static bool s_dorlaVan;
    private static float s_dorlaVanCheckAt, s_hookErrorAt;

    /// <summary>
    /// Without a hook, portal proximity matters only while DorlaVan is loaded; if the portal map
    /// could not be bound, everything is kept.
    /// </summary>
    private static bool Elsewhere(Vector3 pos, float radius)
    {
        Func<Vector3, float, bool> k = KeepElsewhere;
        if (k != null)
        {
            try { return k(pos, radius); }
            catch (Exception e)
            {
                ++HookErrors;
                // Errors from the hook are logged at most once every 10 s, though each one is
                // counted.
                if (Time.unscaledTime >= s_hookErrorAt)
                {
                    s_hookErrorAt = Time.unscaledTime + 10f;
                    EnginePlugin.Log.LogError("FootstepCull: KeepElsewhere threw (kept): " + e);
                }
                return true;
            }
        }
        if (!DorlaVanLoaded())
        {
            return false;
        }
        if (s_portals == null)
        {
            return true;
        }
        return NearPortal(pos, radius);
    }

    /// <summary>
    /// A positive result is remembered for good; a negative one is rechecked at most every 10 s,
    /// and the first call always checks.
    /// </summary>
    private static bool DorlaVanLoaded()
    {
        if (s_dorlaVan)
        {
            return true;
        }
        float now = Time.unscaledTime;
        if (now < s_dorlaVanCheckAt)
        {
            return false;
        }
        s_dorlaVanCheckAt = now + 10f;
        try { s_dorlaVan = Chainloader.PluginInfos.ContainsKey(DorlaVanGuid); }
        catch { s_dorlaVan = false; }
        return s_dorlaVan;
    }

    private static bool NearPortal(Vector3 pos, float radius)
    {
        ZDOMan man = ZDOMan.instance;
        Dictionary<ZoneSystem.SectorIndex, List<ZDO>> map = man != null ? s_portals(man) : null;
        if (map == null || map.Count == 0)
        {
            return false;
        }
        // Sectors are 64 m, shifted by half a sector so sector 0 spans -32..32. Example: x = 100,
        // radius 40 gives x0 = floor(92/64) = 1 and x1 = floor(172/64) = 2. The final test uses
        // full 3D distance.
        float r2 = radius * radius;
        const float sector = 64f;
        int x0 = Mathf.FloorToInt((pos.x - radius + sector * 0.5f) / sector);
        int x1 = Mathf.FloorToInt((pos.x + radius + sector * 0.5f) / sector);
        int z0 = Mathf.FloorToInt((pos.z - radius + sector * 0.5f) / sector);
        int z1 = Mathf.FloorToInt((pos.z + radius + sector * 0.5f) / sector);
        for (int z = z0; z <= z1; ++z)
        {
            for (int x = x0; x <= x1; ++x)
            {
                if (!map.TryGetValue(ZoneSystem.SectorToIndex(x, z), out List<ZDO> list) || list == null)
                {
                    continue;
                }
                for (int i = 0; i < list.Count; ++i)
                {
                    ZDO p = list[i];
                    if (p == null)
                    {
                        continue;
                    }
                    if ((p.GetPosition() - pos).sqrMagnitude <= r2)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// One-line summary of every counter and the idle patch status.
    /// </summary>
    public static string Report()
    {
        return
            $"FootstepCull: anim steps {AnimSteps} (owner-only skipped {OwnerOnlySkipped}, owner silent {OwnerSilent}; owner steps seen {OwnerStepsSeen}); " +
            $"sends skipped {SendsSkipped}; " +
            $"steps seen {StepsSeen}, culled {StepsCulled}, kept audible {StepsKeptAudible}, kept elsewhere {StepsKeptElsewhere}, kept not cosmetic {StepsKeptNotCosmetic}; " +
            $"idle {IdleCalls}, culled {IdleCulled}, kept elsewhere {IdleKeptElsewhere} ({IdleStatus}); " +
            $"prefabs measured {PrefabsMeasured} ({PrefabsNotCosmetic} not cosmetic); " +
            $"verify {VerifyChecks}/{VerifyMismatches} mismatches; hook errors {HookErrors}";
    }
}
