using UnityEngine;

namespace DorlaVan
{
    // One window's standing in the pipeline, kept across frames on the window itself: its geometry this frame,
    // its tier and the parameters it renders with, the scheduler's bookkeeping, what the occlusion readbacks saw,
    // its slot camera and its cache.
    public sealed class WindowState
    {
        public readonly PortalWindow Window;
        public readonly WindowCache Cache = new WindowCache();

        // ---- the list ----
        public bool Known;
        /// <summary>
        /// -100 sits well below any real frame, so tests such as "frame - 1" or "frame - N" never
        /// match a state that has not been seen or planned yet.
        /// </summary>
        public int SeenFrame = -100;
        public int PlannedFrame = -100;

        // ---- geometry and facts ----
        public bool InFrustum, PlanInFrustum, InRange, CanShow, PrevCanShow, Crossing, WeatherActive;
        public float Distance = float.MaxValue;
        public Rect OpeningRect, Rect;
        public Vector2 OpeningSize;
        public float Share;
        public int RectPx;
        /// <summary>
        /// Eight entries indexed by frame &amp; 7. An entry counts only while RectPxFrame holds
        /// that same frame, because after eight frames the slot is overwritten.
        /// </summary>
        public readonly int[] RectPxRing = new int[8];     // RectPx by frame & 7
        public readonly int[] RectPxFrame = new int[8];    // the frame each ring entry was written
        public float RenderPx;
        public int Group;
        public int LifeInView;

        // ---- tier ----
        public WindowTier Tier = WindowTier.Hidden, WantTier = WindowTier.Hidden, PrevTier = WindowTier.Hidden;
        public WindowTier LastVisibleTier = WindowTier.Live;
        public WindowTier? LabTier;
        /// <summary>
        /// The -100 second marks put the tier change and the first showing far in the past before
        /// any real time is recorded.
        /// </summary>
        public float TierSince = -100f, VisibleAt = -100f, HiddenSince = -1f;
        /// <summary>
        /// Params starts Legacy with ParamsFrame at -100, so ParamsNow gives Legacy until a plan is
        /// made. Params planned at frame 40 still count at frame 41 but not at 42.
        /// </summary>
        public TierParams Params = TierParams.Legacy;
        public int ParamsFrame = -100;
        public int LegacyHiddenFrame = -100;

        // ---- choice ----
        public bool Chosen;
        public WindowChoice Reason;
        /// <summary>
        /// A new state has no cache and has never been shown.
        /// </summary>
        public WindowInvalid Invalid = WindowInvalid.NoCache | WindowInvalid.FirstShow;
        public WindowShow Show, PrevShow;
        /// <summary>
        /// Infinity marks an error that has never been scored.
        /// </summary>
        public float ErrorPx = float.PositiveInfinity, LastErrorPx;
        public float EPar, ECov, ETime, ERes;
        public float CpuEstimate, GpuEstimate;
        public float CamMs;                                // the slot camera's own render time, with its shadows
        public int CamFrame = -100;
        public bool ShadowHeavy;
        public float Priority, Overdue;
        public bool LiveCandidate;
        /// <summary>
        /// int.MaxValue marks a window that has no live rank.
        /// </summary>
        public int LiveRank = int.MaxValue;
        public float LiveKeyDistance, LiveKeyShare;
        public int OwedFrame = -100, OwedSince = -100;
        public bool OwedUrgentOnly;
        public float OwedKey;
        public float LastGuard = -100f;
        public int AheadRetryFrame = -100;
        public int LabEvery, LabFrom;

        // ---- occlusion readbacks ----
        public int VisId, VisIdFrame = -100;
        /// <summary>
        /// -1 means no count has been read back. VisibleFrame at -100 lets the first readback of
        /// any frame be applied, since Apply needs a frame later than VisibleFrame.
        /// </summary>
        public int VisiblePx = -1, VisibleFrame = -100;
        public int ZeroReadbacks, DisoccludedPx;

        // ---- slot camera ----
        public int Slot = -1, StickySlot = -1;

        // ---- resolve: the textures bound this frame instead of the cache ----
        public RenderTexture ResolvedColor, ResolvedDepth, ResolvedNormal;
        public Rect ResolvedRect;
        public int ResolvedFrame = -100;
        public bool BoundResolved;

        // ---- cache memory ----
        public float UsedTime;
        public long CacheBytes;
        public int CacheBytesFrame = -100;

        /// <summary>
        /// Private: states are made only by For, which stores the state on its window so that it
        /// lasts across frames.
        /// </summary>
        WindowState(PortalWindow window) => Window = window;

        /// <summary>The window's state, made on first use.</summary>
        public static WindowState For(PortalWindow w) => w.State ?? (w.State = new WindowState(w));

        /// <summary>The parameters planned for this frame or the last; the untiered ones when none are.</summary>
        public TierParams ParamsNow(int frame) => ParamsFrame >= frame - 1 ? Params : TierParams.Legacy;

        /// <summary>Frames since the cache was captured; no cache is infinitely old.</summary>
        public int AgeFrames(int frame) => Cache.Valid ? frame - Cache.Frame : int.MaxValue;

        /// <summary>Milliseconds since the cache was captured.</summary>
        public float AgeMs(float now) => Cache.Valid ? (now - Cache.Time) * 1000f : float.PositiveInfinity;

        /// <summary>The window's textures were handed back: its cache is gone.</summary>
        public void OnCacheReleased()
        {
            Cache.Drop();
            // The byte count and its frame go back to their start values together with the cache.
            CacheBytes = 0;
            CacheBytesFrame = -100;
            // NoCache is raised again, as on a new state.
            Invalid |= WindowInvalid.NoCache;
        }

        /// <summary>The window left the list: nothing of this frame stands, and its textures go back.</summary>
        public void OnWindowGone()
        {
            // Nothing chosen or measured for this frame survives the window leaving.
            Chosen = false;
            Reason = WindowChoice.None;
            InFrustum = PlanInFrustum = Crossing = false;
            // Resolved textures are let go so nothing binds them after the window is gone.
            ResolvedColor = ResolvedDepth = ResolvedNormal = null;
            ResolvedFrame = -100;
            Slot = StickySlot = -1;
            // With no owned textures there is nothing to hand back, so the cache is dropped here
            // directly.
            if (Window.Owned.Count > 0) Window.ReleaseOwned();
            else OnCacheReleased();
        }
    }
}
