using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;
using Object = UnityEngine.Object;

namespace DorlaVan.Engine
{
    /// <summary>
    /// <para>
    /// Skips ZSyncTransform.OwnerSync and ZSyncTransform.ClientSync calls that would
    /// change nothing.
    /// </para>
    /// <para><b>OwnerSync</b>: for an owned object, the call is skipped while the transform's
    /// hasChanged tracker is not tripped, the cached position and velocity equal the
    /// current ones, the ZDO still holds the body velocities the body has, and the body's
    /// gravity flag is the one the game keeps.</para>
    /// <para><b>ClientSync</b>: for others' objects, a run that left the transform where the
    /// ZDO puts it, with the body (if any) asleep and gravity off, is recorded.  While the
    /// ZDO, its revision, its owner presence, its position and rotation and the transform
    /// position and rotation still equal that record, and the body is still asleep with
    /// gravity off, the call is skipped and only what that run would have done is repeated:
    /// the frame mark, clearing the temporary relative position and advancing the owner
    /// timer (capped at 2 seconds).</para>
    /// <para>Either side stands down while another mod transpiles its method.  With the
    /// verifier on, every 16th skip runs the game's code instead and checks that it
    /// changed nothing.</para>
    /// </summary>
    [EngineModule]
    [SuppressMessage("Style", "IDE1006", Justification = "Harmony method names")]
    public static class SyncIdleModule
    {
        private static readonly Feature s_owner = Features.Register(
            "SyncIdleOwner", true,
            "ZSyncTransform.OwnerSync is skipped for owned objects that are provably unchanged (same owner, transform unchanged, position/velocity equal to what was last written).");

        private static readonly Feature s_client = Features.Register(
            "SyncIdleClient", true,
            "Multiplayer: ZSyncTransform.ClientSync is skipped for others' objects whose inputs equal those of a previous run that moved nothing.");

        private static readonly Feature s_verify = Features.Register(
            "SyncIdleVerify", false,
            "Lab: every 16th SyncIdle skip runs the game's code instead and checks that it changed nothing.");

        // ---- private state, through the assembly's accessors -------------------

        /// <summary>States are pooled so the patches do not allocate.  One prefix and its
        /// postfix use exactly one state.</summary>
        public sealed class State
        {
            internal byte Mode;                // 1 = client candidate, 2 = client verify, 3 = owner verify

            internal ZSyncTransform Inst;
            internal ZDO Zdo;
            internal uint Revision;
            internal bool HasOwner;
            internal int Frame;
            internal float Timer;

            internal Vector3 Pos, Vel;
            internal Quaternion Rot;
            internal bool Gravity, Sleeping, HasBody;
        }

        private static readonly FieldRef<ZSyncTransform, uint> s_posRevision =
            AccessTools.FieldRefAccess<ZSyncTransform, uint>("m_posRevision");
        private static readonly FieldRef<ZSyncTransform, float> s_targetPosTimer =
            AccessTools.FieldRefAccess<ZSyncTransform, float>("m_targetPosTimer");
        private static readonly FieldRef<ZSyncTransform, int> s_lastUpdateFrame =
            AccessTools.FieldRefAccess<ZSyncTransform, int>("m_lastUpdateFrame");
        private static readonly FieldRef<ZSyncTransform, bool> s_wasOwner =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_wasOwner");
        private static readonly FieldRef<ZSyncTransform, Vector3> s_positionCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_positionCached");
        private static readonly FieldRef<ZSyncTransform, Vector3> s_velocityCached =
            AccessTools.FieldRefAccess<ZSyncTransform, Vector3>("m_velocityCached");
        private static readonly FieldRef<ZSyncTransform, Rigidbody> s_body =
            AccessTools.FieldRefAccess<ZSyncTransform, Rigidbody>("m_body");
        private static readonly FieldRef<ZSyncTransform, ZNetView> s_nview =
            AccessTools.FieldRefAccess<ZSyncTransform, ZNetView>("m_nview");
        private static readonly FieldRef<ZSyncTransform, bool> s_isKinematicBody =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_isKinematicBody");
        private static readonly FieldRef<ZSyncTransform, bool> s_haveTempRelPos =
            AccessTools.FieldRefAccess<ZSyncTransform, bool>("m_haveTempRelPos");
        private static readonly FieldRef<ZDO, Vector3> s_zdoRotation =
            AccessTools.FieldRefAccess<ZDO, Vector3>("m_rotation");
        private static MethodInfo s_ownerSync;
        private static MethodInfo s_clientSync;
        private static bool s_ownerForeign;
        private static bool s_clientForeign;
        private static float s_nextForeignCheck;

        private static readonly Stack<State> s_pool = new Stack<State>();

        private static State Rent(byte mode)
        {
            State s = s_pool.Count > 0 ? s_pool.Pop() : new State();
            s.Mode = mode;
            return s;
        }

        private static void Return(State s)
        {
            // References are cleared so a pooled state keeps no ZDO or component alive.
            s.Zdo = null;
            s.Inst = null;
            s.Mode = None;
            // Beyond 64 pooled states, extras are dropped and collected.
            if (s_pool.Count < PoolCap)
            {
                s_pool.Push(s);
            }
        }

        /// <summary>
        /// These values match the Mode codes listed in State.
        /// </summary>
        const byte None = 0, ClientCandidate = 1, ClientVerify = 2, OwnerVerify = 3;

        private const int PoolCap = 64;
        private const int Interval = 1024;
        private const int SampleEvery = 16;
        private const float OwnerTimer = 2f;

        // ---- the gated counter and its recovery --------------------------------

        private const string LabOwners = "valheim.dorlavan.lab";
        private const float ForeignCheckSeconds = 10f;

        /// <summary>
        /// Entries leave only through OnDisable, a verify mismatch or a clear, so the count can
        /// grow with the number of live synced objects.
        /// </summary>
        private static readonly Dictionary<ZSyncTransform, ClientIdle> s_idle =
            new Dictionary<ZSyncTransform, ClientIdle>(new ByReference());

        /// <summary>Reference equality and the runtime hash, not UnityEngine.Object's
        /// overloaded equality.</summary>
        private sealed class ByReference : IEqualityComparer<ZSyncTransform>
        {
            public bool Equals(ZSyncTransform a, ZSyncTransform b) => ReferenceEquals(a, b);
            public int GetHashCode(ZSyncTransform o) => RuntimeHelpers.GetHashCode(o);
        }

        /// <summary>
        /// The inputs and outputs of a ClientSync run that changed nothing: the ZDO, its
        /// revision and owner presence, the ZDO position and rotation, and the transform
        /// position and rotation.  The prefix skips while all of them still match.
        /// </summary>
        private sealed class ClientIdle
        {
            internal ZDO Zdo;
            internal uint Revision;
            internal bool HasOwner;
            internal Vector3 ZdoPosition;
            internal Vector3 ZdoRotation;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        public static long OwnerSkipped;
        public static long ClientSkipped;
        public static long ClientRecorded;
        public static long VerifyChecks;
        public static long VerifyMismatches;

        public static int ClientRecords => s_idle.Count;
        public static bool OwnerStoodDown => s_ownerForeign;
        public static bool ClientStoodDown => s_clientForeign;

        private static int s_countdown;
        private static int s_sample;

        private static void Install(Harmony harmony)
        {
            // Everything this module reads or calls is in this list; if the game changes,
            // the install throws and the build fails here, not mid-run.
            s_ownerSync = AccessTools.DeclaredMethod(typeof(ZSyncTransform), "OwnerSync");
            // The float overload is requested explicitly so that only ClientSync(float) is
            // patched.
            s_clientSync = AccessTools.DeclaredMethod(typeof(ZSyncTransform), "ClientSync", new[] { typeof(float) });
            var onDisable = AccessTools.DeclaredMethod(typeof(ZSyncTransform), "OnDisable");
            if (s_ownerSync == null || s_clientSync == null || onDisable == null)
            {
                throw new MissingMethodException("SyncIdle: ZSyncTransform.OwnerSync/ClientSync/OnDisable not found (game update?)");
            }

            Type me = typeof(SyncIdleModule);
            harmony.Patch(onDisable, postfix: new HarmonyMethod(me, nameof(Disabled)));
            // Priority.Last runs these patches after other prefixes, so __runOriginal already
            // shows whether an earlier prefix cancelled the call. A cancelled call is passed
            // through untouched.
            harmony.Patch(s_ownerSync, new HarmonyMethod(me, nameof(OwnerBefore)) { priority = Priority.Last }, new HarmonyMethod(me, nameof(OwnerAfter)) { priority = Priority.Last });
            harmony.Patch(s_clientSync, new HarmonyMethod(me, nameof(ClientBefore)) { priority = Priority.Last }, new HarmonyMethod(me, nameof(ClientAfter)) { priority = Priority.Last });

            // Switching a side resets its state; disabled objects clear their own entries.
            s_owner.Switched += (bool _) => { s_nextForeignCheck = 0f; };
            // Only the client side keeps records, so only it has state to clear. Resetting the
            // check time makes the next countdown expiry look again at once.
            s_client.Switched += (bool _) => { s_idle.Clear(); s_nextForeignCheck = 0f; };
            s_verify.Switched += (bool _) => { s_sample = 0; };
        }

        // ---- the counter, and its recovery --------------------------------

        /// <summary>
        /// Every 1024 calls, and at most once per ten seconds, looks for transpilers or IL
        /// manipulators on OwnerSync and ClientSync.  Patches owned by this mod or by the
        /// lab namespace do not count; any other makes that side stand down.
        /// </summary>
        private static void CheckForeign()
        {
            s_countdown = Interval;
            float now = Time.unscaledTime;
            // A throttled check still resets the countdown, so the next attempt comes after
            // another 1024 calls.
            if (now < s_nextForeignCheck)
            {
                return;
            }
            s_nextForeignCheck = now + ForeignCheckSeconds;

            bool ownerForeign;
            bool clientForeign;
            try
            {
                ownerForeign = ForeignTranspiler(s_ownerSync);
                clientForeign = ForeignTranspiler(s_clientSync);
            }
            catch (Exception e)
            {
                // Unreadable patch info: both sides stand down.
                EnginePlugin.Log?.LogWarning("SyncIdle: reading Harmony patch info failed, the game's code runs: " + e.Message);
                // Both flags are forced on, so the game's code runs on both sides until a later
                // check reads the info again.
                ownerForeign = clientForeign = true;
            }

            if (ownerForeign != s_ownerForeign)
            {
                EnginePlugin.Log?.LogInfo(ownerForeign ? "SyncIdleOwner: another mod transpiles ZSyncTransform.OwnerSync, standing down." : "SyncIdleOwner: active.");
            }
            if (clientForeign != s_clientForeign)
            {
                EnginePlugin.Log?.LogInfo(clientForeign ? "SyncIdleClient: another mod transpiles ZSyncTransform.ClientSync, standing down." : "SyncIdleClient: active.");
                // Records are cleared on any change of the client flag, so none survive a period
                // when other code may have changed ClientSync.
                s_idle.Clear();
            }
            s_ownerForeign = ownerForeign;
            s_clientForeign = clientForeign;
        }

        private static bool ForeignTranspiler(MethodBase method)
        {
            var patches = Harmony.GetPatchInfo(method);
            return patches != null && (Foreign(patches.Transpilers) || Foreign(patches.ILManipulators));
        }

        private static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null)
            {
                return false;
            }
            foreach (Patch p in patches)
            {
                // An owner that is null or carries neither this mod's ID nor the lab prefix counts
                // as foreign. The prefix match is ordinal.
                if (p.owner != "valheim.dorlavan.engine" && (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }

        // ---- OwnerSync ---------------------------------------------------------

        private static bool OwnerBefore(
            ZSyncTransform __instance, bool __runOriginal, out State __state,
            ZNetView ___m_nview, Rigidbody ___m_body, Projectile ___m_projectile,
            bool ___m_wasOwner, bool ___m_syncPosition, bool ___m_syncBodyVelocity,
            bool ___m_characterParentSync, bool ___m_useGravity,
            Vector3 ___m_positionCached, Vector3 ___m_velocityCached)
        {
            __state = null;
            // A call that is off, already cancelled, not owned, or using character parent sync
            // goes straight to the game.
            if (!s_owner.On || !__runOriginal || !___m_wasOwner || ___m_characterParentSync)
            {
                return true;
            }
            // The countdown is shared by both sides and starts at zero, so the very first patched
            // call runs CheckForeign.
            if (--s_countdown <= 0)
            {
                CheckForeign();
            }
            if (s_ownerForeign)
            {
                return true;
            }

            ZDO zdo = ___m_nview.GetZDO();
            // The owner side only acts while this client still owns the ZDO.
            if (zdo == null || !zdo.IsOwner())
            {
                return true;
            }

            Transform t = __instance.transform;
            if (t.hasChanged)
            {
                return true;
            }
            Vector3 pos = t.position;
            if (pos.y < -5000f)
            {
                return true;                    // the off-world vanish path
            }

            // Unity's bool conversion is false for a missing body and for a destroyed one.
            bool hasBody = ___m_body;
            if (___m_syncPosition)
            {
                Vector3 cur, curVel;
                if (hasBody)
                {
                    cur = ___m_body.position;
                    curVel = ___m_body.linearVelocity;
                }
                else
                {
                    if (___m_projectile != null)
                    {
                        return true;            // a projectile without body: leave to the game
                    }
                    cur = pos;
                    curVel = Vector3.zero;
                }
                // Exact comparison: any change in position or velocity, however small, lets the
                // game run.
                if (!___m_positionCached.Equals(cur) || !___m_velocityCached.Equals(curVel))
                {
                    return true;
                }
            }

            if (hasBody)
            {
                if (___m_syncBodyVelocity)
                {
                    // The ZDO still holds the velocity the last write put there (the
                    // nothing-written-in-between precondition, checked here so that nothing
                    // is assumed).
                    if (!ZDOExtraData.GetVec3(zdo.m_uid, ZDOVars.s_bodyVelHash, out Vector3 bv)
                        || !bv.Equals(___m_body.linearVelocity))
                    {
                        return true;
                    }
                    if (!ZDOExtraData.GetVec3(zdo.m_uid, ZDOVars.s_bodyAVelHash, out Vector3 ba)
                        || !ba.Equals(___m_body.angularVelocity))
                    {
                        return true;
                    }
                }
                if (___m_body.useGravity != ___m_useGravity)
                {
                    return true;
                }
            }

            // With the verifier on, every 16th skip runs the game's code and is checked after.
            if (s_verify.On && (++s_sample & (SampleEvery - 1)) == 0)
            {
                State s = Rent(OwnerVerify);
                __state = s;
                s.Zdo = zdo;
                // Any write to the ZDO changes DataRevision, so this snapshot is enough to catch
                // one.
                s.Revision = zdo.DataRevision;
                s.Pos = ___m_positionCached;
                s.Vel = ___m_velocityCached;
                s.HasBody = hasBody;
                if (hasBody)
                {
                    s.Gravity = ___m_body.useGravity;
                    // The sleep state is captured because a useGravity write by the game can wake
                    // the body.
                    s.Sleeping = ___m_body.IsSleeping();
                }
                return true;
            }

            OwnerSkipped++;
            return false;
        }

        private static void OwnerAfter(ZSyncTransform __instance, State __state)
        {
            if (__state == null)
            {
                return;
            }
            try
            {
                VerifyOwner(__instance, __state);
            }
            finally
            {
                Return(__state);
            }
        }

        private static void VerifyOwner(ZSyncTransform __instance, State __state)
        {
            VerifyChecks++;
            string bad = null;

            // What the skip would have omitted: any write to the ZDO changes its revision.
            if (__state.Zdo.DataRevision != __state.Revision)
            {
                bad = "the game wrote the ZDO";
            }
            else if (!s_wasOwner(__instance))
            {
                bad = "ownership changed";
            }
            else if (__instance.transform.hasChanged)
            {
                bad = "transform.hasChanged left true";
            }
            else if (!s_positionCached(__instance).Equals(__state.Pos) || !s_velocityCached(__instance).Equals(__state.Vel))
            {
                bad = "cached position/velocity changed";
            }
            else if (__state.HasBody)
            {
                Rigidbody b = s_body(__instance);
                if (b.useGravity != __state.Gravity)
                {
                    bad = "useGravity changed";
                }
                else if (b.IsSleeping() != __state.Sleeping)
                {
                    bad = "the useGravity write changed the sleep state";
                }
            }

            if (bad != null)
            {
                Mismatch(__instance, "owner", bad);
            }
        }

        // ---- ClientSync --------------------------------------------------------

        private static bool ClientBefore(
            ZSyncTransform __instance, float dt, bool __runOriginal, out State __state,
            ZNetView ___m_nview)
        {
            __state = null;
            if (!s_client.On || !__runOriginal)
            {
                return true;
            }
            ZDO zdo = ___m_nview.GetZDO();
            if (zdo == null || zdo.IsOwner())
            {
                return true;                    // the owner path, never touched
            }
            // Synced scale, character parent sync, a kinematic body, or position sync turned off
            // all go to the game's code.
            if (!__instance.m_syncPosition || __instance.m_characterParentSync || __instance.m_syncScale
                || s_isKinematicBody(__instance))
            {
                return true;
            }

            uint revision = zdo.DataRevision;
            // Equal revisions mean the transform already applied the ZDO's latest value.
            if (revision != s_posRevision(__instance))
            {
                return true;                    // a new value arrived
            }
            bool hasOwner = zdo.HasOwner();
            ref float targetPosTimer = ref s_targetPosTimer(__instance);
            // With an owner, the target is the ZDO position plus velocity times this timer. Only
            // at the cap does that target stay fixed from call to call.
            if (hasOwner && targetPosTimer != OwnerTimer)
            {
                return true;
            }
            int frame = Time.frameCount;
            ref int lastFrame = ref s_lastUpdateFrame(__instance);
            // The skip stamps this frame, so a call that finds the stamp already set for the
            // current frame goes to the game's code.
            if (lastFrame == frame)
            {
                return true;
            }

            if (--s_countdown <= 0)
            {
                CheckForeign();
            }
            if (s_clientForeign)
            {
                return true;
            }

            Transform t = __instance.transform;
            Vector3 tpos = t.position;
            Quaternion trot = t.rotation;

            // The fast path: the inputs equal those recorded from a run that moved nothing,
            // and the body (if any) is asleep with gravity off.
            if (s_idle.TryGetValue(__instance, out ClientIdle rec)
                && ReferenceEquals(rec.Zdo, zdo) && rec.Revision == revision && rec.HasOwner == hasOwner
                && rec.ZdoPosition.Equals(zdo.GetPosition()) && rec.ZdoRotation.Equals(s_zdoRotation(zdo))
                && rec.Position.Equals(tpos) && rec.Rotation.Equals(trot))
            {
                Rigidbody body = s_body(__instance);
                // No body at all, or a destroyed one, counts as at rest.
                if (!body || (!body.useGravity && body.IsSleeping()))
                {
                    // With the verifier on, every 16th skip runs the game's ClientSync and
                    // is checked after.
                    if (s_verify.On && (++s_sample & (SampleEvery - 1)) == 0)
                    {
                        State s = Rent(ClientVerify);
                        __state = s;
                        // The timer is saved before the run. Without an owner, VerifyClient
                        // expects it unchanged.
                        s.Timer = targetPosTimer;
                        Fill(s, __instance, zdo, revision, hasOwner, frame, tpos, trot);
                        return true;
                    }
                    // These are the only effects a run that moved nothing has, so the skip repeats
                    // them by hand.
                    lastFrame = frame;
                    s_haveTempRelPos(__instance) = false;
                    if (hasOwner)
                    {
                        targetPosTimer += dt;
                        // The timer equals OwnerTimer on entry here, so it stays at the cap. For
                        // example, 2 + 0.016 = 2.016 is clamped back to 2.
                        targetPosTimer = Mathf.Min(targetPosTimer, OwnerTimer);
                    }
                    ClientSkipped++;
                    return false;
                }
            }

            // Otherwise the game's code runs, and the postfix records it if it changed nothing.
            State run = Rent(ClientCandidate);
            __state = run;
            Fill(run, __instance, zdo, revision, hasOwner, frame, tpos, trot);
            return true;
        }

        private static void Fill(State s, ZSyncTransform inst, ZDO zdo, uint revision, bool hasOwner, int frame, Vector3 tpos, Quaternion trot)
        {
            s.Inst = inst;
            s.Zdo = zdo;
            s.Revision = revision;
            s.HasOwner = hasOwner;
            s.Frame = frame;
            s.Pos = tpos;
            s.Rot = trot;
        }

        /// <summary>
        /// After a sampled skip, verifies the game's run; after a candidate run, records it
        /// if it changed nothing.
        /// </summary>
        private static void ClientAfter(State __state)
        {
            if (__state == null)
            {
                return;
            }
            try
            {
                // A verified run is not re-recorded. The record it was sampled from stays as it
                // is.
                if (__state.Mode == ClientVerify)
                {
                    VerifyClient(__state.Inst, __state);
                    return;
                }
                if (__state.Mode == ClientCandidate)
                {
                    Record(__state.Inst, __state);
                }
            }
            finally
            {
                Return(__state);
            }
        }

        /// <summary>
        /// Whether the transform already sits where ClientSync puts it: at the ZDO position
        /// (extrapolated by the ZDO velocity over the timer when there is an owner) and, if
        /// rotation is synced, at the ZDO rotation.
        /// </summary>
        private static bool GameWritesNothing(ZSyncTransform inst, ZDO zdo, bool hasOwner, Vector3 tpos, Quaternion trot)
        {
            Vector3 target = zdo.GetPosition();
            if (hasOwner)
            {
                Vector3 vel = zdo.GetVec3(ZDOVars.s_velHash, Vector3.zero);
                // Example: ZDO position (10,0,0), velocity (0.5,0,0) and timer 2 give a target of
                // (11,0,0).
                target += vel * s_targetPosTimer(inst);
            }
            // Tolerances are 0.001 in distance and 0.001 degrees in angle. Anything farther means
            // the game would write the transform.
            if (Vector3.Distance(tpos, target) > 0.001f)
            {
                return false;
            }
            if (inst.m_syncRotation && Quaternion.Angle(trot, zdo.GetRotation()) > 0.001f)
            {
                return false;
            }
            return true;
        }

        private static void Record(ZSyncTransform __instance, State __state)
        {
            ZDO zdo = __state.Zdo;
            // Each condition rejects a run whose inputs differ from the ones captured in the
            // prefix. Recording such a run would let later skips repeat something the game did not
            // do.
            if (s_lastUpdateFrame(__instance) != __state.Frame
                || zdo.IsOwner()                                 // a takeover inside the run
                || zdo.DataRevision != __state.Revision          // the ZDO could have moved underneath
                || s_posRevision(__instance) != __state.Revision // a concurrent replay applied a value
                || zdo.HasOwner() != __state.HasOwner            // the timer decision the run made changed
                || (__state.HasOwner && s_targetPosTimer(__instance) != OwnerTimer))
            {
                return;
            }

            Transform t = __instance.transform;
            Vector3 tpos = t.position;
            Quaternion trot = t.rotation;
            // The run must have left the transform exactly where the prefix saw it.
            if (!tpos.Equals(__state.Pos) || !trot.Equals(__state.Rot))
            {
                return;
            }
            if (!GameWritesNothing(__instance, zdo, __state.HasOwner, tpos, trot))
            {
                return;
            }
            Rigidbody body = s_body(__instance);
            if (body)
            {
                // Only a body that is asleep with gravity off is recorded.
                if (body.useGravity || !body.IsSleeping())
                {
                    return;
                }
                // With an owner and a synced body velocity, a nonzero ZDO body velocity
                // means the object is not at rest.
                if (__state.HasOwner && SyncsBodyVelocity(__instance))
                {
                    // A body velocity over 0.01 in magnitude, linear or angular, counts as motion
                    // even when the body sleeps.
                    if (zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero).magnitude > 0.01f
                        || zdo.GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero).magnitude > 0.01f)
                    {
                        return;
                    }
                }
            }

            // Create or overwrite the record.
            if (!s_idle.TryGetValue(__instance, out ClientIdle rec))
            {
                rec = new ClientIdle();
                s_idle.Add(__instance, rec);
            }
            // Overwriting reuses the record object, so re-recording a known instance does not
            // allocate.
            rec.Zdo = zdo;
            rec.Revision = __state.Revision;
            rec.HasOwner = __state.HasOwner;
            rec.ZdoPosition = zdo.GetPosition();
            rec.ZdoRotation = s_zdoRotation(zdo);
            rec.Position = tpos;
            rec.Rotation = trot;
            ClientRecorded++;
        }

        private static bool SyncsBodyVelocity(ZSyncTransform z) => z.m_syncBodyVelocity;

        private static void VerifyClient(ZSyncTransform inst, State s)
        {
            VerifyChecks++;
            string bad = null;

            Transform t = inst.transform;
            if (!t.position.Equals(s.Pos) || !t.rotation.Equals(s.Rot))
            {
                bad = "the game moved the transform";
            }
            else if (!GameWritesNothing(inst, s.Zdo, s.HasOwner, s.Pos, s.Rot))
            {
                bad = "the game wrote the transform (same value)";
            }
            else if (s_lastUpdateFrame(inst) != s.Frame)
            {
                bad = "m_lastUpdateFrame differs";
            }
            else if (s_posRevision(inst) != s.Revision || s.Zdo.DataRevision != s.Revision)
            {
                bad = "revision changed";
            }
            else if (s_targetPosTimer(inst) != (s.HasOwner ? OwnerTimer : s.Timer))
            {
                bad = "timer differs";
            }
            else
            {
                Rigidbody b = s_body(inst);
                if (b)
                {
                    if (b.useGravity || !b.IsSleeping())
                    {
                        bad = "body woke or gravity on";
                    }
                }
            }

            if (bad != null)
            {
                // After a mismatch the record is dropped, so this object runs the game's code
                // until a clean run records it again.
                s_idle.Remove(inst);
                Mismatch(inst, "client", bad);
            }
        }

        private static void Disabled(ZSyncTransform __instance)
        {
            // The count check skips hashing when nothing is recorded.
            if (s_idle.Count != 0)
            {
                s_idle.Remove(__instance);
            }
        }

        private static void Mismatch(ZSyncTransform inst, string side, string what)
        {
            VerifyMismatches++;
            // Only the first 20 mismatches are logged. The counter keeps counting after that.
            if (VerifyMismatches <= 20)
            {
                // The bool test also covers a destroyed object, whose name cannot be read.
                EnginePlugin.Log?.LogWarning($"SyncIdleVerify: {side} {(inst ? inst.name : "?")}: {what}");
            }
        }

        public static string Describe()
        {
            return $"owner skipped {OwnerSkipped}{(s_ownerForeign ? " (stood down)" : string.Empty)}; " +
                $"client skipped {ClientSkipped}, recorded {ClientRecorded}, records {s_idle.Count}{(s_clientForeign ? " (stood down)" : string.Empty)}; " +
                $"verify {VerifyChecks} checks, {VerifyMismatches} mismatches";
        }
    }
}
