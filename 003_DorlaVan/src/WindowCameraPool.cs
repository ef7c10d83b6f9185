using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // A slot in the shared window camera pool. A slot is a Camera only; it owns no
    // RenderTexture. A slot is bound to one window on the frame it renders; reassignment
    // destroys nothing, bindings are compared by reference.
    public sealed class WindowSlot
    {
        public int Index;
        public Camera Camera;
        public WindowState StickyOwner;
        public float UsedAt;             // unscaled time, for reclaim and for the idle sweep
        public int RenderedFrame = -100;

        // This camera's current configuration: by Version against the pool, against
        // main.allowHDR, and against the main values the setup copies.
        internal int Version;
        bool _hdr;
        bool _depthOnly;
        bool _motion;
        RenderingPath _mainPath;
        RenderingPath _forcedPath;
        CameraClearFlags _clear;
        DepthTextureMode _mainDepth;

        // The layer cull distances last applied to the camera.
        readonly float[] _cull = new float[32];
        bool _cullOn;

        // Make sure the slot's camera exists. A camera destroyed outside the pool is dropped
        // from the pool's count before a new one is made.
        internal bool Ensure(WindowCameraPool pool, Camera main, PortalRenderSettings settings, in TierParams p, int version)
        {
            if (Camera != null) return true;
            // Unity's overloaded == reports a destroyed camera as null, but the raw reference is
            // still set. Kill never ran for it, so the count is lowered here before a replacement
            // is counted.
            if ((object)Camera != null) pool.ForgetDestroyed();    // a destroyed camera still referenced
            var go = new GameObject("DorlaVanSlot" + Index);
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
            Camera = go.AddComponent<Camera>();
            Camera.enabled = false;                        // rendered manually only
            Version = 0;
            _cullOn = false;
            // A fresh camera has not rendered yet.
            RenderedFrame = -100;
            Apply(main, settings, in p, version);
            pool.RaiseCreated(Camera);
            // A Created handler may destroy the camera; that is reported as failure, and Acquire
            // then returns null.
            return Camera != null;
        }

        // Apply one frame's configuration. The full setup runs only when the pool version or
        // one of the copied main values changed; the layer cull distances are checked every time.
        internal void Apply(Camera main, PortalRenderSettings settings, in TierParams p, int version)
        {
            bool depthOnly = WindowFlags.DepthOnly;
            bool motionOn = p.AoTemporal && p.Sticky;
            // -1 means no forced path, and Setup then copies main.renderingPath.
            var forced = settings != null ? settings.RenderingPath : (RenderingPath)(-1);
            var clear = settings != null ? settings.ClearFlags : CameraClearFlags.Skybox;
            // Only these values are compared. Other copies such as fieldOfView, backgroundColor
            // and cullingMask are refreshed only when one of them differs or the pool version
            // changes.
            if (Version != version
                || _hdr != main.allowHDR
                || _mainPath != main.actualRenderingPath
                || _forcedPath != forced
                || _clear != clear
                || _mainDepth != main.depthTextureMode
                || _depthOnly != depthOnly
                || _motion != motionOn)
            {
                Setup(main, forced, clear, depthOnly, motionOn, version);
            }
            ApplyLayerCull(main);
        }

        void Setup(Camera main, RenderingPath forced, CameraClearFlags clear, bool depthOnly, bool motion, int version)
        {
            var c = Camera;
            c.enabled = false;
            c.orthographic = false;
            c.stereoTargetEye = StereoTargetEyeMask.None;
            c.renderingPath = forced != (RenderingPath)(-1) ? forced : main.renderingPath;
            c.allowHDR = main.allowHDR;
            c.allowMSAA = false;
            c.allowDynamicResolution = false;
            c.useOcclusionCulling = false;
            c.clearFlags = clear;
            c.backgroundColor = main.backgroundColor;
            c.fieldOfView = main.fieldOfView;
            c.opaqueSortMode = main.opaqueSortMode;
            c.transparencySortMode = main.transparencySortMode;
            c.transparencySortAxis = main.transparencySortAxis;
            // The scene's own culling mask, so the portal view renders what the main camera renders.
            c.cullingMask = main.cullingMask;
            c.targetTexture = null;
            c.rect = new Rect(0f, 0f, 1f, 1f);
            DepthTextureMode depth;
            if (depthOnly)
            {
                depth = DepthTextureMode.Depth;
                // This reads the path assigned above, so it must stay after the renderingPath
                // line. Under deferred shading only Depth is requested; otherwise DepthNormals is
                // kept only when main asks for it.
                if (c.actualRenderingPath != RenderingPath.DeferredShading)
                    depth |= main.depthTextureMode & DepthTextureMode.DepthNormals;
            }
            else
            {
                depth = main.depthTextureMode | DepthTextureMode.Depth;
            }
            // Motion vectors are requested only for a sticky window with temporal AO. There the
            // same slot camera tends to render the same window on consecutive frames.
            if (motion) depth |= DepthTextureMode.MotionVectors;
            c.depthTextureMode = depth;
            Version = version;
            _hdr = main.allowHDR;
            _mainPath = main.actualRenderingPath;
            _forcedPath = forced;
            _clear = clear;
            _mainDepth = main.depthTextureMode;
            _depthOnly = depthOnly;
            _motion = motion;
            _cullOn = false;
            // Forced, so Setup always leaves the camera with either the window distances or
            // main's, whatever the cache held.
            ApplyLayerCull(main, force: true);
        }

        void ApplyLayerCull(Camera main, bool force = false)
        {
            var c = Camera;
            var cull = WindowFlags.LayerCull ? PortalRenderer.WindowLayerCull : null;
            if (cull != null)
            {
                // A list shorter than 32 never counts as unchanged, so it is written on every
                // call. The comparison is by value against a private copy, so edits made in place
                // to the shared array are still picked up.
                bool same = _cullOn && !force && cull.Length >= 32;
                for (int i = 0; same && i < 32; i++) same = _cull[i] == cull[i];
                if (same) return;
                c.layerCullDistances = cull;
                c.layerCullSpherical = true;
                // Layers past the end of a short list are cached as 0.
                for (int i = 0; i < 32; i++) _cull[i] = i < cull.Length ? cull[i] : 0f;
                _cullOn = true;
            }
            else if (_cullOn || force)
            {
                // Main's distances are restored only once, after window distances were on, or
                // during a forced setup.
                c.layerCullDistances = main.layerCullDistances;
                c.layerCullSpherical = main.layerCullSpherical;
                _cullOn = false;
            }
        }
    }

    public sealed class WindowCameraPool : IWindowCameraPool, IWindowPart, IDisposable
    {
        readonly WindowPipelineSettings _settings;
        readonly List<WindowSlot> _slots = new List<WindowSlot>(16);
        /// <summary>
        /// This starts at 1, and a slot's Version is 0 until Setup runs, so a new or killed slot
        /// always gets the full setup.
        /// </summary>
        int _version = 1;
        int _acquired;
        int _stickyHits;
        int _frame = -100;
        int _count;
        float _sweepAt;
        bool _disposed;

        // How long an unused slot camera is kept before the sweep destroys it.
        public float IdleSeconds = 30f;
        public float LiveIdleSeconds = 600f;

        // How long a sticky holder that is still visible keeps its slot.
        public float StickyGraceSeconds = 1.5f;

        public WindowCameraPool(WindowPipelineSettings settings)
        {
            _settings = settings;
        }

        public bool Ready => !_disposed;
        /// <summary>
        /// Clamped to 1..16; with no settings the pool allows 16 slots.
        /// </summary>
        public int Capacity => _settings != null ? Mathf.Clamp(_settings.SlotCapacity, 1, 16) : 16;
        public int Count => _count;
        /// <summary>
        /// The counters reset lazily in Acquire, so they read 0 on frames where nothing was
        /// acquired.
        /// </summary>
        public int AcquiredThisFrame => _frame == Time.frameCount ? _acquired : 0;
        public int StickyHits => _frame == Time.frameCount ? _stickyHits : 0;

        // Slot camera lifetime.
        public event Action<Camera> Created;
        public event Action<Camera> Destroyed;

        public Camera CameraAt(int slot)
        {
            return slot >= 0 && slot < _slots.Count && _slots[slot].Camera != null ? _slots[slot].Camera : null;
        }

        public int SlotOf(Camera cam)
        {
            // The raw reference is matched, so a destroyed camera still held by its slot is found.
            if ((object)cam == null) return -1;
            for (int i = 0; i < _slots.Count; i++) if (ReferenceEquals(_slots[i].Camera, cam)) return i;
            return -1;
        }

        public bool IsSlotCamera(Camera cam) => SlotOf(cam) >= 0;

        // Pick this frame's slot for one window: its own sticky slot first; otherwise the
        // least recently used free slot, then a new slot, then a slot whose holder no longer
        // keeps it. The slot is configured as a copy of main. Returns null when no slot is
        // available.
        public Camera Acquire(WindowState s, Camera main, PortalRenderSettings settings)
        {
            if (_disposed || s == null || main == null) return null;
            int frame = Time.frameCount;
            float now = Time.unscaledTime;
            if (frame != _frame) { _frame = frame; _acquired = 0; _stickyHits = 0; }

            WindowSlot pick = null;
            bool sticky = false;

            // 1. The window's own sticky slot, if not yet rendered this frame.
            if (s.StickySlot >= 0 && s.StickySlot < _slots.Count)
            {
                var held = _slots[s.StickySlot];
                if (held.RenderedFrame != frame && (held.StickyOwner == s || held.StickyOwner == null))
                {
                    pick = held;
                    sticky = held.StickyOwner == s && held.Camera != null;   // a hit only when the camera still exists
                }
            }

            // 2. Least recently used among the free slots.
            if (pick == null) pick = Lru(frame, now, null, freeOnly: true);

            // 3. A free slot, created if there is none yet and capacity remains.
            if (pick == null) pick = NewSlot();

            // 4. Last resort: a slot from a holder that no longer keeps it and is not the
            //    asking window itself.
            if (pick == null) pick = Lru(frame, now, s, freeOnly: false);

            if (pick == null) return null;

            var tierParams = s.ParamsNow(frame);
            if (!pick.Ensure(this, main, settings, in tierParams, _version)) return null;

            var old = pick.StickyOwner;
            // The old holder's pointer is cleared only while it still points here. It then looks
            // for a new slot instead of probing this one.
            if (old != null && old != s && old.StickySlot == pick.Index) old.StickySlot = -1;
            pick.StickyOwner = s;
            // Marks the slot as taken for this frame. Step 1 and Lru skip it, and NewSlot skips it
            // because it now has an owner, so no second window gets this camera in the same frame.
            pick.RenderedFrame = frame;
            pick.UsedAt = now;
            s.Slot = pick.Index;
            s.StickySlot = pick.Index;
            _acquired++;
            if (sticky) _stickyHits++;

            // This runs with the acquiring window's params. When Ensure has just created the
            // camera, the setup already matches, so only the cull check does work.
            pick.Apply(main, settings, in tierParams, _version);

            return pick.Camera;
        }

        // Least recently used slot: not rendered this frame, its camera present, and either
        // free (freeOnly) or held by a window other than the asking one that no longer keeps it.
        WindowSlot Lru(int frame, float now, WindowState asking, bool freeOnly)
        {
            WindowSlot pick = null;
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot.RenderedFrame == frame || slot.Camera == null) continue;
                var h = slot.StickyOwner;
                if (freeOnly ? h == null : (h != null && h != asking && !Keeps(h, frame, now)))
                {
                    // Strict < means ties go to the lowest index.
                    if (pick == null || slot.UsedAt < pick.UsedAt) pick = slot;
                }
            }
            return pick;
        }

        // True while a sticky holder keeps its slot: it was seen within the grace time, or it
        // is planned this frame and has not captured yet.
        bool Keeps(WindowState holder, int frame, float now)
        {
            // Example: VisibleAt 10.0 with the default 1.5 s grace keeps the slot at now 11.4 and
            // loses it at 11.6. Params must also be from this or the previous frame.
            if (holder.ParamsFrame >= frame - 1 && holder.Params.Sticky && now - holder.VisibleAt <= StickyGraceSeconds) return true;
            // A window planned this frame but not yet captured keeps its slot even when it is not
            // sticky.
            return holder.Chosen && holder.PlannedFrame == frame && holder.Cache.Frame != frame;
        }

        WindowSlot NewSlot()
        {
            for (int i = 0; i < _slots.Count; i++)
                if (_slots[i].Camera == null && _slots[i].StickyOwner == null) return _slots[i];
            // If Capacity shrinks below the slot count, existing slots stay and only growth stops.
            if (_slots.Count >= Capacity) return null;
            var slot = new WindowSlot { Index = _slots.Count };
            _slots.Add(slot);
            return slot;
        }

        // Create at most one missing slot camera per call, among the first count slots.
        internal Camera Prewarm(int count, Camera main, PortalRenderSettings settings)
        {
            if (_disposed || main == null) return null;
            count = Mathf.Min(count, Capacity);
            for (int i = 0; i < count; i++)
            {
                WindowSlot slot;
                // Slots with a camera, or with a holder waiting on Ensure, are left alone.
                if (i < _slots.Count) { slot = _slots[i]; if (slot.Camera != null) continue; if (slot.StickyOwner != null) continue; }
                else { slot = new WindowSlot { Index = _slots.Count }; _slots.Add(slot); }
                // No window is involved, so the untiered params are used. Returning after one
                // creation spreads the cost over several calls.
                if (!slot.Ensure(this, main, settings, in TierParams.Legacy, _version)) return null;
                slot.UsedAt = Time.unscaledTime;
                return slot.Camera;
            }
            return null;
        }

        // A slot camera destroyed outside the pool: lower the count without raising Destroyed.
        internal void ForgetDestroyed() => _count = Mathf.Max(0, _count - 1);

        internal void RaiseCreated(Camera cam)
        {
            _count++;
            // A failing handler is logged, and the camera still counts as created.
            try { Created?.Invoke(cam); }
            catch (Exception e) { WindowLog.Warn("Slot camera Created handler failed: " + e); }
        }

        void Kill(WindowSlot slot)
        {
            var cam = slot.Camera;
            if ((object)cam == null) return;
            // Destroyed is raised only for a live camera. The count drops by one even when the
            // camera was destroyed elsewhere.
            try { if (cam != null) Destroyed?.Invoke(cam); }
            catch (Exception e) { WindowLog.Warn("Slot camera Destroyed handler failed: " + e); }
            if (cam != null) PortalMath.Kill(cam.gameObject);
            slot.Camera = null;
            slot.Version = 0;
            _count = Mathf.Max(0, _count - 1);
        }

        // Idle reclaim: a slot unused for idleSeconds loses its holder and its camera.
        // Runs at most once a second unless forced.
        internal void Sweep(float now) => Sweep(now, IdleSeconds, force: false);

        internal void Sweep(float now, float idleSeconds, bool force)
        {
            if (!force && now < _sweepAt) return;
            // Even a forced run pushes the next unforced sweep one second out.
            _sweepAt = now + 1f;
            int frame = Time.frameCount;
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                if (slot.Camera == null || slot.RenderedFrame == frame) continue;
                // Example: UsedAt 100 with 30 idle seconds is swept from now 130 on. Slots
                // rendered this frame are never swept.
                if (now - slot.UsedAt < idleSeconds) continue;
                if (slot.StickyOwner != null && slot.StickyOwner.StickySlot == slot.Index) slot.StickyOwner.StickySlot = -1;
                slot.StickyOwner = null;
                Kill(slot);
            }
        }

        // A forgotten window no longer holds a slot. The camera stays; the slot's next owner
        // reconfigures it in Apply.
        public void Release(WindowState s)
        {
            if (s == null) return;
            // Only the binding is dropped. The camera stays counted and is reused by the next
            // owner.
            for (int i = 0; i < _slots.Count; i++) if (_slots[i].StickyOwner == s) _slots[i].StickyOwner = null;
            s.Slot = s.StickySlot = -1;
        }

        // The next Acquire reconfigures every slot camera through Apply's Version check.
        public void SettingsChanged() => _version++;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                // Holders are unbound so none keeps an index into the cleared list. After Dispose,
                // Acquire and Prewarm return null.
                if (slot.StickyOwner != null) slot.StickyOwner.Slot = slot.StickyOwner.StickySlot = -1;
                slot.StickyOwner = null;
                Kill(slot);
            }
            _slots.Clear();
        }
    }

    public struct TierParams
    {
        public WindowTier Tier;
        public float ResolutionScale;
        public WindowMargin Margin;
        public float MarginOfRect;
        public float ShadowDistanceCap;
        public int ShadowCascadesCap;
        public bool PointLightShadows;
        public bool Ao;
        public bool AoHalfRes;
        public bool AoTemporal;
        public float LodBiasScale;
        public bool WeatherParticles;
        public bool Sticky;

        // The untiered window behaviour.
        public static readonly TierParams Legacy = new TierParams
        {
            Tier = WindowTier.Live,
            ResolutionScale = 1f,
            Margin = WindowMargin.Legacy,
            MarginOfRect = 0f,
            ShadowDistanceCap = -1f,
            ShadowCascadesCap = -1,
            PointLightShadows = true,
            Ao = true,
            AoHalfRes = false,
            AoTemporal = false,
            LodBiasScale = 1f,
            WeatherParticles = true,
            Sticky = false,
        };
    }
}
