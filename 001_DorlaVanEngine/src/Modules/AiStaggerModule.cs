using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Creature AI ticks (BaseAI.UpdateAI, 20 Hz) spread over the physics steps by phase instead of
    /// every AI being ticked in two of every five steps.
    ///
    /// The game's pattern: MonoUpdaters.FixedUpdate accumulates the fixed step and, while the timer is
    /// at least 0.05 s, runs ONE UpdateAI pass over all instances and subtracts 0.05 once. The stagger
    /// keeps the 20 Hz source (one tick per 0.05 s of fixed-step time) and each AI's tick sequence:
    /// every AI is assigned one of five phases and is ticked, with dt 0.05, on the step its phase is due.
    ///
    /// Instances DorlaVan marks slow (IsFarSlow) think every FarEvery (default 4) ticks and then get
    /// the ticks they owe as their dt; AIs no longer seen for a while are forgotten and their owed ticks
    /// count as dropped.
    ///
    /// Verify (lab): every staggered AI is checked by the scheduler's sequence numbers to receive every
    /// tick exactly once, and the friend scans AiFriendScanSkip would skip are counted there instead.
    ///
    /// Fail-open: another mod's patch on the timer block or the ticking call, a changed body or a method
    /// missing at load leaves the game's UpdateAI pass ticking every AI as usual.
    /// </summary>
    [EngineModule]
    public static class AiStaggerModule
    {
        internal static readonly Feature Stagger = Features.Register("AiStagger", false,
            "Creature AI ticks (20 Hz) are spread over all fixed steps by phase instead of all AIs in two steps out of five; each AI keeps the game's tick sequence and dt.");
        internal static readonly Feature FriendSkip = Features.Register("AiFriendScanSkip", true,
            "MonsterAI skips its once-a-second scans for friends when no item in the humanoid's inventory targets friends (the results would not be read).");
        internal static readonly Feature Verify = Features.Register("AiVerify", false,
            "Lab: checks that every AI receives every AI tick exactly once under AiStagger, and runs the friend scans anyway while counting the skips AiFriendScanSkip would make.");

        /// <summary>
        /// Must equal the game's constant exactly, since IsTimerBlock matches each ldc.r4 by float
        /// equality.
        /// </summary>
        private const float Tick = 0.05f;
        private const string Scope = "MonoUpdaters.FixedUpdate.BaseAI";
        /// <summary>
        /// Patches whose owner starts with this prefix are not counted as foreign, besides the
        /// engine's own id.
        /// </summary>
        private const string LabOwners = "valheim.dorlavan.lab";
        /// <summary>
        /// Foreign patches are looked for at most once per this many seconds of unscaled time;
        /// switching a feature forces a check on the next call.
        /// </summary>
        private const float ForeignCheckSeconds = 10.0f;

        public static bool StaggerPatched { get { return s_staggerPatched; } }
        public static bool StaggerForeign { get { return s_staggerForeign; } }
        public static bool StaggerActive { get { return s_lastOn; } }
        public static long Steps { get { return s_sched.StepCount; } }
        public static long SourceTicks { get { return s_sched.Sources; } }
        public static long Deliveries { get { return s_sched.Delivered; } }
        public static long Passes;
        public static int LastPass { get { return s_sched.LastPass; } }
        public static int MaxPass { get { return s_sched.MaxPass; } }
        /// <summary>
        /// Largest instance count the game's own pass would have ticked on one step, for comparison
        /// with MaxPass.
        /// </summary>
        public static int MaxGamePass;
        public static long VerifyChecks { get { return s_sched.VerifyChecks; } }
        public static long VerifyMismatches { get { return s_sched.VerifyMismatches; } }
        public static long SchedulerResets { get { return s_sched.Resets; } }

        public static bool FriendPatched { get { return s_friendPatched; } }
        public static bool FriendForeign { get { return s_friendForeign; } }
        public static long FriendScansRun;
        public static long FriendScansSkipped;
        public static long FriendWouldSkip;

        public static bool FarActive { get { return s_farOn; } }
        public static int FarEvery = 4;
        public static int FarTracked { get { return s_far.Count; } }
        public static long FarTicks;
        public static long FarSkipped;
        public static long FarThinks;
        public static long FarFlushes;
        public static long FarPasses;
        public static long FarDropped;
        public static long FarHookErrors;

        /// <summary>
        /// DorlaVan's far-AI hook: decides whether one AI is far enough to think at the slower rate.
        /// Unset means no AI is slowed; a hook that throws is skipped for FarHookRetrySeconds.
        /// </summary>
        public static Func<BaseAI, bool> IsFarSlow;

        /// <summary>Clears the per-pass peaks.</summary>
        public static void ResetPeaks()
        {
            s_sched.MaxPass = 0;
            MaxGamePass = 0;
        }

        public static string Describe()
        {
            return "AiStagger: patched " + StaggerPatched + ", active " + s_lastOn + ", foreign " + StaggerForeign +
                ", steps " + s_sched.StepCount + ", source ticks " + s_sched.Sources +
                ", deliveries " + s_sched.Delivered + ", pass last/max " + s_sched.LastPass + "/" + s_sched.MaxPass +
                " (game max " + MaxGamePass + "), phase load [" + string.Join(",", s_sched.Load) + "], " +
                "verify " + s_sched.VerifyChecks + "/" + s_sched.VerifyMismatches + " mismatches, sessions " + s_sched.Resets + "; " +
                "far AIs: hook " + (IsFarSlow != null ? "set" : "unset") + ", active " + s_farOn + ", every " + FarEvery +
                ", tracked " + s_far.Count + ", ticks " + FarTicks + ", skipped " + FarSkipped +
                ", thinks " + FarThinks + ", flushed " + FarFlushes + ", passes " + FarPasses + ", dropped " + FarDropped +
                ", hook errors " + FarHookErrors + "; " +
                "AiFriendScanSkip: patched " + FriendPatched + ", foreign " + FriendForeign +
                ", run " + FriendScansRun + ", skipped " + FriendScansSkipped + ", would skip " + FriendWouldSkip;
        }

        private static void Install(Harmony harmony)
        {
            // Each part installs independently, so a failure in one leaves the other in place.
            try { InstallStagger(harmony); }
            catch (Exception e)
            {
                s_staggerPatched = false;
                EnginePlugin.Log.LogError("AiStagger: not installed, AI ticks stay as in the game: " + e);
            }

            try { InstallFriendSkip(harmony); }
            catch (Exception e)
            {
                s_friendPatched = false;
                EnginePlugin.Log.LogError("AiFriendScanSkip: not installed, friend scans stay as in the game: " + e);
            }

            // Zeroing the next check time makes the foreign check run on the first call after a
            // switch.
            Stagger.Switched += _ => s_nextStaggerCheck = 0;
            FriendSkip.Switched += _ => s_nextFriendCheck = 0;
            Verify.Switched += on => s_sched.Verify = on;
            s_sched.Verify = Verify.On;
        }

        // ---------------------------------------------------------------- stagger

        private static AccessTools.FieldRef<MonoUpdaters, float> s_timer;
        private static AccessTools.FieldRef<MonoUpdaters, List<IUpdateAI>> s_container;
        private static MethodInfo s_fixedUpdate;
        private static MethodInfo s_updateAI;
        private static bool s_staggerPatched;
        private static bool s_staggerForeign;
        private static bool s_lastOn;
        private static bool s_broken;
        private static float s_nextStaggerCheck;
        private static MonoUpdaters s_owner;
        private static float s_probe;
        private static readonly Scheduler<IUpdateAI> s_sched = new Scheduler<IUpdateAI>();
        private static readonly List<IUpdateAI> s_subset = new List<IUpdateAI>();

        private const int MaxFarEvery = 8;
        private const long FarSweepSteps = 256;
        private const float FarHookRetrySeconds = 10.0f;
        /// <summary>
        /// Keys compare by identity, independent of any Equals or GetHashCode the AI types define.
        /// </summary>
        private static readonly Dictionary<IUpdateAI, FarEntry> s_far = new Dictionary<IUpdateAI, FarEntry>(FarByReference.Instance);
        private static readonly Stack<FarEntry> s_farPool = new Stack<FarEntry>();
        private static readonly List<IUpdateAI> s_farStale = new List<IUpdateAI>();
        /// <summary>
        /// Indexed by the number of ticks owed.
        /// </summary>
        private static readonly List<IUpdateAI>[] s_owed = NewGroups();
        private static Func<BaseAI, bool> s_farHook;
        private static bool s_farPath;
        private static bool s_farOn;
        private static int s_farNext;
        private static long s_farSweptAt;
        private static Delegate s_farBroken;
        private static float s_farBrokenAt;

        private sealed class FarByReference : IEqualityComparer<IUpdateAI>
        {
            public static readonly FarByReference Instance = new FarByReference();
            public bool Equals(IUpdateAI a, IUpdateAI b) { return ReferenceEquals(a, b); }
            public int GetHashCode(IUpdateAI o) { return RuntimeHelpers.GetHashCode(o); }
        }

        public sealed class Scheduler<T> where T : class
        {
            public const int Phases = 5;

            private sealed class Entry
            {
                public int Phase;
                public int PrevIndex = -1;
                public long SeenStep = -1;
                public long LastSeq = -1;
                public long Epoch = -1;
            }

            private sealed class ByReference : IEqualityComparer<T>
            {
                public static readonly ByReference Instance = new ByReference();
                public bool Equals(T a, T b) { return ReferenceEquals(a, b); }
                public int GetHashCode(T o) { return RuntimeHelpers.GetHashCode(o); }
            }

            private const int RingSize = 8;
            private const int LookAhead = 4;
            private const int SweepSteps = 512;
            private const byte None = 0;
            private const byte OffSource = 1;
            private const byte OnSource = 2;
            // Ring marks (0 none) and the source's sequence number; source kind: 1 off, 2 on
            private readonly byte[] m_src = new byte[RingSize];
            private readonly long[] m_at = new long[RingSize];
            private readonly long[] m_seq = new long[RingSize];

            private readonly Dictionary<T, Entry> m_entries = new Dictionary<T, Entry>(ByReference.Instance);
            private readonly int[] m_load = new int[Phases];
            private readonly int[] m_count = new int[Phases];
            private readonly List<T> m_stale = new List<T>();

            // The previous pass, for the streaming phase lookups
            private T[] m_prev = new T[64];
            private T[] m_cur = new T[64];
            private Entry[] m_prevE = new Entry[64];
            private Entry[] m_curE = new Entry[64];
            private int m_prevCount;

            private long m_step;
            private long m_epoch;
            private long m_lastWalk;
            private long m_onSources;
            private bool m_lastOn;
            private bool m_verify;

            public bool Verify
            {
                get { return m_verify; }
                set
                {
                    // Sequence numbers from before are no longer compared
                    if (value && !m_verify) m_epoch++;
                    m_verify = value;
                }
            }

            // Delivery-check failures: (item, step, previous sequence number, sequence number found)
            public Action<T, long, long, long> Mismatched;

            public long StepCount { get { return m_step; } }
            public int Tracked { get { return m_entries.Count; } }
            /// <summary>
            /// Returns a copy, so callers cannot alter the loads.
            /// </summary>
            public int[] Load { get { return (int[])m_load.Clone(); } }
            public long Resets;

            public long Sources;
            public long Delivered;
            public long Walks;
            public long Created;
            public long VerifyChecks;
            public long VerifyMismatches;
            public int LastPass;
            public int MaxPass;

            /// <summary>The phase an item was assigned, or -1 when it is not (or no longer) tracked.</summary>
            public int PhaseOf(T item)
            {
                Entry e;
                return item != null && m_entries.TryGetValue(item, out e) ? e.Phase : -1;
            }

            public void Reset()
            {
                // Clearing the ring marks keeps source ticks from before a reset from being
                // delivered afterwards. m_step keeps counting, so cleared slots never match a
                // later step.
                Array.Clear(m_src, 0, RingSize); Array.Clear(m_at, 0, RingSize); Array.Clear(m_seq, 0, RingSize);
                m_entries.Clear();
                Array.Clear(m_load, 0, Phases); Array.Clear(m_count, 0, Phases);
                m_stale.Clear();
                Array.Clear(m_prev, 0, m_prev.Length); Array.Clear(m_prevE, 0, m_prevE.Length);
                Array.Clear(m_cur, 0, m_cur.Length); Array.Clear(m_curE, 0, m_curE.Length);
                m_prevCount = 0;
                m_lastWalk = m_step;
                m_epoch++;
                LastPass = 0;
                Resets++;
            }

            /// <summary>
            /// Called once per fixed step: records whether the 20 Hz source ticked, then fills subset with
            /// the items due now (each once per tick, in the list's order) and returns their count.
            /// Switching on or off starts a new verify epoch.
            /// </summary>
            public int Step(bool tick, bool on, List<T> items, List<T> subset)
            {
                long s = ++m_step;
                // RingSize must be a power of two for this mask, and larger than Phases so the
                // five steps read below are still in the ring. With 8 slots, step 13 lands in slot
                // 5.
                int i = (int)(s & (RingSize - 1));
                m_at[i] = s;
                m_src[i] = tick ? (on ? OnSource : OffSource) : None;

                if (tick)
                {
                    Sources++;
                    // m_seq counts only the sources while on, so the deliveries one AI receives
                    // while on carry consecutive numbers, which Check relies on.
                    if (on) m_seq[i] = ++m_onSources;
                }

                if (on != m_lastOn)
                {
                    m_lastOn = on;
                    // A switch starts a new epoch, so Check never compares numbers across it.
                    m_epoch++;
                }

                if (s % SweepSteps == 0) Sweep(s);

                subset.Clear();

                byte due = 0;
                for (int o = 0; o < Phases; o++)
                {
                    long T0 = s - o;
                    int i0 = (int)(T0 & (RingSize - 1));
                    // Phase o is due when step s - o carried an on-source tick. A source tick at
                    // step T therefore reaches phase 0 at T, phase 1 at T + 1 and so on up to
                    // phase 4 at T + 4, so every AI gets it exactly once and at most four steps
                    // late. T0 > 0 keeps the zeroed m_at slots from matching step 0 at start.
                    // m_at[i0] == T0 rejects a slot the ring has since reused for a later step.
                    if (T0 > 0 && m_at[i0] == T0 && m_src[i0] == OnSource) due |= (byte)(1 << o);
                }

                if (due == 0)
                {
                    LastPass = 0;
                    return 0;
                }

                Walk(s, due, items, subset);
                LastPass = subset.Count;
                if (LastPass > MaxPass) MaxPass = LastPass;
                Delivered += LastPass;
                return LastPass;
            }

            private void Walk(long s, int due, List<T> items, List<T> subset)
            {
                Walks++;
                m_lastWalk = s;

                int n = items.Count;
                if (m_cur.Length < n)
                {
                    // The arrays grow by at least doubling, so a list that gains one AI at a time
                    // reallocates only now and then.
                    int grown = Math.Max(n, m_cur.Length * 2);
                    m_cur = new T[grown];
                    m_curE = new Entry[grown];
                }
                // The phase loads are rebuilt from the AIs actually present, so AIs that left free
                // their phase without a removal step.
                Array.Clear(m_count, 0, Phases);

                int cursor = 0; // previous-pass positions are claimed in increasing order
                for (int k = 0; k < n; k++)
                {
                    T item = items[k];
                    Entry e = null;

                    if (item != null)
                    {
                        // The list usually keeps its order between passes, so the next item is
                        // normally the one at the cursor and no dictionary lookup is needed.
                        if (cursor < m_prevCount && m_prev[cursor] == item)
                        {
                            e = m_prevE[cursor++];
                        }
                        else
                        {
                            // Up to LookAhead items that left the list in front of this one are
                            // skipped over. With two instances removed ahead, the match is found
                            // at cursor + 2 and the cursor moves past it.
                            for (int j = cursor + 1; j < m_prevCount && j <= cursor + LookAhead; j++)
                            {
                                if (m_prev[j] == item) { e = m_prevE[j]; cursor = j + 1; break; }
                            }

                            if (e == null)
                            {
                                if (m_entries.TryGetValue(item, out e))
                                {
                                    // The cursor moves past the item's old position only when that
                                    // position is still ahead. An item that moved backwards leaves
                                    // the cursor where it is.
                                    int p = e.PrevIndex;
                                    if (p >= cursor && p < m_prevCount && m_prev[p] == item) cursor = p + 1;
                                }
                                else
                                {
                                    e = new Entry();
                                    // The load is bumped at once so several newcomers within one
                                    // walk spread over the phases; the end of the walk overwrites
                                    // it from m_count anyway. For example, loads [3,2,2,2,2] give
                                    // the newcomer phase 1 and the next newcomer phase 2.
                                    e.Phase = Lightest();
                                    m_load[e.Phase]++;
                                    m_entries.Add(item, e);
                                    Created++;
                                }
                            }
                        }
                    }

                    // A null item has no entry; it counts toward phase 0 and is passed on in phase
                    // 0.
                    int phase = e != null ? e.Phase : 0;
                    m_count[phase]++;

                    // When this AI was missing from the previous step's walk, its run of sequence
                    // numbers breaks
                    if (Verify && e != null && e.SeenStep != s - 1 && e.SeenStep != s) e.LastSeq = -1;

                    if ((due & (1 << phase)) != 0)
                    {
                        subset.Add(item);
                        // An item listed twice gets the same sequence number on its second
                        // occurrence, and Check counts that as a mismatch.
                        if (Verify && e != null) Check(e, s, phase, item);
                    }

                    if (e != null)
                    {
                        e.PrevIndex = k;
                        e.SeenStep = s;
                    }
                    m_cur[k] = item;
                    m_curE[k] = e;
                }

                // Swap the arrays without copying: the previous pass's arrays (now m_cur) are overwritten
                // from the start next time, so their tail holds identities this pass no longer looks at.
                T[] t = m_prev; m_prev = m_cur; m_cur = t;
                Entry[] te = m_prevE; m_prevE = m_curE; m_curE = te;
                // Stale entries would pin the instances that left; only the ones a probe could
                // still reach for (a count that shrank) are cleared.
                Array.Clear(m_cur, 0, Math.Min(m_cur.Length, m_prevCount));
                Array.Clear(m_curE, 0, Math.Min(m_curE.Length, m_prevCount));
                // Updated only after the clear above, which needed the count of the arrays now in
                // m_cur.
                m_prevCount = n;
                // The provisional increments made for newcomers are replaced by this walk's
                // counts.
                Array.Copy(m_count, m_load, Phases);
            }

            private void Check(Entry e, long s, int phase, T item)
            {
                // The on-source number this pass carries for its phase; the sequence counter counts
                // only the sources while on, so every delivery follows the previous one by exactly one
                long T0 = s - phase;
                // This slot was written when T0 was an on-source, which the due mask guarantees
                // for this phase.
                long sq = m_seq[(int)(T0 & (RingSize - 1))];

                // The first delivery in an epoch, or the first after a gap, only records its
                // number.
                if (e.Epoch == m_epoch && e.LastSeq >= 0)
                {
                    VerifyChecks++;
                    if (sq != e.LastSeq + 1)
                    {
                        VerifyMismatches++;
                        if (Mismatched != null) Mismatched(item, s, e.LastSeq, sq);
                    }
                }
                e.LastSeq = sq;
                e.Epoch = m_epoch;
            }

            private int Lightest()
            {
                int best = 0;
                // Ties go to the lowest phase.
                for (int p = 1; p < Phases; p++) if (m_load[p] < m_load[best]) best = p;
                return best;
            }

            private void Sweep(long s)
            {
                m_stale.Clear();
                foreach (KeyValuePair<T, Entry> kv in m_entries)
                    if (kv.Value.SeenStep < s - SweepSteps) m_stale.Add(kv.Key);
                for (int i = 0; i < m_stale.Count; i++) m_entries.Remove(m_stale[i]);
                m_stale.Clear();

                // After a long run without walks, the previous-pass arrays are cleared so they
                // stop holding departed instances.
                if (s - m_lastWalk > SweepSteps && m_prevCount > 0)
                {
                    Array.Clear(m_prev, 0, m_prevCount); Array.Clear(m_prevE, 0, m_prevCount);
                    m_prevCount = 0;
                }
            }
        }

        // One list of owed instances per tick count, 1 to MaxFarEvery (index 0 unused).
        private static List<IUpdateAI>[] NewGroups()
        {
            List<IUpdateAI>[] groups = new List<IUpdateAI>[MaxFarEvery + 1];
            for (int u = 1; u <= MaxFarEvery; u++) groups[u] = new List<IUpdateAI>();
            return groups;
        }

        private static readonly FieldInfo s_timerField = AccessTools.Field(typeof(MonoUpdaters), "m_updateAITimer");
        private static readonly FieldInfo s_aiField = AccessTools.Field(typeof(MonoUpdaters), "m_ai");
        private static readonly MethodInfo s_instancesGetter = AccessTools.PropertyGetter(typeof(BaseAI), "Instances");
        private static readonly MethodInfo s_aiStep = AccessTools.DeclaredMethod(typeof(AiStaggerModule), nameof(AiStep));
        private static readonly Dictionary<string, string> s_reported = new Dictionary<string, string>();

        private static void InstallStagger(Harmony harmony)
        {
            s_timer = AccessTools.FieldRefAccess<MonoUpdaters, float>("m_updateAITimer");
            s_container = AccessTools.FieldRefAccess<MonoUpdaters, List<IUpdateAI>>("m_ai");
            s_fixedUpdate = AccessTools.DeclaredMethod(typeof(MonoUpdaters), "FixedUpdate");
            s_updateAI = AccessTools.DeclaredMethod(typeof(MonoUpdatersExtra), "UpdateAI");

            if (s_fixedUpdate == null || s_updateAI == null)
            {
                EnginePlugin.Log.LogWarning("AiStagger: MonoUpdaters.FixedUpdate or MonoUpdatersExtra.UpdateAI not found (game update?), left as in the game.");
                return;
            }

            // Session boundary: when the owning MonoUpdaters is destroyed, the scheduler and the
            // banked far ticks are discarded.
            try
            {
                MethodInfo destroyed = AccessTools.DeclaredMethod(typeof(MonoUpdaters), "OnDestroy");
                if (destroyed != null) harmony.Patch(destroyed, postfix: new HarmonyMethod(typeof(AiStaggerModule), nameof(UpdatersDestroyed)));
            }
            catch (Exception e)
            {
                EnginePlugin.Log.LogWarning("AiStagger: MonoUpdaters.OnDestroy not patched (the next session still starts afresh): " + e.Message);
            }

            // A transpiler puts the staggering call in front of the timer block; with priority Last it
            // runs after other mods' transpilers, so a block they changed is left alone.
            harmony.Patch(s_fixedUpdate,
                postfix: null,
                transpiler: new HarmonyMethod(typeof(AiStaggerModule), nameof(FixedUpdateIL)) { priority = Priority.Last });
        }

        private static void UpdatersDestroyed(MonoUpdaters __instance)
        {
            // Only the owner's destruction ends the session; AiStep adopts the next MonoUpdaters
            // that calls it.
            if (!ReferenceEquals(__instance, s_owner)) return;

            s_owner = null;
            s_sched.Reset();
            s_subset.Clear();
            ResetFar();
        }

        // MonoUpdaters.FixedUpdate:
        //   this.m_updateAITimer += deltaTime;
        //   if (this.m_updateAITimer >= 0.05f)
        //   {
        //       MonoUpdatersExtra.UpdateAI(this.m_ai, BaseAI.Instances, "...", 0.05f);
        //       this.m_updateAITimer -= 0.05f;
        //   }
        // A call of AiStep(this, deltaTime) is inserted in front of it; when it returns true the
        // block is jumped over.
        private static IEnumerable<CodeInstruction> FixedUpdateIL(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            // The timer block must be found exactly once.
            int at = -1;
            int found = 0;
            object ok = null;
            // The pattern reads c[i] through c[i + 22]; the last one is the instruction after the
            // block that carries the branch target.
            for (int i = 0; i + 22 < code.Count; i++)
            {
                object o;
                if (!IsTimerBlock(code, i, out o)) continue;
                found++;
                at = i;
                ok = o;
            }

            // Zero matches and several matches both leave the method unchanged, because the
            // inserted jump must belong to one block.
            if (found != 1)
            {
                s_staggerPatched = false;
                ReportOnce("stagger", "AiStagger: the AI timer block of MonoUpdaters.FixedUpdate was found " + found +
                    " times (changed by another mod or an update?), left as in the game.", true);
                return code;
            }

            // Inserted just before the block, with the block's own elapsed-time load. The labels and
            // exception blocks of the block's first instruction move to the first inserted one, so
            // jumps to the block now reach the call.
            CodeInstruction[] inserted = new CodeInstruction[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(code[at + 3].opcode, code[at + 3].operand),
                new CodeInstruction(OpCodes.Call, s_aiStep),
                new CodeInstruction(OpCodes.Brtrue, ok)
            };
            // The block start's labels go to the inserted ldarg.0, so a jump that targeted the
            // block now runs AiStep first. When AiStep returns true, brtrue goes to the label the
            // block's own blt.un used, which is the instruction right after the block, so the
            // whole block is skipped.
            MoveMarks(s_labels, code[at], inserted[0]);
            MoveMarks(s_blocks, code[at], inserted[0]);
            code.InsertRange(at, inserted);
            s_staggerPatched = true;
            ReportOnce("stagger", "AiStagger: MonoUpdaters.FixedUpdate AI timer block wrapped.", false);
            return code;
        }

        // Exactly this block, nothing may jump into it and no label may fall inside it, so the fall
        // path always begins at its first instruction and the rewrite may stand in for all of it.
        private static bool IsTimerBlock(List<CodeInstruction> c, int i, out object end)
        {
            end = null;
            if (!Is(c[i], OpCodes.Ldarg_0) ||
                !Is(c[i + 1], OpCodes.Ldarg_0) ||
                !LoadsField(c[i + 2], s_timerField) ||
                !IsLocalOrArgLoad(c[i + 3]) ||
                !Is(c[i + 4], OpCodes.Add) ||
                !StoresField(c[i + 5], s_timerField) ||
                !Is(c[i + 6], OpCodes.Ldarg_0) ||
                !LoadsField(c[i + 7], s_timerField) ||
                !IsR4(c[i + 8], Tick) ||
                (!Is(c[i + 9], OpCodes.Blt_Un) && !Is(c[i + 9], OpCodes.Blt_Un_S)) || c[i + 9].operand == null ||
                !Is(c[i + 10], OpCodes.Ldarg_0) ||
                !LoadsField(c[i + 11], s_aiField) ||
                !Calls(c[i + 12], s_instancesGetter) ||
                !Is(c[i + 13], OpCodes.Ldstr) ||
                !IsR4(c[i + 14], Tick) ||
                !Calls(c[i + 15], s_updateAI) ||
                !Is(c[i + 16], OpCodes.Ldarg_0) ||
                !Is(c[i + 17], OpCodes.Ldarg_0) ||
                !LoadsField(c[i + 18], s_timerField) ||
                !IsR4(c[i + 19], Tick) ||
                !Is(c[i + 20], OpCodes.Sub) ||
                !StoresField(c[i + 21], s_timerField))
            {
                return false;
            }
            object o = c[i + 9].operand;
            // The blt.un target must sit on the instruction right after the block, so the branch
            // skips exactly these 22 instructions.
            IList lab = s_labels?.GetValue(c[i + 22]) as IList;
            if (lab == null || !lab.Contains(o)) return false;

            // c[i] itself may carry labels, since they are moved in front of the inserted call.
            // Any mark on the rest would let a jump land inside the block.
            for (int j = i + 1; j <= i + 21; j++) if (!Plain(c[j])) return false;

            end = o;
            return true;
        }

        private static bool Plain(CodeInstruction ci)
        {
            ICollection labels = s_labels?.GetValue(ci) as ICollection;
            if (labels != null && labels.Count > 0) return false;
            ICollection blocks = s_blocks?.GetValue(ci) as ICollection;
            return blocks == null || blocks.Count == 0;
        }

        // Moves the labels (or exception blocks) of one instruction onto another
        private static void MoveMarks(System.Reflection.FieldInfo field, CodeInstruction from, CodeInstruction to)
        {
            IList marks = field?.GetValue(from) as IList;
            if (marks == null) return;
            IList into = field.GetValue(to) as IList;
            if (into == null) return;
            foreach (object mark in marks) into.Add(mark);
            marks.Clear();
        }

        private static bool Is(CodeInstruction ci, OpCode op) { return ci.opcode == op; }

        private static bool LoadsField(CodeInstruction ci, FieldInfo f) { return f != null && ci.opcode == OpCodes.Ldfld && Equals(ci.operand, f); }

        private static bool StoresField(CodeInstruction ci, FieldInfo f) { return f != null && ci.opcode == OpCodes.Stfld && Equals(ci.operand, f); }

        private static bool Calls(CodeInstruction ci, MethodInfo m) { return m != null && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && Equals(ci.operand, m); }

        private static bool IsR4(CodeInstruction ci, float v) { return ci.opcode == OpCodes.Ldc_R4 && ci.operand is float && ((float)ci.operand).Equals(v); }

        // The compiler keeps the elapsed time in a local
        private static bool IsLocalOrArgLoad(CodeInstruction ci)
        {
            return ci.opcode == OpCodes.Ldloc_0 || ci.opcode == OpCodes.Ldloc_1 || ci.opcode == OpCodes.Ldloc_2 || ci.opcode == OpCodes.Ldloc_3
                || ci.opcode == OpCodes.Ldloc_S || ci.opcode == OpCodes.Ldloc;
        }

        /// <summary>
        /// Runs in front of the game's timer block on every fixed step; returning true skips the
        /// block. The timer is written only on paths that return true. A false return lets the
        /// game's block add the step time itself, so writing it here as well would count that time
        /// twice.
        /// </summary>
        private static bool AiStep(MonoUpdaters updaters, float fixedDeltaTime)
        {
            if (s_broken) return false;

            if (!ReferenceEquals(updaters, s_owner))
            {
                if (s_owner != null) return false; // another instance's pass: the original runs, untouched

                // The first MonoUpdaters to call becomes the owner and starts a fresh session.
                s_owner = updaters;
                s_sched.Reset();
                s_subset.Clear();
                ResetFar();
            }

            float now = Time.unscaledTime;
            if (now >= s_nextStaggerCheck) CheckStaggerForeign(now);
            bool on = Stagger.On && !s_staggerForeign;

            if (on != s_lastOn)
            {
                s_lastOn = on;
                EnginePlugin.Log?.LogInfo(on ? "AiStagger: AI ticks staggered by phase." : "AiStagger: AI ticks as in the game.");
            }

            FarStep(now);

            ref float timer = ref s_timer(updaters);
            // This is the same test as the game's block. For example, timer 0.04 plus step 0.02
            // gives 0.06, which is a tick, and about 0.01 remains after the subtraction. Only one
            // tick is taken per step even when the timer lags behind.
            s_probe = timer + fixedDeltaTime;
            bool tick = s_probe >= Tick;

            List<IUpdateAI> all = BaseAI.Instances;
            // Counted only on tick steps, since the game's pass runs only then.
            if (tick && all.Count > MaxGamePass) MaxGamePass = all.Count;

            int due;
            try { due = s_sched.Step(tick, on, all, s_subset); }
            catch (Exception e)
            {
                // s_broken is never cleared in this class, so the game's pass stays in place. The
                // timer has not been written yet on this step, so the game's block keeps its own
                // accounting.
                s_broken = true;
                s_lastOn = false;
                s_subset.Clear();
                ResetFar();
                s_farOn = false;
                EnginePlugin.Log?.LogError("AiStagger: scheduler failed, AI ticks as in the game for the rest of the session: " + e);
                return false; // the game's pass runs on this very step
            }

            if (!on)
            {
                // Without the far path the timer is left to the game's own block.
                if (due > 0) Pass(updaters);
                if (!s_farPath) return false;

                // The far path has to see every tick, so the game's block is suppressed and the
                // timer is kept here exactly as the block would keep it.
                timer = s_probe;
                if (tick)
                {
                    // The game's tick goes to every AI, through the far split.
                    s_subset.AddRange(all);
                    Pass(updaters);
                    timer -= Tick;
                }
                return true; // the game's own pass is suppressed by now
            }

            timer = s_probe;
            if (due > 0) Pass(updaters);
            // One tick's worth is subtracted, as the game's block does.
            if (tick) timer -= Tick;
            return true;
        }

        // One UpdateAI pass over the due AIs; on the far path they are grouped by the ticks they owe
        // and each group is ticked with that many ticks as dt.
        private static void Pass(MonoUpdaters updaters)
        {
            Passes++;
            // The game's m_ai list is passed along, as in the game's own call.
            List<IUpdateAI> ai = s_container(updaters);
            if (!s_farPath)
            {
                MonoUpdatersExtra.UpdateAI(ai, s_subset, Scope, Tick);
                s_subset.Clear();
                return;
            }

            Split();
            // Group 1 holds the AIs ticked normally. Group u gets u ticks as one dt; for example,
            // u = 4 gives dt 0.2.
            MonoUpdatersExtra.UpdateAI(ai, s_owed[1], Scope, Tick);
            s_owed[1].Clear();
            for (int u = 2; u <= MaxFarEvery; u++)
            {
                List<IUpdateAI> list = s_owed[u];
                if (list.Count == 0) continue;
                FarPasses++;
                MonoUpdatersExtra.UpdateAI(ai, list, Scope, u * Tick);
                list.Clear();
            }
        }

        // Per-step housekeeping of the far AIs: refresh the hook (one that threw is skipped for
        // FarHookRetrySeconds, none is used while foreign patches are present), keep the far path while
        // AIs still owe ticks, and age out AIs no longer seen (their owed ticks count as dropped).
        private static void FarStep(float now)
        {
            Func<BaseAI, bool> hook = IsFarSlow;
            // The delegate that last threw is held back for FarHookRetrySeconds. A different
            // delegate assigned to IsFarSlow is used right away.
            if (hook != null && ReferenceEquals(hook, s_farBroken) && now - s_farBrokenAt < FarHookRetrySeconds) hook = null;
            if (StaggerForeign)
            {
                hook = null;
                // Foreign patches end the far path, and the ticks still owed are counted as
                // dropped.
                if (s_far.Count > 0) ResetFar();
            }
            s_farHook = hook;
            // The path stays on while entries remain even without a hook, so Split can hand those
            // AIs their owed ticks as they come due.
            s_farPath = hook != null || s_far.Count > 0;

            if ((hook != null) != s_farOn)
            {
                s_farOn = hook != null;
                EnginePlugin.Log?.LogInfo(s_farOn ? "AiStagger: far AIs (DorlaVan) think every " +
                    FarEvery + " ticks." : "AiStagger: far AIs think every tick.");
            }

            // The sweep runs at most once every FarSweepSteps steps.
            if (s_far.Count > 0 && s_sched.StepCount - s_farSweptAt >= FarSweepSteps) SweepFar();
        }

        // Sorts the due AIs into the owed lists: slow ones count their ticks and think every FarEvery
        // ticks with all ticks owed so far; one that is no longer slow gets its owed ticks plus this one
        // and is forgotten; all others get one tick.
        private static void Split()
        {
            for (int g = 1; g <= MaxFarEvery; g++) s_owed[g].Clear();

            Func<BaseAI, bool> hook = s_farHook;
            // FarEvery outside 1 to MaxFarEvery is clamped here; a new value applies from each
            // AI's next wait.
            int every = FarEvery < 1 ? 1 : FarEvery > MaxFarEvery ? MaxFarEvery : FarEvery;
            long step = s_sched.StepCount;
            List<IUpdateAI> subset = s_subset;
            for (int i = 0; i < subset.Count; i++)
            {
                IUpdateAI o = subset[i];
                int u = 1;
                bool thought = false;
                if (hook != null)
                {
                    BaseAI ai = o as BaseAI;
                    if (ai != null && AskFar(ref hook, ai))
                    {
                        FarTicks++;
                        FarEntry e;
                        if (!s_far.TryGetValue(o, out e))
                        {
                            e = s_farPool.Count > 0 ? s_farPool.Pop() : new FarEntry();
                            // Newcomers get their first wait round-robin from 1 to every, so slow
                            // AIs that turn up together do not all think on the same tick. With
                            // every 4, the first newcomer waits 2, then 3, 4 and 1.
                            s_farNext = (s_farNext + 1) % every;
                            e.Wait = s_farNext + 1;
                            e.Owed = 0;
                            s_far.Add(o, e);
                        }
                        e.Seen = step;
                        e.Owed++;
                        // Owed has already counted this tick, so a skipping AI banks it. With a
                        // wait of 4 it skips three ticks and thinks on the fourth with u = 4.
                        if (--e.Wait > 0) { FarSkipped++; continue; }
                        e.Wait = every;
                        u = e.Owed;
                        e.Owed = 0;
                        FarThinks++;
                        thought = true;
                    }
                }
                FarEntry gone;
                // Reached when the AI is no longer slow or the hook is unset, including after the
                // hook threw during this pass. The tick being delivered was never counted in Owed,
                // hence the + 1.
                if (!thought && s_far.Count > 0 && o != null && s_far.TryGetValue(o, out gone))
                {
                    u = gone.Owed + 1;
                    s_far.Remove(o);
                    s_farPool.Push(gone);
                    FarFlushes++;
                }
                // The clamp keeps the index within the owed lists, 1 to MaxFarEvery.
                s_owed[u < 1 ? 1 : u > MaxFarEvery ? MaxFarEvery : u].Add(o);
            }
            // Split consumes s_subset.
            subset.Clear();
        }

        private static bool AskFar(ref Func<BaseAI, bool> hook, BaseAI ai)
        {
            try { return hook(ai); }
            catch (Exception e)
            {
                FarHookErrors++;
                // Logged once per delegate, however often it throws.
                if (!ReferenceEquals(s_farBroken, hook))
                    EnginePlugin.Log?.LogWarning("AiStagger: DorlaVan's IsFarSlow threw, far AIs think every tick until it is replaced (asked again every " + FarHookRetrySeconds.ToString("F0") + " s): " + e);
                s_farBroken = hook;
                s_farBrokenAt = Time.unscaledTime;
                // Clearing the caller's hook stops further calls for the rest of this pass. The
                // remaining AIs go as not slow, and their banked ticks are flushed.
                hook = null;
                s_farHook = null;
                return false;
            }
        }

        // AIs not seen for FarSweepSteps steps are forgotten; the ticks they owed count as dropped.
        private static void SweepFar()
        {
            long step = s_sched.StepCount;
            s_farSweptAt = step;
            s_farStale.Clear();
            foreach (KeyValuePair<IUpdateAI, FarEntry> p in s_far)
                if (step - p.Value.Seen > FarSweepSteps) s_farStale.Add(p.Key);
            for (int i = 0; i < s_farStale.Count; i++)
            {
                FarEntry e = s_far[s_farStale[i]];
                FarDropped += e.Owed;
                s_far.Remove(s_farStale[i]);
                s_farPool.Push(e);
            }
            s_farStale.Clear();
        }

        private static void ResetFar()
        {
            foreach (KeyValuePair<IUpdateAI, FarEntry> p in s_far)
            {
                // Ticks owed at a reset are counted as dropped, not delivered.
                FarDropped += p.Value.Owed;
                s_farPool.Push(p.Value);
            }
            s_far.Clear();
            for (int u = 1; u <= MaxFarEvery; u++) s_owed[u].Clear();
            s_farStale.Clear();
        }

        private sealed class FarEntry
        {
            public int Wait, Owed;
            public long Seen;
        }

        private static void CheckStaggerForeign(float now)
        {
            s_nextStaggerCheck = now + ForeignCheckSeconds;
            bool foreign;
            string why = "";

            try
            {
                Patches p = Harmony.GetPatchInfo(s_fixedUpdate);
                Patches u = Harmony.GetPatchInfo(s_updateAI);
                // Prefixes and postfixes on FixedUpdate leave the block's IL intact and do not
                // count. Any kind of patch on UpdateAI counts.
                foreign = (p != null && (Foreign(p.Transpilers) || Foreign(p.ILManipulators)))
                       || (u != null && (Foreign(u.Prefixes) || Foreign(u.Postfixes) || Foreign(u.Transpilers) || Foreign(u.Finalizers) || Foreign(u.ILManipulators)));
                if (foreign) why = "another mod patches MonoUpdaters.FixedUpdate (IL) or MonoUpdatersExtra.UpdateAI";
            }
            catch (Exception e)
            {
                // When the patch info cannot be read, foreign is assumed and the game's ticking
                // stays.
                foreign = true;
                why = "reading Harmony patch info failed (" + e.Message + ")";
            }

            if (foreign != s_staggerForeign)
                EnginePlugin.Log?.LogWarning(foreign ? "AiStagger: " + why + ", AI ticks as in the game." : "AiStagger: no foreign patches any more.");
            s_staggerForeign = foreign;
        }

        // ---------------------------------------------------------------- friend scans

        private static readonly System.Reflection.FieldInfo s_labels = AccessTools.Field(typeof(CodeInstruction), "labels");
        private static readonly System.Reflection.FieldInfo s_blocks = AccessTools.Field(typeof(CodeInstruction), "blocks");
        private static readonly MethodInfo s_haveFriendsCall = AccessTools.DeclaredMethod(typeof(BaseAI), "HaveFriendsInRange",
            new[] { typeof(float), typeof(Character).MakeByRefType(), typeof(Character).MakeByRefType() });
        private static readonly MethodInfo s_friendScan = AccessTools.DeclaredMethod(typeof(AiStaggerModule), nameof(FriendScan));

        private static AccessTools.FieldRef<Humanoid, Inventory> s_inventory;
        private static MethodBase[] s_friendWatch;
        private static MethodInfo s_selectBestAttack;
        private static bool s_friendPatched;
        private static bool s_friendForeign;
        private static float s_nextFriendCheck;
        private static HaveFriendsFn s_haveFriends;

        // MonsterAI.SelectBestAttack scans for friends to pick items that target friends; when the
        // humanoid carries none, the scan's results go unread and the scan can be skipped.
        private static void InstallFriendSkip(Harmony harmony)
        {
            MethodInfo haveFriends = AccessTools.DeclaredMethod(typeof(BaseAI), "HaveFriendsInRange",
                new[] { typeof(float), typeof(Character).MakeByRefType(), typeof(Character).MakeByRefType() });
            MethodInfo haveFriend = AccessTools.DeclaredMethod(typeof(BaseAI), "HaveFriendInRange",
                new[] { typeof(List<Character>), typeof(float) });
            MethodInfo hurtFriend = AccessTools.DeclaredMethod(typeof(BaseAI), "HaveHurtFriendInRange",
                new[] { typeof(List<Character>), typeof(float) });
            MethodInfo equip = AccessTools.DeclaredMethod(typeof(Humanoid), "EquipBestWeapon");
            s_selectBestAttack = AccessTools.DeclaredMethod(typeof(MonsterAI), "SelectBestAttack");

            if (haveFriends == null || haveFriend == null || hurtFriend == null || equip == null || s_selectBestAttack == null)
            {
                EnginePlugin.Log.LogWarning("AiFriendScanSkip: a target method is missing (game update?), left as in the game.");
                return;
            }
            ParameterInfo[] pa = s_selectBestAttack.GetParameters();
            // FriendScan takes the humanoid from argument 1, so the first parameter must be a
            // Humanoid.
            if (pa.Length < 1 || pa[0].ParameterType != typeof(Humanoid))
            {
                EnginePlugin.Log.LogWarning("AiFriendScanSkip: MonsterAI.SelectBestAttack has another signature (game update?), left as in the game.");
                return;
            }

            s_inventory = AccessTools.FieldRefAccess<Humanoid, Inventory>("m_inventory");
            s_haveFriends = AccessTools.MethodDelegate<HaveFriendsFn>(haveFriends);
            s_friendWatch = new MethodBase[] { haveFriends, haveFriend, hurtFriend, equip };

            harmony.Patch(s_selectBestAttack,
                transpiler: new HarmonyMethod(typeof(AiStaggerModule), nameof(SelectBestAttackIL)) { priority = Priority.Last });
        }

        // The single BaseAI.HaveFriendsInRange(range, out hurtFriend, out friend) call in
        // SelectBestAttack is routed through FriendScan.
        private static IEnumerable<CodeInstruction> SelectBestAttackIL(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            int at = -1;
            int found = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!Calls(code[i], s_haveFriendsCall)) continue;
                found++;
                at = i;
            }

            // found != 1 is tested first, so code[at] is never read with at = -1. A label on the
            // call would let a jump skip the inserted ldarg.1 and leave the stack one argument
            // short.
            if (found != 1 || !Plain(code[at]))
            {
                s_friendPatched = false;
                ReportOnce("friend", "AiFriendScanSkip: MonsterAI.SelectBestAttack calls HaveFriendsInRange " + found +
                    " times or jumps onto the call (changed by another mod or an update?), left as in the game.", true);
                return code;
            }

            // The call's arguments are already pushed; the humanoid (argument 1) is pushed last as
            // FriendScan's extra argument.
            code[at].opcode = OpCodes.Call;
            code[at].operand = s_friendScan;
            // Goes in front of the call, after range and both out addresses have been pushed.
            code.Insert(at, new CodeInstruction(OpCodes.Ldarg_1));
            s_friendPatched = true;
            ReportOnce("friend", "AiFriendScanSkip: MonsterAI.SelectBestAttack friend scan routed.", false);
            return code;
        }

        private delegate void HaveFriendsFn(BaseAI ai, float range, out Character hurtFriend, out Character friend);

        private static void FriendScan(BaseAI ai, float range, out Character hurtFriend, out Character friend, Humanoid humanoid)
        {
            if (FriendSkip.On && humanoid != null)
            {
                float now = Time.unscaledTime;
                // The foreign check is made here lazily, and only while the skip is on.
                if (now >= s_nextFriendCheck) CheckFriendForeign(now);

                if (!s_friendForeign && !NeedsFriends(humanoid))
                {
                    // Out parameters must be set before returning, so a skipped scan reports no
                    // hurt friend and no friend.
                    if (!Verify.On)
                    {
                        FriendScansSkipped++;
                        hurtFriend = null;
                        friend = null;
                        return;
                    }
                    // Under verify the scan runs anyway and only counts the skip.
                    FriendWouldSkip++;
                }
            }

            FriendScansRun++;
            s_haveFriends(ai, range, out hurtFriend, out friend);
        }

        // True when an item in the humanoid's inventory targets friends, or when the inventory
        // cannot be read.
        private static bool NeedsFriends(Humanoid humanoid)
        {
            try { return ItemTargetsFriends(humanoid); }
            catch (Exception) { return true; }
        }

        private static bool ItemTargetsFriends(Humanoid humanoid)
        {
            Inventory inventory = s_inventory(humanoid);
            if (inventory == null) return true;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return true;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // An item or its shared data that cannot be read counts as targeting friends, so
                // the scan runs.
                if (item == null || item.m_shared == null) return true;
                ItemDrop.ItemData.AiTarget target = item.m_shared.m_aiTargetType;
                if (target == ItemDrop.ItemData.AiTarget.Friends || target == ItemDrop.ItemData.AiTarget.FriendHurt) return true;
            }
            return false;
        }

        private static void CheckFriendForeign(float now)
        {
            s_nextFriendCheck = now + ForeignCheckSeconds;
            bool foreign = false;

            try
            {
                foreach (MethodBase m in s_friendWatch)
                {
                    Patches p = Harmony.GetPatchInfo(m);
                    if (p == null) continue;
                    // Any kind of patch on the scans or EquipBestWeapon counts. On
                    // SelectBestAttack only IL changes count, because the rewrite depends on its
                    // IL.
                    if (Foreign(p.Prefixes) || Foreign(p.Postfixes) || Foreign(p.Transpilers) || Foreign(p.Finalizers) || Foreign(p.ILManipulators)) foreign = true;
                }

                Patches sb = Harmony.GetPatchInfo(s_selectBestAttack);
                if (sb != null && (Foreign(sb.Transpilers) || Foreign(sb.ILManipulators))) foreign = true;
            }
            catch (Exception) { foreign = true; }

            if (foreign != s_friendForeign)
                EnginePlugin.Log?.LogWarning(foreign ? "AiFriendScanSkip: another mod patches the friend scans, EquipBestWeapon or SelectBestAttack; scans run as in the game."
                    : "AiFriendScanSkip: no foreign patches any more.");
            s_friendForeign = foreign;
        }

        // ---------------------------------------------------------------- shared

        private static bool Foreign(IEnumerable<Patch> patches)
        {
            if (patches == null) return false;
            foreach (Patch p in patches)
            {
                // A patch with no owner counts as foreign.
                if (p.owner != "valheim.dorlavan.engine" && (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal))) return true;
            }
            return false;
        }
        private static void ReportOnce(string key, string message, bool warning)
        {
            string last;
            if (s_reported.TryGetValue(key, out last) && last == message) return;
            // Harmony reruns transpilers whenever the method is patched again, so the same outcome
            // would otherwise be logged each time. A changed message is still logged.
            s_reported[key] = message; // a repeated message is reported once

            if (warning) EnginePlugin.Log?.LogWarning(message);
            else EnginePlugin.Log?.LogInfo(message);
        }
    }
}
