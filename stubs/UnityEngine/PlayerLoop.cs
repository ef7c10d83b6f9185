// Stand-in for Unity's player loop: Time, coroutines and their yield instructions, and the loop itself
// (UnityEngine.LowLevel.PlayerLoop with the phases of UnityEngine.PlayerLoop). The host steps it one frame
// at a time with Host.Frame; each phase is a PlayerLoopSystem whose delegate does the engine's work, so
// systems that a mod inserts run in their place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.LowLevel;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time { get; internal set; }
        public static double timeAsDouble { get { return time; } }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
        /// <summary>
        /// The stopwatch starts with the Time class, so this stub counts from the first use of
        /// Time. Unity counts from the start of the application.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)s_clock.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return s_clock.Elapsed.TotalSeconds; } }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < _until; } }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting { get { return !_predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting { get { return _predicate(); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waitingOn;
        private float _resumeAt;
        private int _steppedFrame = -1;
        internal readonly IEnumerator Routine;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            Routine = routine;
            _stack.Push(routine);
        }

        // whether what the routine waits on is over; endOfFrame: the call after rendering
        internal bool Ready(bool endOfFrame)
        {
            switch (_waitingOn)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= _resumeAt;
                case Coroutine inner: return !endOfFrame && inner.Done;
                case CustomYieldInstruction custom: return !endOfFrame && !custom.keepWaiting;
                // WaitForFixedUpdate lands in this default case, so this stub resumes it like a
                // null yield, in the next frame's delayed run after Update. Unity instead resumes
                // it right after the frame's FixedUpdate calls.
                default: return !endOfFrame && Time.frameCount > _steppedFrame;
            }
        }

        internal void Step()
        {
            _steppedFrame = Time.frameCount;
            try
            {
                while (_stack.Count > 0)
                {
                    IEnumerator top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        continue;
                    }
                    object current = top.Current;
                    if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                    {
                        _stack.Push(nested);
                        continue;
                    }
                    _waitingOn = current;
                    if (current is WaitForSeconds w) _resumeAt = Time.time + w.Seconds;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, _owner);
            }
            Done = true;
        }
    }

    /// <summary>The behaviours that the loop calls, in the order they woke.</summary>
    internal static class PlayerLoopRunner
    {
        private static readonly List<Behaviour> s_behaviours = new List<Behaviour>();

        internal static void Register(Behaviour b) { s_behaviours.Add(b); }
        internal static void Unregister(Behaviour b) { s_behaviours.Remove(b); }

        internal static void RunStarts()
        {
            foreach (Behaviour b in s_behaviours.ToArray())
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    b.Message("Start", null);
                }
        }

        internal static void Run(string message)
        {
            foreach (Behaviour b in s_behaviours.ToArray())
                if (b.m_Started && b.isActiveAndEnabled) b.Message(message, null);
        }

        internal static void RunDelayed(bool endOfFrame)
        {
            foreach (Behaviour b in s_behaviours.ToArray())
                if (b is MonoBehaviour m && m.gameObject != null && m.gameObject.activeInHierarchy)
                {
                    if (endOfFrame) m.RunEndOfFrame();
                    else m.RunDelayed();
                }
        }

        internal static float PendingDelta = 1f / 60f;

        internal static void UpdateTime()
        {
            float dt = Math.Min(PendingDelta, Time.maximumDeltaTime);
            Time.frameCount++;
            Time.unscaledDeltaTime = PendingDelta;
            Time.unscaledTime += PendingDelta;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
        }

        internal static void FixedSteps()
        {
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                // During FixedUpdate this stub leaves Time.time and Time.deltaTime at the frame's
                // values. In Unity, inside FixedUpdate they return fixedTime and fixedDeltaTime.
                Run("FixedUpdate");
                Time.inFixedTimeStep = false;
            }
        }

        internal static PlayerLoopSystem DefaultLoop()
        {
            PlayerLoopSystem Sys(Type type, PlayerLoopSystem.UpdateFunction run = null)
            {
                return new PlayerLoopSystem { type = type, updateDelegate = run };
            }
            PlayerLoopSystem Phase(Type type, params PlayerLoopSystem[] subs)
            {
                return new PlayerLoopSystem { type = type, subSystemList = subs };
            }
            // The default loop here gives Initialization, EarlyUpdate and PreUpdate no systems,
            // and each other phase one to three. Unity's default loop fills every phase with many
            // engine systems, so a mod that looks for other system types by type finds none in
            // this stub.
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(PlayerLoop.TimeUpdate),
                        Sys(typeof(PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime), UpdateTime)),
                    Phase(typeof(PlayerLoop.Initialization)),
                    Phase(typeof(PlayerLoop.EarlyUpdate)),
                    Phase(typeof(PlayerLoop.FixedUpdate),
                        Sys(typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), FixedSteps)),
                    Phase(typeof(PlayerLoop.PreUpdate)),
                    Phase(typeof(PlayerLoop.Update),
                        Sys(typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate), () => { RunStarts(); Run("Update"); }),
                        Sys(typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate), () => RunDelayed(false))),
                    Phase(typeof(PlayerLoop.PreLateUpdate),
                        Sys(typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => Run("LateUpdate"))),
                    Phase(typeof(PlayerLoop.PostLateUpdate),
                        Sys(typeof(PlayerLoop.PostLateUpdate.ScriptRunDelayedTasks), Object.ProcessDestroys),
                        Sys(typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering), Host.RenderFrame),
                        Sys(typeof(PlayerLoop.PostLateUpdate.PlayerSendFrameComplete), () => RunDelayed(true))),
                }
            };
        }

        internal static void RunSystem(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem sub in system.subSystemList) RunSystem(sub);
        }
    }

    /// <summary>The host's handle on the stand-in engine: it steps frames of the player loop.</summary>
    public static class Host
    {
        /// <summary>Runs after the frame's scripts, as Unity renders: the cameras hook in here.</summary>
        public static event Action Rendering;

        /// <summary>Runs one frame of the current player loop, <paramref name="deltaTime"/> seconds after the last.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            PlayerLoopRunner.PendingDelta = deltaTime;
            PlayerLoopRunner.RunSystem(LowLevel.PlayerLoop.GetCurrentPlayerLoop());
        }

        internal static void RenderFrame() { Rendering?.Invoke(); }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public override string ToString() { return type?.Name ?? "root"; }
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem? s_current;

        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            if (s_current == null) s_current = PlayerLoopRunner.DefaultLoop();
            return s_current.Value;
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_current = loop; }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct PreUpdate { }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
    }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate
    {
        public struct ScriptRunDelayedTasks { }
        public struct FinishFrameRendering { }
        public struct PlayerSendFrameComplete { }
    }
}
