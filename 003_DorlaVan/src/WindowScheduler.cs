using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    //   Chooses what happens to each window this frame.
    // Windows that are not chosen show their last capture, reprojected or resolved,
    // or the fallback when there is none.
    public sealed class WindowScheduler : IWindowScheduler, IWindowPart, IDisposable
    {
        private readonly WindowPipelineSettings _settings;
        private readonly IWindowCostModel _cost;
        private readonly IGpuBudget _gpu;
        private bool _disposed;

        // The manager that owns this tick; mechanism toggles live there.
        internal IWindowManager Manager;

        public WindowScheduler(WindowPipelineSettings settings, IWindowCostModel cost, IGpuBudget gpu)
        {
            _settings = settings ?? new WindowPipelineSettings();
            _cost = cost;
            _gpu = gpu;
        }

        public bool Ready => !_disposed && _cost != null;
        private bool On(WindowMechanism m) => Manager != null && WindowMechanisms.Effective(Manager, m);

        // Counts from the last Choose.
        internal int LastMandatory;
        internal int LastOverBudget;            // overdue windows taken past budget
        internal int LastGuard;
        internal int LastHardCap;
        internal int LastDynamicCap;
        internal float LastMandatoryGpuMs;
        internal int LastOwed;                  // owed recaptures this frame
        internal int LastDeferred;              // of those, how many did not fit and wait
        internal static long LabCapDeferred;    // cumulative deferred owed recaptures
        internal int LastStackDeferred;         // heavy windows deferred behind one already taken
        internal static long LabStackDeferred;  //the same, cumulative
        // Invalidations that owe a recapture once the cache is LegacyEvery frames old.
        private const WindowInvalid Urgent = WindowInvalid.EnvSwitch | WindowInvalid.Lightning
            | WindowInvalid.SpanChange | WindowInvalid.PairMoved;

        // Invalidations that make a hidden window's guard due at once.
        private const WindowInvalid GuardNow = WindowInvalid.EnvSwitch | WindowInvalid.SpanChange
            | WindowInvalid.CameraJump | WindowInvalid.PairMoved;

        // Running totals for the frame being chosen.
        private float _cpu, _gpuMs;
        private int _count;

        // Beyond-budget renders taken in _capFrame.
        private int _capFrame = -100;
        private int _capUsed;

        // Spread mode: shadow-heavy windows are spread over frames; _heavy counts those taken this frame.
        private bool _spread;
        private int _heavy;

        // Below these a window is Closed: screen-area fraction, or pixels per side under DistantLive.
        internal float MinScreenFraction = 0.0005f;
        internal float MinPixels = 3f;

        // Scratch lists, kept across frames so the per-frame work doesn't allocate.
        private readonly List<WindowState> _live = new List<WindowState>(8);
        private readonly List<WindowState> _overdue = new List<WindowState>(16);
        private readonly List<WindowState> _byError = new List<WindowState>(16);
        private readonly List<WindowState> _guards = new List<WindowState>(8);
        private readonly List<WindowState> _grouped = new List<WindowState>(16);
        private readonly List<WindowState> _owed = new List<WindowState>(16);

        internal static bool IsVisible(WindowTier t)
            => t == WindowTier.Live || t == WindowTier.NearCached || t == WindowTier.SmallCached;

        // Hidden behind geometry: enough recent readbacks saw none of it and it hasn't grown since.
        private bool Occluded(WindowState s, in WindowFrameContext ctx)
        {
            if (!On(WindowMechanism.Occlusion) || s.Crossing) return false;
            if (s.ZeroReadbacks < _settings.HiddenAfterZeroReadbacks
                || s.VisibleFrame < ctx.Frame - _settings.ReadbackMaxAge) return false;
            return NotRegrown(s);
        }

        private bool NotRegrown(WindowState s)
        {
            // RectPx is kept in an 8-entry ring indexed by the low three bits of the frame. A slot
            // of zero or less means no size was recorded, and the window then counts as not
            // regrown. With RegrowForce 0.25 and 400 px seen, the window may grow to 500 px and
            // still count as occluded.
            int seen = s.RectPxRing[s.VisibleFrame & 7];
            return seen <= 0 || s.RectPx <= seen * (1f + _settings.RegrowForce);
        }

        // Readbacks saw none of it, but not yet often enough to hide it.
        private bool ZeroSeen(WindowState s, in WindowFrameContext ctx)
            => On(WindowMechanism.Occlusion) && !s.Crossing && s.ZeroReadbacks > 0
                && s.ZeroReadbacks < _settings.HiddenAfterZeroReadbacks
                && s.VisibleFrame >= ctx.Frame - _settings.ReadbackMaxAge && NotRegrown(s);

        // Ranks the Live candidates for this frame: crossing first, then nearest, then largest share.
        internal void PrepareFrame(IReadOnlyList<WindowState> states, in WindowFrameContext ctx)
        {
            _live.Clear();
            float hys = _settings.Hysteresis;
            for (int k = 0; k < states.Count; k++)
            {
                var s = states[k];
                s.LiveCandidate = false;
                s.LiveRank = int.MaxValue;
                if (!s.InFrustum || !s.CanShow || !s.InRange || s.Share <= 0f || Occluded(s, in ctx)) continue;
                bool wasLive = s.Tier == WindowTier.Live;
                // Hysteresis makes leaving Live easier to resist than entering it. With
                // TierA_Share 0.2 and Hysteresis 0.1, a Live window stays a candidate down to
                // share 0.18, but a newcomer needs 0.22. The distance limit likewise stretches to
                // 1.1 × LiveDistance for a window already Live.
                float share = _settings.TierA_Share * (wasLive ? 1f - hys : 1f + hys);
                float distance = _settings.LiveDistance * (wasLive ? 1f + hys : 1f);
                if (s.Crossing || s.Distance < distance || s.Share >= share)
                {
                    s.LiveCandidate = true;
                    // These keys are biased so that a window already Live sorts ahead of a
                    // newcomer with equal distance and share. They are only set for candidates,
                    // and s_liveOrder reads only these keys.
                    s.LiveKeyDistance = s.Distance * (wasLive ? 1f - hys : 1f);
                    s.LiveKeyShare = s.Share * (wasLive ? 1f + hys : 1f);
                    _live.Add(s);
                }
            }
            _live.Sort(s_liveOrder);

            // A window that went Live within the dwell time keeps its slot over a newcomer.
            int max = Mathf.Max(0, _settings.LiveMax);
            // For each of the first LiveMax slots held by a newcomer, swap in a Live window ranked
            // past the cap that is still inside its dwell time. Crossing windows are never
            // displaced, and a crossing window past the cap is never pulled back in.
            for (int i = 0; i < max && i < _live.Count; i++)
            {
                var s = _live[i];
                if (s.Tier == WindowTier.Live || s.Crossing) continue;
                for (int j = max; j < _live.Count; j++)
                {
                    var held = _live[j];
                    if (held.Tier == WindowTier.Live && !held.Crossing && ctx.Now - held.TierSince < _settings.DwellSeconds)
                    {
                        _live[i] = held;
                        _live[j] = s;
                        break;
                    }
                }
            }
            // Ranks are assigned after the swap, so Classify's LiveRank < LiveMax test sees the
            // dwell-adjusted order. Windows that are not candidates keep int.MaxValue.
            for (int i = 0; i < _live.Count; i++) _live[i].LiveRank = i;
        }

        public void Classify(WindowState s, in WindowFrameContext ctx)
        {
            var cfg = _settings;
            var was = s.Tier;
            float hys = cfg.Hysteresis;
            bool wasVisible = IsVisible(was);

            // What the window is allowed to be this frame, before dwell. The dwell timer only exists to
            // keep a renderer from flickering in and out, so anything that suppresses the render entirely,
            // a portal off-view, wholly behind a wall, or too small to be seen, bypasses it: there is no
            // render left for the timer to protect.
            WindowTier wanted;
            bool overdueBypass = false;
            float area = s.OpeningRect.width * s.OpeningRect.height;
            // Once visible, a window must shrink below (1 - Hysteresis) of the limit before it
            // closes. This stops it flickering at the threshold.
            bool tooSmall = (WindowFlags.DistantLive
                ? s.OpeningSize.x * ctx.ScreenW < MinPixels * (wasVisible ? 1f - hys : 1f)
                  || s.OpeningSize.y * ctx.ScreenH < MinPixels * (wasVisible ? 1f - hys : 1f)
                : area < MinScreenFraction * (wasVisible ? 1f - hys : 1f));
            if (!s.InFrustum)                      { wanted = WindowTier.Hidden; overdueBypass = true; }
            else if (!s.CanShow || !s.InRange || tooSmall) { wanted = WindowTier.Closed; overdueBypass = true; }
            else if (Occluded(s, in ctx))          { wanted = WindowTier.Hidden; overdueBypass = true; }
            else if (s.LiveCandidate)              { wanted = s.LiveRank < cfg.LiveMax ? WindowTier.Live : WindowTier.NearCached; }
            else if (s.Crossing)                   { wanted = WindowTier.Live; }
            else if (s.Distance >= cfg.SmallFromDistance * (was == WindowTier.SmallCached ? 1f - hys : 1f))
                                                   { wanted = WindowTier.SmallCached; }
            else {
                // Share, with hysteresis, decides between the two cached tiers.
                bool heldNear = was == WindowTier.NearCached || was == WindowTier.Live;
                wanted = s.Share >= cfg.TierB_Share * (heldNear ? 1f - hys : 1f + hys)
                    ? WindowTier.NearCached : WindowTier.SmallCached;
            }
            // Under budget pressure NearCached drops to SmallCached.
            if (wanted == WindowTier.NearCached && ctx.Budget.DemoteNear)
                wanted = WindowTier.SmallCached;

            // A candidate the rank cap swaps out of Live leaves at once rather than after dwell.
            if (was == WindowTier.Live && wanted != WindowTier.Live && s.LiveCandidate) overdueBypass = true;
            // A developer's pin is instant: no dwell.
            if (s.LabTier.HasValue) { wanted = s.LabTier.Value; overdueBypass = true; }

            s.WantTier = wanted;
            // A tier change waits for DwellSeconds unless one of these holds: a bypass applies,
            // the window was not visible, or it is being promoted to Live because it is crossing
            // or within LiveDistance. Promotions that do not qualify still wait.
            if (wanted != was
                && (overdueBypass || !wasVisible
                    || (wanted == WindowTier.Live && (s.Crossing || s.Distance < cfg.LiveDistance))
                    || ctx.Now - s.TierSince >= cfg.DwellSeconds))
            {
                s.PrevTier = was;
                s.Tier = wanted;
                s.TierSince = ctx.Now;
            }

            // Last tier that drew anything.
            if (IsVisible(s.Tier))
            {
                s.LastVisibleTier = s.Tier;
                s.VisibleAt = ctx.Now;
            }

            // Tiers that draw nothing keep the parameters of the last visible one.
            WindowTier drawn = IsVisible(s.Tier) ? s.Tier : s.LastVisibleTier;
            s.Params = ParamsFor(drawn, s, in ctx);
            s.ParamsFrame = ctx.Frame;
        }

        /// <summary>Estimated pixel error of the cache if it were used this frame, in the units
        /// of the tier thresholds.</summary>
        public float Error(WindowState s, in WindowFrameContext ctx)
        {
            s.ERes = s.ETime = s.ECov = s.EPar = 0f;
            var c = s.Cache;
            // Infinity means the cache cannot be used at all. Choose reports such a window as
            // Invalid rather than Error.
            if (s.Invalid != WindowInvalid.None || !c.Valid) return s.ErrorPx = float.PositiveInfinity;

            // Without the error model: age alone against LegacyEvery.
            if (!On(WindowMechanism.ErrorModel))
                return s.ErrorPx = s.AgeFrames(ctx.Frame) >= _settings.CapsOf(s.Tier).LegacyEvery ? float.PositiveInfinity : 0f;

            var w = s.Window;
            var exit = w.Partner;
            if (exit == null) return s.ErrorPx = float.PositiveInfinity;

            var view = PortalMath.View(w.Frame, exit.Frame, ctx.Eye, out _);

            // Motion since the capture, in the capture's own frame.
            Vector3 dEye = view.MultiplyPoint3x4(ctx.Eye) - c.Eye;
            float zoom = Vector3.Dot(dEye, c.Forward);
            Vector3 lateral = dEye - zoom * c.Forward;

            float f = ctx.FocalPx;
            if (On(WindowMechanism.Resolve))
            {
                // Parallax over the captured depth range, plus how far the opening left the capture.
                float z0 = Mathf.Max(Mathf.Max(c.ZNear, c.Near), 0.01f);
                float z1 = Mathf.Max(c.ZFar, z0);
                float tan = EdgeTan(s.OpeningRect, in ctx);
                s.EPar = f * (lateral.magnitude + Mathf.Abs(zoom) * tan)
                    * (1f / z0 - 1f / z1);
                s.ECov = Coverage(s.OpeningRect, c, in ctx);
            }
            else
            {
                // Nearest depth of the exit opening, before and after the motion.
                float gExit = OpeningDepth(w.Partner.Frame, c.Eye, c.Forward);
                float gNow = OpeningDepth(w.Partner.Frame, c.Eye + dEye, c.Forward);
                // The 0.05 floor keeps the error finite when the exit opening reaches the eye or
                // lies behind it.
                float zb = Mathf.Max(Mathf.Min(gExit, gNow), 0.05f);
                s.EPar = f * dEye.magnitude * (1f / zb - 1f / Mathf.Max(c.Far, zb));
            }

            // Grows with time since the capture, faster for animated content.
            float idle = Mathf.Max(0f, ctx.Now - c.Time);
            // With 0.5 s idle and no animated life, weather or water, the time error is 0.5. With
            // LifeInView 1 it is 4.5.
            s.ETime = idle * (8f * s.LifeInView + (s.WeatherActive ? 4f : 0f)
                + 3f * c.WaterFrac + 1f);
            // A window drawn at four times the captured pixel count adds 4 × log2(4) = 8. A cache
            // with RectPx of 0 adds nothing.
            if (c.RectPx > 0 && s.RectPx > c.RectPx)
                s.ERes = 4f * Mathf.Log(s.RectPx / (float)c.RectPx, 2f);   // upscale blur
            float err = s.EPar + s.ECov + s.ETime + s.ERes;
            s.ErrorPx = err;
            return err;
        }

        private static float EdgeTan(Rect r, in WindowFrameContext ctx)
        {
            if (r.width <= 0f || r.height <= 0f) return 0f;
            float f = Mathf.Max(ctx.FocalPx, 1f);
            // Rect coordinates are 0–1 with the centre at 0.5. Scaling to pixels and dividing by
            // the focal length gives the tangent of the half-angle at the farthest edge.
            float dx = Mathf.Max(Mathf.Abs(r.xMin - 0.5f), Mathf.Abs(r.xMax - 0.5f)) * ctx.ScreenW / f;
            float dy = Mathf.Max(Mathf.Abs(r.yMin - 0.5f), Mathf.Abs(r.yMax - 0.5f)) * ctx.ScreenH / f;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        // How far, in pixels, the opening's corners fall outside the capture's rect; a corner
        // behind the capture's camera counts as wholly uncovered.
        private static float Coverage(Rect open, WindowCache c, in WindowFrameContext ctx)
        {
            if (open.width <= 0f || open.height <= 0f) return 0f;
            float f = Mathf.Max(ctx.FocalPx, 1f);
            float maxX = 0f, maxY = 0f;
            for (int i = 0; i < 4; i++)
            {
                float u = (i & 1) == 0 ? open.xMin : open.xMax;
                float v = (i & 2) == 0 ? open.yMin : open.yMax;
                Vector3 cam = ctx.Rotation * new Vector3((u - 0.5f) * ctx.ScreenW / f, (v - 0.5f) * ctx.ScreenH / f, 1f);
                // A w of 0 projects the corner as a direction, ignoring translation. Only the view
                // rotations of the two frames matter here.
                var p = c.MainVP * new Vector4(cam.x, cam.y, cam.z, 0f);
                // This returns at once: a full screen height of error is enough for any threshold,
                // so the remaining corners are not checked.
                if (p.w <= 1e-5f) return ctx.ScreenH;   // corner behind the capture's camera
                float sx = p.x / p.w * 0.5f + 0.5f, sy = p.y / p.w * 0.5f + 0.5f;
                float dx = Mathf.Max(0f, Mathf.Max(c.Rect.xMin - sx, sx - c.Rect.xMax)) * ctx.ScreenW;
                float dy = Mathf.Max(0f, Mathf.Max(c.Rect.yMin - sy, sy - c.Rect.yMax)) * ctx.ScreenH;
                maxX = Mathf.Max(maxX, dx); maxY = Mathf.Max(maxY, dy);
            }
            return Mathf.Max(maxX, maxY);
        }

        // Depth along fwd of the nearest point of the exit opening, seen from eye.
        private static float OpeningDepth(PortalFrame exit, Vector3 eye, Vector3 fwd)
        {
            Vector3 r = exit.Rotation * Vector3.right, u = exit.Rotation * Vector3.up;
            return Vector3.Dot(exit.Center - eye, fwd)
                - Mathf.Abs(Vector3.Dot(r, fwd)) * exit.HalfSize.x - Mathf.Abs(Vector3.Dot(u, fwd)) * exit.HalfSize.y;
        }

        /// <summary>
        /// A MaxRenders of zero or less means there is no limit on the number of renders.
        /// </summary>
        private bool Fits(WindowState s, in WindowBudget b)
            => _cpu + s.CpuEstimate <= b.CpuMs && _gpuMs + s.GpuEstimate <= b.GpuMs
                && (b.MaxRenders <= 0 || _count < b.MaxRenders);

        private void Take(WindowState s, WindowChoice why, List<WindowState> chosen)
        {
            s.Chosen = true;
            s.Reason = why;
            chosen.Add(s);
            _cpu += s.CpuEstimate;
            _gpuMs += s.GpuEstimate;
            _count++;
            if (s.ShadowHeavy) _heavy++;
        }

        // In spread mode a heavy window waits while another heavy one is already taken,
        // unless it is overdue enough.
        private bool Stacks(WindowState s)
        {
            // Calling this counts a deferral, so callers evaluate it last. It is then only counted
            // when the window would otherwise have been taken.
            if (!_spread || !s.ShadowHeavy || _heavy == 0 || s.Overdue >= _settings.ShadowStackOverdue) return false;
            LastStackDeferred++;
            LabStackDeferred++;
            return true;
        }

        private bool OverBudgetLeft(int frame)
            => (_capFrame != frame ? 0 : _capUsed) < Mathf.Max(0, _settings.MandatoryCapPerFrame);

        private void TakeOwed(WindowState s, List<WindowState> chosen)
        {
            Take(s, s.Reason, chosen);
            // Setting -100 breaks the run of requests. A later request then starts a new OwedSince
            // instead of keeping its old place in the queue.
            s.OwedFrame = -100;
        }

        internal bool TakeOverBudget(int frame)
        {
            // The per-frame counter resets lazily the first time it is touched in a new frame.
            if (_capFrame != frame)
            {
                _capFrame = frame;
                _capUsed = 0;
            }
            if (_capUsed >= Mathf.Max(0, _settings.MandatoryCapPerFrame)) return false;
            _capUsed++;
            return true;
        }

        // Charges a render against this frame's budget outside Choose, if it fits.
        internal bool TakeAhead(WindowState s, in WindowBudget b)
        {
            var t = s.Params.Tier;
            int rpx = Mathf.Max(1, (int)s.RenderPx);
            // The estimates are recomputed without peak pricing. The window is not marked Chosen
            // and is not counted toward _heavy.
            s.ShadowHeavy = false;
            s.CpuEstimate = _cost != null ? _cost.CpuEstimateMs(s, t) : 2f;
            s.GpuEstimate = _cost != null ? _cost.GpuEstimateMs(s, t, rpx) : 0.5f;
            if (!Fits(s, in b)) return false;
            _cpu += s.CpuEstimate;
            _gpuMs += s.GpuEstimate;
            _count++;
            return true;
        }

        public void Choose(IReadOnlyList<WindowState> states, in WindowFrameContext ctx,
            List<WindowState> chosen)
        {
            chosen.Clear(); _overdue.Clear(); _byError.Clear(); _guards.Clear();
            _cpu = _gpuMs = 0f; _count = 0;
            LastMandatory = LastOverBudget = LastGuard = LastHardCap = LastDynamicCap = 0;
            var budget = ctx.Budget;
            int frame = ctx.Frame;
            bool cap = WindowFlags.MandatoryCap;

            // Classify + separate
            _owed.Clear();
            LastOwed = LastDeferred = 0;
            // Choose starts the frame's over-budget count from zero itself, so nothing carried
            // from TakeAhead or earlier frames limits it.
            _capFrame = frame;
            _capUsed = 0;

            var analytic = _cost as WindowCostModel;
            // Spread mode needs the concrete WindowCostModel for Heavy and PeakEstimateMs. Because
            // _spread short-circuits first, analytic is never dereferenced when it is null.
            _spread = WindowFlags.ShadowCost && analytic != null && On(WindowMechanism.Budget);
            _heavy = 0;
            LastStackDeferred = 0;

            for (int k = 0; k < states.Count; k++)
            {
                var s = states[k];
                s.Chosen = false;
                s.Reason = WindowChoice.None;
                s.Priority = 0f;
                s.Overdue = 0f;

                var t = s.Params.Tier;
                int rpx = Mathf.Max(1, (int)s.RenderPx);
                s.CpuEstimate = _cost != null ? _cost.CpuEstimateMs(s, t) : 2f;
                // Shadow-heavy windows are priced at their peak and spread over frames.
                s.ShadowHeavy = _spread && s.Tier != WindowTier.Live && !s.Crossing
                    && s.LabEvery <= 0 && analytic.Heavy(s, t);
                if (s.ShadowHeavy)
                    s.CpuEstimate = analytic.PeakEstimateMs(s, t);
                s.GpuEstimate = _cost != null ? _cost.GpuEstimateMs(s, t, rpx) : 0.5f;

                if (!IsVisible(s.Tier))
                {
                    if (s.Tier == WindowTier.Hidden && s.InFrustum && s.CanShow && s.InRange && s.LabEvery <= 0)
                    {
                        bool invalid = s.Cache.Valid
                            && (s.Invalid & GuardNow) != 0;
                        float age = ctx.Now - s.LastGuard;
                        if (invalid || age >= _settings.GuardEverySeconds)
                        {
                            // A guard-invalidating change sorts ahead of every age-based guard.
                            // Otherwise, with GuardEverySeconds 2 and 3 s since the last guard,
                            // Overdue is 1.5. The 0.01 floor avoids division by zero.
                            s.Overdue = invalid ? float.MaxValue
                                : age / Mathf.Max(_settings.GuardEverySeconds, 0.01f);
                            _guards.Add(s);
                        }
                    }
                    continue;
                }

                if (s.LabEvery > 0)                              // the developer's pipelines
                {
                    // Windows pinned by LabEvery render on frames LabFrom, LabFrom + LabEvery, and
                    // so on. They bypass every budget and cap.
                    if ((frame - s.LabFrom) % s.LabEvery == 0)
                    { Take(s, WindowChoice.Lab, chosen); LastMandatory++; }
                    continue;
                }

                var caps = _settings.CapsOf(s.Tier);
                int ageFrames = s.AgeFrames(frame);
                var reason = WindowChoice.None;
                // Live windows render every frame.
                if (s.Tier == WindowTier.Live)
                    reason = s.Crossing ? WindowChoice.Crossing : WindowChoice.Live;
                else if (s.Crossing) reason = WindowChoice.Crossing;
                else if ((s.Invalid & WindowInvalid.FirstShow) != 0 || !s.Cache.Valid) reason = WindowChoice.FirstShow;
                // A camera jump owes a recapture regardless of age.
                else if ((s.Invalid & WindowInvalid.CameraJump) != 0) reason = WindowChoice.Invalid;
                else if ((s.Invalid & Urgent) != 0 && ageFrames >= caps.LegacyEvery) reason = WindowChoice.Invalid;

                if (cap && reason != WindowChoice.None && reason != WindowChoice.Live && reason != WindowChoice.Crossing)
                {
                    // Owed recaptures go through the capped list below. OwedSince marks where an
                    // unbroken run of requests began.
                    if (s.OwedFrame < frame - 1) s.OwedSince = frame;
                    s.OwedFrame = frame;
                    // Whether the cache is still usable while it waits.
                    s.OwedUrgentOnly = s.Cache.Valid
                        && (s.Invalid & (WindowInvalid.FirstShow | WindowInvalid.CameraJump)) == 0;
                    // Share per unit distance, with distance floored at 1 so very near windows do
                    // not dominate.
                    s.OwedKey = s.Share / Mathf.Max(s.Distance, 1f);
                    s.Reason = reason;
                    _owed.Add(s);
                    continue;
                }
                if (reason != WindowChoice.None) { Take(s, reason, chosen); LastMandatory++; continue; }

                // A window that reappeared refreshes ahead of the error and overdue lists.
                if ((s.Invalid & WindowInvalid.Reappeared) != 0)
                { s.Overdue = float.MaxValue; s.Reason = WindowChoice.Reappeared; _overdue.Add(s); continue; }

                // Readbacks saw none of it lately: keep its cache for now.
                if (ZeroSeen(s, in ctx)) continue;

                // Age caps: frames and milliseconds both past the hard cap, or frames past the
                // dynamic cap while something in view animates.
                float ageMs = s.AgeMs(ctx.Now);
                bool byAge = ageFrames >= caps.AgeCapFrames && ageMs >= caps.AgeCapMs;
                bool byDynamic = (s.LifeInView > 0 || s.WeatherActive) && ageFrames >= caps.DynamicCapFrames;
                if (byAge || byDynamic)
                {
                    // The result is the larger of the frame and millisecond ratios. At 30 frames
                    // against a cap of 20 and 400 ms against 500, Overdue is max(1.5, 0.8) = 1.5.
                    float afAge = (float)ageFrames / Mathf.Max(1, byDynamic ? caps.DynamicCapFrames : caps.AgeCapFrames);
                    float afMs = caps.AgeCapMs > 0f ? ageMs / caps.AgeCapMs : 0f;
                    s.Overdue = Mathf.Max(afAge, afMs);
                    s.Reason = byAge ? WindowChoice.HardCap : WindowChoice.DynamicCap;
                    _overdue.Add(s);
                }
                else if (s.ErrorPx >= caps.ThresholdPx)
                {
                    // A recent readback's visible pixel count is preferred over the full rect,
                    // since it excludes occluded parts.
                    float px = s.VisiblePx > 0 && s.VisibleFrame >= frame - _settings.ReadbackMaxAge ? s.VisiblePx : s.RectPx;
                    // Taking the square root of pixels, times error, divided by CPU cost, favours
                    // large cheap errors. For 10000 px, 5 px error and 0.5 ms this gives 100 × 5 /
                    // 0.5 = 1000. The 1e6 clamp keeps infinite errors finite.
                    s.Priority = Mathf.Sqrt(Mathf.Max(px, 1f)) * Mathf.Min(s.ErrorPx, 1e6f) / Mathf.Max(s.CpuEstimate, 0.05f);
                    _byError.Add(s);
                }
            }

            // Owed recaptures in a fixed order (see OwedOrder), at most MandatoryCapPerFrame per frame.
            int taken = 0;
            if (_owed.Count > 0)
            {
                _owed.Sort(s_owedOrder);
                LastOwed = _owed.Count;
                // Without spread mode, the first MandatoryCapPerFrame owed windows are taken
                // regardless of budget, and taken marks where the fitted pass resumes.
                if (!_spread)
                {
                    while (taken < _owed.Count && TakeOverBudget(frame))
                    { TakeOwed(_owed[taken++], chosen); LastMandatory++; }
                }
                else
                {
                    // Spread mode skips a heavy window while another heavy one is already taken.
                    for (int i = 0; i < _owed.Count && OverBudgetLeft(frame); i++)
                    {
                        var o = _owed[i];
                        if (Stacks(o)) continue;
                        TakeOverBudget(frame);
                        TakeOwed(o, chosen); LastMandatory++;
                    }
                }
            }
            LastMandatoryGpuMs = _gpuMs;

            // If the mandatory renders already exceed the GPU budget, lower the resolution of
            // the Live and NearCached ones.
            if (_gpuMs > budget.GpuMs && budget.GpuMs > 0f && !float.IsInfinity(budget.GpuMs))
            {
                // GPU cost is treated as proportional to pixel count, which scales with the square
                // of the resolution. A 4 ms budget against 9 ms gives r = 0.667 unless DynResFloor
                // is higher. The running GPU total is not reduced.
                float r = Mathf.Clamp(Mathf.Sqrt(budget.GpuMs / _gpuMs), _settings.DynResFloor, 1f);
                for (int i = 0; i < chosen.Count; i++)
                {
                    var c = chosen[i];
                    if (c.Params.Tier != WindowTier.Live && c.Params.Tier != WindowTier.NearCached) continue;
                    c.Params.ResolutionScale *= r;
                    c.RenderPx *= r * r;
                }
            }

            // The rest of what's owed: what fits under budget is taken, the rest waits for a later frame.
            for (int i = taken; i < _owed.Count; i++)
            {
                var s = _owed[i];
                if (s.Chosen) continue;
                if (Fits(s, budget))
                { TakeOwed(s, chosen); continue; }
                s.Reason = WindowChoice.None;
                LastDeferred++;
                LabCapDeferred++;
            }

            // Overdue: age-based, most overdue first.
            _overdue.Sort(s_overdueOrder);
            int overBudget = 0, guards = 0;
            for (int i = 0; i < _overdue.Count; i++)
            {
                var s = _overdue[i];
                var why = s.Reason;
                if (Fits(s, budget))
                    Take(s, why, chosen);
                else
                {
                    // Three limits apply going past budget: budget.OverBudget per frame, the
                    // shared MandatoryCapPerFrame when capping, and the one-heavy-window rule in
                    // spread mode.
                    if (overBudget < budget.OverBudget && (!cap || OverBudgetLeft(frame)) && !Stacks(s))
                    { if (cap) TakeOverBudget(frame); Take(s, why, chosen); overBudget++; LastOverBudget++; }
                    else { s.Reason = WindowChoice.None; continue; }
                }
                if (why == WindowChoice.HardCap) LastHardCap++;
                else if (why == WindowChoice.DynamicCap) LastDynamicCap++;
            }

            _byError.Sort(s_priorityOrder);
            for (int i = 0; i < _byError.Count; i++)
            { var s = _byError[i]; if (Fits(s, budget)) Take(s, float.IsInfinity(s.ErrorPx) ? WindowChoice.Invalid : WindowChoice.Error, chosen); }

            // Lowest priority: Hidden windows whose guard is due, most overdue first; a few may
            // go past budget.
            _guards.Sort(s_overdueOrder);
            for (int gi = 0; gi < _guards.Count; gi++)
            {
                var s = _guards[gi];
                if (Fits(s, budget)) { Take(s, WindowChoice.Guard, chosen); }
                else if (guards >= _settings.GuardOverBudget || (cap && !OverBudgetLeft(frame)) || Stacks(s)) continue;
                else { if (cap) TakeOverBudget(frame); Take(s, WindowChoice.Guard, chosen); guards++; }
                // LastGuard advances only for guards actually taken. Skipped ones stay due and
                // sort by the same overdue next frame.
                s.LastGuard = ctx.Now;
                LastGuard++;
            }

            // Grouping runs after all budget decisions, so it changes only the render order, not
            // what is chosen.
            Group(chosen);

            // Present modes: what this frame's pictures are combined from.
            bool resolve = On(WindowMechanism.Resolve);
            for (int i = 0; i < states.Count; i++)
            {
                var s = states[i];
                s.Show = s.Chosen ? WindowShow.Fresh
                    : ShowFor(s, resolve, ctx.Now, _settings.HiddenKeepCacheSeconds);
            }
        }

        // Puts each group's members together at the position of its first chosen member,
        // keeping their relative order.
        internal void Group(List<WindowState> chosen)
        {
            if (chosen.Count < 2) return;
            _grouped.Clear();
            for (int i = 0; i < chosen.Count; i++)
            {
                int g = chosen[i].Group;
                bool first = true;
                // A group is emitted only at its first occurrence. Later members are pulled
                // forward there, and their own index is skipped.
                for (int j = 0; j < i && first; j++) first = chosen[j].Group != g;
                if (!first) continue;                           // this group was already placed at its head
                for (int j = i; j < chosen.Count; j++)
                    if (chosen[j].Group == g) _grouped.Add(chosen[j]);
            }
            chosen.Clear();
            chosen.AddRange(_grouped);
        }

        // Where a window's pixels come from when it is not rendered this frame.
        internal static WindowShow ShowFor(WindowState s, bool resolve, float now, float hiddenKeepSeconds)
        {
            // Off takes precedence over every tier, including Closed, whenever the window is out
            // of frustum, disabled or unpaired.
            if (!s.InFrustum || !s.Window.Enabled || s.Window.Partner == null) return WindowShow.Off;
            switch (s.Tier)
            {
                case WindowTier.Closed:
                    return WindowShow.Fallback;
                case WindowTier.Hidden:
                    // A hidden window's cache is shown only while it is recent enough.
                    return s.Cache.Valid && now - s.Cache.Time <= hiddenKeepSeconds
                        ? WindowShow.Reprojected : WindowShow.Fallback;
                default:
                    if (!s.Cache.Valid) return WindowShow.Fallback;
                    return resolve ? WindowShow.Resolved : WindowShow.Reprojected;
            }
        }

        public TierParams ParamsFor(WindowTier tier, WindowState s, in WindowFrameContext ctx)
        {
            int i = (int)tier;
            // A tier index outside Effects falls back to TierParams.Legacy.
            var p = i >= 0 && i < _settings.Effects.Length ? _settings.Effects[i] : TierParams.Legacy;
            p.Tier = tier;

            // NearCached AO, with hysteresis on the share.
            if (tier == WindowTier.NearCached)
            {
                bool heldAo = s != null && s.Cache.Valid && s.Cache.Ao;
                // Hysteresis on the AO share works the same way: a cache that already has AO keeps
                // it down to (1 - Hysteresis) × AoNearMinShare.
                float limit = _settings.AoNearMinShare * (heldAo ? 1f - _settings.Hysteresis : 1f + _settings.Hysteresis);
                p.Ao = s != null && s.Share >= limit && !ctx.Budget.DemoteNear;
                p.Sticky = p.Ao;
                if (p.Ao) p.Margin = WindowMargin.Legacy;
            }
            // Mechanism toggles (per-tier shadow cap & mode suppression).
            if (Manager == null || !WindowMechanisms.ShadowCaps(Manager, tier))
            {
                p.ShadowDistanceCap = -1f; p.ShadowCascadesCap = -1; p.PointLightShadows = true;
            }
            // With this mechanism off, AO is forced on at full resolution for every tier.
            if (!On(WindowMechanism.AoTierA)) { p.Ao = true; p.AoHalfRes = false; p.Margin = WindowMargin.Legacy; }
            if (On(WindowMechanism.AoTemporal) && tier == WindowTier.Live) p.AoTemporal = true;
            if (!On(WindowMechanism.Tiers))
            { p.ResolutionScale = 1f; p.Margin = WindowMargin.Legacy; p.LodBiasScale = 1f; p.WeatherParticles = true; }

            // The budget's resolution factor applies to the Live and NearCached tiers.
            else if (tier == WindowTier.Live || tier == WindowTier.NearCached)
                p.ResolutionScale *= Mathf.Clamp(
                    ctx.Budget.ResolutionFactor > 0f ? ctx.Budget.ResolutionFactor : 1f, 0.1f, 1f);

            return p;
        }

        public void Dispose() => _disposed = true;

        private static readonly Comparison<WindowState> s_liveOrder = (a, b) =>
            a.Crossing != b.Crossing ? (a.Crossing ? -1 : 1)
            : a.LiveKeyDistance.CompareTo(b.LiveKeyDistance) != 0 ? a.LiveKeyDistance.CompareTo(b.LiveKeyDistance)
            : b.LiveKeyShare.CompareTo(a.LiveKeyShare);

        /// <summary>
        /// These comparisons are descending: the largest Overdue or Priority comes first.
        /// </summary>
        private static readonly Comparison<WindowState> s_overdueOrder = (a, b) => b.Overdue.CompareTo(a.Overdue);
        private static readonly Comparison<WindowState> s_priorityOrder = (a, b) => b.Priority.CompareTo(a.Priority);

        // Order in which owed recaptures are taken.
        private static readonly OwedOrder s_owedOrder = new OwedOrder();
        private sealed class OwedOrder : IComparer<WindowState>
        {
            public int Compare(WindowState a, WindowState b)
            {
                // Windows whose cache is unusable first, then the earliest request, then the highest key.
                if (a.OwedUrgentOnly != b.OwedUrgentOnly) return a.OwedUrgentOnly ? 1 : -1;
                if (a.OwedSince != b.OwedSince) return a.OwedSince.CompareTo(b.OwedSince);
                return b.OwedKey.CompareTo(a.OwedKey);
            }
        }

        void IWindowScheduler.Classify(WindowState s, in WindowFrameContext ctx) => Classify(s, in ctx);
        float IWindowScheduler.Error(WindowState s, in WindowFrameContext ctx) => Error(s, in ctx);
        void IWindowScheduler.Choose(IReadOnlyList<WindowState> states, in WindowFrameContext ctx,
            List<WindowState> chosen) => Choose(states, in ctx, chosen);
        TierParams IWindowScheduler.ParamsFor(WindowTier tier, WindowState s, in WindowFrameContext ctx)
            => ParamsFor(tier, s, in ctx);
    }
}
