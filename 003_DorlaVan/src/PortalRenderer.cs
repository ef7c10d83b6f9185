/*
 * Renders each portal window's view into a texture every frame, then hangs command buffers on the
 * game camera so that depth, fog, motion vectors and the sky seen through windows take the windows
 * into account. RenderAll drives one frame. BeginFrame snapshots the main view and sets up the
 * view camera. Each window is then culled, measured on screen, ranked and either rendered through
 * RenderShown or kept stale. EndFrame rebuilds the game camera's buffers in a fixed order.
 * RenderLevel does one camera render, recursing into the window seen through itself and into other
 * windows seen through the exit, and restores every global shader value and quality setting it
 * touches. RenderVirtual draws a window without a camera and returns null to fall back to the
 * camera path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// Renders the portal windows. A window draws its exit from another point
    /// of view: a camera renders into a texture which the window's shader
    /// samples. Recursion, nested windows, jitter, depth with the window in
    /// place, motion vectors and the camera events the game's effects need are
    /// all here.
    /// </summary>
    public sealed class PortalRenderer
    {
        /// <summary>
        /// Name of the global vector that holds the normalized sub-rectangle of the screen a window
        /// render covers. It is set before each render and put back to the full (0,0,1,1) after it
        /// and at frame start.
        /// </summary>
        public const string ViewportProp = "_RP_Viewport";

        public readonly PortalRenderSettings Settings;

        /// <summary>
        /// Raised around every camera render and every virtual render. The arguments are the
        /// window, the reported pair matrix and the view camera's position. For windows seen
        /// through another exit, the matrix is chained with the carried matrix. AfterRender fires
        /// only when BeforeRender was reached, even if BeforeRender threw.
        /// </summary>
        public Action<PortalWindow, Matrix4x4, Vector3> BeforeRender;
        public Action<PortalWindow, Matrix4x4, Vector3> AfterRender;
        /// <summary>
        /// Bracket runs of consecutive due windows that share a group key. They are only used when
        /// WindowFlags.EnvGroups is on and at least one of the two has a handler.
        /// </summary>
        public Action<PortalWindow> BeforeGroup;
        public Action<PortalWindow> AfterGroup;

        /// <summary>
        /// When WindowFlags.LayerCull is on, SetupCamera hands this array to the view camera as
        /// spherical per-layer cull distances. When it is null, the camera keeps the distances
        /// copied from the main camera.
        /// </summary>
        public static float[] WindowLayerCull;
        /// <summary>
        /// When set, ShowStale no longer adds a stale window's last frustum and view position to
        /// Frusta and ViewPositions.
        /// </summary>
        internal static bool LabNoStaleViews;
        /// <summary>
        /// Incremented by RenderShown for each render of a window that RenderAll marked distant
        /// this frame.
        /// </summary>
        internal static long LabDistantRenders;
        /// <summary>
        /// Count of windows in view that showed no texture of their own; EndFrame rewrites it each
        /// frame.
        /// </summary>
        internal static int LabVanillaLook;
        internal static long LabNestedRenders;
        internal static long LabNestedSkipped;
        /// <summary>
        /// When zero or more, replaces QualitySettings.shadowCascades during each window render and
        /// takes precedence over the tier cap; -1 leaves the cascades to the tier.
        /// </summary>
        public static int LabCascades = -1;
        readonly Camera _cam;

        /// <summary>
        /// Last values pushed to the two global floats. BeginFrame calls Shader.SetGlobalFloat only
        /// when a flag has changed. They are static because the globals are shared by every
        /// renderer.
        /// </summary>
        static bool s_pointDepthOn;
        static bool s_fallbackModeOn;
        static readonly int s_pointDepth = Shader.PropertyToID("_RP_PointDepth");
        static readonly int s_fallbackMode = Shader.PropertyToID("_RP_FallbackMode");
        static readonly int s_inWindowRender = Shader.PropertyToID("_RP_InWindowRender");
        static readonly int s_renderingWindowId = Shader.PropertyToID("_RP_RenderingWindowId");

        /// <summary>
        /// Slot count of the nested-window table the shader reads. RenderNested fills at most this
        /// many slots, and the texture and rect property arrays below are indexed by slot.
        /// </summary>
        internal const int NestedTable = 4;
        static readonly int[] s_nestedTex = {
            Shader.PropertyToID("_RP_NestedTex0"), Shader.PropertyToID("_RP_NestedTex1"),
            Shader.PropertyToID("_RP_NestedTex2"), Shader.PropertyToID("_RP_NestedTex3"),
        };
        static readonly int[] s_nestedRect = {
            Shader.PropertyToID("_RP_NestedRect0"), Shader.PropertyToID("_RP_NestedRect1"),
            Shader.PropertyToID("_RP_NestedRect2"), Shader.PropertyToID("_RP_NestedRect3"),
        };
        static readonly int s_nestedIds = Shader.PropertyToID("_RP_NestedIds");
        /// <summary>
        /// Per-slot window ids for the current render. RenderNested zeroes it first, so unused
        /// slots read 0.
        /// </summary>
        Vector4 _nestedIds;
        /// <summary>
        /// Shader whose restore pass index is cached in _restorePass. The pass is looked up again
        /// only when a window's shader differs, and -1 means the shader has no such pass.
        /// </summary>
        Shader _restoreShader;
        int _restorePass = -1;
        /// <summary>
        /// Textures, rects and windows of the nested table, filled slot by slot by RenderNested for
        /// the render about to happen.
        /// </summary>
        readonly RenderTexture[] _nestedViews = new RenderTexture[NestedTable];
        readonly Vector4[] _nestedRects = new Vector4[NestedTable];
        readonly PortalWindow[] _nestedWins = new PortalWindow[NestedTable];
        static readonly Rect FullRect = new Rect(0f, 0f, 1f, 1f);
        static readonly int s_viewport = Shader.PropertyToID(ViewportProp);
        static readonly Vector4 FullViewport = new Vector4(0f, 0f, 1f, 1f);
        /// <summary>
        /// Recorded by RestoreNested and attached to the view camera at BeforeForwardAlpha for a
        /// single render only. The finally block of RenderLevel removes it again.
        /// </summary>
        readonly CommandBuffer _nestedRestore = new CommandBuffer { name = "DorlaVan nested windows without the view's effects" };

        /// <summary>
        /// Windows seen through the exit, kept sorted by descending clipped screen area so the
        /// largest get table slots first.
        /// </summary>
        readonly List<(PortalWindow w, Rect r, float sq)> _nestedCandidates =
            new List<(PortalWindow, Rect, float)>(8);
        readonly Plane[] _nestedPlanes = new Plane[6];

        /// <summary>
        /// Frame that the nested count and milliseconds belong to. It starts at -100, so the first
        /// NestedFrameStart call always resets the counters.
        /// </summary>
        int _nestedFrame = -100;
        int _nestedCount;
        double _nestedMs;
        /// <summary>
        /// Tier parameters of the state that owns the current recursion; nested levels without a
        /// state of their own render with these.
        /// </summary>
        TierParams _nestedParams = TierParams.Legacy;

        /// <summary>
        /// Budget factor for windows that had a nested render last frame. With NestedMs at 2, such
        /// a window is still accepted while up to 3 ms have been spent this frame, but a new one
        /// only below 2 ms.
        /// </summary>
        const float NestedKeep = 1.5f;

        /// <summary>
        /// Scratch for window outlines. Its 64 entries hold a round outline of 24 points plus the
        /// 24 extruded copies that WindowRect adds.
        /// </summary>
        readonly Vector3[] _pts = new Vector3[64];
        readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Scratch for the 32 outline points of NearToOpening; static because that method is
        /// static.
        /// </summary>
        static readonly Vector3[] s_openingPts = new Vector3[32];
        /// <summary>
        /// ln(1.02), so that NearStep can find the power of 1.02 at or below a near distance with
        /// one logarithm.
        /// </summary>
        static readonly float s_nearStepLog = Mathf.Log(1.02f);
        /// <summary>
        /// Milliseconds per Stopwatch tick, used to turn timestamp differences into milliseconds.
        /// </summary>
        static readonly double s_camTickMs = 1000d / System.Diagnostics.Stopwatch.Frequency;

        /// <summary>
        /// Last shaders checked and their results. The per-window shader capability is read only
        /// when the material's shader changes.
        /// </summary>
        Shader _parityShader;
        bool _parityShaderOk;
        Shader _flagShader;
        bool _flagShaderOk;
        /// <summary>
        /// Set after the first JitterExplicitly call. From then on, renders that do not jitter
        /// explicitly set nonJitteredProjectionMatrix to their own projection.
        /// </summary>
        bool _explicitJitter;
        /// <summary>
        /// True while the view camera holds WindowLayerCull. SetupCamera then puts back the main
        /// camera's cull distances once, when the array or the flag goes away.
        /// </summary>
        bool _layerCullSet;

        IList<PortalWindow> _windows;
        Camera _main;

        /// <summary>
        /// Puts cb ahead of the buffers already on the event. It removes them all, adds cb, then
        /// re-adds the old ones from the array taken before removal, so their relative order is
        /// kept.
        /// </summary>
        static void AddFirst(Camera cam, CameraEvent evt, CommandBuffer cb)
        {
            var old = cam.GetCommandBuffers(evt);
            foreach (var o in old) cam.RemoveCommandBuffer(evt, o);
            cam.AddCommandBuffer(evt, cb);
            foreach (var o in old) cam.AddCommandBuffer(evt, o);
        }

        /// <summary>
        /// Full-screen texture size in pixels that normalized rects are snapped to. SetupCamera
        /// sets it to main pixels times Settings.Resolution, at least 16; RenderDebug replaces it.
        /// </summary>
        int _texW, _texH;

        /// <summary>
        /// Blits the view camera's depth through the linear-depth pass into a per-window texture
        /// after forward alpha. In CaptureOnce mode it stays attached to each camera and is
        /// recorded again for every render.
        /// </summary>
        readonly CommandBuffer _captureDepth = new CommandBuffer { name = "DorlaVan view depth" };
        readonly CommandBuffer _captureNormal = new CommandBuffer { name = "DorlaVan view normals" };
        readonly List<Camera> _captureOn = new List<Camera>(8);
        /// <summary>
        /// True while the two capture buffers hold commands for the current render. Clearing them
        /// before and after each render means a camera that keeps them attached runs nothing during
        /// renders without capture.
        /// </summary>
        bool _captureRecorded;
        /// <summary>
        /// Runs on the game camera at BeforeLighting (deferred) or AfterDepthTexture and builds the
        /// patched depth. _patchRelease frees its temporaries at AfterEverything.
        /// </summary>
        readonly CommandBuffer _patch = new CommandBuffer { name = "DorlaVan virtual depth" };
        readonly CommandBuffer _patchRelease = new CommandBuffer { name = "DorlaVan virtual depth release" };
        /// <summary>
        /// _fogStart points _CameraDepthTexture at the fog depth around opaque image effects;
        /// _fogEnd points it elsewhere again at BeforeForwardAlpha.
        /// </summary>
        readonly CommandBuffer _fogStart = new CommandBuffer { name = "DorlaVan fog depth" };
        readonly CommandBuffer _fogEnd = new CommandBuffer { name = "DorlaVan fog depth end" };
        /// <summary>
        /// Sets _CameraDepthTexture at EffectsPrepEvent; recorded only when UpdatePatch attaches
        /// the fog buffers.
        /// </summary>
        readonly CommandBuffer _effectsStart = new CommandBuffer { name = "DorlaVan image effects depth" };
        readonly CommandBuffer _motion = new CommandBuffer { name = "DorlaVan motion vectors" };
        readonly CommandBuffer _sky = new CommandBuffer { name = "DorlaVan sky seen through windows" };
        /// <summary>
        /// _effectsSave copies the camera target before opaque image effects. _effectsRestore draws
        /// each rendered window's restore pass over the target before forward alpha and then frees
        /// the copy.
        /// </summary>
        readonly CommandBuffer _effectsSave = new CommandBuffer { name = "DorlaVan before opaque effects" };
        readonly CommandBuffer _effectsRestore = new CommandBuffer { name = "DorlaVan window without game effects" };
        static readonly int s_curVP = Shader.PropertyToID("_RP_CurVP");
        static readonly int s_prevVP = Shader.PropertyToID("_RP_PrevVP");
        static readonly int s_camToWorld = Shader.PropertyToID("_RP_CamToWorld");
        static readonly int s_proj = Shader.PropertyToID("_RP_Proj");
        static readonly int s_cameraMotion = Shader.PropertyToID("_CameraMotionVectorsTexture");
        static readonly int s_keepMotion = Shader.PropertyToID("_RP_KeepMotion");
        static readonly int s_inside = Shader.PropertyToID("_RP_Inside");
        static readonly int s_windowMask = Shader.PropertyToID("_RP_WindowMask");
        static readonly int s_beforeEffects = Shader.PropertyToID("_RP_BeforeEffects");
        static readonly int s_patched = Shader.PropertyToID("_RP_PatchedDepth");
        static readonly int s_fogDepth = Shader.PropertyToID("_RP_FogDepth");
        static readonly int s_patchNear = Shader.PropertyToID("_RP_PatchNear");
        static readonly int s_cameraDepth = Shader.PropertyToID("_CameraDepthTexture");

        /// <summary>
        /// Window picked by PickHero to render at the full-screen rect while
        /// WindowFlags.FullFrameHero is on.
        /// </summary>
        PortalWindow _hero;

        /// <summary>
        /// Depth and normal textures of the latest RenderLevel or RenderVirtual. RenderShown reads
        /// them right after the call, so they only ever describe that last render.
        /// </summary>
        RenderTexture _lastDepth, _lastNormal;

        /// <summary>
        /// Pass indices into the window shader, used both with _util, a material on that shader,
        /// and with the windows' own materials.
        /// </summary>
        const int PassDepthPatch = 2;
        const int PassLinearDepth = 3;
        const int PassCopyDepth = 4;
        /// <summary>
        /// Event that holds the effects-start, sky and motion buffers; OrderEffectsPrep keeps them
        /// at its front in that order.
        /// </summary>
        const CameraEvent EffectsPrepEvent = CameraEvent.AfterForwardAlpha;

        /// <summary>
        /// Cache key for OrderEffectsPrep: the camera, its total buffer count and _cbChanges at the
        /// last ordering. -1 forces the first check.
        /// </summary>
        CommandBuffer[] _prepBuffers;
        Camera _prepCamera;
        readonly List<CommandBuffer> _ours = new List<CommandBuffer>(3);
        int _prepCount = -1;
        int _prepChanges = -1;

        /// <summary>
        /// Bumped whenever this renderer adds or removes a buffer on the game camera.
        /// OrderEffectsPrep uses it to tell when it must look again.
        /// </summary>
        int _cbChanges;
        readonly CommandBuffer _blurInputs = new CommandBuffer { name = "DorlaVan motion blur inputs" };
        Camera _blurOn;

        /// <summary>
        /// Overrides used only by RenderDebug: culling mask (-1 for none), clear color and shadow
        /// distance. Its finally block resets them.
        /// </summary>
        int _maskOverride = -1;
        Color? _clearOverride;
        float? _shadowOverride;

        /// <summary>
        /// Pixel floor factor for windows rendered last frame. With MinPixels 20, a window already
        /// live stays until a side drops below 13.4 px, while a new one needs 20 px on both sides.
        /// </summary>
        const float FloorKeep = 0.67f;

        public static bool LabShadowCullFull;
        /// <summary>
        /// Pipeline supplies window states, camera slots and the composite. Hook receives the
        /// candidate, due, stale, fill and render callbacks in RenderAll.
        /// </summary>
        internal WindowManager Pipeline;
        internal WindowManager Hook;

        /// <summary>
        /// Raised around nested renders made for a state-owned window. Handler exceptions are
        /// logged at most every 10 seconds and not rethrown.
        /// </summary>
        public Action<WindowState, Camera> BeforeNestedRender;
        public Action<WindowState, Camera> AfterNestedRender;

        /// <summary>
        /// Raised before renders that have neither a state nor a nested owner; a failing handler is
        /// logged, not rethrown.
        /// </summary>
        public Action<PortalWindow, Camera> BeforePlainRender;
        /// <summary>
        /// State of the top-level window whose render is recursing. It is saved and restored around
        /// every nested call, so deeper levels report to it.
        /// </summary>
        WindowState _nestedOwner;

        /// <summary>
        /// Snapshot made by BeginFrame. The view-projection is built from the main camera's field
        /// of view and far plane, so it carries no jitter.
        /// </summary>
        Matrix4x4 _frameVP;
        Vector3 _frameEye;
        Quaternion _frameRot = Quaternion.identity;
        /// <summary>
        /// True on the first frame after a reset, or when the eye moved more than 2 units (squared
        /// distance above 4) since the last frame.
        /// </summary>
        bool _frameJumped;
        int _frameNo = -100;
        /// <summary>
        /// Frame in which window ids were recorded for occlusion; -100 when they were not.
        /// </summary>
        int _idsDrawnFrame = -100;

        /// <summary>
        /// Static so that code running inside a render, such as render callbacks, can ask whether a
        /// window render is in progress and at which level (0 top, 1 and up nested).
        /// </summary>
        public static bool InWindowRender { get; private set; }
        public static int WindowRenderLevel { get; private set; }
        /// <summary>
        /// Successful camera and virtual renders since BeginFrame, nested renders included.
        /// </summary>
        public int RendersLastFrame { get; private set; }

        /// <summary>
        /// Set by UpdateSky to the rendered window with the largest on-screen area.
        /// </summary>
        public PortalWindow LargestWindow { get; private set; }
        /// <summary>
        /// Jump statistics from UpdateMotion. LastJumpMiss is how far the best window pair's
        /// mapping of the previous eye lands from the current eye.
        /// </summary>
        public int JumpsSeen { get; private set; }
        public float LastJumpLength { get; private set; }
        public float LastJumpMiss { get; private set; }
        public int LastJumpFrame { get; private set; } = -1;

        /// <summary>
        /// Parallel lists with one entry per view rendered or kept stale this frame; BeginFrame
        /// clears them. Entries made by Frustum come from a pool reused the next frame, so holding
        /// on to them past the frame sees them overwritten.
        /// </summary>
        public readonly List<Plane[]> Frusta = new List<Plane[]>();
        public readonly List<Vector3> ViewPositions = new List<Vector3>();
        /// <summary>
        /// Indexed by Frusta.Count at the time of the call, so the i-th frustum of each frame
        /// reuses the same array.
        /// </summary>
        readonly List<Plane[]> _frustumPool = new List<Plane[]>();
        /// <summary>
        /// Textures handed out by Temp this frame. The next BeginFrame returns them to WindowRTPool
        /// unless Own has moved them to a window.
        /// </summary>
        readonly List<RenderTexture> _temps = new List<RenderTexture>();
        /// <summary>
        /// Per-window candidates: window, render rect, visible share of the screen, refresh
        /// interval in frames and frames since the last render.
        /// </summary>
        readonly List<(PortalWindow w, Rect rect, float share, int every, int age)> _todo =
            new List<(PortalWindow, Rect, float, int, int)>();
        /// <summary>
        /// Windows to render in order, with their group key; _dueSorted is scratch for GroupDue.
        /// _fill holds live-fill candidates as a _todo index and share, sorted by descending share.
        /// </summary>
        readonly List<(PortalWindow w, Rect rect, int group)> _due = new List<(PortalWindow, Rect, int)>();
        readonly List<(PortalWindow w, Rect rect, int group)> _dueSorted = new List<(PortalWindow, Rect, int)>();
        readonly List<(int index, float share)> _fill = new List<(int, float)>();

        /// <summary>
        /// Windows refreshed every frame come first. The others come by most overdue, meaning the
        /// larger age/every ratio, with ties broken by larger share. Example: age 4 with every 2
        /// gives 2.0 and precedes age 2 with every 3 at 0.67. Among every-1 windows, the larger age
        /// comes first.
        /// </summary>
        static readonly Comparison<(PortalWindow w, Rect rect, float share, int every, int age)> s_todoOrder = (x, y) =>
        {
            int kx = x.every == 1 ? 0 : 1;
            int ky = y.every == 1 ? 0 : 1;
            if (kx != ky) return kx.CompareTo(ky);
            float dx = (float)x.age / x.every;
            float dy = (float)y.age / y.every;
            if (dx == dy) return y.share.CompareTo(x.share);
            return dy.CompareTo(dx);
        };

        /// <summary>
        /// Per-frame results of UpdateSky and the textures it fills. The depth and mask textures
        /// may be borrowed from the composite instead of owned.
        /// </summary>
        public bool SkyDepthThisFrame { get; private set; }
        public bool ViewDepthThisFrame { get; private set; }
        public RenderTexture SkyDepthTexture { get; private set; }
        public RenderTexture ViewDepthTexture { get; private set; }
        public RenderTexture WindowMaskTexture { get; private set; }

        /// <summary>
        /// True while SkyDepthTexture or ViewDepthTexture point at the composite's textures. Those
        /// textures are then only dropped, never destroyed, by this renderer.
        /// </summary>
        bool _skyAlias, _viewAlias;
        public RenderTexture PlaneDepthTexture { get; private set; }

        /// <summary>
        /// Camera holding _motion, plus the previous frame's view-projection and eye. After a jump
        /// through a window, _prevVP is re-expressed on the new side for one frame.
        /// </summary>
        Camera _motionOn;
        Matrix4x4 _prevVP;
        Vector3 _prevEye;
        bool _hasPrev;
        /// <summary>
        /// Pass indices for motion, screen motion, sky depth, window mask, mixing, solid draws and
        /// restore.
        /// </summary>
        private const int PassMotion = 5;
        const int PassMotionScreen = 6;
        const int PassSkyDepth = 7;
        const int PassMask = 8;
        const int PassMix = 9;
        const int PassSolid = 10;
        const int PassRestore = 11;
        /// <summary>
        /// R8 mask on which the renderers from Settings.KeepOwnMotion are drawn before the screen
        /// motion pass.
        /// </summary>
        RenderTexture _keepMotion;

        public RenderTexture MotionTexture { get; private set; }
        public bool MotionThisFrame { get; private set; }
        /// <summary>
        /// Cameras holding _sky and _patch. _patchEvent is the event _patch was added at, so
        /// Unpatch can remove it from the same event.
        /// </summary>
        Camera _skyOn, _patchedOn;
        CameraEvent _patchEvent;
        /// <summary>
        /// Material built from the first window shader that EnsureUtil sees. It is used for blits
        /// and the shared passes, and stays null until some feature needs it.
        /// </summary>
        Material _util;

        /// <summary>
        /// Configuration that _patch and its companion buffers were attached with. Any difference
        /// this frame makes UpdatePatch detach and re-attach them.
        /// </summary>
        bool _fogPatched, _depthPatched, _leanPatched, _alphaPatched;

        bool _mrtPatched, _idsPatched, _restoreViewPatched;
        RenderTexture _auxFogPatched, _auxViewPatched;

        /// <summary>
        /// True when the composite recorded its aux targets through MRT this frame; UpdateSky then
        /// borrows its mask and depth textures.
        /// </summary>
        bool _auxThisFrame;
        /// <summary>
        /// ScreenContent and ScreenPick must both be set, with WindowFlags.Virtual on, before
        /// RenderVirtual is tried for a window.
        /// </summary>
        public IWindowScreenContent ScreenContent;
        public Func<PortalWindow, bool> ScreenPick;
        WindowScreen _screen;
        Shader _screenShader;
        /// <summary>
        /// True while WindowMaskTexture points at the composite's mask.
        /// </summary>
        bool _maskAlias;

        /// <summary>
        /// Counters and timings shown by DescribeVirtual; the sums are divided by LabVirtualRenders
        /// there.
        /// </summary>
        internal static long LabVirtualRenders, LabVirtualDeclined, LabVirtualErrors;
        internal static string LabVirtualWhy = "", LabVirtualError = "";
        internal static double LabVirtualMs, LabVirtualCbMs, LabVirtualBeginMs;
        internal static double LabVirtualMsSum, LabVirtualCbMsSum;
        internal static int LabVirtualDraws;
        internal static long LabVirtualDrawsSum;
        /// <summary>
        /// Keeps EnsureScreen to one attempt at creating the screen until DestroyVirtual resets it.
        /// </summary>
        bool _screenLooked;

        /// <summary>
        /// Loads the WindowScreen shader from its bundle; null returns keep the
        /// renderer's lookup by name. The host sets it.
        /// </summary>
        public Func<Shader> ScreenShaderLoader;

        public IWindowManager Manager { get; internal set; }

        public PortalRenderer(PortalRenderSettings settings)
        {
            Settings = settings;
            var go = new GameObject("DorlaVanCamera");
            // DontDestroyOnLoad is only called in play mode, where loading a scene would otherwise
            // destroy the camera object.
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(go);
            _cam = go.AddComponent<Camera>();
            // Kept disabled, so Unity never renders it on its own; each render goes through an
            // explicit Render call in RenderLevel.
            _cam.enabled = false;
            Shader.SetGlobalVector(s_viewport, FullViewport);
        }

        public Camera Camera => _cam;

        internal Plane[] FramePlanes => _planes;
        internal Matrix4x4 FrameVP => _frameVP;

        public void MixInside(RenderTexture outside, RenderTexture inside, RenderTexture destination)
        {
            // Mixes the inside view into the outside image through the window mask with the mix
            // pass. It expects _util to exist already, made by EnsureUtil in an earlier frame
            // update.
            _util.SetTexture(s_inside, inside);
            _util.SetTexture(s_windowMask, WindowMaskTexture);
            Graphics.Blit(outside, destination, _util, PassMix);
        }

        public void Destroy()
        {
            // Clears Pipeline and Hook before the rest of the teardown.
            DestroyPlan();
            // Runs before the Kill calls below, so textures borrowed from the composite are
            // cleared from the properties and not destroyed here.
            DestroyComposite();
            DestroyVirtual();
            DetachCapture();
            Unpatch();
            if (_motionOn != null) _motionOn.RemoveCommandBuffer(EffectsPrepEvent, _motion);
            _motionOn = null;
            if (_skyOn != null) _skyOn.RemoveCommandBuffer(EffectsPrepEvent, _sky);
            _skyOn = null;
            RemoveBlurInputs();
            if (SkyDepthTexture != null) PortalMath.Kill(SkyDepthTexture);
            if (ViewDepthTexture != null) PortalMath.Kill(ViewDepthTexture);
            if (PlaneDepthTexture != null) PortalMath.Kill(PlaneDepthTexture);
            if (WindowMaskTexture != null) PortalMath.Kill(WindowMaskTexture);
            if (_keepMotion != null) PortalMath.Kill(_keepMotion);
            if (MotionTexture != null) PortalMath.Kill(MotionTexture);
            // Temporaries go back to WindowRTPool first, and then the pool itself is cleared.
            ReleaseTemps();
            WindowRTPool.Clear();
            // Resets the window globals, so shaders drawing after teardown see the not-in-window
            // state.
            Shader.SetGlobalFloat(s_inWindowRender, 0f);
            Shader.SetGlobalFloat(s_renderingWindowId, 0f);
            Shader.SetGlobalFloat(s_pointDepth, 0f);
            s_pointDepthOn = false;
            Shader.SetGlobalFloat(s_fallbackMode, 0f);
            s_fallbackModeOn = false;
            Shader.SetGlobalVector(s_nestedIds, Vector4.zero);
            if (_util != null) PortalMath.Kill(_util);
            if (_cam != null) PortalMath.Kill(_cam.gameObject);
        }

        public void RenderAll(Camera main, IList<PortalWindow> windows)
        {
            // BeginFrame returns false when there is no main camera, or when the list is empty in
            // lean idle mode; it has already handled both cases.
            if (!BeginFrame(main, windows)) return;
            var hook = Hook;
            var vp = _frameVP;
            var eye = _frameEye;
            bool jumped = _frameJumped;
            int frame = _frameNo;
            // A hero is only honoured while FullFrameHero is on.
            var hero = WindowFlags.FullFrameHero ? _hero : null;
            // Share below which a window counts as small. AllLive makes it 0, so no window is
            // small. LiveShare lowers it to 30% of RefreshAlwaysShare.
            float smallShare = WindowFlags.AllLive ? 0f
                : WindowFlags.LiveShare ? Settings.RefreshAlwaysShare * 0.3f : Settings.RefreshAlwaysShare;
            bool useViewer = WindowFlags.LiveShare && Settings.HasViewer;
            bool distantLive = WindowFlags.DistantLive;
            _todo.Clear();
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // PrepareWindow clears the stale flag, rejects windows that are disabled or
                // without a live partner, and sets the window's depth.
                if (!PrepareWindow(w, main)) continue;
                float dist = Vector3.Distance(eye, w.Frame.Center);
                float radius = Mathf.Max(w.Frame.HalfSize.x, w.Frame.HalfSize.y);
                // The window's half size widens the distance limit, so a large window whose centre
                // is just beyond MaxDistance still counts.
                if (dist > Settings.MaxDistance + radius) continue;
                // Culled against the main camera's planes from BeginFrame.
                if (!GeometryUtility.TestPlanesAABB(_planes, w.Renderer.bounds)) continue;
                if (!WindowRect(w, vp, out var rect, out var extent)) continue;
                // With DistantLive, a window must pass the pixel floor on both sides; otherwise
                // its screen area fraction must reach MinScreenFraction.
                if (distantLive ? !AbovePixelFloor(w, extent, main, frame) : rect.width * rect.height < Settings.MinScreenFraction) continue;
                float share = rect.width * rect.height;
                // Marks a window as distant this frame when it is far or small; RenderShown counts
                // such renders.
                if (distantLive && (dist > Settings.DistantFrom + radius || share < Settings.MinScreenFraction))
                    w.DistantAtFrame = frame;
                // The tight on-screen rect is kept for the hook before RenderRect widens and snaps
                // it.
                var seen = rect;
                rect = RenderRect(w, rect, WindowMargin.Legacy, 0f, main);
                int every = 1;
                // A window counts as fresh when it has a texture, was shown last frame or this
                // one, and was rendered within the last 6 frames. Only fresh windows may refresh
                // less often.
                bool fresh = w.Texture != null && w.ShownAtFrame >= frame - 1 && w.RenderedAtFrame >= frame - 6;
                // With a viewer position set, the nearer of the eye and the viewer decides the
                // distance test below.
                float near = useViewer ? Mathf.Min(dist, Vector3.Distance(Settings.Viewer, w.Frame.Center)) : dist;
                // A small window farther than 8 units refreshes every 2 or 3 frames. This needs a
                // fresh texture, no camera jump, no full-frame mode, and the window not being the
                // hero. With RefreshAlwaysShare 0.05, a share under 0.015 gives every 3 and a
                // share from 0.015 to 0.05 gives every 2. With LiveShare, every small window gets
                // 3.
                if (Settings.RefreshSmallLess && fresh && !jumped && !Settings.FullFrame && w != hero && near > 8f && share < smallShare)
                    every = share < Settings.RefreshAlwaysShare * 0.3f ? 3 : 2;
                // The age is the number of frames since the window's last render.
                _todo.Add((w, rect, share, every, frame - w.RenderedAtFrame));
                hook?.LegacyCandidate(w, seen, rect, share, dist, every);
            }
            if (WindowFlags.FullFrameHero) PickHero();
            else _hero = null;
            // After sorting, windows refreshed every frame render first, then reduced-rate ones by
            // how overdue they are.
            _todo.Sort(s_todoOrder);
            bool groups = WindowFlags.EnvGroups && (BeforeGroup != null || AfterGroup != null);
            _due.Clear();
            int counted = 0;
            // Live fill needs the hook, the LiveFill flag, and tiers off.
            bool fill = hook != null && WindowFlags.LiveFill && !WindowFlags.Tiers;
            float fillMs = 0f;
            _fill.Clear();
            for (int k = 0; k < _todo.Count; k++)
            {
                var t = _todo[k];
                var w = t.w;
                // A reduced-rate window is due once its age reaches its interval.
                bool due = t.every == 1 || t.age >= t.every;
                // Once MaxRendersPerFrame renders are counted, reduced-rate windows younger than 6
                // frames wait. Every-frame windows are never held back, and an age of 6 forces a
                // render.
                if (due && t.every > 1 && Settings.MaxRendersPerFrame > 0 && counted >= Settings.MaxRendersPerFrame && t.age < 6)
                    due = false;
                if (hook != null) due = hook.LegacyDue(w, due);
                // Every candidate counts as shown this frame whether it renders or not. The
                // freshness test and the 30-frame release in EndFrame rely on this.
                w.ShownAtFrame = frame;
                if (!due)
                {
                    // A waiting window either becomes a live-fill candidate or keeps its old
                    // texture through ShowStale, unless the hook takes the stale case itself.
                    if (fill && t.every > 1 && hook.LiveFillCandidate(w)) AddFill(k, t.share);
                    else if (hook == null || !hook.LegacyStale(w)) ShowStale(w, true);
                }
                else
                {
                    if (fill) fillMs += hook.LiveFillCostMs(w);
                    // Full-frame mode and the hero render the whole screen instead of their own
                    // rect.
                    var r = Settings.FullFrame || w == hero ? FullRect : t.rect;
                    var snapped = PortalMath.SnapToPixels(r, _texW, _texH);
                    // Only renders whose rect still has area after pixel snapping count toward
                    // MaxRendersPerFrame.
                    if (snapped.width > 0f && snapped.height > 0f) counted++;
                    // Without grouping, the _todo index serves as the key, so each window forms
                    // its own group.
                    _due.Add((w, r, groups && Settings.GroupOf != null ? Settings.GroupOf(w) : k));
                }
            }
            if (fill)
            {
                // Candidates are taken largest share first. Each is accepted while the total stays
                // within the budget and the cost added in this loop stays within extraMax.
                // Example: budget 4, 3 ms already due, extraMax 2, costs 0.6 and 0.6: the first
                // brings the total to 3.6, the second would reach 4.2 and is denied.
                float budget = hook.LiveFillBudgetMs;
                float before = fillMs;
                float extraMax = hook.LiveFillExtraMaxMs;
                for (int f = 0; f < _fill.Count; f++)
                {
                    int k = _fill[f].index;
                    var t = _todo[k];
                    float cost = hook.LiveFillCostMs(t.w);
                    if (fillMs + cost <= budget && fillMs - before + cost <= extraMax)
                    {
                        fillMs += cost;
                        hook.LiveFilled(t.w);
                        _due.Add((t.w, t.rect, groups && Settings.GroupOf != null ? Settings.GroupOf(t.w) : k));
                    }
                    else
                    {
                        hook.LiveFillDenied(t.w, cost);
                        // A denied window keeps its old texture unless the hook marks it stale
                        // itself.
                        if (!hook.LegacyStale(t.w)) ShowStale(t.w, true);
                    }
                }
                hook.LiveFillDone(fillMs);
            }
            // GroupDue runs before VirtualLast, so virtual-picked windows end up last even when
            // that splits a group.
            if (groups && Settings.GroupOf != null) GroupDue();
            VirtualLast();
            // Holds the window whose BeforeGroup ran without a matching AfterGroup. If a render
            // throws, the finally block still closes that group.
            PortalWindow open = null;
            try
            {
                for (int k = 0; k < _due.Count; k++)
                {
                    var w = _due[k].w;
                    // A group opens on the first item and on each change of key from the previous
                    // item.
                    if (groups && (k == 0 || _due[k].group != _due[k - 1].group))
                    {
                        open = w;
                        BeforeGroup?.Invoke(w);
                    }
                    // Timed only when a hook is present to receive the timestamp.
                    long t0 = hook != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                    var rt = RenderShown(w, _due[k].rect);
                    hook?.LegacyRendered(w, rt, t0);
                    // A group closes on the last item or before the key changes.
                    if (groups && (k == _due.Count - 1 || _due[k].group != _due[k + 1].group))
                    {
                        open = null;
                        AfterGroup?.Invoke(w);
                    }
                }
            }
            finally
            {
                if (open != null) AfterGroup?.Invoke(open);
            }
            // Windows left unseen for more than 30 frames give their textures back in EndFrame.
            EndFrame(main, windows, true);
        }

        void Own(PortalWindow w, RenderTexture rt)
        {
            // Moves rt from this frame's temporaries to the window only if it is still there.
            // ReleaseTemps then no longer returns it, and the window frees it later through
            // ReleaseOwned.
            if (rt != null && _temps.Remove(rt)) w.Owned.Add(rt);
        }

        void GroupDue()
        {
            // Groups keep the order of their first appearance, and members keep their relative
            // order. Keys A, B, A, C become A, A, B, C. Each new key scans the list, so the cost
            // grows with the square of the count.
            _dueSorted.Clear();
            for (int i = 0; i < _due.Count; i++)
            {
                int group = _due[i].group;
                bool done = false;
                for (int j = 0; j < i && !done; j++) done = _due[j].group == group;
                if (done) continue;
                for (int j = i; j < _due.Count; j++)
                    if (_due[j].group == group) _dueSorted.Add(_due[j]);
            }
            _due.Clear();
            _due.AddRange(_dueSorted);
        }

        void PickHero()
        {
            // Finds the largest share and the current hero's index. A hero missing from _todo is
            // replaced by the largest window, and an empty list clears the hero.
            int best = -1, current = -1;
            for (int i = 0; i < _todo.Count; i++)
            {
                if (best < 0 || _todo[i].share > _todo[best].share) best = i;
                if (_todo[i].w == _hero) current = i;
            }
            if (best < 0) { _hero = null; return; }
            // A current hero is replaced only when the best share exceeds its own by more than
            // 25%. At 0.30 it stays against 0.36 (0.375 > 0.36) but gives way to 0.40.
            if (current < 0 || _todo[current].share * 1.25f < _todo[best].share)
                _hero = _todo[best].w;
        }

        void AddFill(int k, float share)
        {
            // Inserts while keeping the shares in descending order; an equal share goes after the
            // entries already present.
            int at = _fill.Count;
            while (at > 0 && _fill[at - 1].share < share) at--;
            _fill.Insert(at, (k, share));
        }

        void OrderEffectsPrep(Camera main)
        {
            // In lean mode, the ordering is skipped when camera, total buffer count and this
            // renderer's change counter all match the last pass.
            if (WindowFlags.LeanFixed && main == _prepCamera && main.commandBufferCount == _prepCount && _cbChanges == _prepChanges)
                return;
            var current = main.GetCommandBuffers(EffectsPrepEvent);
            // Fixed order for the front of the event: effects start, then sky, then motion.
            if (_prepBuffers == null) _prepBuffers = new[] { _effectsStart, _sky, _motion };
            _ours.Clear();
            foreach (var cb in _prepBuffers)
                if (Array.IndexOf(current, cb) >= 0) _ours.Add(cb);
            bool inOrder = true;
            // Our buffers are already in order when they open the camera's list at this event. The
            // list has at least as many entries as _ours, since each of them was found in it.
            for (int i = 0; i < _ours.Count; i++) inOrder &= current[i] == _ours[i];
            if (!inOrder)
            {
                // Removes everything at the event, adds ours, then re-adds the others in their
                // previous relative order.
                foreach (var cb in current) main.RemoveCommandBuffer(EffectsPrepEvent, cb);
                foreach (var cb in _ours) main.AddCommandBuffer(EffectsPrepEvent, cb);
                foreach (var cb in current)
                    if (!_ours.Contains(cb)) main.AddCommandBuffer(EffectsPrepEvent, cb);
            }
            // Records the key checked at the top, so an unchanged next frame can skip the work.
            _prepCamera = main;
            _prepCount = main.commandBufferCount;
            _prepChanges = _cbChanges;
        }

        void UpdateBlurInputs(Camera main)
        {
            // Binds this frame's motion and depth textures to Unity's global names before image
            // effects, so effects that read them see the window-aware versions.
            bool motion = MotionThisFrame && MotionTexture != null;
            bool depth = ViewDepthThisFrame && Settings.ViewDepthForFinalEffects && ViewDepthTexture != null;
            // Detaches when the camera changed or the flag went off.
            if (_blurOn != null && (_blurOn != main || !WindowFlags.BlurInputs)) RemoveBlurInputs();
            // Stays detached while there is nothing to bind. Once attached, the buffer stays on
            // the camera, emptied, in frames with nothing to bind.
            if (!WindowFlags.BlurInputs || main == null || (_blurOn == null && !motion && !depth)) return;
            _blurInputs.Clear();
            if (motion) _blurInputs.SetGlobalTexture(s_cameraMotion, MotionTexture);
            if (depth) _blurInputs.SetGlobalTexture(s_cameraDepth, ViewDepthTexture);
            if (_blurOn == null)
            {
                // Put first at BeforeImageEffects, so the bindings are in place before other
                // buffers at that event run.
                AddFirst(main, CameraEvent.BeforeImageEffects, _blurInputs);
                _blurOn = main;
                _cbChanges++;
            }
        }

        void RemoveBlurInputs()
        {
            if (_blurOn == null) return;
            _blurOn.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _blurInputs);
            _blurOn = null;
            _blurInputs.Clear();
            _cbChanges++;
        }

        static RenderTexture ScreenDepth(RenderTexture rt, Camera main, string name)
        {
            // The texture is reused while it matches the camera's pixel size. Otherwise the old
            // one is destroyed and a point-filtered RFloat texture without a depth buffer replaces
            // it.
            if (rt != null && rt.width == main.pixelWidth && rt.height == main.pixelHeight) return rt;
            if (rt != null) PortalMath.Kill(rt);
            var created = new RenderTexture(main.pixelWidth, main.pixelHeight, 0, RenderTextureFormat.RFloat) { name = name };
            created.filterMode = FilterMode.Point;
            return created;
        }

        void UpdateSky(Camera main, IList<PortalWindow> windows)
        {
            LargestWindow = null;
            float largest = 0f;
            // With resolve or hero planning, a window's planned opening rect from this frame
            // stands in for its texture rect.
            bool planned = Pipeline != null && (WindowMechanisms.Effective(Pipeline, WindowMechanism.Resolve) || WindowFlags.FullFrameHero);
            int frame = Time.frameCount;
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Only windows rendered this frame with a depth texture are considered for the
                // largest window.
                if (!w.RenderedThisFrame || w.DepthTexture == null) continue;
                var r = w.TextureRect;
                var s = planned ? w.State : null;
                if (s != null && s.PlannedFrame == frame && s.OpeningRect.width > 0f) r = s.OpeningRect;
                if (r.width * r.height > largest)
                {
                    largest = r.width * r.height;
                    LargestWindow = w;
                }
            }
            bool sky = Settings.WindowSunShafts && LargestWindow != null;
            bool view = Settings.ViewDepthForEffects && LargestWindow != null;
            if (sky || view) EnsureUtil(LargestWindow);
            // Without a _util material, neither feature can run.
            sky &= _util != null;
            view &= _util != null;
            // Detaches from a camera that is no longer main, or when neither feature runs.
            if (_skyOn != null && (_skyOn != main || !(sky || view)))
            {
                _skyOn.RemoveCommandBuffer(EffectsPrepEvent, _sky);
                _skyOn = null;
                _cbChanges++;
            }
            SkyDepthThisFrame = sky;
            ViewDepthThisFrame = view;
            // The composite's aux textures are only valid in frames where UpdatePatch recorded
            // them (_auxThisFrame).
            var comp = _auxThisFrame ? DrivingComposite : null;
            if (comp != null && comp.WindowMask != null)
            {
                // An owned mask is destroyed before the borrowed one replaces it; one already
                // borrowed is only replaced.
                if (!_maskAlias && WindowMaskTexture != null && WindowMaskTexture != comp.WindowMask) PortalMath.Kill(WindowMaskTexture);
                WindowMaskTexture = comp.WindowMask;
                _maskAlias = true;
            }
            if (!sky && !view) return;
            _sky.Clear();
            int draws = 0;
            // The composite's sky depth and mask are borrowed when both exist. Otherwise this
            // buffer draws its own.
            if (sky && comp != null && comp.SkyDepth != null && comp.WindowMask != null)
            {
                if (!_skyAlias && SkyDepthTexture != null && SkyDepthTexture != comp.SkyDepth) PortalMath.Kill(SkyDepthTexture);
                SkyDepthTexture = comp.SkyDepth;
                _skyAlias = true;
            }
            else if (sky)
            {
                DropSkyAlias();
                DropMaskAlias();
                SkyDepthTexture = ScreenDepth(SkyDepthTexture, main, "DorlaVan window sky");
                // Cleared to the far value of the depth convention in use: 1 with reversed Z, 0
                // otherwise.
                float far = SystemInfo.usesReversedZBuffer ? 1f : 0f;
                _sky.SetRenderTarget(SkyDepthTexture);
                _sky.ClearRenderTarget(false, true, new Color(far, 0f, 0f, 0f));
                for (int i = 0; i < windows.Count; i++)
                {
                    var w = windows[i];
                    if (w.RenderedThisFrame && w.DepthTexture != null)
                    {
                        // Each rendered window that has depth draws its sky-depth pass into the
                        // cleared texture.
                        _sky.DrawRenderer(w.Renderer, w.Material, 0, PassSkyDepth);
                        draws++;
                    }
                }
                // The mask is R8 at screen size and is recreated when the size changes.
                if (WindowMaskTexture == null || WindowMaskTexture.width != main.pixelWidth || WindowMaskTexture.height != main.pixelHeight)
                {
                    if (WindowMaskTexture != null) PortalMath.Kill(WindowMaskTexture);
                    WindowMaskTexture = new RenderTexture(main.pixelWidth, main.pixelHeight, 0, RenderTextureFormat.R8) { name = "DorlaVan window mask" };
                }
                _sky.SetRenderTarget(WindowMaskTexture);
                _sky.ClearRenderTarget(false, true, Color.clear);
                for (int i = 0; i < windows.Count; i++)
                {
                    var w = windows[i];
                    // Every window rendered this frame draws into the mask, stale ones included,
                    // since ShowStale also marks windows as rendered this frame.
                    if (w.RenderedThisFrame)
                    {
                        _sky.DrawRenderer(w.Renderer, w.Material, 0, PassMask);
                        draws++;
                    }
                }
            }
            if (view)
            {
                // Copies the camera's depth as the game drew it, window surfaces included, into
                // PlaneDepthTexture.
                PlaneDepthTexture = ScreenDepth(PlaneDepthTexture, main, "DorlaVan depth with windows");
                _sky.Blit(BuiltinRenderTextureType.CameraTarget, PlaneDepthTexture, _util, PassCopyDepth);
                if (comp != null && comp.ViewDepth != null)
                {
                    // The composite's view depth is borrowed when it exists. Otherwise a copy of
                    // camera depth is patched by drawing each rendered window's depth-patch pass
                    // with _RP_PatchNear at 0.
                    if (!_viewAlias && ViewDepthTexture != null && ViewDepthTexture != comp.ViewDepth) PortalMath.Kill(ViewDepthTexture);
                    ViewDepthTexture = comp.ViewDepth;
                    _viewAlias = true;
                }
                else
                {
                    DropViewAlias();
                    ViewDepthTexture = ScreenDepth(ViewDepthTexture, main, "DorlaVan depth through windows");
                    _sky.Blit(BuiltinRenderTextureType.CameraTarget, ViewDepthTexture, _util, PassCopyDepth);
                    _sky.SetGlobalFloat(s_patchNear, 0f);
                    _sky.SetRenderTarget(ViewDepthTexture);
                    for (int i = 0; i < windows.Count; i++)
                    {
                        var w = windows[i];
                        if (w.RenderedThisFrame && w.DepthTexture != null)
                        {
                            _sky.DrawRenderer(w.Renderer, w.Material, 0, PassDepthPatch);
                            draws++;
                        }
                    }
                }
                // With ViewDepthForFinalEffects, later passes on this camera read the patched view
                // depth as _CameraDepthTexture.
                if (Settings.ViewDepthForFinalEffects) _sky.SetGlobalTexture(s_cameraDepth, ViewDepthTexture);
            }
            // Draws recorded here count toward the composite's draw total.
            CountCompositeDraws(draws);
            // The camera target is bound again, so buffers after this one draw to the screen.
            _sky.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Attached once and then only re-recorded; _cbChanges lets OrderEffectsPrep move it to
            // its place.
            if (_skyOn == null)
            {
                main.AddCommandBuffer(EffectsPrepEvent, _sky);
                _skyOn = main;
                _cbChanges++;
            }
        }

        void UpdateMotion(Camera main, IList<PortalWindow> windows)
        {
            // Uses the non-jittered projection, so jitter does not show up as motion.
            var vp = main.nonJitteredProjectionMatrix * main.worldToCameraMatrix;
            var eye = main.transform.position;
            bool wanted = Settings.MotionVectors && (main.depthTextureMode & DepthTextureMode.MotionVectors) != 0;
            MotionThisFrame = false;
            bool screen = false;
            // A move of more than 2 units counts as a jump. Each window pair maps the previous eye
            // through the window, and the pair landing closest to the current eye wins.
            if (_hasPrev && (eye - _prevEye).sqrMagnitude > 4f)
            {
                var best = Matrix4x4.identity;
                float miss = float.MaxValue;
                for (int i = 0; i < windows.Count; i++)
                {
                    var w = windows[i];
                    if (w.Partner == null) continue;
                    var pair = PortalMath.Pair(w.Frame, w.Partner.Frame);
                    float d = (pair.MultiplyPoint3x4(_prevEye) - eye).magnitude;
                    if (d < miss) { miss = d; best = pair; }
                }
                float length = (eye - _prevEye).magnitude;
                LastJumpFrame = Time.frameCount;
                LastJumpLength = length;
                LastJumpMiss = miss;
                // The jump is taken as a pass through that window when the miss is under 1 unit in
                // strict mode, or under max(1.5, a quarter of the jump) otherwise. A 10-unit jump
                // allows 2.5.
                if (miss < (Settings.StrictJump ? 1f : Mathf.Max(1.5f, length * 0.25f)))
                {
                    // Re-expresses last frame's view-projection on the exit side, so motion across
                    // the jump stays continuous.
                    _prevVP *= best.inverse;
                    screen = wanted;
                    JumpsSeen++;
                }
                // For a jump not through a window, the previous view-projection becomes the
                // current one, giving zero camera motion this frame.
                if (!screen) _prevVP = vp;
            }
            else if (!_hasPrev)
            {
                _prevVP = vp;
            }
            bool through = false;
            if (wanted)
            {
                // Motion through windows is drawn only when some window rendered this frame with a
                // depth texture.
                for (int i = 0; i < windows.Count; i++)
                {
                    var w = windows[i];
                    through |= w.RenderedThisFrame && w.DepthTexture != null;
                }
            }
            // With MotionScreenAlways, the screen pass runs every frame once a previous frame
            // exists.
            if (Settings.MotionScreenAlways && wanted && _hasPrev) screen = true;
            if ((through || screen) && windows.Count > 0) EnsureUtil(windows[0]);
            through &= _util != null;
            screen &= _util != null;
            bool on = wanted;
            // In lean mode, the buffer stays attached only in frames with something to draw.
            if (WindowFlags.LeanFixed && WindowFlags.LeanMotion) on = wanted && (through || screen);
            if (_motionOn != null && (_motionOn != main || !on))
            {
                _motionOn.RemoveCommandBuffer(EffectsPrepEvent, _motion);
                _motionOn = null;
                _cbChanges++;
            }
            if (on)
            {
                var proj = main.nonJitteredProjectionMatrix;
                _motion.Clear();
                _motion.SetGlobalMatrix(s_curVP, vp);
                _motion.SetGlobalMatrix(s_prevVP, _prevVP);
                _motion.SetGlobalMatrix(s_camToWorld, main.cameraToWorldMatrix);
                // Packs the projection's scale and offset terms into one vector for the shader.
                _motion.SetGlobalVector(s_proj, new Vector4(proj.m00, proj.m11, proj.m02, proj.m12));
                if (MotionTexture == null || MotionTexture.width != main.pixelWidth || MotionTexture.height != main.pixelHeight)
                {
                    if (MotionTexture != null) PortalMath.Kill(MotionTexture);
                    var rt = new RenderTexture(main.pixelWidth, main.pixelHeight, 0, RenderTextureFormat.RGHalf) { name = "DorlaVan motion vectors" };
                    rt.filterMode = FilterMode.Point;
                    MotionTexture = rt;
                }
                // Starts from Unity's own motion vectors; the passes below then overwrite parts of
                // them.
                _motion.Blit(BuiltinRenderTextureType.MotionVectors, MotionTexture);
                if (screen)
                {
                    if (_keepMotion == null || _keepMotion.width != main.pixelWidth || _keepMotion.height != main.pixelHeight)
                    {
                        if (_keepMotion != null) PortalMath.Kill(_keepMotion);
                        _keepMotion = new RenderTexture(main.pixelWidth, main.pixelHeight, 0, RenderTextureFormat.R8) { name = "DorlaVan keep motion" };
                    }
                    // The keep mask is cleared, then every submesh of each listed renderer is
                    // drawn with the solid pass. Only mesh and skinned mesh renderers that are
                    // enabled and active are drawn.
                    _motion.SetRenderTarget(_keepMotion);
                    _motion.ClearRenderTarget(false, true, Color.clear);
                    if (Settings.KeepOwnMotion != null)
                    {
                        foreach (var r in Settings.KeepOwnMotion())
                        {
                            if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                            for (int m = 0; m < r.sharedMaterials.Length; m++)
                                _motion.DrawRenderer(r, _util, m, PassSolid);
                        }
                    }
                    _motion.SetGlobalTexture(s_keepMotion, _keepMotion);
                    // A full-screen pass over the camera target writes screen motion into
                    // MotionTexture with the keep mask bound.
                    _motion.Blit(BuiltinRenderTextureType.CameraTarget, MotionTexture, _util, PassMotionScreen);
                }
                if (through)
                {
                    // Windows that pass MotionThrough draw their motion pass over the copied
                    // vectors.
                    _motion.SetRenderTarget(MotionTexture);
                    int draws = 0;
                    for (int i = 0; i < windows.Count; i++)
                    {
                        var w = windows[i];
                        if (MotionThrough(w))
                        {
                            _motion.DrawRenderer(w.Renderer, w.Material, 0, PassMotion);
                            draws++;
                        }
                    }
                    CountCompositeDraws(draws);
                }
                // Later passes on this camera read MotionTexture as Unity's camera motion vectors.
                _motion.SetGlobalTexture(s_cameraMotion, MotionTexture);
                _motion.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                MotionThisFrame = true;
                if (_motionOn == null)
                {
                    main.AddCommandBuffer(EffectsPrepEvent, _motion);
                    _motionOn = main;
                    _cbChanges++;
                }
            }
            // Stored every frame, whether or not the buffer ran, so the next frame compares
            // against this one.
            _prevVP = vp;
            _prevEye = eye;
            _hasPrev = true;
        }

        static bool MotionThrough(PortalWindow w)
        {
            // With StaleTaa, windows showing a stale texture draw no motion.
            return w.RenderedThisFrame && w.DepthTexture != null && (!WindowFlags.StaleTaa || !w.Stale);
        }

        void UpdatePatch(Camera main, IList<PortalWindow> windows)
        {
            bool anyRendered = false, anyDepth = false;
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                anyRendered |= w.RenderedThisFrame;
                anyDepth |= w.RenderedThisFrame && w.DepthTexture != null;
            }
            // Depth patching needs VirtualDepth and a window with depth this frame. Fog needs
            // FogSeesNearWindow and any window rendered this frame.
            bool depth = Settings.VirtualDepth && anyDepth;
            bool fog = Settings.FogSeesNearWindow && anyRendered;
            if ((depth || fog) && windows.Count > 0) EnsureUtil(windows[0]);
            bool patch = (depth || fog) && _util != null;
            // Without the _util material, both features switch off.
            if (!patch) depth = fog = false;
            // Transparent depth needs fog without the depth patch and a shader with the parity
            // property.
            bool alpha = WindowFlags.TransparentDepth && fog && anyDepth && !depth && ShaderHasParity(windows[0]);
            // Value written to _RP_PatchNear while windows draw into the fog depth: 3 for
            // transparent depth, 2 when effects see windows as sky, 1 otherwise.
            float fogNear = alpha ? 3f : Settings.EffectsSeeWindowAsSky ? 2f : 1f;
            var comp = DrivingComposite;
            // Window ids are drawn only with the occlusion mechanism, a composite, and some window
            // rendered or in the frustum.
            bool ids = comp != null && WindowMechanisms.Effective(Pipeline, WindowMechanism.Occlusion) && AnyWindowInView(windows);
            bool sunShafts = Settings.WindowSunShafts && anyDepth;
            bool viewDepth = Settings.ViewDepthForEffects && anyDepth;
            // MRT lets the composite record all aux targets itself when Prepare succeeds.
            // Otherwise ids alone may still be recorded through a second Prepare.
            bool mrt = comp != null && WindowMechanisms.Effective(Pipeline, WindowMechanism.CompositeMRT)
                && (patch || sunShafts || viewDepth || ids) && comp.Prepare(main, true);
            bool idsOnly = !mrt && ids && comp.Prepare(main, false);
            bool restoreView = fog && comp != null && WindowMechanisms.Effective(Pipeline, WindowMechanism.RestoreFromWindow);
            _auxThisFrame = false;
            _idsDrawnFrame = ids && (mrt || idsOnly) ? Time.frameCount : -100;
            bool any = patch || mrt || idsOnly;
            // Lean mode skips the depth copy when no depth patch is needed; fog and effects then
            // fall back on the camera's own depth.
            bool lean = WindowFlags.LeanFixed && WindowFlags.LeanPatchCopy && !depth;
            var evt = main.actualRenderingPath == RenderingPath.DeferredShading ? CameraEvent.BeforeLighting : CameraEvent.AfterDepthTexture;
            // A composite whose textures changed since attachment also counts as a changed
            // configuration.
            bool auxChanged = mrt && (_auxFogPatched != comp.FogDepth || _auxViewPatched != comp.ViewDepth);
            if (_patchedOn != null)
            {
                // The buffers attached at several events were recorded for the old configuration
                // and old textures, so any change detaches them all before they are rebuilt.
                if (_patchedOn != main || _patchEvent != evt || !any || _fogPatched != fog || _depthPatched != depth
                    || _leanPatched != lean || _mrtPatched != mrt || _idsPatched != idsOnly || _restoreViewPatched != restoreView
                    || auxChanged || _alphaPatched != alpha)
                    Unpatch();
            }
            if (!any) return;
            // _patch is re-recorded every frame while it stays attached. The companion buffers
            // below are recorded only when attaching.
            _patch.Clear();
            int draws = 0;
            if (mrt)
            {
                comp.RecordAux(_patch, main, windows, fogNear);
                _auxThisFrame = true;
                _patch.SetGlobalFloat(s_patchNear, 0f);
                if (depth) _patch.SetGlobalTexture(s_cameraDepth, comp.ViewDepth);
            }
            else
            {
                if (patch)
                {
                    if (!lean)
                    {
                        // A temporary the size of the camera (-1, -1) receives a copy of the
                        // camera's depth.
                        _patch.GetTemporaryRT(s_patched, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat);
                        _patch.Blit(BuiltinRenderTextureType.CameraTarget, s_patched, _util, PassCopyDepth);
                    }
                    _patch.SetGlobalFloat(s_patchNear, 0f);
                    if (depth)
                    {
                        _patch.SetRenderTarget(s_patched);
                        for (int i = 0; i < windows.Count; i++)
                        {
                            var w = windows[i];
                            if (w.RenderedThisFrame && w.DepthTexture != null)
                            {
                                _patch.DrawRenderer(w.Renderer, w.Material, 0, PassDepthPatch);
                                draws++;
                            }
                        }
                    }
                    // Fog gets its own depth copy, patched by every rendered window, stale ones
                    // included, with _RP_PatchNear at fogNear. The value goes back to 0
                    // afterwards.
                    if (fog)
                    {
                        _patch.GetTemporaryRT(s_fogDepth, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat);
                        _patch.Blit(BuiltinRenderTextureType.CameraTarget, s_fogDepth, _util, PassCopyDepth);
                        _patch.SetGlobalFloat(s_patchNear, fogNear);
                        _patch.SetRenderTarget(s_fogDepth);
                        for (int i = 0; i < windows.Count; i++)
                        {
                            var w = windows[i];
                            if (w.RenderedThisFrame)
                            {
                                _patch.DrawRenderer(w.Renderer, w.Material, 0, PassDepthPatch);
                                draws++;
                            }
                        }
                        _patch.SetGlobalFloat(s_patchNear, 0f);
                    }
                }
                // Without MRT, the composite may still record window ids into this buffer.
                if (idsOnly) comp.RecordIds(_patch, main, windows);
                // Later passes on this camera read the patched depth as _CameraDepthTexture.
                if (depth) _patch.SetGlobalTexture(s_cameraDepth, s_patched);
            }
            // Leaves the camera target bound for whatever follows at the event.
            _patch.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            if (fog)
            {
                _effectsRestore.Clear();
                _effectsRestore.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                // The composite can record the restore itself. Otherwise the target is saved
                // before opaque effects and each rendered window's restore pass draws over it
                // before forward alpha.
                if (restoreView)
                {
                    comp.RecordRestoreView(_effectsRestore, windows);
                }
                else
                {
                    _effectsSave.Clear();
                    _effectsSave.GetTemporaryRT(s_beforeEffects, -1, -1, 0, FilterMode.Point,
                        main.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
                    _effectsSave.Blit(BuiltinRenderTextureType.CameraTarget, s_beforeEffects);
                    _effectsSave.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    for (int i = 0; i < windows.Count; i++)
                    {
                        var w = windows[i];
                        if (w.RenderedThisFrame)
                        {
                            _effectsRestore.DrawRenderer(w.Renderer, w.Material, 0, PassRestore);
                            draws++;
                        }
                    }
                    // The copy is freed at the end of the restore buffer.
                    _effectsRestore.ReleaseTemporaryRT(s_beforeEffects);
                }
            }
            CountCompositeDraws(draws);
            if (_patchedOn == null)
            {
                // The patch reads the camera's depth texture, so depth texture mode is switched
                // on.
                main.depthTextureMode |= DepthTextureMode.Depth;
                main.AddCommandBuffer(evt, _patch);
                if (fog)
                {
                    // The fog depth is the composite's texture under MRT, else the temporary.
                    var fogDepth = mrt ? new RenderTargetIdentifier(comp.FogDepth) : new RenderTargetIdentifier(s_fogDepth);
                    _fogStart.Clear();
                    _fogStart.SetGlobalTexture(s_cameraDepth, fogDepth);
                    // The depth that opaque effects hand back to the rest of the frame. Under MRT
                    // it is the composite's view depth, or the camera depth without a depth patch.
                    // In lean mode it is the camera depth, otherwise the patched temporary.
                    var restDepth = mrt
                        ? (depth ? new RenderTargetIdentifier(comp.ViewDepth) : new RenderTargetIdentifier(BuiltinRenderTextureType.Depth))
                        : lean ? new RenderTargetIdentifier(BuiltinRenderTextureType.Depth) : new RenderTargetIdentifier(s_patched);
                    _fogEnd.Clear();
                    // With transparent depth, transparents keep reading the fog depth.
                    _fogEnd.SetGlobalTexture(s_cameraDepth, alpha ? fogDepth : restDepth);
                    // The fog depth is set first at both the start and the end of opaque image
                    // effects.
                    AddFirst(main, CameraEvent.BeforeImageEffectsOpaque, _fogStart);
                    AddFirst(main, CameraEvent.AfterImageEffectsOpaque, _fogStart);
                    if (!restoreView) AddFirst(main, CameraEvent.BeforeImageEffectsOpaque, _effectsSave);
                    AddFirst(main, CameraEvent.BeforeForwardAlpha, _effectsRestore);
                    // Added last at BeforeForwardAlpha, after the restore draws, so the depth
                    // switch follows them.
                    main.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _fogEnd);
                    _effectsStart.Clear();
                    // The effects-start buffer binds the fog depth when depth is patched, else the
                    // rest depth.
                    _effectsStart.SetGlobalTexture(s_cameraDepth, depth ? fogDepth : restDepth);
                    main.AddCommandBuffer(EffectsPrepEvent, _effectsStart);
                    _cbChanges++;
                }
                _patchRelease.Clear();
                // Only temporaries this configuration created are released; MRT textures belong to
                // the composite.
                if (!mrt && patch && !lean) _patchRelease.ReleaseTemporaryRT(s_patched);
                if (!mrt && fog) _patchRelease.ReleaseTemporaryRT(s_fogDepth);
                main.AddCommandBuffer(CameraEvent.AfterEverything, _patchRelease);
                // Records the attached configuration that the comparison above checks.
                _patchedOn = main;
                _patchEvent = evt;
                _fogPatched = fog;
                _depthPatched = depth;
                _leanPatched = lean;
                _mrtPatched = mrt;
                _idsPatched = idsOnly;
                _restoreViewPatched = restoreView;
                _alphaPatched = alpha;
                _auxFogPatched = mrt ? comp.FogDepth : null;
                _auxViewPatched = mrt ? comp.ViewDepth : null;
            }
        }

        void Unpatch()
        {
            if (_patchedOn != null)
            {
                // Removes every buffer UpdatePatch can attach, using the event recorded at attach
                // time for _patch.
                _patchedOn.RemoveCommandBuffer(_patchEvent, _patch);
                _patchedOn.RemoveCommandBuffer(CameraEvent.AfterEverything, _patchRelease);
                if (_fogPatched)
                {
                    _patchedOn.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _fogStart);
                    _patchedOn.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, _fogStart);
                    _patchedOn.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _effectsSave);
                    _patchedOn.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _effectsRestore);
                    _patchedOn.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _fogEnd);
                    _patchedOn.RemoveCommandBuffer(EffectsPrepEvent, _effectsStart);
                }
                // Counts as a change, so OrderEffectsPrep checks the event again.
                _cbChanges++;
            }
            _patchedOn = null;
        }

        public void RenderDebug(Camera main, IList<PortalWindow> windows, PortalWindow w, RenderTexture target, int mask,
            Color? clear, Rect? rect = null, float? shadowDistance = null)
        {
            // Renders one window into the caller's target from the main eye, with the debug
            // overrides held for this call only.
            _main = main;
            _windows = windows;
            SetupCamera(main);
            _texW = target.width;
            _texH = target.height;
            _maskOverride = mask;
            _clearOverride = clear;
            _shadowOverride = shadowDistance;
            bool groups = WindowFlags.EnvGroups && (BeforeGroup != null || AfterGroup != null);
            try
            {
                if (rect.HasValue)
                {
                    // Scales the texture size so that the rect covers exactly the target. A
                    // 512-pixel target with a rect width of 0.5 gives _texW 1024, and the rect
                    // snaps to 512 pixels.
                    _texW = Mathf.RoundToInt(target.width / rect.Value.width);
                    _texH = Mathf.RoundToInt(target.height / rect.Value.height);
                }
                if (groups) BeforeGroup?.Invoke(w);
                RenderLevel(w, main.transform.position, main.transform.rotation, rect ?? FullRect, 0, target, out _);
            }
            finally
            {
                if (groups) AfterGroup?.Invoke(w);
                _maskOverride = -1;
                _clearOverride = null;
                _shadowOverride = null;
                // The render may have switched windows to their fallback look or to an inner
                // texture, so every window shows its own texture again.
                for (int i = 0; i < windows.Count; i++) windows[i].ShowOwn();
            }
        }

        public static Vector3 ViewPosition(PortalWindow w, Vector3 eye)
        {
            // The eye mapped through the window to the exit side.
            return PortalMath.View(w.Frame, w.Partner.Frame, eye, out _).MultiplyPoint3x4(eye);
        }

        void SetupCamera(Camera main)
        {
            // Copies the main camera each frame, then overrides what window renders need:
            // disabled, no MSAA, no occlusion culling.
            _cam.CopyFrom(main);
            _cam.enabled = false;
            _cam.allowMSAA = false;
            _cam.useOcclusionCulling = false;
            _cam.clearFlags = Settings.ClearFlags;
            if (Settings.RenderingPath != RenderingPath.UsePlayerSettings) _cam.renderingPath = Settings.RenderingPath;
            // Depth-only mode keeps depth plus the main camera's depth-normals, the latter only
            // off the deferred path. Otherwise the main camera's modes are kept with depth added.
            if (WindowFlags.DepthOnly)
            {
                var mode = DepthTextureMode.Depth;
                if (_cam.actualRenderingPath != RenderingPath.DeferredShading)
                    mode |= main.depthTextureMode & DepthTextureMode.DepthNormals;
                _cam.depthTextureMode = mode;
            }
            else
            {
                _cam.depthTextureMode = main.depthTextureMode | DepthTextureMode.Depth;
            }
            var cull = WindowFlags.LayerCull ? WindowLayerCull : null;
            if (cull != null)
            {
                _cam.layerCullDistances = cull;
                _cam.layerCullSpherical = true;
                _layerCullSet = true;
            }
            else if (_layerCullSet)
            {
                // Gives back the main camera's cull settings once when WindowLayerCull stops
                // applying.
                _cam.layerCullDistances = main.layerCullDistances;
                _cam.layerCullSpherical = main.layerCullSpherical;
                _layerCullSet = false;
            }
            _cam.targetTexture = null;
            // For example, a 1920-pixel screen at Resolution 0.5 gives 960, with a floor of 16.
            _texW = Mathf.Max(16, Mathf.RoundToInt(main.pixelWidth * Settings.Resolution));
            _texH = Mathf.Max(16, Mathf.RoundToInt(main.pixelHeight * Settings.Resolution));
        }

        void UpdateDepth(PortalWindow w, Camera main)
        {
            var eye = main.transform.position;
            float side = w.Frame.SignedDistance(eye);
            float near = main.nearClipPlane;
            // reach is the distance from the eye to a corner of the near plane, plus 0.05. With
            // near 0.3, fov 60° and aspect 16:9 it is about 0.51.
            float half = near * Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float reach = Mathf.Sqrt(near * near + half * half * (1f + main.aspect * main.aspect)) + 0.05f;
            var local = Quaternion.Inverse(w.Frame.Rotation) * (eye - w.Frame.Center);
            // When the eye is that close to the window plane and over the opening, the window gets
            // a depth of twice reach. For the example above that is about 1.03, signed so
            // WindowRect's extrusion goes to the side away from the eye.
            if (Mathf.Abs(side) < reach && w.Frame.ContainsLocal((Vector2)local, reach))
            {
                w.SetDepth(side >= 0f ? reach * 2f : -reach * 2f);
                return;
            }
            w.SetDepth(0f);
        }

        bool WindowRect(PortalWindow w, Matrix4x4 vp, out Rect rect)
        {
            return WindowRect(w, vp, out rect, out _);
        }

        bool WindowRect(PortalWindow w, Matrix4x4 vp, out Rect rect, out Vector2 extent)
        {
            // Round frames use 24 outline points, others 4.
            int count = w.Frame.Round ? 24 : 4;
            w.Frame.Outline(_pts, count, 0f);
            int total = count;
            // A window with depth also contributes its outline pushed back by Depth, and the rect
            // covers both.
            if (Mathf.Abs(w.Depth) > 0.01f)
            {
                for (int i = 0; i < count; i++) _pts[count + i] = _pts[i] - w.Frame.Forward * w.Depth;
                total = count * 2;
            }
            return PortalMath.ScreenRect(vp, _pts, total, out rect, out extent);
        }

        internal bool AbovePixelFloor(PortalWindow w, Vector2 extent, Camera main, int frame)
        {
            // Compares the window's pixel extent on both axes with MinPixels, lowered by FloorKeep
            // when the window rendered last frame.
            float floor = Settings.MinPixels * (w.RenderedAtFrame >= frame - 1 ? FloorKeep : 1f);
            return extent.x * main.pixelWidth >= floor && extent.y * main.pixelHeight >= floor;
        }

        RenderTexture RenderLevel(PortalWindow w, Vector3 eye, Quaternion rot, Rect rect, int level, RenderTexture target,
            out Rect texRect, Matrix4x4? carried = null, bool classed = false)
        {
            // Top level means level 0 without a caller-supplied target; RenderDebug passes a
            // target and so skips capture and registration.
            bool topLevel = level == 0 && target == null;
            bool capture = topLevel && (Settings.VirtualDepth || Settings.MotionVectors || Settings.WindowSunShafts || Settings.ViewDepthForEffects);
            bool captureNormals = topLevel && Settings.VirtualDepth;
            _lastDepth = _lastNormal = null;
            var exit = w.Partner.Frame;
            float viewScale = 1f;
            // Level 0 uses the view mapping, which can scale and reports viewScale. Deeper levels
            // apply the plain pair again from the already moved camera.
            var m = level == 0 ? PortalMath.View(w.Frame, exit, eye, out viewScale) : PortalMath.Pair(w.Frame, exit);
            var camPos = m.MultiplyPoint3x4(eye);
            var camRot = PortalMath.Rotation(m) * rot;
            // The out rect is the pixel-snapped render rect; a rect without area returns null
            // before any work.
            rect = texRect = PortalMath.SnapToPixels(rect, _texW, _texH);
            if (rect.width <= 0f || rect.height <= 0f) return null;
            // Only top-level renders with a pipeline have a state. Nested levels inherit the
            // owner's parameters saved when the recursion began; the rest use the legacy
            // parameters.
            var manager = topLevel ? Pipeline : null;
            var state = manager != null ? WindowState.For(w) : null;
            var nestedOwner = state == null && level > 0 ? _nestedOwner : null;
            var tier = state != null ? state.ParamsNow(Time.frameCount) : nestedOwner != null ? _nestedParams : TierParams.Legacy;
            // Resets the state's camera time for this render; cam.Render adds to it below.
            if (state != null && WindowFlags.ShadowCost)
            {
                state.CamMs = 0f;
                state.CamFrame = -100;
            }
            // Live nesting needs level 0, both flags, and a shader with the fallback flag and
            // parity properties.
            bool nestedLive = level == 0 && WindowFlags.NestedLive && WindowFlags.FallbackFlag && ShaderHasFlag(w) && ShaderHasParity(w);
            RenderTexture inner = null;
            Rect innerRect = default;
            // Recursion runs to Settings.Recursion levels; live nesting allows at least one, even
            // when Recursion is 0.
            if (level < (nestedLive ? Mathf.Max(Settings.Recursion, 1) : Settings.Recursion))
            {
                // View matrix with the z flip of Unity's camera space.
                var view = Matrix4x4.TRS(camPos, camRot, new Vector3(1f, 1f, -1f)).inverse;
                var vp = Perspective(_main, Mathf.Min(_main.farClipPlane, Settings.FarClip)) * view;
                int count = w.Frame.Round ? 24 : 4;
                w.Frame.Outline(_pts, count, 0f);
                // Recursion happens only when the entry window's centre lies across the exit plane
                // from the new camera and projects to a rect.
                if (exit.SignedDistance(w.Frame.Center) * exit.SignedDistance(camPos) < 0f
                    && PortalMath.ScreenRect(vp, _pts, count, out var innerScreen))
                {
                    // The inner view is clipped to the outer render rect.
                    innerScreen = PortalMath.Intersect(innerScreen, rect);
                    int frame = Time.frameCount;
                    if (nestedLive) NestedFrameStart(frame);
                    // Over budget, the recursive view is skipped and only counted.
                    if (innerScreen.width > 0f && nestedLive && !NestedFits(w, frame))
                    {
                        LabNestedSkipped++;
                    }
                    else if (innerScreen.width > 0f)
                    {
                        // Live nesting snaps the inner rect to 32-pixel spans inside the outer
                        // rect.
                        if (nestedLive) innerScreen = NestedClass(innerScreen, rect);
                        long t0 = nestedLive ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                        var savedOwner = _nestedOwner;
                        var savedParams = _nestedParams;
                        if (state != null)
                        {
                            // Deeper levels report to this window's state and use its tier.
                            _nestedOwner = state;
                            _nestedParams = tier;
                        }
                        try
                        {
                            // Same window, from the moved camera. The classed flag makes the inner
                            // texture come from the pool.
                            inner = RenderLevel(w, camPos, camRot, innerScreen, level + 1, null, out innerRect, null, nestedLive);
                        }
                        finally
                        {
                            // Restored in finally, so a throwing inner render leaves the owner as
                            // it was; the nested time is charged either way.
                            _nestedOwner = savedOwner;
                            _nestedParams = savedParams;
                            if (nestedLive)
                            {
                                _nestedCount++;
                                _nestedMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * s_camTickMs;
                            }
                        }
                        if (nestedLive && inner != null)
                        {
                            w.NestedAtFrame = frame;
                            LabNestedRenders++;
                        }
                    }
                }
            }
            int nested = 0;
            // Other windows seen through the exit render into the nested table before this view.
            if (nestedLive) nested = RenderNested(w, camPos, camRot, rect, m, state, tier);
            var cam = _cam;
            if (state != null)
            {
                state.Slot = -1;
                // A camera slot from the pool replaces the shared camera when available; otherwise
                // the legacy render is counted.
                var slot = manager.Pool != null && WindowMechanisms.Effective(manager, WindowMechanism.CameraSlots)
                    ? manager.Pool.Acquire(state, _main, Settings) : null;
                if (slot != null)
                {
                    cam = slot;
                    cam.cullingMask = _main.cullingMask;
                }
                else
                {
                    manager.Stats.LegacyCameraRenders++;
                }
            }
            cam.transform.SetPositionAndRotation(camPos, camRot);
            var worldToCam = cam.worldToCameraMatrix;
            float far = Mathf.Min(_main.farClipPlane, Settings.FarClip);
            bool jittered = false;
            // In oblique mode, the projection is clipped at the exit plane unless the camera sits
            // within the near distance plus 0.05 of it. The scissor maps the rect to the full
            // viewport, and culling uses the unclipped projection.
            if (Settings.Clip == PortalClip.Oblique)
            {
                var proj = Perspective(_main, far);
                var oblique = proj;
                float side = exit.SignedDistance(camPos);
                if (Mathf.Abs(side) > _main.nearClipPlane + 0.05f)
                {
                    // The clip plane's normal faces away from the camera's side of the exit.
                    var n = side > 0f ? -exit.Forward : exit.Forward;
                    oblique = PortalMath.Oblique(proj, PortalMath.CameraSpacePlane(worldToCam, exit.Center, n, 0.01f));
                }
                var scissor = PortalMath.Scissor(rect);
                cam.usePhysicalProperties = false;
                cam.projectionMatrix = scissor * oblique;
                cam.cullingMatrix = scissor * proj * worldToCam;
            }
            else
            {
                // In lens-shift mode, the near plane moves up to the closest point of the exit
                // opening. It may be stepped and raised to MinNear, and is capped at half the far
                // distance.
                float near = NearToOpening(exit, worldToCam, _main.nearClipPlane);
                if (WindowFlags.NearSteps) near = NearStep(near, _main.nearClipPlane);
                if (Settings.MinNear != null) near = Mathf.Max(near, Settings.MinNear(w, camPos, worldToCam));
                LensShift(cam, _main, rect, Mathf.Min(near, far * 0.5f), far);
                if (level == 0)
                {
                    if (WindowFlags.ExplicitJitter)
                        jittered = JitterExplicitly(cam, rect);
                    else
                        cam.lensShift += new Vector2(Settings.Jitter.x / rect.width, Settings.Jitter.y / rect.height);
                    // Shadow culling can use the full main-camera frustum instead of the rect's.
                    if (WindowFlags.ShadowFullCull || LabShadowCullFull)
                        cam.cullingMatrix = FullFrustum(cam.nearClipPlane, cam.farClipPlane) * worldToCam;
                }
            }
            // After explicit jitter was used once, other renders set their non-jittered projection
            // to the plain one.
            if (!jittered && _explicitJitter)
            {
                cam.nonJitteredProjectionMatrix = cam.projectionMatrix;
                cam.useJitteredProjectionMatrixForTransparentRendering = true;
            }
            // Top-level, carried and classed renders take pooled textures; other recursive renders
            // use GetTemporary.
            bool pooled = level == 0 || carried.HasValue || classed;
            if (target == null)
            {
                int tw = Mathf.Max(1, Mathf.RoundToInt(rect.width * _texW));
                int th = Mathf.Max(1, Mathf.RoundToInt(rect.height * _texH));
                // A tier resolution scale rounds the size up to a multiple of 16: 300 px at 0.7
                // gives 210, then 224.
                if (tier.ResolutionScale > 0f && Mathf.Abs(tier.ResolutionScale - 1f) > 0.001f)
                {
                    tw = Steps16(tw * tier.ResolutionScale);
                    th = Steps16(th * tier.ResolutionScale);
                }
                target = Temp(tw, th, null, pooled);
            }
            cam.targetTexture = target;
            cam.rect = FullRect;
            if (_maskOverride != -1) cam.cullingMask = _maskOverride;
            if (_clearOverride.HasValue)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = _clearOverride.Value;
            }
            // Without the fallback-flag shader, every window switches to its fallback look for
            // this render. With it, the globals set below mark the render instead.
            bool flag = WindowFlags.FallbackFlag && ShaderHasFlag(w);
            if (!flag)
            {
                for (int i = 0; i < _windows.Count; i++) _windows[i].ShowFallback();
            }
            // The recursive image shows on this window itself during the render.
            if (inner != null) w.ShowTexture(inner, innerRect, null, null);
            // The partner is hidden during the render; its state and the quality settings are
            // saved here and restored in finally.
            bool partnerShown = w.Partner.Renderer.enabled;
            float shadowDistance = QualitySettings.shadowDistance;
            float lodBias = QualitySettings.lodBias;
            int cascades = QualitySettings.shadowCascades;
            RenderTexture depthRT = null, normalRT = null;
            bool once = WindowFlags.CaptureOnce;
            var reported = carried.HasValue ? m * carried.Value : m;
            bool raised = false, slotRaised = false, nestedRaised = false;
            Camera restoreCam = null;
            var costState = WindowFlags.ShadowCost ? (state ?? nestedOwner) : null;
            try
            {
                w.Partner.Renderer.enabled = false;
                if (LabCascades >= 0)
                    QualitySettings.shadowCascades = LabCascades;
                else if (tier.ShadowCascadesCap >= 0 && tier.ShadowCascadesCap < cascades)
                    QualitySettings.shadowCascades = tier.ShadowCascadesCap;
                // Shadow distance takes the debug override, else the smallest of the game value,
                // Settings.ShadowDistance and the tier cap, where set.
                if (_shadowOverride.HasValue)
                {
                    QualitySettings.shadowDistance = _shadowOverride.Value;
                }
                else if (Settings.ShadowDistance >= 0f || tier.ShadowDistanceCap >= 0f)
                {
                    float dist = Settings.ShadowDistance >= 0f ? Mathf.Min(shadowDistance, Settings.ShadowDistance) : shadowDistance;
                    if (tier.ShadowDistanceCap >= 0f) dist = Mathf.Min(dist, tier.ShadowDistanceCap);
                    QualitySettings.shadowDistance = dist;
                }
                // LOD bias follows the rect height in lens-shift mode with LodMatchesGame, and
                // divides by viewScale. Game bias 2, rect height 0.5, viewScale 1 and unit factors
                // give 1.0.
                float lodRect = Settings.Clip == PortalClip.Oblique || !Settings.LodMatchesGame ? 1f : rect.height;
                QualitySettings.lodBias = lodBias * Settings.LodBias * lodRect / viewScale * tier.LodBiasScale;
                if (topLevel) w.DepthScale = 1f / viewScale;
                Shader.SetGlobalVector(s_viewport, new Vector4(rect.x, rect.y, rect.width, rect.height));
                // Leaving CaptureOnce mode detaches the capture buffers from every camera that
                // kept them.
                if (!once && _captureOn.Count > 0) DetachCapture();
                if (_captureRecorded) ClearCapture();
                if (capture)
                {
                    EnsureUtil(w);
                    depthRT = Temp(target.width, target.height, RenderTextureFormat.RFloat, pooled);
                    _captureDepth.Clear();
                    _captureDepth.Blit(BuiltinRenderTextureType.CameraTarget, depthRT, _util, PassLinearDepth);
                    // The visibility stats are appended to the same capture buffer, so they read
                    // the freshly copied depth.
                    if (state != null && manager.Visibility != null && manager.Visibility.Ready
                        && WindowMechanisms.Effective(manager, WindowMechanism.ErrorModel))
                        manager.Visibility.AppendDepthStats(_captureDepth, state, depthRT, target.width, target.height, cam);
                    // CaptureOnce attaches once per camera and reuses the attachment; otherwise
                    // the buffer is attached for this render only.
                    if (once)
                    {
                        _captureNormal.Clear();
                        _captureRecorded = true;
                        AttachCapture(cam);
                    }
                    else
                    {
                        cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _captureDepth);
                    }
                    // Normals are taken from GBuffer2, so only deferred renders with VirtualDepth
                    // provide them.
                    if (captureNormals && cam.actualRenderingPath == RenderingPath.DeferredShading)
                    {
                        normalRT = Temp(target.width, target.height, RenderTextureFormat.ARGB2101010, pooled);
                        _captureNormal.Clear();
                        _captureNormal.Blit(BuiltinRenderTextureType.GBuffer2, normalRT);
                        if (!once) cam.AddCommandBuffer(CameraEvent.AfterGBuffer, _captureNormal);
                    }
                }
                // Top-level views register their frustum and store it on the window, so ShowStale
                // can reuse it later.
                if (topLevel)
                {
                    var planes = Frustum(cam);
                    Frusta.Add(planes);
                    ViewPositions.Add(camPos);
                    Array.Copy(planes, w.ViewFrustum, 6);
                    w.ViewPos = camPos;
                    w.HasView = true;
                }
                else if (carried.HasValue)
                {
                    Frusta.Add(Frustum(cam));
                    ViewPositions.Add(camPos);
                }
                if (state != null) FillCache(state, w, cam, in m, viewScale, camPos, camRot, rect, target, in tier);
                // Set before the invoke, so AfterRender runs in finally even if BeforeRender
                // throws.
                raised = true;
                BeforeRender?.Invoke(w, reported, camPos);
                // The restore buffer is attached when nested textures exist; its camera is kept so
                // finally can remove it.
                if (nestedLive && (nested > 0 || inner != null))
                    restoreCam = RestoreNested(cam, w, nested, inner != null);
                if (flag)
                {
                    Shader.SetGlobalFloat(s_inWindowRender, 1f);
                    Shader.SetGlobalFloat(s_renderingWindowId, inner != null ? w.Id : 0f);
                    if (nested > 0) SetNestedTable(nested);
                }
                InWindowRender = true;
                WindowRenderLevel = level;
                // Only one of these hooks runs: slot events for state-owned windows, nested events
                // inside an owner's recursion, plain events otherwise.
                if (state != null)
                {
                    slotRaised = true;
                    manager.RaiseBeforeSlotRender(state, cam);
                }
                else if (nestedOwner != null)
                {
                    nestedRaised = true;
                    RaiseNested(BeforeNestedRender, nestedOwner, cam, "BeforeNestedRender");
                }
                else if (BeforePlainRender != null)
                {
                    try { BeforePlainRender(w, cam); }
                    catch (Exception e)
                    { WindowLog.WarnEvery("PortalRenderer.BeforePlainRender", 10f, "BeforePlainRender handler failed: " + e); }
                }
                long t1 = costState != null ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                cam.Render();
                if (costState != null)
                {
                    costState.CamMs += (float)((System.Diagnostics.Stopwatch.GetTimestamp() - t1) * s_camTickMs);
                    costState.CamFrame = Time.frameCount;
                }
                RendersLastFrame++;
            }
            catch (Exception)
            {
                if (state != null)
                {
                    state.Cache.Frame = -100;
                    state.Invalid |= WindowInvalid.NoCache;
                    if (slotRaised)
                        WindowLog.WarnEvery("PortalRenderer.SlotRender", 10f,
                            "A window render failed after BeforeSlotRender: draws queued for that camera show in its next render (P3(ii)).");
                }
                throw;
            }
            finally
            {
                // Every change made above is undone here, whether or not the render succeeded.
                InWindowRender = false;
                WindowRenderLevel = 0;
                if (flag)
                {
                    Shader.SetGlobalFloat(s_inWindowRender, 0f);
                    Shader.SetGlobalFloat(s_renderingWindowId, 0f);
                    if (nested > 0) Shader.SetGlobalVector(s_nestedIds, Vector4.zero);
                }
                if (capture)
                {
                    if (once)
                    {
                        ClearCapture();
                    }
                    else
                    {
                        cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _captureDepth);
                        if (normalRT != null) cam.RemoveCommandBuffer(CameraEvent.AfterGBuffer, _captureNormal);
                    }
                    // Set even after a failure; RenderShown reads them only after a successful
                    // return.
                    _lastDepth = depthRT;
                    _lastNormal = normalRT;
                }
                if (restoreCam != null) restoreCam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _nestedRestore);
                if (slotRaised) manager.RaiseAfterSlotRender(state, cam);
                if (nestedRaised) RaiseNested(AfterNestedRender, nestedOwner, cam, "AfterNestedRender");
                if (raised) AfterRender?.Invoke(w, reported, camPos);
                QualitySettings.shadowDistance = shadowDistance;
                QualitySettings.shadowCascades = cascades;
                QualitySettings.lodBias = lodBias;
                w.Partner.Renderer.enabled = partnerShown;
                // Resets the matrices, so the next render on this camera or slot starts from
                // defaults.
                cam.ResetCullingMatrix();
                cam.ResetProjectionMatrix();
                cam.targetTexture = null;
                Shader.SetGlobalVector(s_viewport, FullViewport);
            }
            return target;
        }

        static int Steps16(float px)
        {
            // Rounds up to a multiple of 16 with a floor of 16. The 0.001 tolerance keeps float
            // noise from adding a step: 224.0004 stays 224.
            return Mathf.Max(16, (Mathf.CeilToInt(px - 0.001f) + 15) / 16 * 16);
        }

        void AttachCapture(Camera cam)
        {
            // Skips cameras that already carry the buffers and prunes destroyed ones first.
            for (int i = 0; i < _captureOn.Count; i++)
                if (_captureOn[i] == cam) return;
            for (int i = _captureOn.Count - 1; i >= 0; i--)
                if (_captureOn[i] == null) _captureOn.RemoveAt(i);
            cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _captureDepth);
            // The normal buffer is attached too and stays empty when no normals are recorded.
            cam.AddCommandBuffer(CameraEvent.AfterGBuffer, _captureNormal);
            _captureOn.Add(cam);
        }

        void ClearCapture()
        {
            // Empties both capture buffers while leaving them attached.
            _captureDepth.Clear();
            _captureNormal.Clear();
            _captureRecorded = false;
        }

        void DetachCapture()
        {
            for (int i = 0; i < _captureOn.Count; i++)
            {
                var cam = _captureOn[i];
                if (cam == null) continue;
                cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _captureDepth);
                cam.RemoveCommandBuffer(CameraEvent.AfterGBuffer, _captureNormal);
            }
            _captureOn.Clear();
            ClearCapture();
        }

        Matrix4x4 FullFrustum(float near, float far)
        {
            // Main-camera frustum with this camera's near and far and the jitter offset, used for
            // shadow culling.
            var p = Matrix4x4.Perspective(_main.fieldOfView, _main.aspect, near, far);
            p.m02 += 2f * Settings.Jitter.x;
            p.m12 += 2f * Settings.Jitter.y;
            return p;
        }

        static float NearStep(float near, float minNear)
        {
            // Largest power of 1.02 at or below near, but not less than minNear. 0.5 gives
            // 1.02^-36, about 0.49. Zero, negative and NaN pass through unchanged.
            if (!(near > 0f)) return near;
            return Mathf.Max(minNear, Mathf.Pow(1.02f, Mathf.Floor(Mathf.Log(near) / s_nearStepLog)));
        }

        bool ShaderHasFlag(PortalWindow w)
        {
            // The result is cached per shader; a window with another shader reads its property
            // again.
            var shader = w.Material.shader;
            if (shader != _flagShader)
            {
                _flagShader = shader;
                _flagShaderOk = w.ShaderHasFallbackFlag;
            }
            return _flagShaderOk;
        }

        bool ShaderHasParity(PortalWindow w)
        {
            var shader = w.Material.shader;
            if (shader != _parityShader)
            {
                _parityShader = shader;
                _parityShaderOk = w.ShaderHasParity;
            }
            return _parityShaderOk;
        }

        int RenderNested(PortalWindow w, Vector3 camPos, Quaternion camRot, Rect rect, Matrix4x4 m, WindowState owner, TierParams ownerParams)
        {
            // Empties the id table first, so unused slots read 0.
            _nestedIds = Vector4.zero;
            var windows = _windows;
            // With fewer than two windows, there is nothing besides the entry to render.
            if (windows == null || windows.Count < 2) return 0;
            int frame = Time.frameCount;
            NestedFrameStart(frame);
            var exit = w.Partner.Frame;
            float side = exit.SignedDistance(camPos);
            var view = Matrix4x4.TRS(camPos, camRot, new Vector3(1f, 1f, -1f)).inverse;
            var vp = Perspective(_main, Mathf.Min(_main.farClipPlane, Settings.FarClip)) * view;
            // Culling planes from the rect-scissored projection, so only windows inside the rect
            // pass.
            GeometryUtility.CalculateFrustumPlanes(PortalMath.Scissor(rect) * vp, _nestedPlanes);
            bool distantLive = WindowFlags.DistantLive;
            _nestedCandidates.Clear();
            for (int i = 0; i < windows.Count; i++)
            {
                var o = windows[i];
                // Skips the entry and its partner, disabled or inactive windows, and windows whose
                // partner is missing or disabled.
                if (o == null || o == w || o == w.Partner || !o.Enabled || o.Partner == null || !o.Partner.Enabled
                    || !o.Renderer.enabled || !o.Root.activeInHierarchy)
                    continue;
                // Keeps only windows across the exit plane from the camera.
                if (exit.SignedDistance(o.Frame.Center) * side >= 0f) continue;
                float radius = Mathf.Max(o.Frame.HalfSize.x, o.Frame.HalfSize.y);
                if (Vector3.Distance(camPos, o.Frame.Center) > Settings.MaxDistance + radius) continue;
                if (!GeometryUtility.TestPlanesAABB(_nestedPlanes, o.Renderer.bounds)) continue;
                int count = o.Frame.Round ? 24 : 4;
                o.Frame.Outline(_pts, count, 0f);
                if (!PortalMath.ScreenRect(vp, _pts, count, out var r, out var extent)) continue;
                if (distantLive)
                {
                    // With DistantLive, nested windows face the same pixel floor, lowered when
                    // they rendered nested last frame.
                    float floor = Settings.MinPixels * (o.NestedAtFrame >= frame - 1 ? FloorKeep : 1f);
                    if (extent.x * _main.pixelWidth < floor || extent.y * _main.pixelHeight < floor) continue;
                }
                r = PortalMath.Intersect(r, rect);
                float sq = r.width * r.height;
                if (sq <= 0f) continue;
                if (!distantLive && sq < Settings.MinScreenFraction) continue;
                // Insertion keeps the descending area order; equal areas go after earlier ones.
                int at = _nestedCandidates.Count;
                while (at > 0 && _nestedCandidates[at - 1].sq < sq) at--;
                _nestedCandidates.Insert(at, (o, r, sq));
            }
            if (_nestedCandidates.Count == 0) return 0;
            int n = 0;
            for (int i = 0; i < _nestedCandidates.Count; i++)
            {
                var cand = _nestedCandidates[i];
                // Once the table is full or the budget is spent, the remaining windows are only
                // counted as skipped.
                if (n >= NestedTable || !NestedFits(cand.w, frame))
                {
                    LabNestedSkipped++;
                    continue;
                }
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                var savedOwner = _nestedOwner;
                var savedParams = _nestedParams;
                if (owner != null)
                {
                    _nestedOwner = owner;
                    _nestedParams = ownerParams;
                }
                RenderTexture tex = null;
                Rect texRect = default;
                try
                {
                    // Rendered at level 1 with the carried pair matrix, so the reported matrix
                    // chains both mappings.
                    tex = RenderLevel(cand.w, camPos, camRot, NestedClass(cand.r, rect), 1, null, out texRect, m, false);
                }
                catch (Exception e)
                {
                    WindowLog.WarnEvery("PortalRenderer.Nested", 10f,
                        "A nested window render failed (that window shows the vanilla look): " + e);
                    tex = null;
                }
                finally
                {
                    _nestedOwner = savedOwner;
                    _nestedParams = savedParams;
                    _nestedCount++;
                    _nestedMs += (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * s_camTickMs;
                }
                if (tex == null)
                {
                    LabNestedSkipped++;
                    continue;
                }
                cand.w.NestedAtFrame = frame;
                // Records id, window, texture and snapped rect in slot n.
                _nestedIds[n] = cand.w.Id;
                _nestedWins[n] = cand.w;
                _nestedViews[n] = tex;
                _nestedRects[n] = new Vector4(texRect.x, texRect.y, texRect.width, texRect.height);
                n++;
                LabNestedRenders++;
            }
            return n;
        }

        void SetNestedTable(int count)
        {
            // Sets only the filled slots; the id vector marks which slots are valid.
            for (int i = 0; i < count; i++)
            {
                Shader.SetGlobalTexture(s_nestedTex[i], _nestedViews[i]);
                Shader.SetGlobalVector(s_nestedRect[i], _nestedRects[i]);
            }
            Shader.SetGlobalVector(s_nestedIds, _nestedIds);
        }

        void NestedFrameStart(int frame)
        {
            // Resets the count and milliseconds once per frame on first use.
            if (_nestedFrame == frame) return;
            _nestedFrame = frame;
            _nestedCount = 0;
            _nestedMs = 0d;
        }

        bool NestedFits(PortalWindow o, int frame)
        {
            // Requires both a count under NestedPerFrame and time under the millisecond budget,
            // raised by NestedKeep for windows nested last frame.
            if (_nestedCount < Settings.NestedPerFrame)
                return _nestedMs < Settings.NestedMs * (o.NestedAtFrame >= frame - 1 ? NestedKeep : 1f);
            return false;
        }

        Rect NestedClass(Rect r, Rect within)
        {
            // Pixel bounds of the outer rect; the snapped span stays inside them.
            int xMin = Mathf.RoundToInt(within.xMin * _texW);
            int xMax = Mathf.RoundToInt(within.xMax * _texW);
            int yMin = Mathf.RoundToInt(within.yMin * _texH);
            int yMax = Mathf.RoundToInt(within.yMax * _texH);
            SnapSpan(r.xMin, r.xMax, xMin, xMax, _texW, 32, out float x0, out float x1);
            SnapSpan(r.yMin, r.yMax, yMin, yMax, _texH, 32, out float y0, out float y1);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        Camera RestoreNested(Camera cam, PortalWindow w, int nested, bool entry)
        {
            var shader = w.Material.shader;
            // The restore pass is found by name once per shader; without it nothing is attached
            // and null is returned.
            if (shader != _restoreShader)
            {
                _restoreShader = shader;
                _restorePass = w.Material.FindPass(WindowPasses.RestoreViewName);
            }
            if (_restorePass < 0) return null;
            _nestedRestore.Clear();
            _nestedRestore.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Draws each nested window's restore pass, and the entry window's own pass when it
            // shows an inner view.
            for (int i = 0; i < nested; i++)
            {
                var o = _nestedWins[i];
                if (o != null && o.Renderer != null)
                    _nestedRestore.DrawRenderer(o.Renderer, o.Material, 0, _restorePass);
            }
            if (entry) _nestedRestore.DrawRenderer(w.Renderer, w.Material, 0, _restorePass);
            cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _nestedRestore);
            return cam;
        }

        static Rect Quantize(Rect r, int texW, int texH, int step)
        {
            // Size rounded up to multiples of step and centred on the original centre, so it can
            // extend past the screen. At 1000 px and step 32, a width of 0.1 becomes 128 px.
            int w = Mathf.CeilToInt(r.width * texW / step) * step;
            int h = Mathf.CeilToInt(r.height * texH / step) * step;
            int x = Mathf.RoundToInt(r.center.x * texW - w * 0.5f);
            int y = Mathf.RoundToInt(r.center.y * texH - h * 0.5f);
            return new Rect((float)x / texW, (float)y / texH, (float)w / texW, (float)h / texH);
        }

        internal static Rect QuantizeOnScreen(Rect r, int texW, int texH, int step)
        {
            // Snaps each axis separately over the whole texture.
            SnapSpan(r.xMin, r.xMax, texW, step, out float x0, out float x1);
            SnapSpan(r.yMin, r.yMax, texH, step, out float y0, out float y1);
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        static void SnapSpan(float a, float b, int size, int step, out float lo, out float hi)
        {
            SnapSpan(a, b, 0, size, size, step, out lo, out hi);
        }

        static void SnapSpan(float a, float b, int min, int max, int size, int step, out float lo, out float hi)
        {
            // Edges go to whole pixels with a 0.001 tolerance, clamped to [min, max]. The span
            // then grows to a multiple of step, equally on both sides, and shifts to fit. Size
            // 1000, a 0.1, b 0.21, step 32: span 110 becomes 128, from 91, giving 0.091 to 0.219.
            int start = Mathf.Clamp(Mathf.FloorToInt(a * size + 0.001f), min, max);
            int span = Mathf.Clamp(Mathf.CeilToInt(b * size - 0.001f), min, max) - start;
            int snapped = (span + step - 1) / step * step;
            // An empty span gives a zero-width range at its start.
            if (span <= 0)
            {
                lo = hi = (float)start / size;
                return;
            }
            // A snapped span at least as wide as the range takes the whole range.
            if (snapped >= max - min)
            {
                lo = (float)min / size;
                hi = (float)max / size;
                return;
            }
            int from = Mathf.Clamp(start - (snapped - span) / 2, min, max - snapped);
            lo = (float)from / size;
            hi = (float)(from + snapped) / size;
        }

        static Matrix4x4 Perspective(Camera cam, float far)
        {
            // Projection with the camera's field of view, aspect and near plane, and a
            // caller-chosen far plane.
            return Matrix4x4.Perspective(cam.fieldOfView, cam.aspect, cam.nearClipPlane, far);
        }

        public static float NearToOpening(PortalFrame exit, Matrix4x4 worldToCamera, float minNear)
        {
            var pts = s_openingPts;
            exit.Outline(pts, 32, 0f);
            float nearest = float.MaxValue;
            // Nearest view-space depth of 32 exit outline points, minus 0.02 and at least minNear;
            // points behind the camera fall to minNear.
            for (int i = 0; i < 32; i++)
                nearest = Mathf.Min(nearest, -worldToCamera.MultiplyPoint3x4(pts[i]).z);
            return Mathf.Max(minNear, nearest - 0.02f);
        }

        public static void LensShift(Camera cam, Camera main, Rect rect, float near, float far)
        {
            cam.ResetProjectionMatrix();
            cam.ResetCullingMatrix();
            cam.usePhysicalProperties = true;
            cam.gateFit = UnityEngine.Camera.GateFitMode.None;
            // A 50 mm focal length with a sensor height of 100·tan(fov/2) reproduces the main
            // vertical field of view. The sensor is then cut to the rect.
            float sensorH = 100f * Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float sensorW = sensorH * main.aspect;
            cam.focalLength = 50f;
            cam.sensorSize = new Vector2(sensorW * rect.width, sensorH * rect.height);
            // Shift in units of the cut sensor: a rect centred at x 0.75 with width 0.5 gives 0.5.
            cam.lensShift = new Vector2((rect.center.x - 0.5f) / rect.width, (rect.center.y - 0.5f) / rect.height);
            cam.nearClipPlane = near;
            cam.farClipPlane = far;
        }

        bool JitterExplicitly(Camera cam, Rect rect)
        {
            var plain = cam.projectionMatrix;
            var jittered = plain;
            // Adds the clip-space offset 2·jitter/rect size and keeps the plain matrix as the
            // non-jittered one.
            jittered.m02 += 2f * Settings.Jitter.x / rect.width;
            jittered.m12 += 2f * Settings.Jitter.y / rect.height;
            cam.nonJitteredProjectionMatrix = plain;
            cam.projectionMatrix = jittered;
            cam.useJitteredProjectionMatrixForTransparentRendering = false;
            _explicitJitter = true;
            return true;
        }

        Plane[] Frustum(Camera cam)
        {
            // Reuses the pooled array at the current Frusta count.
            int i = Frusta.Count;
            while (_frustumPool.Count <= i) _frustumPool.Add(new Plane[6]);
            GeometryUtility.CalculateFrustumPlanes(cam, _frustumPool[i]);
            return _frustumPool[i];
        }

        void EnsureUtil(PortalWindow w)
        {
            // Created from the first window shader seen and kept after that.
            if (_util == null) _util = new Material(w.Material.shader) { name = "DorlaVanUtil" };
        }

        RenderTexture Temp(int width, int height, RenderTextureFormat? format = null, bool pooled = true)
        {
            // Without a format, a color texture with a 24-bit depth buffer. With a format, no
            // depth buffer.
            var fmt = format ?? (_main.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            int depth = format.HasValue ? 0 : 24;
            var rt = WindowFlags.RTPool && pooled
                ? WindowRTPool.Get(width, height, depth, fmt)
                : RenderTexture.GetTemporary(width, height, depth, fmt);
            // Point filtering only for RFloat depth under PointDepth.
            rt.filterMode = WindowFlags.PointDepth && format == RenderTextureFormat.RFloat ? FilterMode.Point : FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            // Tracked so the next BeginFrame returns it unless Own takes it.
            _temps.Add(rt);
            return rt;
        }

        void ReleaseTemps()
        {
            for (int i = 0; i < _temps.Count; i++) WindowRTPool.Return(_temps[i]);
            _temps.Clear();
        }

        static void RaiseNested(Action<WindowState, Camera> handlers, WindowState s, Camera cam, string what)
        {
            if (handlers == null) return;
            try { handlers(s, cam); }
            catch (Exception e)
            { WindowLog.WarnEvery("PortalRenderer." + what, 10f, what + " handler failed: " + e); }
        }

        internal bool BeginFrame(Camera main, IList<PortalWindow> windows)
        {
            _main = main;
            _windows = windows;
            RendersLastFrame = 0;
            // Last frame's unowned temporaries go back to the pool before anything renders.
            ReleaseTemps();
            WindowRTPool.Sweep();
            VirtualFrame();
            Shader.SetGlobalVector(s_viewport, FullViewport);
            if (WindowFlags.PointDepth != s_pointDepthOn)
            {
                s_pointDepthOn = WindowFlags.PointDepth;
                Shader.SetGlobalFloat(s_pointDepth, s_pointDepthOn ? 1f : 0f);
            }
            if (WindowFlags.VanillaLook != s_fallbackModeOn)
            {
                s_fallbackModeOn = WindowFlags.VanillaLook;
                Shader.SetGlobalFloat(s_fallbackMode, s_fallbackModeOn ? 1f : 0f);
            }
            LabVanillaLook = 0;
            Frusta.Clear();
            ViewPositions.Clear();
            // Every window starts the frame as not rendered; rendering or ShowStale sets it again.
            for (int i = 0; i < windows.Count; i++) windows[i].RenderedThisFrame = false;
            // Without a main camera, everything on the game camera is detached, the motion history
            // is dropped, and the frame is abandoned.
            if (main == null)
            {
                Unpatch();
                if (_motionOn != null) _motionOn.RemoveCommandBuffer(EffectsPrepEvent, _motion);
                _motionOn = null;
                _hasPrev = false;
                if (_skyOn != null) _skyOn.RemoveCommandBuffer(EffectsPrepEvent, _sky);
                _skyOn = null;
                RemoveBlurInputs();
                _hero = null;
                SkyDepthThisFrame = false;
                ViewDepthThisFrame = false;
                LargestWindow = null;
                return false;
            }
            // In lean idle mode, the game-camera updates still run so their buffers detach, but
            // nothing renders.
            if (windows.Count == 0 && WindowFlags.LeanFixed && WindowFlags.LeanIdle)
            {
                UpdatePatch(main, windows);
                UpdateMotion(main, windows);
                UpdateSky(main, windows);
                RemoveBlurInputs();
                _hero = null;
                return false;
            }
            SetupCamera(main);
            var view = main.worldToCameraMatrix;
            // Built from the field of view rather than main.projectionMatrix, so jitter and custom
            // projections are left out.
            var proj = Perspective(main, main.farClipPlane);
            _frameVP = proj * view;
            GeometryUtility.CalculateFrustumPlanes(_frameVP, _planes);
            _frameEye = main.transform.position;
            _frameRot = main.transform.rotation;
            _frameJumped = !_hasPrev || (_frameEye - _prevEye).sqrMagnitude > 4f;
            _frameNo = Time.frameCount;
            return true;
        }

        internal bool PrepareWindow(PortalWindow w, Camera main)
        {
            // Cleared for every window; ShowStale sets it again for those kept stale.
            w.Stale = false;
            if (!w.Enabled || w.Partner == null || !w.Partner.Enabled)
            {
                w.SetDepth(0f);
                return false;
            }
            // Depth is computed only for enabled windows with a live partner; others get 0.
            UpdateDepth(w, main);
            return true;
        }

        internal bool ScreenRectOf(PortalWindow w, in Matrix4x4 vp, out Rect rect)
        {
            return WindowRect(w, vp, out rect);
        }

        internal bool ScreenRectOf(PortalWindow w, in Matrix4x4 vp, out Rect rect, out Vector2 extent)
        {
            return WindowRect(w, vp, out rect, out extent);
        }

        internal void TexSize(Camera main, out int width, out int height)
        {
            // Same formula as SetupCamera, without changing the renderer's fields.
            width = Mathf.Max(16, Mathf.RoundToInt(main.pixelWidth * Settings.Resolution));
            height = Mathf.Max(16, Mathf.RoundToInt(main.pixelHeight * Settings.Resolution));
        }

        internal Rect RenderRect(PortalWindow w, Rect rect, WindowMargin margin, float marginOfRect, Camera main)
        {
            bool capMargin = WindowFlags.Margin;
            bool rtPool = WindowFlags.RTPool;
            // The legacy margin is Settings.Margin vertically and that value divided by the aspect
            // horizontally.
            if (margin == WindowMargin.Legacy && Settings.Margin > 0f)
            {
                float my = Settings.Margin;
                float mx = my / main.aspect;
                // With the Margin flag, each margin is capped at the larger of a quarter of the
                // rect and the effect reach. Margin 0.05 on a rect 0.1 high with no effect gives
                // 0.025.
                if (capMargin)
                {
                    float effect = 0f;
                    if (Settings.EffectRadius > 0f)
                    {
                        // The focal length in screen heights turns EffectRadius at the window's
                        // nearest depth into screen units.
                        float focal = 0.5f / Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                        var t = main.transform;
                        float depth = Vector3.Dot(w.Frame.Center - t.position, t.forward) - Mathf.Max(w.Frame.HalfSize.x, w.Frame.HalfSize.y);
                        effect = Settings.EffectRadius * focal / Mathf.Max(depth, main.nearClipPlane);
                    }
                    my = Mathf.Min(my, Mathf.Max(0.25f * rect.height, effect));
                    mx = Mathf.Min(mx, Mathf.Max(0.25f * rect.width, effect / main.aspect));
                }
                rect = PortalMath.Intersect(new Rect(rect.x - mx, rect.y - my, rect.width + 2f * mx, rect.height + 2f * my), FullRect);
            }
            else if (margin == WindowMargin.OfRect && marginOfRect > 0f)
            {
                float mx = marginOfRect * rect.width;
                float my = marginOfRect * rect.height;
                rect = PortalMath.Intersect(new Rect(rect.x - mx, rect.y - my, rect.width + 2f * mx, rect.height + 2f * my), FullRect);
            }
            // Snap step is 32 with capped margins or the pool, else 16.
            int step = capMargin || rtPool ? 32 : 16;
            TexSize(main, out int texW, out int texH);
            // Without the pool, the rect is snapped around its centre and then cut to the screen;
            // with it, the snap stays on screen.
            if (!rtPool) return PortalMath.Intersect(Quantize(rect, texW, texH, step), FullRect);
            return QuantizeOnScreen(rect, texW, texH, step);
        }

        internal RenderTexture RenderShown(PortalWindow w, Rect rect)
        {
            var rt = RenderTopLevel(w, rect, out var texRect);
            if (rt != null)
            {
                var s = w.State;
                // ReleaseOwned runs between these reads and the writes below; the stats index and
                // frame are put back when they belong to this frame.
                int statsIndex = s != null ? s.Cache.StatsIndex : -1;
                int statsFrame = s != null ? s.Cache.StatsFrame : -100;
                w.ReleaseOwned();
                if (s != null && statsFrame == _frameNo)
                {
                    s.Cache.StatsIndex = statsIndex;
                    s.Cache.StatsFrame = statsFrame;
                }
                // The new color, depth and normal move from this frame's temporaries to the
                // window.
                Own(w, rt);
                Own(w, _lastDepth);
                Own(w, _lastNormal);
                w.Texture = rt;
                w.TextureRect = texRect;
                w.DepthTexture = _lastDepth;
                w.NormalTexture = _lastNormal;
                // Rotation from the exit back to the entry, for normals from the exit side.
                w.NormalRotation = Matrix4x4.Rotate(PortalMath.Rotation(PortalMath.Pair(w.Partner.Frame, w.Frame)));
                // With StaleTaa in lens-shift mode, the recorded main view-projection includes the
                // jitter.
                w.ViewVP = WindowFlags.StaleTaa && Settings.Clip != PortalClip.Oblique ? Jittered(_frameVP, Settings.Jitter) : _frameVP;
                w.RenderedAtFrame = _frameNo;
                w.RenderedThisFrame = true;
                w.LastRendered = Time.time;
                if (w.DistantAtFrame == _frameNo) LabDistantRenders++;
            }
            return rt;
        }

        static Matrix4x4 Jittered(Matrix4x4 vp, Vector2 jitter)
        {
            // Subtracts 2·jitter times the w row from the x and y rows, shifting normalized device
            // x and y by -2·jitter.
            float jx = 2f * jitter.x;
            float jy = 2f * jitter.y;
            vp.m00 -= jx * vp.m30;
            vp.m01 -= jx * vp.m31;
            vp.m02 -= jx * vp.m32;
            vp.m03 -= jx * vp.m33;
            vp.m10 -= jy * vp.m30;
            vp.m11 -= jy * vp.m31;
            vp.m12 -= jy * vp.m32;
            vp.m13 -= jy * vp.m33;
            return vp;
        }

        internal RenderTexture RenderAhead(PortalWindow w, Quaternion rot, in Matrix4x4 vp, Rect rect)
        {
            // Renders with the given rotation and view-projection, then restores the frame's own.
            var savedRot = _frameRot;
            var savedVP = _frameVP;
            _frameRot = rot;
            _frameVP = vp;
            RenderTexture rt;
            try
            {
                rt = RenderShown(w, rect);
            }
            finally
            {
                _frameRot = savedRot;
                _frameVP = savedVP;
            }
            // Left not rendered this frame, so the composite and game-camera updates ignore it.
            w.RenderedThisFrame = false;
            return rt;
        }

        internal void ShowStale(PortalWindow w, bool flat)
        {
            // Keeps the existing texture but counts the window as rendered for patch, sky and
            // mask.
            w.Stale = flat;
            w.RenderedThisFrame = true;
            w.LastRendered = Time.time;
            // Re-registers the window's last frustum unless LabNoStaleViews is set.
            if (w.HasView && !LabNoStaleViews)
            {
                Frusta.Add(w.ViewFrustum);
                ViewPositions.Add(w.ViewPos);
            }
        }

        internal void EndFrame(Camera main, IList<PortalWindow> windows, bool releaseUnseen)
        {
            // Windows unseen for more than 30 frames give back their textures.
            if (releaseUnseen)
            {
                for (int i = 0; i < windows.Count; i++)
                    if (windows[i].Owned.Count > 0 && windows[i].ShownAtFrame < _frameNo - 30)
                        windows[i].ReleaseOwned();
            }
            Pipeline?.BeforeComposite(main, windows);
            int rendered = 0;
            int vanilla = 0;
            bool vanillaLook = WindowFlags.VanillaLook;
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Each window shows its own texture. Those without one, visible and in the
                // frustum, are counted in LabVanillaLook.
                bool own = w.ShowOwn();
                if (!own && vanillaLook && w.Renderer.enabled && w.Root.activeInHierarchy
                    && GeometryUtility.TestPlanesAABB(_planes, w.Renderer.bounds))
                    vanilla++;
                if (w.RenderedThisFrame) rendered++;
            }
            LabVanillaLook = vanilla;
            CountCompositeDraws(rendered);
            Shader.SetGlobalVector(s_viewport, FullViewport);
            // UpdatePatch runs first because it sets _auxThisFrame, which UpdateSky reads. Motion
            // and sky produce the textures UpdateBlurInputs binds. OrderEffectsPrep runs last so
            // it sees every buffer added in this pass.
            UpdatePatch(main, windows);
            UpdateMotion(main, windows);
            UpdateSky(main, windows);
            UpdateBlurInputs(main);
            OrderEffectsPrep(main);
        }

        void FillCache(WindowState s, PortalWindow w, Camera cam, in Matrix4x4 m, float viewScale, Vector3 camPos,
            Quaternion camRot, Rect rect, RenderTexture target, in TierParams p)
        {
            int frame = Time.frameCount;
            var c = s.Cache;
            // Snapshot of this render's camera and texture, tagged with the frame.
            c.VP = cam.projectionMatrix * cam.worldToCameraMatrix;
            c.MainVP = _frameVP;
            c.Pair = m;
            c.PairBase = PortalMath.Pair(w.Frame, w.Partner.Frame);
            c.ViewScale = viewScale;
            c.Eye = camPos;
            c.Forward = camRot * Vector3.forward;
            c.Near = cam.nearClipPlane;
            c.Far = cam.farClipPlane;
            c.Rect = rect;
            c.Width = target.width;
            c.Height = target.height;
            c.Frame = frame;
            c.Time = Time.unscaledTime;
            // The state's own pixel count wins, else the rect's area in screen pixels.
            c.RectPx = s.RectPx > 0 ? s.RectPx : Mathf.RoundToInt(rect.width * rect.height * _main.pixelWidth * _main.pixelHeight);
            c.Tier = p.Tier;
            c.Slot = s.Slot;
            c.ZNear = c.Near;
            c.ZFar = c.Far;
            c.StatsKnown = false;
            // The stats index from another frame is dropped.
            if (c.StatsFrame != frame) c.StatsIndex = -1;
            c.Ao = p.Ao;
            c.PointLightShadows = p.PointLightShadows;
            c.ShadowDistanceCap = p.ShadowDistanceCap;
            c.ShadowCascadesCap = p.ShadowCascadesCap;
        }

        WindowComposite DrivingComposite => Pipeline == null ? null : Pipeline.Composite as WindowComposite;

        internal bool IdsDrawnThisFrame => _idsDrawnFrame == Time.frameCount;

        static bool AnyWindowInView(IList<PortalWindow> windows)
        {
            // True when any window rendered this frame, or has a visibility id and lies in the
            // frustum.
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                if (w.RenderedThisFrame) return true;
                var s = w.State;
                if (s != null && s.VisId != 0 && s.InFrustum) return true;
            }
            return false;
        }

        void DropSkyAlias()
        {
            // Forgets the borrowed texture without destroying it.
            if (!_skyAlias) return;
            SkyDepthTexture = null;
            _skyAlias = false;
        }

        void DropViewAlias()
        {
            if (!_viewAlias) return;
            ViewDepthTexture = null;
            _viewAlias = false;
        }

        void DropMaskAlias()
        {
            if (!_maskAlias) return;
            WindowMaskTexture = null;
            _maskAlias = false;
        }

        void CountCompositeDraws(int n)
        {
            // Zero draws do not reach the composite.
            if (n > 0) DrivingComposite?.CountDraws(n);
        }

        internal static string DescribeVirtual()
        {
            // Means are divided by the render count, and show 0 before the first render.
            return string.Format("virtual windows: {0} renders, {1} declined ({2}), {3} errors ({4}), ",
                       LabVirtualRenders, LabVirtualDeclined, LabVirtualWhy, LabVirtualErrors, LabVirtualError)
                + string.Format("last {0:0.000} ms (cull {1:0.000} ms, buffer {2:0.000} ms, {3} draws), mean {4:0.000} ms ",
                       LabVirtualMs, LabVirtualBeginMs, LabVirtualCbMs, LabVirtualDraws,
                       LabVirtualRenders > 0L ? LabVirtualMsSum / LabVirtualRenders : 0d)
                + string.Format("(buffer {0:0.000} ms, {1:0.0} draws); ",
                       LabVirtualRenders > 0L ? LabVirtualCbMsSum / LabVirtualRenders : 0d,
                       LabVirtualRenders > 0L ? (double)LabVirtualDrawsSum / LabVirtualRenders : 0d)
                + WindowScreenShadows.Describe();
        }

        bool VirtualPicks(PortalWindow w)
        {
            // Needs the flag, the content and the picker, and the picker's consent for this
            // window.
            return WindowFlags.Virtual && ScreenContent != null && ScreenPick != null && ScreenPick(w);
        }

        RenderTexture RenderTopLevel(PortalWindow w, Rect rect, out Rect texRect)
        {
            // Falls back to the camera path when the virtual render returns null.
            if (VirtualPicks(w))
            {
                var rt = RenderVirtual(w, rect, out texRect);
                if (rt != null) return rt;
            }
            return RenderLevel(w, _frameEye, _frameRot, rect, 0, null, out texRect);
        }

        void VirtualLast()
        {
            if (!WindowFlags.Virtual || ScreenContent == null || ScreenPick == null) return;
            int count = _due.Count;
            // Moves picked windows to the end in their order, checking each element once. [A*, B,
            // C*, D] becomes [B, D, A*, C*].
            for (int moved = 0, i = 0; i < count - moved; i++)
            {
                var d = _due[i];
                if (!ScreenPick(d.w)) continue;
                _due.RemoveAt(i);
                _due.Add(d);
                moved++;
                i--;
            }
        }

        void VirtualFrame()
        {
            // Turning the flag off frees the screen's render targets.
            if (!WindowFlags.Virtual && _screen != null && _screen.HasTargets) _screen.ReleaseTargets();
        }

        public void VirtualMainRendered(Camera main, Light sun, int res)
        {
            if (!WindowFlags.Virtual || _screen == null) return;
            // A failure reading the game camera's cascades is logged at most every 10 seconds.
            try { _screen.Shadows.Capture(main, sun, res); }
            catch (Exception e)
            { WindowLog.WarnEvery("PortalRenderer.VirtualCapture", 10f, "Win.Virtual: reading the game camera's sun cascades failed: " + e.Message); }
        }

        /// <summary>
        /// Looks once for the shader: a dorlavan.bundle rebuilt without it
        /// leaves the windows on ordinary renders with one warn, not gone
        /// windows.
        /// </summary>
        bool EnsureScreen()
        {
            // Returns the existing screen's readiness, or false after one failed attempt.
            if (_screen != null) return _screen.Ready;
            if (_screenLooked) return false;
            _screenLooked = true;
            // The host's loader comes first; when it fails or returns null, the shader is looked
            // up by name.
            try { _screenShader = ScreenShaderLoader?.Invoke(); }
            catch (Exception e)
            { WindowLog.Warn("Win.Virtual: loading the WindowScreen shader failed (" + e.Message + "); windows render through their cameras."); }
            var shader = _screenShader != null ? _screenShader : Shader.Find("Hidden/DorlaVan/WindowScreen");
            if (shader == null)
            { WindowLog.Warn("Win.Virtual: no WindowScreen shader (a dorlavan.bundle built before it); windows render through their cameras."); return false; }
            _screen = new WindowScreen(shader);
            if (!_screen.Ready)
                WindowLog.Warn("Win.Virtual: the WindowScreen shader is missing passes or unsupported; windows render through their cameras.");
            return _screen.Ready;
        }

        /// <summary>
        /// Counts a decline and keeps the latest reason.
        /// </summary>
        void Decline(string why) { LabVirtualDeclined++; LabVirtualWhy = why; }

        /// <summary>
        /// Renders the window's exit with no camera at all, through the screen
        /// pass. Windows the pass declines return null and render through
        /// cameras.
        /// </summary>
        UnityEngine.RenderTexture RenderVirtual( PortalWindow w, Rect rect, out Rect texRect )
        {
            // The snapped rect is returned even when the call declines.
            texRect = PortalMath.SnapToPixels( rect, _texW, _texH );
            _lastDepth = _lastNormal = null;
            if ( texRect.width <= 0f || texRect.height <= 0f ) return null;
            var main = _main;
            if ( !EnsureScreen() ) { Decline( "no WindowScreen shader" ); return null; }
            // Requires an HDR deferred game camera, full resolution, no shorter far clip, an
            // unscaled view and an eye clear of the exit plane.
            if ( main == null || !main.allowHDR || main.actualRenderingPath != RenderingPath.DeferredShading )
            { Decline( "the game camera is not HDR deferred" ); return null; }
            if ( _texW != main.pixelWidth || _texH != main.pixelHeight )
            { Decline( "a window resolution scale (Window.Resolution)" ); return null; }
            if ( Settings.FarClip < main.farClipPlane ) { Decline( "a window far clip (Window.FarClip)" ); return null; }
            var exit = w.Partner.Frame;
            var pair = PortalMath.View( w.Frame, exit, _frameEye, out var viewScale );
            if ( Mathf.Abs( viewScale - 1f ) > 1e-5f ) { Decline( "a scaled view (an exit smaller than the entry)" ); return null; }
            var eye = pair.MultiplyPoint3x4( _frameEye );
            var rot = PortalMath.Rotation( pair ) * _frameRot;
            float near = main.nearClipPlane, far = main.farClipPlane;
            float side = exit.SignedDistance( eye );
            if ( Mathf.Abs( side ) <= near + 0.05f ) { Decline( "the eye at the exit plane" ); return null; }
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var flip = Matrix4x4.Scale( new Vector3( 1f, 1f, -1f ) );
            var worldToCam = Matrix4x4.TRS( eye, rot, Vector3.one ).inverse;
            var view = flip * worldToCam;
            // Main non-jittered projection with the jitter added as a clip-space offset.
            var mp = main.nonJitteredProjectionMatrix;
            mp.m02 += 2f * Settings.Jitter.x;
            mp.m12 += 2f * Settings.Jitter.y;
            var n = side > 0f ? -exit.Forward : exit.Forward;
            // The oblique plane: the same CameraSpacePlane + Oblique the camera
            // path gives its camera.
            var oblique = PortalMath.Oblique( mp, PortalMath.CameraSpacePlane( view, exit.Center, n, 0.01f ) );
            // Culling planes for the rect and for the full view; both arrays are reused on every
            // call.
            var rectVP = PortalMath.Scissor( texRect ) * mp * view;
            var planes = _virtualPlanes;
            var full = _virtualFull;
            GeometryUtility.CalculateFrustumPlanes( rectVP, planes );
            GeometryUtility.CalculateFrustumPlanes( mp * view, full );
            var s = Pipeline != null ? WindowState.For( w ) : null;
            var v = new VirtualView
            {
                Window = w, Exit = exit, Eye = eye, Rotation = rot, Forward = rot * Vector3.forward,
                Pair = pair, View = view, Proj = mp, Oblique = oblique, Rect = texRect,
                Width = _texW, Height = _texH, Near = near, Far = far, FieldOfView = main.fieldOfView,
                CullingMask = main.cullingMask, ViewPlanes = planes, FullPlanes = full,
                ExitPlane = new Vector4( n.x, n.y, n.z, -Vector3.Dot( n, exit.Center ) ),
                ShadowDistance = QualitySettings.shadowDistance,
                HasState = s != null
            };
            int tw = Mathf.Max( 1, Mathf.RoundToInt( texRect.width * _texW ) );
            int th = Mathf.Max( 1, Mathf.RoundToInt( texRect.height * _texH ) );

            // Color, depth and normal are temporaries of this frame.
            var color = Temp( tw, th );
            var depth = Temp( tw, th, RenderTextureFormat.RFloat );
            var normal = Temp( tw, th, RenderTextureFormat.ARGB2101010 );
            depth.filterMode = WindowFlags.PointDepth ? FilterMode.Point : FilterMode.Bilinear;

            // The frustum is registered before rendering and removed if the render fails.
            var frustum = FrustumOf( in rectVP );
            Frusta.Add( frustum );
            ViewPositions.Add( eye );
            System.Array.Copy( frustum, w.ViewFrustum, 6 );
            w.ViewPos = eye;
            w.HasView = true;
            w.DepthScale = 1f;
            if ( s != null )
            {
                s.Slot = -1;
                FillVirtualCache( s, w, in pair, eye, rot, texRect, color, rectVP, near, far );
            }
            bool ok = false, raised = false, configured = false;
            long renderStart = 0, renderEnd = 0;
            string why = null;
            try
            {
                Shader.SetGlobalVector( s_viewport, new Vector4( texRect.x, texRect.y, texRect.width, texRect.height ) );
                raised = true;
                BeforeRender?.Invoke( w, pair, eye );
                InWindowRender = true;
                WindowRenderLevel = 0;
                // Set before Begin, so End runs in finally even when Begin declines or throws.
                configured = true;
                long tb = System.Diagnostics.Stopwatch.GetTimestamp();
                bool began = ScreenContent.Begin( in v, out why );
                LabVirtualBeginMs = (System.Diagnostics.Stopwatch.GetTimestamp() - tb) * s_camTickMs;
                if ( !began ) why = why ?? "the content declined";
                else
                {
                    renderStart = System.Diagnostics.Stopwatch.GetTimestamp();
                    ok = _screen.Render( in v, ScreenContent, color, depth, normal, out why );
                    renderEnd = System.Diagnostics.Stopwatch.GetTimestamp();
                }
            }
            catch ( Exception e )
            {
                ok = false;
                LabVirtualErrors++; LabVirtualError = e.GetType().Name + ": " + e.Message;
                WindowLog.WarnEvery( "PortalRenderer.Virtual", 10f,
                    "Win.Virtual: a window drawn without a camera failed (its slot camera renders it): " + e );
            }
            finally
            {
                if ( configured ) { try { ScreenContent.End(); } catch ( Exception e ) { WindowLog.WarnEvery( "PortalRenderer.VirtualEnd", 10f, "Win.Virtual: the content's End failed: " + e.Message ); } }
                InWindowRender = false;
                if ( raised ) AfterRender?.Invoke( w, pair, eye );
                Shader.SetGlobalVector( s_viewport, FullViewport );
            }
            // On failure, the registration is undone, the cache invalidated and null returned; the
            // caller then renders through a camera.
            if ( !ok )
            {
                if ( why != null ) Decline( why );
                Frusta.RemoveAt( Frusta.Count - 1 );
                ViewPositions.RemoveAt( ViewPositions.Count - 1 );
                if ( s != null ) { s.Cache.Frame = -100; s.Invalid |= WindowInvalid.NoCache; }
                return null;
            }
            // Total and buffer times feed the last and mean figures of DescribeVirtual.
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * s_camTickMs;
            double cbMs = (renderEnd - renderStart) * s_camTickMs;
            LabVirtualRenders++; LabVirtualMs = ms; LabVirtualCbMs = cbMs;
            LabVirtualMsSum += ms; LabVirtualCbMsSum += cbMs;
            LabVirtualDraws = _screen.LastDraws;
            LabVirtualDrawsSum += _screen.LastDraws;
            RendersLastFrame++;
            _lastDepth = depth;
            _lastNormal = normal;
            return color;
        }

        Plane[] FrustumOf( in Matrix4x4 vp )
        {
            // Same pooled indexing as Frustum, but from a matrix.
            int i = Frusta.Count;
            while ( _frustumPool.Count <= i ) _frustumPool.Add( new Plane[ 6 ] );
            GeometryUtility.CalculateFrustumPlanes( vp, _frustumPool[ i ] );
            return _frustumPool[ i ];
        }
        readonly Plane[] _virtualPlanes = new Plane[ 6 ], _virtualFull = new Plane[ 6 ];

        /// <summary>
        /// What the cache holds for a window drawn without a camera: slot -1.
        /// </summary>
        void FillVirtualCache( WindowState s, PortalWindow w, in Matrix4x4 m, Vector3 camPos,
            Quaternion camRot, Rect rect, RenderTexture target, in Matrix4x4 rectVP, float near, float far )
        {
            var c = s.Cache;
            // Parameters are read from the state here, not passed in.
            var p = s.ParamsNow( Time.frameCount );
            c.VP = rectVP;
            c.MainVP = _frameVP;
            c.Pair = m;
            c.PairBase = PortalMath.Pair( w.Frame, w.Partner.Frame );
            c.ViewScale = 1f;
            c.Eye = camPos;
            c.Forward = camRot * Vector3.forward;
            c.Near = near; c.Far = far;
            c.Rect = rect;
            c.Width = target.width; c.Height = target.height;
            c.Frame = Time.frameCount;
            c.Time = Time.unscaledTime;
            c.RectPx = s.RectPx > 0 ? s.RectPx : Mathf.RoundToInt( rect.width * rect.height * _main.pixelWidth * _main.pixelHeight );
            c.Tier = p.Tier;
            c.Slot = -1;
            c.ZNear = near; c.ZFar = far;
            c.StatsKnown = false;
            if ( c.StatsFrame != c.Frame ) c.StatsIndex = -1;
            c.Ao = p.Ao;
            c.PointLightShadows = p.PointLightShadows;
            c.ShadowDistanceCap = p.ShadowDistanceCap;
            c.ShadowCascadesCap = p.ShadowCascadesCap;
        }

        void DestroyVirtual()
        {
            _screen?.Dispose();
            _screen = null;
            // Resetting the look flag lets a later call try to create the screen again.
            _screenLooked = false;
        }

        void DestroyPlan()
        {
            // Clears Pipeline and Hook.
            Pipeline = null;
            Hook = null;
        }

        void DestroyComposite()
        {
            // Drops borrowed textures without destroying them and forgets the composite's aux
            // targets.
            DropSkyAlias();
            DropViewAlias();
            DropMaskAlias();
            _auxThisFrame = false;
            _auxFogPatched = _auxViewPatched = null;
        }
    }
}
