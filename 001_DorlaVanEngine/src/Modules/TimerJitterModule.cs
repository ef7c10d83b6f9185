using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine;

/// <summary>
/// Fireplaces and smelters register their repeating timers in <c>Awake</c> with
/// <c>MonoBehaviour.InvokeRepeating(string, float, float)</c>. A transpiler on those <c>Awake</c> methods
/// (applied with <c>priority = Priority.Last</c>, skipped when another mod already transpiles the method)
/// routes the registration through <c>Repeat</c>. It keeps the game's first call and the period.
/// With the feature on, only the later calls are shifted by a golden-ratio phase, so a loaded base
/// does not run all of its timers in the same frame. Switching the feature moves the running timers
/// between the synchronized and the spread phase one tick later.
/// </summary>
[EngineModule]
public static class TimerJitterModule
{
    /// <summary>Feature toggle TimerJitter; off: the registrations run on their original phases. Changes timing: the later calls of fireplace and smelter timers run at spread instead of synchronized phases.</summary>
    private static readonly Feature s_feature = Features.Register("TimerJitter", false,
        "Opt-in, changes timing: fireplaces' and smelters' repeating timers keep " +
        "the game's first call but run their later calls at spread phases (same " +
        "period), so a loaded base does not run all of them in one frame.");

    /// <summary>Checks the resolved <c>InvokeRepeating</c>, transpiles the timer registrations and moves the running timers when the feature is switched.</summary>
    private static void Install(Harmony harmony)
    {
        // A missing InvokeRepeating fails the whole install, before any method is patched.
        if (s_invokeRepeating == null)
            throw new MissingMethodException("TimerJitter: MonoBehaviour.InvokeRepeating(string, float, float) not found");
        Transpile(harmony, typeof(Fireplace), "Awake");
        Transpile(harmony, typeof(Smelter), "Awake");
        s_feature.Switched += _ => RequestRephase();
    }

    /// <summary>Timer registrations whose later calls were phase-spread.</summary>
    public static long Jittered;
    /// <summary>Timer registrations passed through unchanged while the feature was on (not a listed timer, repeat rate 0 or less, negative delay).</summary>
    public static long PassedThrough;

    /// <summary>Timers moved between their synchronized and their spread phase when the feature got switched for timers that were already running.</summary>
    public static long Rephased;
    /// <summary>Timers that could not be moved while switching (the timer goes on with its old phase).</summary>
    public static long RephaseErrors;

    /// <summary>The exact members that register the patched timers (only these are moved).</summary>
    private static readonly HashSet<string> s_timers = new(StringComparer.Ordinal)
    {
        "Fireplace.UpdateFireplace",
        "Fireplace.CheckEnv",
        "Smelter.UpdateSmelter",
    };

    /// <summary><c>MonoBehaviour.InvokeRepeating(string, float, float)</c>, which the transpiler swaps for <c>Repeat</c>.</summary>
    private static readonly MethodInfo s_invokeRepeating = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.InvokeRepeating),
        new[] { typeof(string), typeof(float), typeof(float) });

    /// <summary>Fractional part of the golden ratio, the phase spread step.</summary>
    private const double Golden = 0.6180339887498949;

    /// <summary>Running timers registered through <c>Repeat</c>; entries get dropped when their object is destroyed.</summary>
    private static readonly List<Timer> s_tracked = new();

    /// <summary>A running timer: its owner and method, its registered origin, first delay and period, its phase fraction, and whether it currently jitters.</summary>
    private sealed class Timer
    {
        internal MonoBehaviour Owner;
        internal string Method;
        internal double Origin;
        internal float Delay, Period;
        internal float Phase;
        internal bool Jitter;
    }

    /// <summary>Number of tracked timers.</summary>
    public static int Tracked => s_tracked.Count;

    /// <summary>Last transpilation result per method (the report is logged once per change).</summary>
    private static readonly Dictionary<string, string> s_reported = new();

    /// <summary>Round robin cursor for dropping destroyed objects' timers off the list.</summary>
    private static int s_sweep;

    /// <summary>Running golden-ratio phase accumulator over registrations; keeps neighbours distinct.</summary>
    private static double s_phase;

    /// <summary>Applies the transpiler to a timer registration method; a missing method or a failed patch leaves it unpatched with one log entry.</summary>
    private static void Transpile(Harmony harmony, Type type, string method)
    {
        MethodInfo original = AccessTools.DeclaredMethod(type, method);
        if (original == null)
        {
            EnginePlugin.Log.LogWarning($"TimerJitter: {type.Name}.{method} not found, left as it is.");
            return;
        }
        try
        { harmony.Patch(original,
              transpiler: new HarmonyMethod(typeof(TimerJitterModule), nameof(Timers)) { priority = Priority.Last }); }
        catch (Exception e)
        { EnginePlugin.Log.LogError($"TimerJitter: {type.Name}.{method} not patched: {e}"); }
    }

    /// <summary>Swaps the timer registrations for the engine call <c>Repeat</c> (instruction order and jump targets untouched); a method another mod transpiles is left as it is.</summary>
    private static IEnumerable<CodeInstruction> Timers(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        List<CodeInstruction> list = new(code);
        string what = $"{original?.DeclaringType?.Name}.{original?.Name}";
        string result;
        // This engine's own transpiler is in the patch list while this runs; ForeignTranspiler
        // skips it by owner id.
        if (ForeignTranspiler(original, LabOwners))
            result = "another mod transpiles it, left as it is";
        else
        {
            MethodInfo repeat = AccessTools.DeclaredMethod(typeof(TimerJitterModule), nameof(Repeat));
            int count = 0;
            foreach (CodeInstruction instruction in list)
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, s_invokeRepeating))
                {
                    // The receiver already on the stack becomes Repeat's self. A static method
                    // takes Call, so Callvirt is rewritten too.
                    instruction.opcode = OpCodes.Call; // the call produces void on both sides: same arguments, same result
                    instruction.operand = repeat;
                    ++count;
                }
            result = count == 0 ? "no InvokeRepeating found, left as it is" : $"{count} timers routed";
        }
        // The transpiler runs on every re-patch of the method; a log line is written only when the
        // result changes.
        if (!s_reported.TryGetValue(what, out string previous) || previous != result)
        {
            s_reported[what] = result;
            EnginePlugin.Log?.LogInfo($"TimerJitter: {what}: {result}");
        }
        return list;
    }

    /// <summary>The engine call in place of <c>MonoBehaviour.InvokeRepeating(name, time, repeatRate)</c>.</summary>
    private static void Repeat(MonoBehaviour self, string methodName, float time, float repeatRate)
    {
        if (repeatRate <= 0f || time < 0f || self is null || !s_timers.Contains($"{self.GetType().Name}.{methodName}"))
        {
            // Passed-through registrations are counted only while the feature is on.
            if (s_feature.On) ++PassedThrough; // original registration
            self.InvokeRepeating(methodName, time, repeatRate);
            return;
        }
        // This wraps the accumulator into [0, 1). For example, 0.618 + 0.618 = 1.236 leaves 0.236.
        s_phase += Golden;
        s_phase -= Math.Floor(s_phase);
        Timer timer = new()
        {
            Owner = self, Method = methodName, Origin = Time.timeAsDouble, Delay = time, Period = repeatRate,
            Phase = (float)s_phase, Jitter = s_feature.On
        };
        // A bounded sweep on each registration keeps dead entries from piling up without walking
        // the whole list.
        SweepSome(2);
        s_tracked.Add(timer);
        // The timer is tracked even with the feature off, so a later switch can spread it.
        if (!timer.Jitter)
        { // original registration
            self.InvokeRepeating(methodName, time, repeatRate);
            return;
        }
        self.Invoke(methodName, time);
        // The first call still comes from Invoke at the game's delay; only the repeating grid
        // moves. With time 1, rate 2, phase 0.25, calls land at 1, 2.5, 4.5, 6.5 instead of 1, 3,
        // 5, 7.
        self.InvokeRepeating(methodName, time + repeatRate * (1f - timer.Phase), repeatRate);
        ++Jittered;
    }

    /// <summary>Next due call after <paramref name="now"/>: the first instant if it still lies ahead, then the instant <paramref name="step"/> after it, then that one plus whole periods.</summary>
    internal static double NextDue(double origin, double delay, double period, double step, double now)
    {
        double due = origin + delay;
        // A first instant equal to now counts as already happened.
        if (due > now) return due; // the first instant has not happened
        double second = due + step; // first due time after the first instant
        if (second > now) return second;
        // This jumps whole periods past now. With origin 10, delay 1, period 2, step 1.5 and now
        // 20, due is 11, second is 12.5, and next is 12.5 + (3 + 1) * 2 = 20.5.
        double next = second + (Math.Floor((now - second) / period) + 1) * period;
        // The loop catches rounding that leaves next at or before now, so the result always lies
        // strictly after now.
        for (; next <= now; next += period)
        {
        }
        return next;
    }

    /// <summary>Drops up to <paramref name="n"/> entries with a destroyed object (round robin; swap remove keeps the order walk O(1)).</summary>
    private static void SweepSome(int n)
    {
        for (; n > 0 && s_tracked.Count != 0; --n)
        {
            // The cursor wraps when the list has shrunk below it.
            if (s_sweep >= s_tracked.Count) s_sweep = 0;
            // Unity's == treats a destroyed object as null. After a removal the cursor stays, so
            // the swapped-in entry is checked next.
            if (s_tracked[s_sweep].Owner == null) RemoveAt(s_sweep);
            else ++s_sweep;
        }
    }

    /// <summary>Fills the hole with the last element (order among the entries does not matter) and drops it off the list.</summary>
    private static void RemoveAt(int i)
    {
        int last = s_tracked.Count - 1;
        s_tracked[i] = s_tracked[last];
        s_tracked.RemoveAt(last);
    }

    /// <summary>Feature was switched: drops destroyed timers and, if any remain, enables a hidden runner that moves them in its next LateUpdate; if the runner cannot be created, the timers are moved right away.</summary>
    private static void RequestRephase()
    {
        // This walks backwards because RemoveAt moves the last entry into the hole, and that entry
        // has already been visited.
        for (int i = s_tracked.Count - 1; i >= 0; --i)
            if (s_tracked[i].Owner == null) RemoveAt(i);
        // Without a tracked timer no runner is needed.
        if (s_tracked.Count == 0) return;
        try
        {
            // Unity's null check is also true for a destroyed host, which then gets rebuilt.
            if (s_runner == null)
            {
                GameObject host = new ("DorlaVan TimerJitter");
                // HideAndDontSave together with DontDestroyOnLoad keeps the runner across scene
                // loads and out of the scene.
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                s_runner = host.AddComponent<TimerJitterRephase>();
            }
            // Enabling the runner defers the move to its next LateUpdate.
            s_runner.enabled = true;
        }
        catch (Exception e)
        { // no runner: move the timers right away
            EnginePlugin.Log?.LogWarning($"TimerJitter: no LateUpdate runner, the running timers are moved now: {e.Message}");
            Rephase();
        }
    }

    /// <summary>Moves each tracked timer whose phase differs from the feature state to the requested phase: a first instant that still lies ahead is kept, later calls follow the spread or the original grid. Timers of destroyed objects or no longer invoking are dropped; unmovable timers are counted as errors.</summary>
    internal static void Rephase()
    {
        bool jitter = s_feature.On;
        double t = Time.timeAsDouble;
        // This walks backwards for the same reason as the sweep: swap removal only pulls in
        // entries that were already checked.
        for (int i = s_tracked.Count - 1; i >= 0; --i)
        {
            Timer timer = s_tracked[i];
            MonoBehaviour owner = timer.Owner;
            if (owner == null) { RemoveAt(i); continue; }
            // The target state is read when the runner ticks, so switching on and off within one
            // frame moves nothing.
            if (timer.Jitter == jitter) continue;
            try
            {
                // An entry whose timer is no longer invoking is dropped instead of being
                // re-registered.
                if (!owner.IsInvoking(timer.Method))
                { RemoveAt(i); continue; } // cleared outside Repeat (CancelInvoke, destroyed instance)
                double first = timer.Origin + timer.Delay;
                // With period 2 and phase 0.25, the step after the first instant is 1.5 when
                // spread and 2 on the original grid.
                double step = jitter ? timer.Period * (1.0 - timer.Phase) : timer.Period;
                // This cancels every pending call of this name, including the one-shot first call
                // from Repeat, so both are rebuilt below.
                owner.CancelInvoke(timer.Method);
                // The first call is still pending. When spread it needs its own Invoke; on the
                // original grid the repeating call starting there covers it.
                if (first > t)
                {
                    if (jitter)
                    {
                        owner.Invoke(timer.Method, (float)(first - t));
                        owner.InvokeRepeating(timer.Method, (float)(first + step - t), timer.Period);
                    }
                    else owner.InvokeRepeating(timer.Method, (float)(first - t), timer.Period);
                }
                else owner.InvokeRepeating(timer.Method, (float)(NextDue(timer.Origin, timer.Delay, timer.Period, step, t) - t), timer.Period);
                timer.Jitter = jitter;
                ++Rephased;
            }
            catch (Exception e)
            {
                ++RephaseErrors;
                // Only the first five failures are logged; the counter keeps counting.
                if (RephaseErrors <= 5) EnginePlugin.Log?.LogWarning($"TimerJitter: {timer.Method} not moved: {e.Message}");
            }
        }
    }

    /// <summary>Engine's single MonoBehaviour that moves the tracked timers one tick after a feature toggle; it disables itself in its LateUpdate.</summary>
    private static TimerJitterRephase s_runner;

    /// <summary>True when <paramref name="method"/> has a transpiler or IL manipulator whose owner is neither the engine nor starts with <paramref name="labOwners"/>; an unreadable patch list counts as foreign.</summary>
    internal static bool ForeignTranspiler(MethodBase method, string labOwners)
    {
        if (method == null) return false;
        Patches patches;
        try { patches = Harmony.GetPatchInfo(method); }
        catch { return true; } // unreadable patch list: leave the method as it is
        if (patches == null) return false;
        foreach (ReadOnlyCollection<Patch> group in new[] { patches.Transpilers, patches.ILManipulators })
            if (group != null)
                foreach (Patch p in group)
                    if (p.owner != "valheim.dorlavan.engine" &&
                        (p.owner == null || !p.owner.StartsWith(labOwners, StringComparison.Ordinal)))
                        return true;
        return false;
    }

    /// <summary>Owner id prefix of the engine's labs.</summary>
    private const string LabOwners = "valheim.dorlavan.lab";

    /// <summary>Describes timing jitters this session (jittered, passed through, tracked, moved, errors).</summary>
    public static string Describe() =>
        $"jittered {Jittered} timers, passed through {PassedThrough}; tracked {s_tracked.Count}, moved on switch {Rephased} ({RephaseErrors} errors)";
}

/// <summary>One-shot tick after a feature toggle; see TimerJitterModule.RequestRephase.</summary>
internal sealed class TimerJitterRephase : MonoBehaviour
{
    private void LateUpdate()
    {
        // The runner disables itself before Rephase, so a throw inside it does not rerun every
        // frame.
        enabled = false;
        TimerJitterModule.Rephase();
    }
}
