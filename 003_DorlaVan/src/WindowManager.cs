/*
 * Renders a set of portal windows each frame on top of a PortalRenderer, deciding per window
 * whether to render it fresh, reuse its cached textures resolved or reprojected to the current
 * pose, or show a fallback. When the Tiers mechanism is on, PlanFrame reads last frame's
 * visibility readbacks, rebuilds the per-window states, computes geometry and lets the scheduler
 * classify and choose within a sampled budget; RenderTiered then renders that choice against the
 * live pose. With Tiers off, RenderLegacy hands the frame to the renderer and records its
 * per-window decisions through the internal Legacy* and LiveFill* members. After either path, a
 * visibility readback is scheduled on the main camera and FinishFrame tallies stats and raises
 * change events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;


namespace DorlaVan
{
    // Orchestrates the tiered portal-window render pipeline. Rides on the existing PortalRenderer, which supplies
    // the per-portal scene rendering, the frame-end composite and viewer present.
    //
    //   Plan(main)             - once per frame, before the main camera renders: classify every window into a tier
    //                            within a shared budget, using the last frame's readbacks, and choose what to render.
    //   RenderChosen(main)     - that frame's body: renders the chosen windows, re-resolves or reprojects the rest
    //                            from their caches, and schedules the next visibility readback.
    public sealed class WindowManager : IWindowManager, IDisposable
    {
        // ---- wiring ------------------------------------------------------------

        readonly List<WindowState> _chosen = new List<WindowState>();
        /// <summary>
        /// _states holds each distinct non-null window listed this frame, rebuilt by SyncStates;
        /// _chosen above holds the subset picked to render, in the order RenderChosenList walks it
        /// to open and close environment groups.
        /// </summary>
        readonly List<WindowState> _states = new List<WindowState>();
        /// <summary>
        /// Never null: the constructor throws on a null renderer.
        /// </summary>
        public PortalRenderer Renderer { get; }

        /// <summary>
        /// Never null after construction; a null argument is replaced by default settings.
        /// </summary>
        public WindowPipelineSettings Settings { get; }

        // ---- parts -------------------------------------------------------------
        public IWindowCameraPool Pool { get; }
        /// <summary>
        /// The parts are taken as given from WindowParts; where the manager needs members beyond
        /// the interfaces, it tests for the concrete types with `is`.
        /// </summary>
        public IWindowScheduler Scheduler { get; }
        public IWindowCostModel Cost { get; }
        public IGpuBudget Gpu { get; }
        public IWindowVisibility Visibility { get; }
        public IWindowResolve Resolver { get; }
        public IWindowComposite Composite { get; }

        // ---- frame state -------------------------------------------------------

        public IReadOnlyList<WindowState> Chosen => _chosen;
        /// <summary>
        /// Read-only views of this frame's lists; their contents are replaced on the next plan or
        /// resync.
        /// </summary>
        public IReadOnlyList<WindowState> States => _states;

        /// <summary>Per-frame instrumentation (cheap).</summary>
        public WindowFrameStats Stats { get; } = new WindowFrameStats();
        /// <summary>
        /// Windows currently marked Known; SyncStates forgets one only after it has been missing
        /// for a full frame, so a window skipped for one frame keeps its cache, slot and visibility
        /// id.
        /// </summary>
        readonly List<WindowState> _known = new List<WindowState>();
        /// <summary>
        /// Each entry is undone by RestoreBindings at the start of the next RenderChosen and on
        /// Reset, which puts the cached textures back on the window.
        /// </summary>
        readonly List<WindowState> _bound = new List<WindowState>();  // windows this frame bound to the resolved textures
        /// <summary>
        /// Reused buffer for the six frustum planes of the plan's view-projection, refilled in each
        /// PlanFrame.
        /// </summary>
        readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Set once by Dispose; Ready and WantsPlan read it.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Holds the plan's context after PlanFrame; RenderTiered replaces it with the live-pose
        /// context (keeping the plan's budget and jump flag), and RenderLegacy sets its own, so
        /// resolves and late choices see the pose of the frame being drawn.
        /// </summary>
        WindowFrameContext _ctx;
        /// <summary>
        /// -100 is a frame no real frame count matches, so after construction or Reset the first
        /// RenderTiered always plans for itself.
        /// </summary>
        int _plannedFrame = -100;
        /// <summary>
        /// The eye of the last plan; PlanFrame flags a camera jump when the next plan's eye is more
        /// than 2 m away, and RenderTiered replans against it and _planRot.
        /// </summary>
        Vector3 _planEye;
        /// <summary>
        /// False until a plan has run, and again after Reset or any non-tiered frame, so the first
        /// plan after those never counts as a jump.
        /// </summary>
        bool _hasPlanEye;
        /// <summary>
        /// Rotation of the last plan; RenderTiered compares the live rotation to it against
        /// Settings.ReplanDegrees.
        /// </summary>
        Quaternion _planRot = Quaternion.identity;

        // ---- readback scheduling ----
        readonly CommandBuffer _visibility = new CommandBuffer { name = "DorlaVan window visibility" };
        /// <summary>
        /// The camera that currently carries the visibility command buffer, or null;
        /// DetachVisibility removes the buffer from it before any other camera takes it.
        /// </summary>
        Camera _visibilityOn;

        // ---- frame-local facts --------------------------------------------------
        int _legacyHiddenFrame = -100;

        // ---- ahead prewarm ----
        // A window just beyond the frustum is rendered ahead, at the pose it would have when turned to, so the
        // first visible frame shows a fresh cache. At most one per frame, and only when the scheduler grants it.
        int _aheadFrame = -100;
        /// <summary>
        /// A window with a valid cache is still worth rendering ahead only when one of these
        /// invalidation flags is set; any other reason is left to the normal plan.
        /// </summary>
        const WindowInvalid AheadWants = WindowInvalid.FirstShow | WindowInvalid.CameraJump;
        /// <summary>
        /// A window whose ahead pose covers no screen or whose ahead render returns no texture is
        /// skipped by PlanAhead for this many frames via AheadRetryFrame.
        /// </summary>
        const int AheadRetryFrames = 30;

        /// <summary>
        /// Set by RenderTiered and cleared at the start of each RenderChosen; BeforeComposite and
        /// FinishFrame read it to tell a tiered frame from a legacy one.
        /// </summary>
        bool _tieredFrame;
        /// <summary>
        /// The window PlanAhead got a grant for; RenderAhead takes it and clears it, and each
        /// PlanFrame clears it before choosing again.
        /// </summary>
        WindowState _ahead;
        /// <summary>
        /// Ahead renders done this frame, reset in RenderChosen; with one _ahead per plan it is at
        /// most one.
        /// </summary>
        internal int LastAhead;
        /// <summary>
        /// Static, so the count spans every manager instance and all frames.
        /// </summary>
        internal static long LabAheadRenders;
        /// <summary>
        /// Bytes still held by window caches after the last budgeted release; only
        /// ReleaseOverBudget writes it.
        /// </summary>
        internal long LastCacheBytes;
        /// <summary>
        /// Static count of caches dropped by the budget, across instances.
        /// </summary>
        internal static long LabCacheEvicted;
        // Live fill: the budget is sampled on the legacy path and spent by the renderer on windows it would
        // otherwise have skipped this frame. A candidate the budget had no room for is counted as denied.
        internal int LastLiveFill;
        /// <summary>
        /// The LastLiveFill* values are zeroed in LiveFillBudget at the start of each legacy frame
        /// and published by LiveFillBudget and LiveFillDone.
        /// </summary>
        internal float LastLiveFillMs;
        internal float LastLiveFillBudgetMs;
        internal int LastLiveFillDenied;
        internal float LastLiveFillDeniedMinMs;
        internal float LastLiveFillCpuMs;
        internal bool LastLiveFillGpuBound;
        /// <summary>
        /// Static count of live-fill renders across instances.
        /// </summary>
        internal static long LabLiveFillRenders;
        /// <summary>
        /// Running counts for the current legacy frame, bumped by LiveFilled and LiveFillDenied and
        /// copied out by LiveFillDone.
        /// </summary>
        int _liveFill, _liveFillDenied;
        /// <summary>
        /// The cheapest cost among this frame's denied candidates; only meaningful while
        /// _liveFillDenied is above zero.
        /// </summary>
        float _liveFillDeniedMin;

        // ---- edge-detect debug drains (live, no sinks) ----
        int _pendingTierChanges, _pendingDisoccluded, _pendingReappeared;

        // ---- window/main-camera split (budget measurement) ----
        float _lastWindowCpuMs, _lastWindowGpuMs, _frameGpuMs;
        /// <summary>
        /// True once BeforeComposite has written shader values onto the window materials, so
        /// ClearMaterialMarks resets them only once after such a frame.
        /// </summary>
        bool _materialsMarked;
        /// <summary>
        /// Shared empty list used when Windows is unset, so frame code can loop without null
        /// checks.
        /// </summary>
        static readonly List<PortalWindow> s_none = new List<PortalWindow>();

        /// <summary>
        /// True until Dispose runs.
        /// </summary>
        public bool Ready => !_disposed;

        /// <summary>True when this frame has a tiered plan to render from.</summary>
        public bool WantsPlan => Ready && WindowMechanisms.Effective(this, WindowMechanism.Tiers);

        // ---- lifecycle ---------------------------------------------------------

        public WindowManager(PortalRenderer renderer, WindowPipelineSettings settings, WindowParts parts)
        {
            // A missing renderer is an error; missing settings or parts fall back to fresh
            // defaults.
            Renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
            Settings = settings ?? new WindowPipelineSettings();
            // With no parts given, each part is whatever a new WindowParts holds.
            parts = parts ?? new WindowParts();
            Pool = parts.Pool;
            Scheduler = parts.Scheduler;
            Cost = parts.Cost;
            Gpu = parts.Gpu;
            Visibility = parts.Visibility;
            Resolver = parts.Resolver;
            Composite = parts.Composite;
            // Slot camera creation and destruction are forwarded through SlotCreated and
            // SlotDestroyed; Dispose removes these handlers.
            if (Pool != null)
            {
                // Created and Destroyed are raised by the pool; the handlers re-raise them as
                // OnSlotCameraCreated and OnSlotCameraDestroyed.
                Pool.Created += SlotCreated;
                Pool.Destroyed += SlotDestroyed;
            }

            // Parts that need the manager get a reference to it.
            if (Scheduler is WindowScheduler ws) ws.Manager = this;
            // Only the concrete scheduler and cost model get a back-reference; other
            // implementations of the interfaces are used as they are.
            if (Cost is WindowCostModel wcm) wcm.Manager = this;

            // The renderer hands its frames to this manager.
            renderer.Manager = this;
        }

        /// <summary>A manager with every part at its default; the parts share the pipeline settings and take
        /// their shaders from `assets` when given.</summary>
        public static WindowManager CreateDefault(PortalRenderer renderer, WindowPipelineSettings settings, WindowAssets assets)
        {
            // The cost model and GPU budget are built first because the scheduler takes both; all
            // parts share the one settings instance, and a null `assets` gives each part a null
            // shader asset.
            settings = settings ?? new WindowPipelineSettings();
            var cost = new WindowCostModel(settings);
            var gpu = new GpuBudget(settings);
            var parts = new WindowParts
            {
                Pool = new WindowCameraPool(settings),
                Cost = cost,
                Gpu = gpu,
                Scheduler = new WindowScheduler(settings, cost, gpu),
                Visibility = new WindowVisibility(settings, assets?.Count),
                Resolver = new WindowResolve(settings, assets?.Resolve),
                Composite = new WindowComposite(settings, assets?.Window),
            };
            // Building through the constructor also wires the pool events and the renderer's
            // Manager reference.
            return new WindowManager(renderer, settings, parts);
        }

        /// <summary>The state for a window, or null for a null window.</summary>
        public WindowState StateOf(PortalWindow w) => w != null ? WindowState.For(w) : null;

        /// <summary>
        /// A part counts as usable only when it exists and reports Ready; an absent part is treated
        /// like one that is not ready.
        /// </summary>
        bool PartReady(IWindowPart p) => p != null && p.Ready;

        /// <summary>The windows of the current frame, newest list the renderer was handed.</summary>
        public IList<PortalWindow> Windows { get; set; }

        /// <summary>
        /// Optional; with no world every window may show, none is crossing, the group is 0 unless
        /// the renderer settings supply one, and the frame target is 16.7 ms.
        /// </summary>
        public IWindowWorld World { get; set; }

        /// <summary>Handlers are copied into arrays on every change, so a handler may subscribe or unsubscribe
        /// mid-dispatch.</summary>
        Action<WindowState, Camera> _before, _after;

        /// <summary>
        /// Adding or removing rebuilds the handler array, while Raise loops over the array it was
        /// handed, so a change made inside a handler takes effect from the next dispatch.
        /// </summary>
        public event Action<WindowState, Camera> BeforeSlotRender
        {
            add { _before += value; _beforeList = List(_before); }
            remove { _before -= value; _beforeList = List(_before); }
        }

        /// <summary>
        /// Same snapshot scheme as BeforeSlotRender, over its own handler list.
        /// </summary>
        public event Action<WindowState, Camera> AfterSlotRender
        {
            add { _after += value; _afterList = List(_after); }
            remove { _after -= value; _afterList = List(_after); }
        }

        /// <summary>
        /// Start empty so Raise always has an array to loop over, even before any handler is added.
        /// </summary>
        Action<WindowState, Camera>[] _beforeList = Array.Empty<Action<WindowState, Camera>>();
        Action<WindowState, Camera>[] _afterList = Array.Empty<Action<WindowState, Camera>>();

        /// <summary>
        /// Flattens a multicast delegate into its single handlers so each can be called and its
        /// failure reported on its own; null gives the shared empty array.
        /// </summary>
        static Action<WindowState, Camera>[] List(Action<WindowState, Camera> d)
        {
            if (d == null) return Array.Empty<Action<WindowState, Camera>>();
            var inv = d.GetInvocationList();
            var r = new Action<WindowState, Camera>[inv.Length];
            for (int i = 0; i < inv.Length; i++) r[i] = (Action<WindowState, Camera>)inv[i];
            return r;
        }

        public event Action<Camera> OnSlotCameraCreated;
        public event Action<Camera> OnSlotCameraDestroyed;
        /// <summary>
        /// Called around each slot camera's render; each call dispatches over the current snapshot
        /// array.
        /// </summary>
        public void RaiseBeforeSlotRender(WindowState s, Camera cam) => Raise(_beforeList, s, cam, nameof(BeforeSlotRender));
        public void RaiseAfterSlotRender(WindowState s, Camera cam) => Raise(_afterList, s, cam, nameof(AfterSlotRender));

        /// <summary>
        /// A throwing handler is logged at most once per 10 seconds, keyed by event name plus
        /// handler index, and the remaining handlers still run.
        /// </summary>
        static void Raise(Action<WindowState, Camera>[] list, WindowState s, Camera cam, string what)
        {
            for (int i = 0; i < list.Length; i++)
            {
                try { list[i](s, cam); }
                catch (Exception e) { WindowLog.WarnEvery(what + i, 10f, $"{what} handler {list[i].Method.DeclaringType?.Name}.{list[i].Method.Name} failed: {e}"); }
            }
        }

        /// <summary>
        /// An exception in a subscriber is logged and does not propagate back into the pool's
        /// create or destroy call.
        /// </summary>
        void SlotCreated(Camera cam) { try { OnSlotCameraCreated?.Invoke(cam); } catch (Exception e) { WindowLog.Warn("OnSlotCameraCreated handler failed: " + e); } }
        void SlotDestroyed(Camera cam) { try { OnSlotCameraDestroyed?.Invoke(cam); } catch (Exception e) { WindowLog.Warn("OnSlotCameraDestroyed handler failed: " + e); } }

        // ---- per-pipeline lab controls (shared by the in-game tiers lab and the replay) ----

        /// <summary>Pin every window - or just `w` - to a tier, bypassing the scheduler's budget. Null clears
        /// the pin back to scheduled. For the tier lab and the replay only.</summary>
        public void LabForceTier(PortalWindow w, WindowTier? tier)
        {
            // Sets only the state's LabTier pin; with `w` null it pins every listed window, and
            // does nothing when no list has been assigned.
            if (w != null) { WindowState.For(w).LabTier = tier; return; }
            if (Windows != null) for (int i = 0; i < Windows.Count; i++) if (Windows[i] != null) WindowState.For(Windows[i]).LabTier = tier;
        }

        /// <summary>Render `w` - or every window - every N-th frame, with N = `every`; `every` <= 0 for normal.</summary>
        public void LabCadence(PortalWindow w, int every)
        {
            // The cadence counts from the current frame, so LegacyDue renders the window on that
            // frame first.
            int frame = UnityEngine.Time.frameCount;
            if (w != null) { var s = WindowState.For(w); s.LabEvery = every; s.LabFrom = frame; return; }
            if (Windows == null) return;
            for (int i = 0; i < Windows.Count; i++) if (Windows[i] != null) { var s = WindowState.For(Windows[i]); s.LabEvery = every; s.LabFrom = frame; }
        }

        /// <summary>Tell the camera pool that the settings changed.</summary>
        public void SettingsChanged() => Pool?.SettingsChanged();

        /// <summary>Hand idle slot cameras back to the pool; all of them when `all` or when camera slots are off.</summary>
        void SweepSlots(bool all)
        {
            // Only the concrete WindowCameraPool can be swept; other pool implementations are left
            // alone.
            var pool = Pool as WindowCameraPool;
            if (pool == null) return;
            // With `all`, or with camera slots off, the idle time is zero so every idle slot is
            // released at once.
            bool now = all || !WindowMechanisms.Effective(this, WindowMechanism.CameraSlots);
            float idle = pool.IdleSeconds;
            // With slot prewarm on and windows present, slots are kept for the longer of the two
            // idle times.
            if (WindowFlags.SlotPrewarm && Windows != null && Windows.Count > 0)
                idle = Mathf.Max(idle, pool.LiveIdleSeconds);
            // Time is unscaled, so pausing or slowing game time does not keep slot cameras alive
            // longer.
            pool.Sweep(UnityEngine.Time.unscaledTime, now ? 0f : idle, all);
        }

        /// <summary>Hand every slot camera back now.</summary>
        internal void ReleaseSlots() => SweepSlots(true);

        /// <summary>
        /// Undoes per-frame wiring in order: slots swept, resolved textures put back before the
        /// resolver starts a fresh frame, readbacks reset and the command buffer removed, the
        /// choice cleared, and the plan forgotten so the next tiered frame plans anew; the
        /// renderer's Manager link is left in place.
        /// </summary>
        public void Reset()
        {
            SweepSlots(false);
            RestoreBindings();
            BeginResolves();
            try { Visibility?.Reset(); }
            catch (Exception e) { WindowLog.Warn("WindowVisibility.Reset failed: " + e); }
            DetachVisibility();
            for (int i = 0; i < _chosen.Count; i++) _chosen[i].Chosen = false;
            _chosen.Clear();
            _ahead = null;
            _plannedFrame = -100;
            _hasPlanEye = false;
            Renderer.Pipeline = null;
            Renderer.Hook = null;
        }

        /// <summary>Fired at the end of a frame's render with this frame's stats.</summary>
        public event Action<WindowFrameStats> FrameDone;
        /// <summary>
        /// Milliseconds per Stopwatch tick; with a frequency of 10,000,000 ticks per second this is
        /// 0.0001, so 50,000 ticks read as 5 ms.
        /// </summary>
        static readonly double
            s_tickMs = 1000.0 / Stopwatch.Frequency;

        // ---- plan (main camera pre-render) -------------------------------------

        public void Plan(Camera main)
        {
            // Does nothing when tiers are off or there is no camera; the timing is written in
            // `finally`, so _planMs is set even when planning throws.
            if (!WantsPlan || main == null) return;
            long t0 = Stopwatch.GetTimestamp();
            try { PlanFrame(main, Vector2.zero, UnityEngine.Time.frameCount); }
            finally { _planMs = (float)((Stopwatch.GetTimestamp() - t0) * s_tickMs); }
        }

        float _planMs;

        /// <summary>
        /// Plans one frame: budget sampling, last frame's readbacks, state sync, geometry for all
        /// windows, then classification, invalidation and error for all, then the scheduler's
        /// choice. Each stage runs over the whole list before the next, because the scheduler's
        /// fleet-wide steps need every window's inputs.
        /// </summary>
        void PlanFrame(Camera main, Vector2 jitter, int frame)
        {
            // Plan passes zero jitter; the late plan inside RenderTiered passes the renderer's
            // jitter.
            var windows = Windows ?? s_none;
            var ctx = WindowFrameContext.From(main, jitter);
            // sqrMagnitude above 4 means the eye moved more than 2 m since the previous plan, e.g.
            // a 3 m teleport gives 9 > 4 and sets Jumped.
            ctx.Jumped = _hasPlanEye && (ctx.Eye - _planEye).sqrMagnitude > 4f;
            // Budgets are sampled first so the scheduler's prepare, error and choice steps all see
            // the same figures through ctx.
            ctx.Budget = SampleBudgets(frame);

            // Collect runs before SyncStates clears _states, so the readbacks are applied to last
            // frame's list, the windows they were scheduled for.
            Collect(frame);
            SyncStates(windows, frame);
            var sched = Scheduler as WindowScheduler;
            // The scheduler's small-window thresholds are copied from the renderer settings on
            // every plan, so changes there apply from the next frame.
            if (sched != null) { sched.MinScreenFraction = Renderer.Settings.MinScreenFraction; sched.MinPixels = Renderer.Settings.MinPixels; }
            // Planes from the plan's view-projection; RenderTiered later uses the renderer's own
            // frame planes instead.
            GeometryUtility.CalculateFrustumPlanes(ctx.VP, _planes);

            // geometry and facts first, for every window, so the fleet ranking sees the whole fleet
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                // Facts are gathered here, so each window's permission, crossing, group and
                // weather are current for classification.
                Geometry(s, ctx, _planes, frame, facts: true);
                // Recorded so RenderTiered can tell whether the live pose moved the window into or
                // out of the frustum since the plan.
                s.PlanInFrustum = s.InFrustum;
                s.PlannedFrame = frame;
            }
            // Only a valid cache can be invalidated by a jump; windows without one already get
            // NoCache from Invalidators.
            if (ctx.Jumped) { for (int i = 0; i < _states.Count; i++) if (_states[i].Cache.Valid) _states[i].Invalid |= WindowInvalid.CameraJump; }

            // PrepareFrame sees all states with fresh geometry before any window is classified.
            sched?.PrepareFrame(_states, ctx);
            // ClassifyOne also sets each window's render rect, which depends on the tier just
            // chosen.
            for (int i = 0; i < _states.Count; i++) ClassifyOne(_states[i], ctx, frame);
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                Invalidators(s, ctx);
                // Error runs after Invalidators so it sees this frame's invalidation flags.
                Scheduler.Error(s, ctx);
            }

            // Choose fills _chosen from all classified states; ChooseLate may still add or drop
            // windows at render time.
            Scheduler.Choose(_states, ctx, _chosen);

            // An ahead grant never carries over from the last plan.
            _ahead = null;
            // Prewarm needs the concrete scheduler, which grants the room for an ahead render.
            if (WindowFlags.Prewarm && sched != null) PlanAhead(sched, ctx, frame);

            // The plan's context, frame and pose are kept for RenderTiered's replan checks and the
            // stats copy.
            _ctx = ctx;
            _plannedFrame = frame;
            _planEye = ctx.Eye;
            _planRot = ctx.Rotation;
            _hasPlanEye = true;
        }

        /// <summary>
        /// Builds this frame's budget. The default is unlimited CPU and GPU at full resolution,
        /// with the render and over-budget caps clamped to zero or more; with the Budget mechanism
        /// off that default is returned after the cost model has still been fed this frame's
        /// timing.
        /// </summary>
        WindowBudget SampleBudgets(int frame)
        {
            var b = new WindowBudget { CpuMs = float.PositiveInfinity, GpuMs = float.PositiveInfinity,
                ResolutionFactor = 1f, MaxRenders = Mathf.Max(0, Settings.MaxRendersPerFrame),
                OverBudget = Mathf.Max(0, Settings.MaxOverBudgetRenders) };
            bool budget = WindowMechanisms.Effective(this, WindowMechanism.Budget);
            float target = World != null ? World.TargetFrameMs : 16.7f;
            // `!(target > 0f)` also catches NaN, so a zero, negative or NaN target falls back to
            // 16.7 ms.
            if (!(target > 0f)) target = 16.7f;
            float frameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
            float gpuFence = 0f;
            if (Gpu != null)
            {
                // The GPU fence follows the Budget mechanism on every plan, installed while it is
                // on and removed while it is off.
                if (budget) Gpu.Install(); else Gpu.Uninstall();
                if (budget && Gpu.Ready)
                {
                    // The concrete GPU budget needs the frame target, the last frame step, last
                    // frame's window GPU time and the scheduler's mandatory GPU time before it
                    // samples.
                    if (Gpu is GpuBudget gb)
                    {
                        gb.TargetFrameMs = target;
                        gb.FrameMs = frameMs;
                        gb.WindowGpuMs = _lastWindowGpuMs;
                        gb.MandatoryGpuMs = (Scheduler as WindowScheduler)?.LastMandatoryGpuMs ?? 0f;
                    }
                    Gpu.Sample(frame);
                    // The fence wait is subtracted from the frame step below; e.g. a 20 ms step
                    // with a 6 ms wait records 14 ms of CPU time.
                    gpuFence = (Gpu as GpuBudget)?.LastWaitMs ?? 0f;
                }
            }

            // CPU cost is the frame step minus the time spent waiting on the GPU fence.
            if (PartReady(Cost)) Cost.RecordFrame(Mathf.Max(0f, frameMs - gpuFence), _lastWindowCpuMs);

            // Budget off: the cost model was still fed this frame's time, but all limits stay
            // unlimited.
            if (!budget) return b;

            // CPU.
            if (PartReady(Cost)) b.CpuMs = Cost.CpuBudgetMs(target);

            // GPU.
            if (Settings.GpuBudgetMs > 0f) b.GpuMs = Settings.GpuBudgetMs;
            else if (PartReady(Gpu)) b.GpuMs = Gpu.BudgetMs;

            // A GPU budget set in Settings wins over the measured one; the resolution factor is
            // clamped to 0.1..1, so a factor of 0.05 still renders at 10 %.
            if (PartReady(Gpu))
            {
                b.ResolutionFactor = Mathf.Clamp(Gpu.ResolutionFactor, 0.1f, 1f);
                b.DemoteNear = Gpu.GpuBound;
            }
            return b;
        }

        /// <summary>
        /// Applies the pending visibility readbacks to the states; a failure is logged at most
        /// every 10 seconds and planning continues without new readbacks.
        /// </summary>
        void Collect(int frame)
        {
            if (!PartReady(Visibility)) return;
            try
            {
                // The concrete visibility part gets the world's water level before each collect.
                if (Visibility is WindowVisibility wv && World != null) wv.WaterLevel = World.WaterLevel;
                Visibility.Collect(frame, _states);
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowVisibility.Collect", 10f, "Window readbacks failed: " + e); }
        }

        /// <summary>
        /// Rebuilds _states from the window list and retires states missing for a full frame.
        /// Example: a window seen at frame 10 and absent at 11 is kept, since SeenFrame 10 &gt;=
        /// 10; still absent at 12, 10 &gt;= 11 fails and it is forgotten.
        /// </summary>
        void SyncStates(IList<PortalWindow> windows, int frame)
        {
            _states.Clear();
            bool vis = PartReady(Visibility);
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Null entries in the window list are skipped.
                if (w == null) continue;
                var s = WindowState.For(w);
                // The SeenFrame stamp keeps a window listed twice from entering _states twice.
                if (s.SeenFrame == frame) continue;
                s.SeenFrame = frame;
                _states.Add(s);
                // PrevCanShow starts false so the first classification sees eligibility rising and
                // marks the cache FirstShow.
                if (!s.Known) { s.Known = true; s.PrevCanShow = false; _known.Add(s); }
                // A VisId of 0 means the state has no visibility id yet, so it is registered once.
                if (vis && s.VisId == 0) Visibility.Register(s);
            }

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _known.Count - 1; i >= 0; i--)
            {
                var s = _known[i];
                if (s.SeenFrame >= frame - 1) continue;
                _known.RemoveAt(i);
                s.Known = false;
                // A forgotten window gives back its slot camera and visibility id and is marked
                // with no cache, first show and Hidden, so if it is listed again it starts over as
                // new.
                Pool?.Release(s);
                Visibility?.Unregister(s);
                s.OnWindowGone();
                s.Invalid |= WindowInvalid.NoCache | WindowInvalid.FirstShow;
                s.WantTier = s.Tier = WindowTier.Hidden;
                s.Show = s.PrevShow = WindowShow.Off;
                s.HiddenSince = -1f;
            }
        }

        // ---- geometry / facts --------------------------------------------------

        /// <summary>Per-frame geometry: distance, frustum, screen rect, share. Facts (permission, crossing,
        /// group) only when `facts`.</summary>
        void Geometry(WindowState s, in WindowFrameContext ctx, Plane[] planes, int frame, bool facts)
        {
            // Computes one window's per-frame geometry from ctx and the given planes, and, with
            // `facts`, its world facts; RenderTiered calls it without facts for windows the plan
            // already covered.
            var w = s.Window;
            // A window the renderer cannot prepare this frame gets an out-of-view, out-of-range,
            // no-share state with infinite distance and keeps its previous facts.
            if (!Renderer.PrepareWindow(w, ctx.Main))
            {
                s.InFrustum = s.InRange = s.CanShow = s.Crossing = false;
                s.Rect = s.OpeningRect = default;
                s.OpeningSize = default; s.Share = 0f;
                // RectPxRing is an eight-slot history indexed by frame & 7; e.g. frame 13 writes
                // slot 5 and frame 21 overwrites it.
                s.RectPx = 0; s.RectPxRing[frame & 7] = 0;
                s.Distance = float.MaxValue;
                return;
            }
            // Distance is measured from the eye to the window frame's centre.
            s.Distance = Vector3.Distance(ctx.Eye, w.Frame.Center);
            float radius = Mathf.Max(w.Frame.HalfSize.x, w.Frame.HalfSize.y);
            // The range allows for the window's larger half-extent; e.g. MaxDistance 50 and a 2 x
            // 1 half-size give radius 2, so it stays in range up to 52.
            s.InRange = s.Distance <= Renderer.Settings.MaxDistance + radius;

            // The bounds test is a coarse frustum check; a window that passes it is still out of
            // frustum when the renderer finds no screen rect.
            bool inFrustum = GeometryUtility.TestPlanesAABB(planes, w.Renderer.bounds);
            Rect rect = default;
            Vector2 extent = default;
            if (inFrustum && !Renderer.ScreenRectOf(w, ctx.VP, out rect, out extent)) inFrustum = false;
            s.InFrustum = inFrustum;
            s.OpeningRect = inFrustum ? rect : default;
            s.OpeningSize = inFrustum ? extent : default;

            // The opening rect is in normalized screen units, so this is the fraction of the
            // screen the opening covers; e.g. 0.1 x 0.2 gives 0.02.
            float openingFraction = s.OpeningRect.width * s.OpeningRect.height;
            // With DistantLive on, a window beyond DistantFrom plus its radius, or smaller than
            // the minimum screen fraction, has DistantAtFrame stamped with this frame.
            if (inFrustum && WindowFlags.DistantLive
                && (s.Distance > Renderer.Settings.DistantFrom + radius || openingFraction < Renderer.Settings.MinScreenFraction))
                w.DistantAtFrame = frame;
            // At least one pixel, so the division for Share never divides by zero.
            float pixels = Mathf.Max(1f, (float)ctx.ScreenW * ctx.ScreenH);
            // E.g. 0.02 of a 1920 x 1080 screen rounds to 41,472 pixels.
            s.RectPx = Mathf.RoundToInt(openingFraction * pixels);
            s.RectPxRing[frame & 7] = s.RectPx;
            // Readback pixels are used only with occlusion on, when a count exists (VisiblePx is
            // not negative) and the readback is no older than ReadbackMaxAge frames.
            bool hasErrorInput = WindowMechanisms.Effective(this, WindowMechanism.Occlusion) && s.VisiblePx >= 0 &&
                !(s.VisibleFrame < frame - Settings.ReadbackMaxAge);
            // Share is capped by the visible fraction; e.g. an opening of 0.02 with 10,368 visible
            // pixels of 2,073,600 gives 0.005.
            s.Share = hasErrorInput ? Mathf.Min(openingFraction, s.VisiblePx / pixels) : openingFraction;

            // Without facts, CanShow, Crossing, Group, LifeInView and WeatherActive keep the
            // values from the plan.
            if (!facts) return;
            var world = World;
            // Without a world every window may show and none is crossing.
            s.CanShow = world == null ? true : world.CanShow(w);
            s.Crossing = world != null && world.Crossing(w);
            // A group function in the renderer settings overrides the world's grouping; with
            // neither, every window is group 0.
            var groupFn = Renderer.Settings.GroupOf;
            s.Group = groupFn != null ? groupFn(w) : (world != null ? world.GroupOf(w) : 0);
            // LifeInView is asked of the world only for windows in the frustum and is 0 otherwise.
            s.LifeInView = world != null && s.InFrustum ? world.LifeInView(s) : 0;
            s.WeatherActive = world != null && world.WeatherActive(w);
        }

        /// <summary>
        /// Runs the scheduler's classification for one window, then applies the state bookkeeping
        /// that follows from the old and new tier and from CanShow, and recomputes the render rect.
        /// </summary>
        void ClassifyOne(WindowState s, in WindowFrameContext ctx, int frame)
        {
            // The tier before classification is kept to detect changes and visibility edges.
            var prev = s.Tier;
            Scheduler.Classify(s, ctx);
            bool prevVisible = WindowScheduler.IsVisible(prev), nowVisible = WindowScheduler.IsVisible(s.Tier);
            // Tier changes are counted into _pendingTierChanges, which RenderChosen moves into the
            // frame stats after Stats.Reset.
            if (s.Tier != prev)
            {
                _pendingTierChanges++;
                RaiseTierChanged(s, prev, s.Tier);
            }

            // HiddenSince starts once when a window in the frustum turns Hidden and keeps its
            // first time while the window stays Hidden; LastGuard starts with it.
            if (s.Tier == WindowTier.Hidden && s.InFrustum)
            {
                if (s.HiddenSince < 0f) { s.HiddenSince = ctx.Now; s.LastGuard = ctx.Now; }
            }
            else if (nowVisible && prev == WindowTier.Hidden && s.HiddenSince >= 0f)
            {
                // back from hidden: count the reappearance
                s.Invalid |= WindowInvalid.Reappeared;
                // Only a window that had a running hidden timer counts as reappeared; any other
                // case clears the timer in the final else.
                s.HiddenSince = -1f;
                _pendingReappeared++;
            }
            else s.HiddenSince = -1f;

            // Eligibility rising or first time visible -> cache certified invalid.
            if (nowVisible && s.CanShow && !s.PrevCanShow && s.Known) s.Invalid |= WindowInvalid.FirstShow;
            else if (nowVisible && !prevVisible && !s.Cache.Valid) s.Invalid |= WindowInvalid.FirstShow;
            // Updated after both tests, so eligibility rising is seen on exactly one
            // classification.
            s.PrevCanShow = s.CanShow;

            // a cached frame must not be reused once its tier's quality is loosened
            if (nowVisible && s.Cache.Valid && Loosened(s)) s.Invalid |= WindowInvalid.TierContent;

            // RenderRect reads s.Params, so it runs after Classify.
            RenderRect(s, ctx);
        }

        /// <summary>
        /// True when the tier now asks for more than the cache was rendered with: a numerically
        /// lower tier, AO or point-light shadows the cache lacks, or higher shadow caps. A negative
        /// cap means no cap; e.g. a cache cap of 40 with a wanted cap of 40.4 is within the 0.5
        /// tolerance, while 41 or no cap at all counts as loosened.
        /// </summary>
        static bool Loosened(WindowState s)
        {
            var c = s.Cache; var p = s.Params;
            if (p.Tier < c.Tier) return true;
            if (p.Ao && !c.Ao) return true;
            if (p.PointLightShadows && !c.PointLightShadows) return true;
            float cap = c.ShadowDistanceCap < 0f ? float.MaxValue : c.ShadowDistanceCap;
            float want = p.ShadowDistanceCap < 0f ? float.MaxValue : p.ShadowDistanceCap;
            int cascCap = c.ShadowCascadesCap < 0 ? int.MaxValue : c.ShadowCascadesCap;
            int wantCasc = p.ShadowCascadesCap < 0 ? int.MaxValue : p.ShadowCascadesCap;
            return want > cap + 0.5f || wantCasc > cascCap;
        }

        // RenderRect = the opening rect grown by the tier's margin, or the full frame.
        void RenderRect(WindowState s, in WindowFrameContext ctx)
        {
            // A window out of the frustum or with no opening area gets an empty rect and zero
            // render pixels.
            if (!s.InFrustum || s.OpeningRect.width <= 0f) { s.Rect = default; s.RenderPx = 0f; return; }
            var p = s.Params;
            // FullFrame renders the whole viewport; otherwise the renderer grows the opening by
            // the tier's margin.
            s.Rect = Renderer.Settings.FullFrame ? FullRect : Renderer.RenderRect(s.Window, s.OpeningRect, p.Margin, p.MarginOfRect, ctx.Main);
            // resolution in real painted pixels: the tier's scale lowers the pixel count
            float res = Renderer.Settings.Resolution * Mathf.Clamp(p.ResolutionScale, 0.1f, 1f);
            // E.g. a 0.25 x 0.5 rect on 1920 x 1080 with Resolution 1 and a tier scale of 0.5
            // gives 240 x 270 = 64,800 pixels; the scale is clamped to 0.1..1.
            s.RenderPx = s.Rect.width * ctx.ScreenW * res * s.Rect.height * ctx.ScreenH * res;
        }

        /// <summary>
        /// Adds invalidation flags by comparing this frame's state with what the cache was rendered
        /// against; a window with no valid cache gets only NoCache.
        /// </summary>
        void Invalidators(WindowState s, in WindowFrameContext ctx)
        {
            var c = s.Cache;
            if (!c.Valid) { s.Invalid |= WindowInvalid.NoCache; return; }
            // The cache is stale for PairMoved when the current partner pairing differs from the
            // cache's PairBase by more than Same's tolerance in any matrix element. Resized fires
            // when the opening outgrows the cached area by RegrowForce: e.g. cached 10,000 px with
            // RegrowForce 0.25 needs more than 12,500 px.
            var w = s.Window;
            if (w.Partner != null && !Same(PortalMath.Pair(w.Frame, w.Partner.Frame), c.PairBase))
                s.Invalid |= WindowInvalid.PairMoved;
            // opening grew past the cached render area
            if (c.RectPx > 0 && s.RectPx > c.RectPx * (1f + Settings.RegrowForce)) s.Invalid |= WindowInvalid.Resized;
            // disocclusion since the cache frame (one frame old, like all readbacks)
            if ((s.Invalid & WindowInvalid.Disoccluded) == 0 && s.VisibleFrame > c.Frame && s.VisiblePx > 0 &&
                s.DisoccludedPx > Settings.DisocclusionForce * s.VisiblePx)
            {
                // Only readbacks newer than the cache frame count, and the flag is counted once
                // while it stays set; e.g. 8,000 visible pixels with DisocclusionForce 0.1 need
                // more than 800 disoccluded pixels.
                s.Invalid |= WindowInvalid.Disoccluded;
                _pendingDisoccluded++;
            }
        }

        /// <summary>
        /// Element-wise compare of all 16 entries with a 0.001 tolerance.
        /// </summary>
        static bool Same(in Matrix4x4 a, in Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (Mathf.Abs(a[i] - b[i]) > 0.001f) return false;
            return true;
        }

        // ---- render chosen (the PortalRenderer's RenderAll calls into this) ----

        public void RenderChosen(Camera main)
        {
            // After Dispose the renderer draws all windows by itself and nothing else here runs.
            if (!Ready) { Renderer.RenderAll(main, Windows ?? s_none); return; }

            var windows = Windows ?? s_none;
            // Frame count for this render; RenderTiered compares it with _plannedFrame to decide
            // whether Plan ran this frame.
            int frame = UnityEngine.Time.frameCount;

            // Last frame's resolved textures are put back on their windows before the resolver
            // starts its new frame, so each frame begins from the cached textures.
            RestoreBindings();
            BeginResolves();

            // Counters gathered during Plan are moved into the stats after the reset, since Plan
            // runs before this call and its counts would otherwise be wiped.
            Stats.Reset(frame);
            LastAhead = 0;
            Stats.TierChanges = _pendingTierChanges; Stats.Disoccluded = _pendingDisoccluded; Stats.Reappeared = _pendingReappeared;
            _pendingTierChanges = _pendingDisoccluded = _pendingReappeared = 0;
            // Cleared here and set only by RenderTiered.
            _tieredFrame = false;

            // With no camera the renderer gets a null camera, the readback is detached and idle
            // slots are swept; no stats or events are raised.
            if (main == null)
            {
                Renderer.RenderAll(null, windows);
                DetachVisibility();
                SweepSlots(false);
                return;
            }

            // The frame is delegated to the pipeline when any of its mechanisms is on; each one turns off alone.
            bool delegated = WindowMechanisms.Effective(this, WindowMechanism.Tiers)
                          || WindowMechanisms.Effective(this, WindowMechanism.CameraSlots)
                          || WindowMechanisms.Effective(this, WindowMechanism.Resolve)
                          || WindowMechanisms.Effective(this, WindowMechanism.Occlusion)
                          || WindowMechanisms.Effective(this, WindowMechanism.ShadowTiers)
                          || WindowMechanisms.Effective(this, WindowMechanism.ShadowTiersSmall)
                          || WindowMechanisms.Effective(this, WindowMechanism.CompositeMRT)
                          || WindowMechanisms.Effective(this, WindowMechanism.RestoreFromWindow);
            // Tiers decides between the tiered and legacy paths; the other mechanisms only decide
            // whether the frame is delegated at all.
            bool tiered = WindowMechanisms.Effective(this, WindowMechanism.Tiers);
            if (!tiered)
            {
                // The GPU fence stays installed only while live fill reads it.
                if (!delegated || !LiveFillOn) Gpu?.Uninstall();
                // The plan pose is forgotten so the next tiered plan does not measure a jump
                // against a stale eye.
                _hasPlanEye = false;
            }

            // No delegated mechanism on: render exactly the reference frame.
            if (!delegated)
            {
                // Reference path: no readback, materials unmarked, no choice, and the renderer
                // draws every window on its own.
                DetachVisibility();
                ClearMaterialMarks(windows);
                _chosen.Clear();
                SweepSlots(false);
                Renderer.RenderAll(main, windows);
                Stats.Renders = Renderer.RendersLastFrame;
                RaiseFrameDone();
                return;
            }

            // The pipeline and hook links exist only during the delegated render; the finally
            // clears both even when rendering throws.
            Renderer.Pipeline = this;
            try
            {
                if (tiered) RenderTiered(main, windows, frame);
                else RenderLegacy(main, windows, frame);
            }
            finally
            {
                Renderer.Pipeline = null;
                Renderer.Hook = null;
            }

            // Scheduled after rendering, so the readback can use the ids drawn this frame.
            ScheduleVisibility(main);
            FinishFrame(frame);
        }

        /// <summary>
        /// Starts the resolver's frame at the renderer's current resolution; failures are logged at
        /// most every 10 seconds and the frame goes on.
        /// </summary>
        void BeginResolves()
        {
            if (Resolver == null) return;
            try
            {
                if (Resolver is WindowResolve rs) rs.Resolution = Renderer.Settings.Resolution;
                Resolver.BeginFrame();
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowResolve.BeginFrame", 10f, "Window resolve begin failed: " + e); }
        }

        /// <summary>
        /// Renders the planned choice against the live pose. Windows listed since the plan, or
        /// whose frustum status changed under a moved pose, are classified and chosen late; then
        /// the chosen list renders, the ahead window renders, unchosen windows are resolved or
        /// reprojected and cold caches are released.
        /// </summary>
        void RenderTiered(Camera main, IList<PortalWindow> windows, int frame)
        {
            _tieredFrame = true;
            var jitter = Renderer.Settings.Jitter;
            // When Plan did not run for this frame, planning happens here with the renderer's
            // jitter and its time is recorded the same way.
            if (_plannedFrame != frame)
            {
                // no Plan this frame: plan now
                long t0 = Stopwatch.GetTimestamp();
                PlanFrame(main, jitter, frame);
                _planMs = (float)((Stopwatch.GetTimestamp() - t0) * s_tickMs);
            }
            // The plan's budget and scheduler counts go into the stats before late choices add to
            // them.
            CopyPlanStats();
            SweepSlots(false);
            // If the renderer cannot begin the frame, every window shows nothing and EndFrame is
            // not called.
            if (!Renderer.BeginFrame(main, windows))
            {
                for (int i = 0; i < _states.Count; i++) _states[i].Show = WindowShow.Off;
                return;
            }

            // The live pose replaces the plan's pose, while budget and jump detection stay as the
            // plan measured them.
            var ctx = WindowFrameContext.From(main, jitter);
            ctx.Budget = _ctx.Budget;
            ctx.Jumped = _ctx.Jumped;
            // E.g. ReplanMeters 0.5 counts a 0.6 m move as a pose change, as does a turn beyond
            // ReplanDegrees.
            bool poseChanged = (ctx.Eye - _planEye).sqrMagnitude > Settings.ReplanMeters * Settings.ReplanMeters
                || Quaternion.Angle(ctx.Rotation, _planRot) > Settings.ReplanDegrees;
            if (poseChanged) Stats.Replans++;

            // Windows new since the plan, or moved by a pose change, are redone against the live pose.
            ResyncAtRender(windows, frame);
            // The renderer's own frame planes are used, matching what it will draw this frame.
            var planes = Renderer.FramePlanes;
            bool resolvePossible = WindowMechanisms.Effective(this, WindowMechanism.Resolve);
            bool chosenChanged = false;
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                // PlannedFrame equal to this frame means the plan saw the window; otherwise it
                // arrived through the resync.
                bool done = s.PlannedFrame == frame;
                if (done && !poseChanged) continue;   // fast path: the plan's own geometry stands

                bool wasIn = s.PlanInFrustum;
                // Only late arrivals gather facts here; planned windows keep the plan's facts and
                // only get fresh geometry. A planned window whose frustum status did not change
                // just has its render rect updated.
                Geometry(s, ctx, planes, frame, facts: !done);

                if (!done)
                {
                    // late arrival: full classification + invalidators, then a late choice
                    s.Chosen = false;
                    // A late arrival runs the full classification and invalidation chain the plan
                    // ran, then gets a late choice limited to mandatory renders.
                    s.Reason = WindowChoice.None;
                    s.PlannedFrame = frame;
                    s.PlanInFrustum = s.InFrustum;
                    ClassifyOne(s, ctx, frame);
                    Invalidators(s, ctx);
                    Scheduler.Error(s, ctx);
                    chosenChanged |= ChooseLate(s, resolvePossible);
                }
                else if (wasIn == s.InFrustum) RenderRect(s, ctx);
                else
                {
                    // The live pose moved a planned window into or out of the frustum, so it is
                    // reclassified; one that left is dropped from the choice and shown off, one
                    // that entered goes through the late choice.
                    ClassifyOne(s, ctx, frame);
                    if (!s.InFrustum)
                    {
                        // the late pose moved this window off screen
                        if (s.Chosen) { s.Chosen = false; _chosen.Remove(s); }
                        s.Show = WindowShow.Off;
                    }
                    else
                    {
                        Invalidators(s, ctx);
                        Scheduler.Error(s, ctx);
                        chosenChanged |= ChooseLate(s, resolvePossible);
                    }
                }
            }
            // Late additions are appended at the end, so the scheduler regroups the list to keep
            // windows of one group together for RenderChosenList.
            if (chosenChanged)
                // restore the scheduler's group order
                (Scheduler as WindowScheduler)?.Group(_chosen);

            // Resolves, late choices and the ahead render from here on use the live-pose context.
            _ctx = ctx;
            RenderChosenList(frame);

            // The ahead window renders after the chosen list, outside its group sequence.
            if (_ahead != null) RenderAhead(frame);

            // Runs after rendering, so only windows not chosen this frame are resolved or
            // reprojected.
            ShowStale(resolvePossible);
            ReleaseHidden();
            Renderer.EndFrame(main, windows, false);
        }

        // ---- a window's one show decision, when it isn't rendered (Choose runs once in Plan) ----

        /// <summary>Choose a window that arrived after the plan: mandatory renders only (live, crossing, no cache,
        /// first show, camera jump), within the over-budget cap; otherwise its show from the cache.</summary>
        bool ChooseLate(WindowState s, bool resolve)
        {
            // A late window is mandatory only when visible and Live, crossing, without a valid
            // cache, or flagged for first show or a camera jump.
            bool mandatory = WindowScheduler.IsVisible(s.Tier)
                && (s.Tier == WindowTier.Live || s.Crossing || !s.Cache.Valid
                    || (s.Invalid & (WindowInvalid.FirstShow | WindowInvalid.CameraJump)) != 0);
            // With MandatoryCap on, a mandatory window that is neither Live nor crossing needs one
            // of the scheduler's over-budget slots; when none is left it is deferred and counted
            // instead.
            if (mandatory && s.LabEvery <= 0 && !s.Chosen && WindowFlags.MandatoryCap && s.Tier != WindowTier.Live && !s.Crossing)
            {
                var sched = Scheduler as WindowScheduler;
                if (sched != null && !sched.TakeOverBudget(_ctx.Frame))
                {
                    mandatory = false;
                    sched.LastDeferred++;
                    WindowScheduler.LabCapDeferred++;
                }
            }
            // Windows on a lab cadence and windows already chosen are never added late.
            if (mandatory && s.LabEvery <= 0 && !s.Chosen)
            {
                s.Chosen = true;
                // The reason follows the mandatory case: Live first, then a missing cache or first
                // show, and any other case counts as invalid.
                s.Reason = s.Tier == WindowTier.Live ? WindowChoice.Live
                    : !s.Cache.Valid || (s.Invalid & WindowInvalid.FirstShow) != 0 ? WindowChoice.FirstShow : WindowChoice.Invalid;
                s.Show = WindowShow.Fresh;
                _chosen.Add(s);
                Stats.Mandatory++;
                return true;
            }
            // Not rendered: the scheduler picks what to show from the cache, given whether resolve
            // is available and how long the cache may be kept while hidden.
            if (!s.Chosen) s.Show = WindowScheduler.ShowFor(s, resolve, _ctx.Now, Settings.HiddenKeepCacheSeconds);
            return false;
        }

        /// <summary>Re-sync the states when the window list changed since the plan; chosen windows that are gone
        /// are dropped.</summary>
        void ResyncAtRender(IList<PortalWindow> windows, int frame)
        {
            // The list is unchanged only when it matches _states in count, order and state
            // reference; the same windows in a new order count as changed.
            bool same = windows.Count == _states.Count;
            for (int i = 0; same && i < windows.Count; i++)
                same = windows[i] != null && ReferenceEquals(windows[i].State, _states[i]);
            if (same) return;

            // Stamping frame - 1 lets SyncStates re-add these states this frame and keeps them
            // past its retirement check.
            for (int i = 0; i < _states.Count; i++) _states[i].SeenFrame = frame - 1;
            SyncStates(windows, frame);
            // Chosen windows no longer listed are unchosen and dropped; those still listed keep
            // their place.
            for (int i = _chosen.Count - 1; i >= 0; i--)
            {
                if (_chosen[i].SeenFrame == frame) continue;
                _chosen[i].Chosen = false;
                _chosen.RemoveAt(i);
            }
        }

        /// <summary>
        /// Renders the chosen windows in list order. With environment groups on, BeforeGroup runs
        /// at the first window of each run of equal groups and AfterGroup at its last, so a group
        /// split across the list is opened and closed more than once.
        /// </summary>
        void RenderChosenList(int frame)
        {
            var r = Renderer;
            bool groups = WindowFlags.EnvGroups && (r.BeforeGroup != null || r.AfterGroup != null);
            // Tracks the window whose group is open; the finally closes it if a render throws
            // mid-group.
            PortalWindow open = null;   // the window whose group is open, closed on any exit
            try
            {
                for (int i = 0; i < _chosen.Count; i++)
                {
                    var s = _chosen[i];
                    var w = s.Window;
                    if (groups && (i == 0 || s.Group != _chosen[i - 1].Group))
                    {
                        open = w;
                        r.BeforeGroup?.Invoke(w);
                    }
                    // ShownAtFrame is stamped before the render call.
                    w.ShownAtFrame = frame;
                    long t0 = Stopwatch.GetTimestamp();
                    // The timing passed to Rendered covers this whole call.
                    var tex = r.RenderShown(w, s.Rect);
                    Rendered(s, tex, t0);
                    if (groups && (i == _chosen.Count - 1 || s.Group != _chosen[i + 1].Group))
                    {
                        open = null;
                        r.AfterGroup?.Invoke(w);
                    }
                }
            }
            finally
            {
                if (open != null) r.AfterGroup?.Invoke(open);
            }
        }

        /// <summary>Book a finished render: the cache takes the window's new textures, and the cost model its time.</summary>
        void Rendered(WindowState s, RenderTexture tex, long t0)
        {
            // Books one finished render; the elapsed time counts toward the frame's window CPU
            // time even when no texture came back.
            double ms = (Stopwatch.GetTimestamp() - t0) * s_tickMs;
            var w = s.Window;
            Stats.WindowCpuMs += (float)ms;
            // No texture: the window shows a fallback and keeps its invalidation flags, so it
            // still wants a render later.
            if (tex == null) { s.Show = WindowShow.Fallback; return; }

            var c = s.Cache;
            // The cache takes the textures the render left on the window.
            c.Color = w.Texture;
            c.Depth = w.DepthTexture;
            c.Normal = w.NormalTexture;
            s.LastErrorPx = s.ErrorPx;
            // The reasons this render settled are added to the frame stats, then cleared.
            Stats.InvalidSeen |= s.Invalid;
            s.Invalid = WindowInvalid.None;
            s.Show = WindowShow.Fresh;
            Stats.Renders++;
            int tier = (int)c.Tier;
            // Tiers outside the stats array are rendered but not counted per tier.
            if (tier >= 0 && tier < Stats.RendersByTier.Length) Stats.RendersByTier[tier]++;
            if (s.Reason == WindowChoice.Guard) s.LastGuard = UnityEngine.Time.unscaledTime;
            // The scheduler's GPU estimate is summed here; FinishFrame passes the sum to the next
            // frame's budget as the window GPU time.
            _frameGpuMs += s.GpuEstimate;
            // Only tiers up to SmallCached are recorded into the cost model, with the cache's
            // width times height as the pixel count.
            if (PartReady(Cost) && c.Tier <= WindowTier.SmallCached) Cost.RecordRender(s, c.Tier, ms, c.Width * c.Height);
        }

        // ---- ahead prewarm ----

        /// <summary>Pick the window just outside the view cone that is closest to coming into view and still wants
        /// a render, and ask the scheduler for room to render it ahead this frame.</summary>
        void PlanAhead(WindowScheduler sched, in WindowFrameContext ctx, int frame)
        {
            // Picks the single best candidate and asks the scheduler for room; on any failure the
            // window's params and render pixels are put back as they were.
            var cam = ctx.Main;
            if (cam == null) return;
            float halfV = cam.fieldOfView * 0.5f;
            // Horizontal half-angle from the vertical one; e.g. 60 degrees vertical at 16:9 gives
            // atan(tan 30 x 1.778), about 45.7 degrees.
            float halfH = Mathf.Atan(Mathf.Tan(halfV * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg;
            float cone = Mathf.Max(0f, Settings.PrewarmConeDegrees);
            // The minimum area in pixels for the area test; the DistantLive test compares each
            // side to MinPixels instead.
            float minArea = Renderer.Settings.MinScreenFraction * ctx.ScreenW * ctx.ScreenH;
            bool distantLive = WindowFlags.DistantLive;
            float minPx = Renderer.Settings.MinPixels;
            Vector3 right = ctx.Rotation * Vector3.right;
            Vector3 up = ctx.Rotation * Vector3.up;

            WindowState best = null;
            float bestAngle = float.MaxValue;
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                // Only eligible windows just outside view are considered: in range, allowed to
                // show, not crossing, not lab-controlled and not waiting out a retry.
                if (s.InFrustum || !s.CanShow || !s.InRange || s.Crossing || s.LabEvery > 0 || s.LabTier.HasValue
                    || s.AheadRetryFrame > frame) continue;
                // A window with a valid cache is skipped unless it is flagged for first show or a
                // camera jump.
                if (s.Cache.Valid && (s.Invalid & AheadWants) == 0) continue;

                var pf = s.Window.Frame;
                Vector3 to = pf.Center - ctx.Eye;
                float dist = to.magnitude;
                // A window centred within 0.1 m of the eye is skipped.
                if (dist < 0.1f) continue;
                // Projected half-size in pixels; e.g. a 1 m half-width at 10 m with a 1000 px
                // focal length is 100 px.
                float halfWPx = pf.HalfSize.x / dist * ctx.FocalPx;
                float halfHPx = pf.HalfSize.y / dist * ctx.FocalPx;
                bool tooSmall = distantLive ? 2f * halfWPx < minPx || 2f * halfHPx < minPx : 4f * halfWPx * halfHPx < minArea;
                if (tooSmall) continue;

                // The offset to the window in camera axes: x right, y up, z forward.
                float x = Vector3.Dot(to, right);
                float y = Vector3.Dot(to, up);
                float z = Vector3.Dot(to, ctx.Forward);
                // Angular radius of the window seen from the eye, with the sine clamped to 1 when
                // the eye is closer than the half-size.
                float radius = Mathf.Asin(Mathf.Min(1f, Mathf.Max(pf.HalfSize.x, pf.HalfSize.y) / dist)) * Mathf.Rad2Deg;
                // degrees outside the view cone, less the window's own angular radius
                float outside = Mathf.Max(Mathf.Atan2(Mathf.Abs(x), z) * Mathf.Rad2Deg - halfH,
                                          Mathf.Atan2(Mathf.Abs(y), z) * Mathf.Rad2Deg - halfV) - radius;
                // Windows further outside than PrewarmConeDegrees are skipped; nearer ones clamp
                // to 0, and ties go to the closer window.
                if (outside > cone) continue;
                outside = Mathf.Max(outside, 0f);
                if (best == null || outside < bestAngle || (outside == bestAngle && s.Distance < best.Distance))
                {
                    best = s;
                    bestAngle = outside;
                }
            }
            if (best == null) return;

            // The cached tier comes from distance, or SmallCached when the budget demotes near
            // windows.
            var tier = best.Distance >= Settings.SmallFromDistance || ctx.Budget.DemoteNear ? WindowTier.SmallCached : WindowTier.NearCached;
            // Saved so a refused grant or a failed pose leaves the window's params as the plan set
            // them.
            var oldParams = best.Params;
            int oldParamsFrame = best.ParamsFrame;
            best.Params = sched.ParamsFor(tier, best, ctx);
            best.ParamsFrame = frame;
            // The render pixels are measured under the turned-to pose, so the grant is priced at
            // the ahead render's real size.
            if (AheadPose(best, ctx, out _, out _, out var rect))
            {
                float res = Renderer.Settings.Resolution * Mathf.Clamp(best.Params.ResolutionScale, 0.1f, 1f);
                best.RenderPx = rect.width * ctx.ScreenW * res * rect.height * ctx.ScreenH * res;
                // A granted window is kept for RenderAhead this frame and keeps the ahead params.
                if (sched.TakeAhead(best, ctx.Budget))
                {
                    _ahead = best;
                    _aheadFrame = frame;
                    return;
                }
            }
            else best.AheadRetryFrame = frame + AheadRetryFrames;

            // Refused or failed: the params are restored and the render pixels zeroed; a failed
            // pose also delays the next try by AheadRetryFrames.
            best.Params = oldParams;
            best.ParamsFrame = oldParamsFrame;
            best.RenderPx = 0f;
        }

        /// <summary>The pose the main camera would have looking straight at the window, and the window's render
        /// rect under it. False when the window would not cover any of the screen.</summary>
        bool AheadPose(WindowState s, in WindowFrameContext ctx, out Quaternion rot, out Matrix4x4 vp, out Rect rect)
        {
            var w = s.Window;
            var cam = ctx.Main;
            // The pose looks straight at the window centre from the current eye, keeping the
            // camera's current up direction.
            rot = Quaternion.LookRotation(w.Frame.Center - ctx.Eye, ctx.Rotation * Vector3.up);
            // The z scale of -1 turns the pose into a view matrix that looks down -z, as Unity
            // camera view matrices do.
            var view = Matrix4x4.TRS(ctx.Eye, rot, new Vector3(1f, 1f, -1f)).inverse;
            // The projection uses the main camera's field of view, aspect and clip planes.
            vp = Matrix4x4.Perspective(cam.fieldOfView, cam.aspect, cam.nearClipPlane, cam.farClipPlane) * view;
            rect = default;
            // A window with no screen rect or an empty one under that pose fails.
            if (!Renderer.ScreenRectOf(w, vp, out var opening) || opening.width <= 0f || opening.height <= 0f) return false;
            var p = s.Params;
            // The render rect follows the same FullFrame and margin rules as RenderRect.
            rect = Renderer.Settings.FullFrame ? FullRect : Renderer.RenderRect(w, opening, p.Margin, p.MarginOfRect, cam);
            return rect.width > 0f && rect.height > 0f;
        }

        void RenderAhead(int frame)
        {
            // The grant is used at most once; _ahead is cleared before any check.
            var s = _ahead;
            _ahead = null;
            // Between plan and render the window may have entered view, been chosen, dropped from
            // the list or stopped wanting a render; any of these cancels the render, as does a
            // missing partner.
            if (_aheadFrame != frame || !WindowFlags.Prewarm || s.SeenFrame != frame || s.InFrustum || s.Chosen || !s.CanShow
                || s.Window.Partner == null || (s.Cache.Valid && (s.Invalid & AheadWants) == 0)) return;
            // If the pose fails now, the window waits AheadRetryFrames before PlanAhead may pick
            // it again.
            if (!AheadPose(s, _ctx, out var rot, out var vp, out var rect))
            {
                s.AheadRetryFrame = frame + AheadRetryFrames;
                return;
            }

            var r = Renderer;
            var w = s.Window;
            // The reason is recorded as FirstShow or Invalid, matching the flags that made the
            // window a candidate.
            s.Reason = !s.Cache.Valid || (s.Invalid & WindowInvalid.FirstShow) != 0 ? WindowChoice.FirstShow : WindowChoice.Invalid;
            bool groups = WindowFlags.EnvGroups && (r.BeforeGroup != null || r.AfterGroup != null);
            // The ahead window opens and closes its own group when environment groups are on.
            if (groups) r.BeforeGroup?.Invoke(w);
            try
            {
                long t0 = Stopwatch.GetTimestamp();
                var tex = r.RenderAhead(w, rot, vp, rect);
                Rendered(s, tex, t0);
                // A render without a texture also delays retries by AheadRetryFrames.
                if (tex == null) s.AheadRetryFrame = frame + AheadRetryFrames;
            }
            finally
            {
                if (groups) r.AfterGroup?.Invoke(w);
            }
            // The window is rendered but not on screen, so it shows nothing; UsedTime is stamped
            // so the cache release treats the new cache as recently used.
            s.Show = WindowShow.Off;
            s.UsedTime = UnityEngine.Time.unscaledTime;
            LastAhead++;
            LabAheadRenders++;
        }

        // ---- resolved reuse (stale windows, this frame's final pass) ----

        void ShowStale(bool resolve)
        {
            // For unchosen windows only: a Resolved show falls back to Reprojected when resolve is
            // off or fails, and a Reprojected one falls back to Fallback without a valid cache and
            // texture.
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                if (s.Chosen) continue;
                var w = s.Window;
                if (s.Show == WindowShow.Resolved && (!resolve || !TryResolve(s))) s.Show = WindowShow.Reprojected;
                if (s.Show == WindowShow.Reprojected)
                {
                    // The `true` flag marks the renderer's reprojected display, while TryResolve
                    // passes `false` for resolved textures.
                    if (s.Cache.Valid && w.Texture != null) Renderer.ShowStale(w, true);
                    else s.Show = WindowShow.Fallback;
                }
            }
        }

        /// <summary>
        /// Resolves a window's cache to the current pose and binds the result; any failure,
        /// exception or missing color texture returns false without changing the window.
        /// </summary>
        bool TryResolve(WindowState s)
        {
            if (!PartReady(Resolver) || !s.Cache.Valid) return false;
            bool ok;
            // An exception from the resolver is logged at most every 10 seconds and counts as a
            // failed resolve.
            try { ok = Resolver.Resolve(s, _ctx); }
            catch (Exception e) { WindowLog.WarnEvery("WindowResolve.Resolve", 10f, "Window resolve failed: " + e); ok = false; }
            if (!ok || s.ResolvedColor == null) return false;
            BindResolved(s);
            Renderer.ShowStale(s.Window, false);
            s.Show = WindowShow.Resolved;
            return true;
        }

        /// <summary>
        /// Puts the resolved textures and rect on the window, sets the depth scale from the current
        /// view scale and the normal rotation from the partner-to-window pair. Example: a view
        /// scale of 2 gives a depth scale of 0.5; the 1e-4 floor caps the scale at 10,000.
        /// </summary>
        void BindResolved(WindowState s)
        {
            var w = s.Window;
            w.Texture = s.ResolvedColor;
            w.TextureRect = s.ResolvedRect;
            w.DepthTexture = s.ResolvedDepth;
            w.NormalTexture = s.ResolvedNormal;
            PortalMath.View(w.Frame, w.Partner.Frame, _ctx.Eye, out var viewScale);
            w.DepthScale = 1f / Mathf.Max(viewScale, 1e-4f);
            w.NormalRotation = Matrix4x4.Rotate(PortalMath.Rotation(PortalMath.Pair(w.Partner.Frame, w.Frame)));
            // The flag and the list entry let RestoreBindings undo this at the start of the next
            // frame.
            s.BoundResolved = true;
            _bound.Add(s);
        }

        /// <summary>
        /// Puts each window rebound by BindResolved back on its cached textures, rect and depth
        /// scale, then empties the list.
        /// </summary>
        void RestoreBindings()
        {
            for (int i = 0; i < _bound.Count; i++)
            {
                var s = _bound[i];
                // A state already restored, or listed twice, is skipped by its flag.
                if (!s.BoundResolved) continue;
                s.BoundResolved = false;
                var w = s.Window;
                w.Texture = s.Cache.Color;
                w.DepthTexture = s.Cache.Depth;
                w.NormalTexture = s.Cache.Normal;
                w.TextureRect = s.Cache.Rect;
                w.DepthScale = 1f / Mathf.Max(s.Cache.ViewScale, 1e-4f);
            }
            _bound.Clear();
        }

        /// <summary>
        /// Releases the owned textures of windows not shown for longer than HiddenKeepCacheSeconds,
        /// or hands off to the byte budget when CacheBudget is on.
        /// </summary>
        void ReleaseHidden()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (WindowFlags.CacheBudget) { ReleaseOverBudget(now); return; }   // ranked cold-first
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                // A shown window's use time is refreshed; e.g. with HiddenKeepCacheSeconds 5, a
                // window last shown 6 s ago has its owned textures released.
                if (Shows(s.Show)) s.UsedTime = now;
                else if (s.Window.Owned.Count > 0 && now - s.UsedTime > Settings.HiddenKeepCacheSeconds)
                    s.Window.ReleaseOwned();
            }
        }

        /// <summary>
        /// The whole viewport in normalized coordinates.
        /// </summary>
        static readonly Rect FullRect = new Rect(0, 0, 1, 1);

        /// <summary>Enforce the cache budget: release the caches of windows not shown, least recently used first,
        /// until the retained bytes fit.</summary>
        void ReleaseOverBudget(float now)
        {
            // Evicts the least recently used unshown caches until the total fits the budget, each
            // pass scanning the states for the coldest one.
            int frame = UnityEngine.Time.frameCount;
            long total = 0;
            // Use times are refreshed for shown windows before ranking, so no shown window can be
            // the coldest.
            for (int i = 0; i < _states.Count; i++) { var s = _states[i]; if (Shows(s.Show)) s.UsedTime = now; total += CacheBytes(s); }
            // E.g. a CacheBudgetMB of 64 allows 67,108,864 bytes; a negative value gives a budget
            // of 0.
            long budget = (long)(Mathf.Max(0f, Settings.CacheBudgetMB) * (1024f * 1024f));
            while (total > budget)
            {
                WindowState coldest = null;
                for (int i = 0; i < _states.Count; i++)
                {
                    var s = _states[i];
                    // Shown windows, windows with nothing owned and caches rendered this frame are
                    // never evicted.
                    if (Shows(s.Show) || s.Window.Owned.Count == 0 || s.Cache.Frame == frame) continue;  // this frame's cache is kept
                    if (coldest == null || s.UsedTime < coldest.UsedTime) coldest = s;
                }
                // When only shown or fresh caches remain, the total may stay above budget.
                if (coldest == null) break;  // everything holding cache is shown or fresh: nothing droppable
                total -= CacheBytes(coldest);
                coldest.Window.ReleaseOwned();
                LabCacheEvicted++;
            }
            // The byte total after eviction, kept for instrumentation.
            LastCacheBytes = total;
        }

        /// <summary>The retained bytes of one window's owned textures, measured again only when its cache changed.</summary>
        static long CacheBytes(WindowState s)
        {
            // The size is measured only when the cache frame has moved since the last measurement,
            // and reused otherwise; null entries count as zero.
            var owned = s.Window.Owned;
            if (owned.Count == 0) return 0;
            if (s.CacheBytesFrame != s.Cache.Frame)
            {
                long b = 0;
                for (int i = 0; i < owned.Count; i++) if (owned[i] != null) b += WindowRTPool.Bytes(owned[i]);
                s.CacheBytes = b; s.CacheBytesFrame = s.Cache.Frame;
            }
            return s.CacheBytes;
        }

        /// <summary>
        /// Fallback and Off do not count as showing the window's cache or render.
        /// </summary>
        static bool Shows(WindowShow show) => show == WindowShow.Fresh || show == WindowShow.Resolved || show == WindowShow.Reprojected;

        /// <summary>
        /// Copies the plan's timing and budgets, the GPU wait average and the scheduler's last
        /// counts; late choices made afterwards add to Stats.Mandatory on top of this.
        /// </summary>
        void CopyPlanStats()
        {
            Stats.PlanMs = _planMs;
            Stats.CpuBudgetMs = _ctx.Budget.CpuMs;
            Stats.GpuBudgetMs = _ctx.Budget.GpuMs;
            Stats.ResolutionFactor = _ctx.Budget.ResolutionFactor;
            Stats.GpuWaitMs = Gpu?.WaitMsEma ?? 0f;
            if (Scheduler is WindowScheduler ws) { Stats.Mandatory = ws.LastMandatory; Stats.OverBudget = ws.LastOverBudget; Stats.Guard = ws.LastGuard;
                Stats.HardCap = ws.LastHardCap; Stats.DynamicCap = ws.LastDynamicCap; }
        }

        // ---- legacy path (tiers off) ----------------------------------------

        void RenderLegacy(Camera main, IList<PortalWindow> windows, int frame)
        {
            // Minimal per-window bookkeeping so the visibility events and overlay agree with the tiered path.
            _ctx = WindowFrameContext.From(main, Renderer.Settings.Jitter);
            // The legacy path spends no tiered budget, so limits are unlimited.
            _ctx.Budget = new WindowBudget { CpuMs = float.PositiveInfinity, GpuMs = float.PositiveInfinity, ResolutionFactor = 1f };
            // Readbacks are collected before the states are rebuilt, as in PlanFrame.
            Collect(frame);
            SyncStates(windows, frame);
            _chosen.Clear();
            // All per-window decisions are reset; LegacyCandidate and LegacyRendered fill them in
            // for the windows the renderer handles, and BeforeComposite handles the rest.
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                s.Chosen = false;
                s.Reason = WindowChoice.None;
                s.Show = WindowShow.Off;
                s.InFrustum = false;
            }
            // The concrete visibility part gets this frame's pose, which the occlusion check in
            // LegacyOccluded tests against.
            if (Visibility is WindowVisibility wvOcc) wvOcc.NotePose(frame, _ctx.Eye, _ctx.Rotation);  // the occlusion check's pose
            SweepSlots(false);
            // The live-fill headroom is sampled before the renderer starts drawing.
            LiveFillBudget();

            // The hook is set for the duration of RenderAll; RenderChosen clears it in its
            // finally.
            Renderer.Hook = this;
            Renderer.RenderAll(main, windows);
        }

        /// <summary>True when the last readbacks show the window hidden from the current pose, so its render may
        /// be skipped this frame.</summary>
        bool LegacyOccluded(WindowState s, PortalWindow w, int frame)
        {
            // The occlusion skip applies only with the Tiers flag off, occlusion on, no lab
            // control, and a texture already present for the window to keep showing.
            if (WindowFlags.Tiers || w.Texture == null || s.LabEvery > 0 || s.LabTier.HasValue
                || !WindowMechanisms.Effective(this, WindowMechanism.Occlusion)) return false;
            // A hidden window still renders once it is too old; e.g. HiddenMaxFrames 30 and a last
            // render 31 frames ago makes it render.
            if (Settings.HiddenMaxFrames > 0 && frame - w.RenderedAtFrame > Settings.HiddenMaxFrames) return false;
            // Hidden is decided by the concrete visibility part from this frame's pose; a window
            // being crossed is never skipped.
            if (!(Visibility is WindowVisibility wv) || !wv.HiddenNow(s, frame, _ctx.Eye, _ctx.Rotation)) return false;
            // a window being crossed keeps rendering
            return World == null || !World.Crossing(w);
        }

        /// <summary>
        /// True when LegacyCandidate marked the window hidden in the current legacy frame.
        /// </summary>
        internal bool LegacyHidden(PortalWindow w)
        {
            var s = w?.State;
            return s != null && s.LegacyHiddenFrame == _ctx.Frame;
        }

        /// <summary>
        /// True when any window was marked hidden in the current frame.
        /// </summary>
        internal bool OccludedThisFrame => _legacyHiddenFrame == UnityEngine.Time.frameCount;

        /// <summary>Pose and scheduling facts for one window from the legacy frame, before the renderer decides
        /// whether that window renders this frame.</summary>
        internal void LegacyCandidate(PortalWindow w, Rect opening, Rect rect, float share, float distance, int every)
        {
            // Records one legacy window's geometry and tier; any failure is logged at most every
            // 10 seconds and leaves the state as far as it got.
            try
            {
                var s = WindowState.For(w);
                int frame = _ctx.Frame;
                // A candidate is taken as in view, in range and allowed to show, with PrevCanShow
                // matching.
                s.InFrustum = s.InRange = s.CanShow = s.PrevCanShow = true;
                s.Distance = distance;
                s.OpeningRect = opening;
                s.Rect = rect;
                s.Share = share;
                s.RectPx = Mathf.RoundToInt(opening.width * opening.height * _ctx.ScreenW * _ctx.ScreenH);
                s.RectPxRing[frame & 7] = s.RectPx;
                // The ring also records which frame each RectPx slot belongs to.
                s.RectPxFrame[frame & 7] = frame;
                // Stamped so BeforeComposite leaves this window alone.
                s.PlannedFrame = frame;

                bool hidden = LegacyOccluded(s, w, frame);
                // -100 matches no frame, so a window not hidden is never mistaken for hidden this
                // frame.
                s.LegacyHiddenFrame = hidden ? frame : -100;
                if (hidden) _legacyHiddenFrame = frame;

                // The renderer's cadence maps to a tier: every frame gives Live, every second
                // frame NearCached, slower SmallCached.
                var tier = every <= 1 ? WindowTier.Live : every == 2 ? WindowTier.NearCached : WindowTier.SmallCached;
                // A lab pin to a visible tier overrides the cadence, but a hidden window is always
                // Hidden.
                if (s.LabTier.HasValue && WindowScheduler.IsVisible(s.LabTier.Value)) tier = s.LabTier.Value;
                if (hidden) tier = WindowTier.Hidden;
                // Tier changes are applied and announced here as the tiered path would, with the
                // time of change.
                if (tier != s.Tier)
                {
                    var prev = s.Tier;
                    s.PrevTier = prev;
                    s.Tier = s.WantTier = tier;
                    s.TierSince = _ctx.Now;
                    Stats.TierChanges++;
                    RaiseTierChanged(s, prev, tier);
                }
                if (!hidden)
                {
                    s.LastVisibleTier = tier;
                    s.VisibleAt = _ctx.Now;
                }

                // A hidden window keeps the params of the last tier it was visible at.
                var paramsTier = hidden ? s.LastVisibleTier : tier;
                // Without a ready scheduler, legacy params are used with the tier set.
                if (PartReady(Scheduler)) s.Params = Scheduler.ParamsFor(paramsTier, s, _ctx);
                else
                {
                    s.Params = TierParams.Legacy;
                    s.Params.Tier = paramsTier;
                }
                s.ParamsFrame = frame;
                // Fresh is provisional: LegacyStale sets Reprojected for windows not rendered, and
                // Rendered sets Fallback when no texture comes back.
                s.Show = WindowShow.Fresh;
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowManager.LegacyCandidate", 10f, "Window state update failed: " + e); }
        }

        /// <summary>Whether the window renders this frame: the renderer's own `due`, less a hidden window, or the
        /// lab cadence when one is set.</summary>
        internal bool LegacyDue(PortalWindow w, bool due)
        {
            // Windows without state keep the renderer's own decision.
            var s = w.State;
            if (s == null) return due;
            // With no cadence set, or no texture yet, the renderer's decision stands unless the
            // window is hidden this frame.
            if (s.LabEvery <= 0 || w.Texture == null) return due && s.LegacyHiddenFrame != _ctx.Frame;
            // Lab cadence replaces the renderer's decision; e.g. LabFrom 100 with every 4 renders
            // on frames 100, 104, 108.
            return (_ctx.Frame - s.LabFrom) % s.LabEvery == 0;
        }

        /// <summary>A window the renderer did not render this frame: try to resolve its cache to the current pose.</summary>
        internal bool LegacyStale(PortalWindow w)
        {
            // Handles a window the renderer did not render: it shows its cache reprojected unless
            // a resolve succeeds.
            var s = w.State;
            if (s == null) return false;
            s.Show = WindowShow.Reprojected;
            // A hidden window gets no resolve.
            if (s.LegacyHiddenFrame == _ctx.Frame) return false;
            // The resolve needs the mechanism on, a valid cache and the cache's own color still on
            // the window.
            if (!WindowMechanisms.Effective(this, WindowMechanism.Resolve) || !s.Cache.Valid || w.Texture != s.Cache.Color) return false;
            return TryResolve(s);
        }

        /// <summary>
        /// Records a legacy render as a chosen window with reason Legacy and books it like a tiered
        /// render; failures are logged and do not reach the renderer.
        /// </summary>
        internal void LegacyRendered(PortalWindow w, RenderTexture tex, long t0)
        {
            var s = w.State;
            if (s == null) return;
            try
            {
                s.Chosen = true;
                s.Reason = WindowChoice.Legacy;
                _chosen.Add(s);
                Rendered(s, tex, t0);
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowManager.LegacyRendered", 10f, "Window cache update failed: " + e); }
        }

        /// <summary>
        /// Headroom for live-fill renders this frame, set by LiveFillBudget; 0 means no live fill.
        /// </summary>
        internal float LiveFillBudgetMs { get; private set; }

        /// <summary>
        /// The most a single extra may cost: the fixed CPU budget when one is set, else CpuMaxMs.
        /// </summary>
        internal float LiveFillExtraMaxMs =>
            Settings.CpuBudgetMs > 0f ? Settings.CpuBudgetMs : Settings.CpuMaxMs;

        /// <summary>Live fill runs only on the legacy path: with Tiers on it is off.</summary>
        static bool LiveFillOn => WindowFlags.LiveFill && !WindowFlags.Tiers;

        /// <summary>Sample the live-fill headroom for this frame from the CPU and GPU measurements; a GPU-bound
        /// frame gets none.</summary>
        void LiveFillBudget()
        {
            // All counters and published values are reset first, so a frame without live fill
            // reports zeros.
            _liveFill = _liveFillDenied = 0;
            _liveFillDeniedMin = 0f;
            LastLiveFill = LastLiveFillDenied = 0;
            LastLiveFillMs = LastLiveFillDeniedMinMs = LastLiveFillCpuMs = 0f;
            LastLiveFillGpuBound = false;
            LiveFillBudgetMs = 0f;
            // Live fill needs the flag on, Tiers off and a ready cost model.
            if (!LiveFillOn || !PartReady(Cost)) return;
            try
            {
                // Same target fallback as SampleBudgets: zero, negative or NaN becomes 16.7 ms.
                float target = World != null ? World.TargetFrameMs : 16.7f;
                if (!(target > 0f)) target = 16.7f;
                float frameMs = UnityEngine.Time.unscaledDeltaTime * 1000f;
                float gpuFence = 0f;
                bool gpu = false;
                if (Gpu != null)
                {
                    // The GPU fence is installed for live fill even though the Budget mechanism
                    // may be off.
                    Gpu.Install();
                    if (Gpu.Ready)
                    {
                        if (Gpu is GpuBudget gb)
                        {
                            gb.TargetFrameMs = target; gb.FrameMs = frameMs;
                            // The legacy path has no mandatory renders, so their GPU share is
                            // zero.
                            gb.WindowGpuMs = _lastWindowGpuMs; gb.MandatoryGpuMs = 0f;
                        }
                        Gpu.Sample(UnityEngine.Time.frameCount);
                        gpuFence = (Gpu as GpuBudget)?.LastWaitMs ?? 0f;
                        gpu = Gpu.GpuBound;
                    }
                }
                // CPU time is the frame step less the fence wait, never below zero.
                LastLiveFillCpuMs = Mathf.Max(0f, frameMs - gpuFence);
                LastLiveFillGpuBound = gpu;
                // The cost model is fed the same way as in the tiered path. With a fixed CPU
                // budget the headroom is unlimited; otherwise it is the target less the measured
                // rest of the frame and CpuMarginMs, e.g. 16.7 - 12 - 1 = 3.7 ms, or the cost
                // model's budget when no rest measurement exists yet.
                Cost.RecordFrame(LastLiveFillCpuMs, _lastWindowCpuMs);

                if (Settings.CpuBudgetMs > 0f)
                {
                    // a fixed budget: no cap
                    LiveFillBudgetMs = float.MaxValue;
                }
                else if (Cost is WindowCostModel costModel && costModel.RestEmaMs >= 0f)
                {
                    // what the target frame leaves after the rest of the frame, less the margin
                    LiveFillBudgetMs = Mathf.Max(0f, target - costModel.RestEmaMs - Settings.CpuMarginMs);
                }
                else LiveFillBudgetMs = Cost.CpuBudgetMs(target);
                // A GPU-bound frame gets no headroom, whatever the CPU figures say.
                if (gpu) LiveFillBudgetMs = 0f;   // never spend from a GPU-bound frame
            }
            catch (Exception e)
            {
                // A failed measurement yields no headroom and is logged at most every 10 seconds.
                LiveFillBudgetMs = 0f;  // never spend on an unknown measurement
                WindowLog.WarnEvery("WindowManager.LiveFillBudget", 10f, "Window LiveFill headroom failed: " + e);
            }
            // The headroom is published even when it is zero.
            LastLiveFillBudgetMs = LiveFillBudgetMs;
        }

        /// <summary>True when `w` may take a live-fill render this frame: budget left, a texture to fill, no lab
        /// cadence or tier pin, and not hidden this frame.</summary>
        internal bool LiveFillCandidate(PortalWindow w)
        {
            // No candidate once the headroom is zero, for windows without a texture, under lab
            // control or hidden this frame.
            var s = w?.State;
            return s != null && LiveFillBudgetMs > 0f && w.Texture != null
                && s.LabEvery <= 0 && !s.LabTier.HasValue && s.LegacyHiddenFrame != _ctx.Frame;
        }

        /// <summary>Estimated CPU cost of a live render at the window's current tier, Live when that tier is not
        /// one that renders.</summary>
        internal float LiveFillCostMs(PortalWindow w)
        {
            // Windows without state or a ready cost model cost nothing.
            var s = w?.State;
            if (s == null || !PartReady(Cost)) return 0f;
            var t = s.Params.Tier;
            // Tiers outside Live..SmallCached are priced as Live.
            if (t < WindowTier.Live || t > WindowTier.SmallCached) t = WindowTier.Live;
            return Cost.CpuEstimateMs(s, t);
        }

        /// <summary>
        /// Counts one live-fill render for this frame and across all instances.
        /// </summary>
        internal void LiveFilled(PortalWindow w) { _liveFill++; LabLiveFillRenders++; }

        /// <summary>Count a denied candidate and keep the cheapest denied cost.</summary>
        internal void LiveFillDenied(PortalWindow w, float ms)
        {
            // The first denial sets the minimum, later ones lower it.
            if (_liveFillDenied == 0 || ms < _liveFillDeniedMin) _liveFillDeniedMin = ms;
            _liveFillDenied++;
        }

        /// <summary>
        /// Publishes this frame's live-fill counts and total time for instrumentation.
        /// </summary>
        internal void LiveFillDone(float ms)
        {
            LastLiveFill = _liveFill; LastLiveFillMs = ms;
            LastLiveFillDenied = _liveFillDenied; LastLiveFillDeniedMinMs = _liveFillDeniedMin;
        }

        /// <summary>Right before the composite: classify the windows the legacy frame did not see, and mark every
        /// window's material for the visibility and resolve passes.</summary>
        internal void BeforeComposite(Camera main, IList<PortalWindow> windows)
        {
            // Any failure here is logged at most every 10 seconds and leaves the materials as far
            // as they got.
            try
            {
                // Tiered frames already classified every window, so this pass runs only on legacy
                // frames.
                if (!_tieredFrame)
                {
                    var planes = Renderer.FramePlanes;
                    for (int i = 0; i < _states.Count; i++)
                    {
                        var s = _states[i];
                        // Windows LegacyCandidate stamped this frame are skipped; the rest are
                        // found in the frustum or not.
                        if (s.PlannedFrame == _ctx.Frame) continue;
                        var w = s.Window;
                        // A window counts only when it and its partner exist and are enabled.
                        bool use = w.Enabled && w.Partner != null && w.Partner.Enabled;
                        s.InFrustum = use && GeometryUtility.TestPlanesAABB(planes, w.Renderer.bounds);
                        // An unhandled window in view is Closed and shows a fallback; one out of
                        // view is Hidden and shows nothing.
                        var tier = s.InFrustum ? WindowTier.Closed : WindowTier.Hidden;
                        s.Show = s.InFrustum ? WindowShow.Fallback : WindowShow.Off;
                        if (tier != s.Tier)
                        {
                            var prev = s.Tier;
                            s.PrevTier = prev;
                            s.Tier = s.WantTier = tier;
                            s.TierSince = _ctx.Now;
                            Stats.TierChanges++;
                            RaiseTierChanged(s, prev, tier);
                        }
                    }
                }

                // shader values straight onto each window's material: the visibility id, and whether the
                // resolved textures are bound.
                for (int i = 0; i < _states.Count; i++)
                {
                    var s = _states[i];
                    var mat = s.Window.Material;
                    if (mat == null) continue;
                    // The id lets the visibility pass attribute drawn pixels to this window;
                    // Resolved is 1 only while resolved textures are bound.
                    mat.SetFloat(WindowShaderIds.VisId, s.VisId);
                    mat.SetFloat(WindowShaderIds.Resolved, s.Show == WindowShow.Resolved ? 1f : 0f);
                }
                _materialsMarked = true;
                // The concrete visibility part is told which states to expect in the coming
                // readback.
                if (Visibility is WindowVisibility wvExpect) wvExpect.Expect(_states);
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowManager.BeforeComposite", 10f, "Window composite setup failed: " + e); }
        }

        /// <summary>
        /// Attaches the readback command buffer to the main camera at AfterEverything and refills
        /// it each frame; with neither occlusion nor the error model on, or no ready part or
        /// camera, it is detached instead.
        /// </summary>
        void ScheduleVisibility(Camera main)
        {
            bool occlusion = WindowMechanisms.Effective(this, WindowMechanism.Occlusion) || WindowMechanisms.Effective(this, WindowMechanism.ErrorModel);
            if (!PartReady(Visibility) || main == null || !occlusion) { DetachVisibility(); return; }
            // The buffer moves when the main camera changes, and is never left on two cameras.
            if (_visibilityOn != main)
            {
                DetachVisibility();
                main.AddCommandBuffer(CameraEvent.AfterEverything, _visibility);
                _visibilityOn = main;
            }
            _visibility.Clear();
            try
            {
                var idTex = Composite != null ? Composite.IdTexture : null;
                // The id-texture readback is scheduled only with occlusion on and ids drawn this
                // frame; otherwise the part is scheduled with no texture.
                if (WindowMechanisms.Effective(this, WindowMechanism.Occlusion) && idTex != null && Renderer.IdsDrawnThisFrame)
                    Visibility.Schedule(_visibility, idTex, idTex.width, idTex.height, true);
                else
                    Visibility.Schedule(_visibility, BuiltinRenderTextureType.None, 0, 0, false);
            }
            catch (Exception e) { WindowLog.WarnEvery("WindowVisibility.Schedule", 10f, "Window readback scheduling failed: " + e); }
        }

        /// <summary>
        /// Resets the resolved flag on every listed material once after a marked frame; VisId
        /// values are left as written.
        /// </summary>
        void ClearMaterialMarks(IList<PortalWindow> windows)
        {
            if (!_materialsMarked) return;
            _materialsMarked = false;
            for (int i = 0; i < windows.Count; i++)
            {
                var mat = windows[i] != null ? windows[i].Material : null;
                if (mat != null) mat.SetFloat(WindowShaderIds.Resolved, 0f);
            }
        }

        /// <summary>
        /// Removes the buffer from whichever camera holds it and empties it, so a later attach
        /// starts empty.
        /// </summary>
        void DetachVisibility()
        {
            if (_visibilityOn != null) _visibilityOn.RemoveCommandBuffer(CameraEvent.AfterEverything, _visibility);
            _visibilityOn = null;
            _visibility.Clear();
        }

        /// <summary>
        /// Counts each state's tier and show into the stats, stamps shown windows, raises
        /// show-change events and carries this frame's window CPU and GPU times into the next
        /// budget sample.
        /// </summary>
        void FinishFrame(int frame)
        {
            var stats = Stats;
            stats.Windows = _states.Count;
            for (int i = 0; i < _states.Count; i++)
            {
                var s = _states[i];
                if (s.InFrustum) stats.InFrustum++;
                switch (s.Show)
                {
                    case WindowShow.Fresh: stats.Fresh++; break;
                    case WindowShow.Resolved: stats.Resolved++; break;
                    case WindowShow.Reprojected: stats.Reprojected++; break;
                    case WindowShow.Fallback: stats.Fallback++; break;
                }
                if (Shows(s.Show))
                {
                    stats.Shown++;
                    s.UsedTime = UnityEngine.Time.unscaledTime;
                    s.Window.ShownAtFrame = frame;
                }
                if (s.Tier == WindowTier.Hidden) stats.Hidden++;
                else if (s.Tier == WindowTier.Closed) stats.Closed++;
                // A Live window that was not rendered fresh this frame counts as stale.
                if (s.Tier == WindowTier.Live && s.Show != WindowShow.Fresh) stats.LiveStale++;
                // PrevShow is updated before the event fires, so a handler reading the state sees
                // the new show as previous.
                if (s.Show != s.PrevShow) { var prev = s.PrevShow; s.PrevShow = s.Show; RaiseShowChanged(s, prev, s.Show); }
            }
            if (Pool != null) { stats.SlotsUsed = Pool.AcquiredThisFrame; stats.StickyHits = Pool.StickyHits; }
            stats.ReadbackLatency = PartReady(Visibility) ? Visibility.LatencyFrames : 0;
            // Legacy frames report unlimited budgets at full resolution.
            if (!_tieredFrame)
            {
                // legacy path: no budgets apply
                stats.CpuBudgetMs = float.PositiveInfinity;
                stats.GpuBudgetMs = float.PositiveInfinity;
                stats.ResolutionFactor = 1f;
            }
            // These feed next frame's cost model and GPU budget; the GPU sum is reset for the next
            // frame.
            _lastWindowCpuMs = stats.WindowCpuMs;
            _lastWindowGpuMs = _frameGpuMs;
            _frameGpuMs = 0f;
            RaiseFrameDone();
        }

        // ---- events ----

        void RaiseTierChanged(WindowState s, WindowTier from, WindowTier to)
        {
            // A throwing handler is logged at most every 10 seconds and does not stop the frame.
            if (TierChanged == null) return;
            try { TierChanged(s, from, to); }
            catch (Exception e) { WindowLog.WarnEvery(nameof(TierChanged), 10f, "TierChanged handler failed: " + e); }
        }
        void RaiseShowChanged(WindowState s, WindowShow from, WindowShow to)
        {
            if (ShowChanged == null) return;
            try { ShowChanged(s, from, to); }
            catch (Exception e) { WindowLog.WarnEvery(nameof(ShowChanged), 10f, "ShowChanged handler failed: " + e); }
        }
        void RaiseFrameDone()
        {
            if (FrameDone == null) return;
            try { FrameDone(Stats); }
            catch (Exception e) { WindowLog.WarnEvery(nameof(FrameDone), 10f, "FrameDone handler failed: " + e); }
        }

        public event Action<WindowState, WindowTier, WindowTier> TierChanged;

        public event Action<WindowState, WindowShow, WindowShow> ShowChanged;

        /// <summary>
        /// Flags accumulate with OR and are cleared only when the window is rendered; a null window
        /// is ignored.
        /// </summary>
        public void Invalidate(PortalWindow w, WindowInvalid why)
        {
            if (w != null) WindowState.For(w).Invalid |= why;
        }

        public void InvalidateAll(WindowInvalid why)
        {
            var windows = Windows;
            // Without an assigned list there is nothing to mark.
            if (windows == null) return;   // no renderer list assigned
            for (int i = 0; i < windows.Count; i++) if (windows[i] != null) WindowState.For(windows[i]).Invalid |= why;
        }

        /// <summary>
        /// Safe to call more than once; only the first call does the work.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Reset runs first, while the parts and the renderer links it uses are still alive.
            Reset();
            _disposed = true;
            Pool?.Dispose();
            if (Pool != null)
            {
                Pool.Created -= SlotCreated;
                Pool.Destroyed -= SlotDestroyed;
            }
            Composite?.Dispose();
            Resolver?.Dispose();
            Visibility?.Dispose();
            Scheduler?.Dispose();
            Gpu?.Dispose();
            Cost?.Dispose();
            // The command buffer is released after Reset has already detached it from the camera.
            _visibility.Release();
            _chosen.Clear();
            _states.Clear();
            _known.Clear();
            // The renderer's link is cleared only when it still points at this manager, so a newer
            // manager set since is left in place.
            if (ReferenceEquals(Renderer.Manager, this)) Renderer.Manager = null;
        }
    }
}
