/*
 * Drives the portal windows from one persistent Unity object: Ensure creates it on demand, Awake
 * wires the window renderer's callbacks, the global camera hooks and the graphics-settings event,
 * and OnDestroy undoes all of that and releases what was built. Each Update finds the game camera,
 * refreshes every PortalLink and rebuilds the active list and the window-to-link map from them.
 * When any link is live, it then updates the player, wakes areas behind windows in view and pulls
 * auto-pickup items through windows. HideBehindExit and ShowBehindExit form a pair that must
 * bracket each window view, and a Harmony prefix reruns the game's sun shafts per window sun and
 * mixes the results by window mask. Effects and lab code read the renderer's depth and motion
 * textures only for the main camera.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    public sealed partial class PortalSystem : MonoBehaviour
    {
        /// <summary>
        /// The one live instance, set by Ensure; OnDestroy clears it only while it still points at
        /// the object being destroyed.
        /// </summary>
        internal static PortalSystem Instance;

        /// <summary>
        /// While true the sun shafts prefix lets the game's effect run unchanged.
        /// </summary>
        internal static bool Suspended;

        /// <summary>
        /// When set, MotionFor hands out no motion texture even on frames where the renderer made
        /// one.
        /// </summary>
        internal static bool LabTaaOwnMotion;

        internal static bool LabMotionScreenAlways;

        internal static bool LabStrictJump;

        internal static bool LabFollowersStay;

        internal static Action LabBeforeWindows;

        internal static Action LabAfterWindows;

        internal static bool LabNoGrass;

        internal static bool LabNoFarTerrain;

        internal static bool LabNoCarry;

        internal static bool LabNoPlayerGlobals;

        internal static bool LabNoNetRef;

        internal static bool LabNoSkyOcclusion;

        internal static bool LabNoFitBounds;

        internal bool JitteredAtPreCull;

        internal int JitterTaaFrames;

        internal int JitterMisses;

        private Camera _taaCamera;

        private UnityEngine.PostProcessing.PostProcessingBehaviour _taaPost;

        internal static bool LabGameFogOnWindow;

        internal static bool LabOldLod;

        internal static bool LabResetTemporal;

        internal static bool LabPlaneDepthForEffects;

        /// <summary>
        /// Chooses what LabTaaDepthFor returns: 1 gives the view depth, 2 the plane depth, any
        /// other value null.
        /// </summary>
        internal static int LabTaaDepth;

        internal static bool LabTaaInputs;

        /// <summary>
        /// Indices into the TaaInputs counters that CountTaaInputs fills; TaaInCount is the number
        /// of slots.
        /// </summary>
        internal const int TaaInFrames = 0;

        internal const int TaaInViewFrames = 1;

        internal const int TaaInGlobalDepthView = 2;

        internal const int TaaInGlobalDepthPlane = 3;

        internal const int TaaInGlobalDepthOther = 4;

        internal const int TaaInDepthView = 5;

        internal const int TaaInDepthPlane = 6;

        internal const int TaaInDepthOther = 7;

        internal const int TaaInMotionFrames = 8;

        internal const int TaaInGlobalMotionOurs = 9;

        internal const int TaaInGlobalMotionOther = 10;

        internal const int TaaInMotionOurs = 11;

        internal const int TaaInMotionOther = 12;

        internal const int TaaInCount = 13;

        /// <summary>
        /// Last global depth texture CountTaaInputs saw that was neither the view nor the plane
        /// depth; it may be null and is overwritten on each such frame.
        /// </summary>
        internal Texture TaaInOtherDepth;

        /// <summary>
        /// Last global motion texture CountTaaInputs saw that was not the renderer's own; it may be
        /// null and is overwritten on each such frame.
        /// </summary>
        internal Texture TaaInOtherMotion;

        internal static int LabShadowRes;

        private Light _shadowResLight;

        private int _shadowResWas;

        internal int RendersLastFrameForLab =>
            _renderer.RendersLastFrame;

        internal Camera WindowCamera =>
            _renderer.Camera;

        internal PortalRenderer Renderer =>
            _renderer;

        internal int CameraJumpsForLab =>
            _renderer.JumpsSeen;

        /// <summary>
        /// Null on frames where the renderer produced no motion texture, so a stale texture from an
        /// earlier frame is never handed out.
        /// </summary>
        internal RenderTexture MotionForLab
        {
            get
            {
                if (!_renderer.MotionThisFrame)
                {
                    return null;
                }
                return _renderer.MotionTexture;
            }
        }

        /// <summary>
        /// Only the main game camera gets the motion texture, only when the renderer made one this
        /// frame, and only while LabTaaOwnMotion is off; every other camera gets null.
        /// </summary>
        internal RenderTexture MotionFor(Camera cam)
        {
            if (!cam || cam != _main || !_renderer.MotionThisFrame || LabTaaOwnMotion)
            {
                return null;
            }
            return _renderer.MotionTexture;
        }

        internal Vector2 JitterForLab =>
            _settings.Jitter;

        /// <summary>
        /// ShowBehindExit runs first, so the hidden lists hold only this entry's renderers and each
        /// remembered shadow mode is the renderer's own rather than ShadowsOnly from an earlier
        /// hide.
        /// </summary>
        internal void LabHideBehindExit(PortalWindow entry, Vector3 camPos)
        {
            ShowBehindExit();
            HideBehindExit(entry, camPos);
        }

        internal void LabShowBehindExit()
        {
            ShowBehindExit();
        }

        internal const float PlayerRefHeight = 1f;

        private PortalRenderer _renderer;

        private Camera _main;

        private Vector3 _playerLast;

        private global::Player _playerTracked;

        private float _blockedMessageAt;

        private bool _loggedCamera;

        private float _statNext;

        private int _statFrames;

        private int _statRenders;

        private long _statTicks;

        /// <summary>
        /// Layer mask for the "item" layer, read once in Awake.
        /// </summary>
        private int _itemMask;

        internal static int LabExitShadowCasters;

        private Transform _movedVisual;

        private Vector3 _visualPos;

        private Vector3 _visualScale;

        private Quaternion _visualRot;

        private UnityEngine.PostProcessing.PostProcessingBehaviour _fog;

        private UnityEngine.PostProcessing.PostProcessingProfile _fogProfile;

        private const int MaxShaftChains = 4;

        private const float SameSunAt = 0.002f;

        private const float SameSunColor = 0.004f;

        private Camera _shaftMasksOn;

        private Camera _shaftsCamera;

        private global::UnityStandardAssets.ImageEffects.SunShafts _shaftsOf;

        private RenderTexture _ownAllMask;

        private Texture _allMask;

        private Material _shaftsUtil;

        private Shader _shaftsShader;

        private Texture2D _nearDepth;

        private int _chainCount;

        private float _farSunsSweepAt;

        internal static int LabShaftChains;

        internal static long LabShaftMasks;

        private AmplifyOcclusionEffect _occlusion;

        private AmplifyOcclusionEffect _occlusionFrom;

        private bool _occlusionNoFilter;

        private float _occlusionFullAt;

        internal static int LabRenderGroups;

        private Vector3 _lightReference;

        private const float LightLead = 20f;

        private float _rankErrorAt;

        internal static int LabLightPlaces;

        private const float AheadMinTurn = 10f;

        private const float AheadMaxTurn = 45f;

        private int _aheadCount;

        private int _aheadVersion;

        private float _aheadSin;

        private float _aheadMove;

        internal static long LabAheadViews;

        private const float ViewCell = 64f;

        private Vector3 _viewsFirst;

        private Vector3 _viewsLast;

        private bool _viewsWide;

        private GameCamera _gameCamera;

        private Vector3 _lastCamAt;

        private bool _arriveThrough;

        private float _errorLogAt;

        private bool _windowBatch;

        private float _viewWatchSweepAt;

        internal static int LabViewInvalidations;

        private bool _particleSpaceMoved;

        private bool _boundsFitted;

        private Vector3 _boundsAt;

        private Vector4 _netRefPos;

        private FarTerrain _shownTerrain;

        private ZDO _setUpArea;

        private FarTerrain _keptTerrain;

        private bool _gameTerrainHidden;

        private Vector4 _playerPosition;

        private Vector4 _playerOldPosition;

        private bool _playerGlobalsMoved;

        private const int GrassPerFrame = 2;

        private const double GrassBudgetMs = 1.5;

        private int _grassTurn;

        internal static int LabGrassGrown;

        private const float GrassByPortal = 8f;

        private const int GrassTouchesPerFrame = 4;

        internal static long LabGrassTouched;

        internal static long LabGrassAheadGrown;

        private bool _probeShowing;

        private const float SizeListSeconds = 1f;

        private const int SizeListsPerFrame = 2;

        private const float SizeGrow = 2f;

        private const float SizeMove = 10f;

        private int _sizeListsInFrame;

        internal static long LabParticlesSized;

        private int _shadowResGame;

        private bool _dumpRequested;

        private string _dumpDir;

        private int _dumpFrames;

        private int _traceFrames;

        private bool _lastThrough;

        private Transform _mainMovedVisual;

        private Vector3 _mainVisualPos;

        private Quaternion _mainVisualRot;

        private Vector4 _mainNetRefPos;

        private bool _mainNetRefMoved;

        private bool _mainFollowersMoved;

        private bool _mainEnvApplied;

        private bool _probeRenderSet;

        private Rigidbody _interpolationBody;

        private RigidbodyInterpolation _interpolationMode;

        internal static int LabCreaturesThrough;

        internal static int LabPlayerCrossings;

        private float _crossSweepAt;

        internal static long LabCrossingCopies;

        internal static int LabCrossingBodies;

        private const float CreatureReach = 8f;

        private const float VehicleReach = 24f;

        private const float StraddleSlack = 0.05f;

        private const float OverMargin = 0.1f;

        private const float BodyRelist = 10f;

        private const float CrossCell = 32f;

        private PortalLink _exitGrace;

        private float _exitGraceUntil;

        private float _ignoredClearAt;

        private const float WallCell = 32f;

        private const float ItemReach = 4f;

        internal static long LabItemWallQueries;

        internal Vector3 LabArmStart;

        internal Vector3 LabArmEye;

        internal Vector3 LabArmEnd;

        internal int LabArmFrame;

        private const float SteerDistance = 2.5f;

        private const float SteerClearance = 0.5f;

        private WindowManager _manager;

        private float _pipelineErrorAt;

        private float _prewarmCheckAt;

        internal static int LabPrewarmCameras;

        internal static int LabPrewarmAo;

        internal static int LabPrewarmFog;

        private WindowScreenContent _screenContent;

        /// <summary>
        /// Reading Active goes through Live, so dead links are pruned before callers see the list.
        /// </summary>
        internal IReadOnlyList<PortalLink> Active =>
            Live();

        /// <summary>
        /// Walks backwards so RemoveAt does not shift an unchecked element into the current index.
        /// It drops links whose own window, partner or partner window is null, and returns the same
        /// list object, so the pruning stays in _active.
        /// </summary>
        private List<PortalLink> Live()
        {
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                PortalLink link = _active[i];
                if (link == null || link.Window == null || link.Partner == null || link.Partner.Window == null)
                {
                    _active.RemoveAt(i);
                }
            }
            return _active;
        }

        /// <summary>
        /// Repeated calls do nothing once an instance exists. DontDestroyOnLoad keeps the object
        /// across scene loads, and AddComponent runs Awake before Instance is assigned.
        /// </summary>
        internal static void Ensure()
        {
            if (Instance != null)
            {
                return;
            }
            GameObject go = new GameObject("DorlaVanSystem");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<PortalSystem>();
        }

        private void Awake()
        {
            // The renderer's callbacks are wired here, before any camera hook is added, so the
            // first window render already runs the system's before and after steps.
            _renderer = new PortalRenderer(_settings)
            {
                BeforeRender = BeforeWindowRender,
                AfterRender = AfterWindowRender,
                BeforePlainRender = ProxyDraw.BeforePlain
            };
            _settings.MinNear = PlayerNear;
            _settings.KeepOwnMotion = PlayerRenderers;
            _itemMask = LayerMask.GetMask("item");
            // Camera.onPreCull and onPostRender fire for every camera in the scene; both are
            // removed again in OnDestroy.
            Camera.onPreCull += MainPreCull;
            Camera.onPostRender += MainPostRender;
            GraphicsSettingsManager.GraphicsSettingsChanged += GraphicsSettingsChanged;
            BindRenderOrder();
            InitWindowPipeline();
            FarShieldDome.Install();
        }

        /// <summary>
        /// Undoes Awake: unhooks the events, restores game state that window rendering changed,
        /// puts back moved crossing objects and releases the renderer, textures and caches.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= MainPreCull;
            Camera.onPostRender -= MainPostRender;
            GraphicsSettingsManager.GraphicsSettingsChanged -= GraphicsSettingsChanged;
            FarEnvironment.Restore();
            FarMist.Hide();
            if (_probeRenderSet)
            {
                ProbeRenderDone();
            }
            DisposeWindowPipeline();
            FogCommandBuffer.Clear();
            AoSync.Clear();
            FarGrassSubmit.Clear();
            BaseView.Clear();
            FarShieldDome.Clear();
            PutBack(_crossMoved);
            PutBack(_crossMain);
            BaseView.Crossing.Clear();
            ClearShafts();
            _renderer?.Destroy();
            WindowTextures.Clear();
            FrameCache.Flush();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // This timestamp is handed to Areas.ArrivalFrameDone at the end of Update as the start
            // of this frame's update work.
            long updateStart = Stopwatch.GetTimestamp();
            FindGameCamera();
            WindowTextures.InWindow = false;
            WindowTextures.Sweep();
            FarWorld.Update();
            Areas.Update();
            FarFreeze.Update(Areas);
            // Every link is refreshed before any IsActive is read, so a link's test sees its
            // partner's state for this frame; the list and map are then rebuilt from scratch each
            // frame.
            _active.Clear();
            for (int i = 0; i < PortalLink.All.Count; i++)
            {
                PortalLink.All[i].Refresh();
            }
            _byWindow.Clear();
            foreach (PortalLink link in PortalLink.All)
            {
                if (link.IsActive && link.Window != null && link.Partner.Window != null)
                {
                    _active.Add(link);
                    // The map is keyed by a link's own window; HideBehindExit looks up
                    // entry.Partner, so it finds the link whose own window is the exit.
                    _byWindow[link.Window] = link;
                }
            }
            FarWorld.UpdateAreas(this);
            // Player tracking, waking and pickup across windows run only when at least one link is
            // live.
            if (Live().Count > 0)
            {
                UpdatePlayer();
                WakeInSight();
                AutoPickupAcross();
            }
            if (FarFlags.ParticleWindowGate || _farParticles.Gating)
            {
                _farParticles.Gate(this);
            }
            Areas.ArrivalFrameDone(updateStart);
        }

        /// <summary>The game camera the windows follow, found again whenever the game makes a new one.</summary>
        private void FindGameCamera()
        {
            // Resolves the camera again when GameCamera.instance changes or the cached camera is
            // gone; the camera details are logged only on the first success.
            if (_gameCamera == GameCamera.instance && _main != null) return;
            _gameCamera = GameCamera.instance;
            _main = _gameCamera != null ? _gameCamera.GetComponent<Camera>() : null;
            if (_main == null || _loggedCamera) return;
            _loggedCamera = true;
            Plugin.Debug($"Game camera {_main.name}: field of view {_main.fieldOfView:0}, clip {_main.nearClipPlane:0.##}..{_main.farClipPlane:0} m, "
                + $"{_main.pixelWidth}x{_main.pixelHeight}, {_main.actualRenderingPath}");
        }

        /// <summary>
        /// Pickup is skipped when the reach option or the game's own auto pickup is off, or the
        /// player is teleporting or dead.
        /// </summary>
        private void AutoPickupAcross()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.Reach.Value || (s_autoPickupOn != null && !(bool)s_autoPickupOn.GetValue(null)) || p.IsTeleporting() || p.IsDead())
            {
                return;
            }
            float range = p.m_autoPickupRange;
            // The pickup centre sits 1 m above the player's feet; it is mapped through each near
            // window into the exit's space as the ghost point.
            Vector3 center = p.transform.position + Vector3.up;
            foreach (PortalLink link in Live())
            {
                // A window counts when its centre is within pickup range plus the larger half
                // size, e.g. range 2 and half size 1 by 1.5 give 3.5 m.
                if (Vector3.Distance(center, link.Frame.Center) > range + Mathf.Max(link.Frame.HalfSize.x, link.Frame.HalfSize.y) || !Readiness.CanThrow(link))
                {
                    continue;
                }
                PortalFrame target = link.Partner.Frame;
                Vector3 ghost = PortalMath.Pair(link.Frame, target).MultiplyPoint3x4(center);
                // The sign of the ghost's distance to the exit plane; items whose distance has the
                // same sign (product above zero) are skipped, so only items on the other side of
                // the exit plane, or on it, are taken.
                float mine = target.SignedDistance(ghost);
                int hits = Physics.OverlapSphereNonAlloc(ghost, range, _pickupHits, s_autoPickupMask(p));
                for (int j = 0; j < hits; j++)
                {
                    Rigidbody rb = _pickupHits[j].attachedRigidbody;
                    ItemDrop drop = rb != null ? rb.GetComponent<ItemDrop>() : null;
                    if (drop == null || !drop.m_autoPickup || drop.IsPiece() || !drop.GetComponent<ZNetView>().IsValid() || target.SignedDistance(drop.transform.position) * mine > 0f || PortalReach.Forbidden(drop.m_itemData, link))
                    {
                        continue;
                    }
                    // An item the player cannot pick up yet asks for ownership and is skipped; it
                    // is tried again on a later frame.
                    if (!drop.CanPickup())
                    {
                        drop.RequestOwn();
                        continue;
                    }
                    // Both inventory space and carry weight must allow the item: e.g. item weight
                    // 10, carried 295 and limit 300 give 305, so it stays.
                    if (!p.GetInventory().CanAddItem(drop.m_itemData) || drop.m_itemData.GetWeight() + p.GetInventory().GetTotalWeight() > p.GetMaxCarryWeight())
                    {
                        continue;
                    }
                    float measured = Vector3.Distance(drop.transform.position, ghost);
                    if (measured > range)
                    {
                        continue;
                    }
                    // Under 0.3 m from the ghost the item is picked up; farther out it slides
                    // toward the ghost at 15 m/s, about 0.25 m per frame at 60 fps.
                    if (measured < 0.3f)
                    {
                        p.Pickup(drop.gameObject, true, true);
                    }
                    else
                    {
                        drop.transform.position += (ghost - drop.transform.position).normalized * 15f * Time.deltaTime;
                    }
                }
            }
        }

        /// <summary>
        /// Wakes the area behind each active window that is within render reach plus 10 m and
        /// either closer than 5 m or inside a cone around the view direction.
        /// </summary>
        private void WakeInSight()
        {
            Camera cam = _main;
            if (cam == null)
            {
                return;
            }
            Vector3 eye = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            // Cone half angle is half of the wider of the vertical and horizontal field of view
            // plus 30 degrees, capped at 179: vertical 65 at 16:9 gives about 97 horizontal, so
            // 48.5 + 30 = 78.5 degrees and a dot limit near 0.2.
            float limit = Mathf.Cos(Mathf.Min(Mathf.Max(cam.fieldOfView, Camera.VerticalToHorizontalFieldOfView(cam.fieldOfView, cam.aspect)) * 0.5f + 30f, 179f) * Mathf.Deg2Rad);
            float reach = WindowReach.Render + 10f;
            foreach (PortalLink link in _active)
            {
                Vector3 toward = link.Frame.Center - eye;
                float distance = toward.magnitude;
                if (distance <= reach && (distance < 5f || Vector3.Dot(toward / distance, forward) > limit))
                {
                    Areas.WakeFor(link.PartnerZdo);
                }
            }
        }

        /// <summary>
        /// The window camera gets its own PostProcessingBehaviour and profile on the first call;
        /// later calls reuse them.
        /// </summary>
        private void SyncFog(GameCamera gameCamera)
        {
            UnityEngine.PostProcessing.PostProcessingBehaviour source = gameCamera.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>();
            if (_fog == null)
            {
                _fogProfile = ScriptableObject.CreateInstance<UnityEngine.PostProcessing.PostProcessingProfile>();
                _fog = _renderer.Camera.gameObject.AddComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>();
                _fog.profile = _fogProfile;
            }

            // Fog shows in windows only when the plugin option is on and the game camera has an
            // enabled fog profile; the enabled flags are written only when they change.
            bool on = Plugin.Fog.Value && source != null && source.profile != null && source.profile.fog.enabled;
            if (_fogProfile.fog.enabled != on)
            {
                _fogProfile.fog.enabled = on;
            }
            if (_fog.enabled != on)
            {
                _fog.enabled = on;
            }
            if (on)
            {
                // Settings are copied on every call while fog is on, so changes to the game's fog
                // reach the windows on the next sync.
                _fogProfile.fog.settings = source.profile.fog.settings;
            }
        }

        /// <summary>
        /// Hides the exit window's own renderers and, in near-plane clip mode, nearby renderers
        /// that lie wholly on the camera's side of the exit plane; nothing happens when the exit
        /// has no active link.
        /// </summary>
        private void HideBehindExit(PortalWindow entry, Vector3 camPos)
        {
            if (!_byWindow.TryGetValue(entry.Partner, out PortalLink link))
            {
                return;
            }
            // Own renderers whose bounds top out below 0.3 m above the frame's base are kept
            // visible.
            float baseY = link.Frame.Center.y - link.Frame.BaseDrop + 0.3f;
            bool shadows = WindowFlags.ExitShadows;
            // With exit shadows on, the caster counter is reset once per frame at the first hide
            // of that frame.
            if (shadows && _exitShadowFrame != Time.frameCount)
            {
                _exitShadowFrame = Time.frameCount;
                LabExitShadowCasters = 0;
            }
            foreach (Renderer r in link.OwnRenderers())
            {
                if (r == null || !r.enabled || r.forceRenderingOff)
                {
                    continue;
                }
                if (r.bounds.max.y < baseY)
                {
                    continue;
                }
                // A renderer that already only casts shadows is invisible in the view, so it is
                // left alone.
                if (shadows && r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    continue;
                }
                HideFromView(r, shadows);
            }
            if (Plugin.Clip.Value != PortalClip.NearPlane)
            {
                return;
            }
            PortalFrame frame = link.Frame;
            Vector3 n = frame.Forward;
            // Mathf.Sign returns 1 for zero, so a camera exactly on the plane counts as in front.
            float camSide = Mathf.Sign(frame.SignedDistance(camPos));
            foreach (Renderer r in link.NearbyRenderers())
            {
                if (r == null || !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (shadows && r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    continue;
                }
                Bounds b = r.bounds;
                // Projects the box's extents onto the plane normal, giving how far the box reaches
                // from its centre along it; e.g. normal along z with z extent 0.5 and centre 2 m
                // on the camera's side gives 2 > 0.5, so the box is hidden, while a centre 0.3 m
                // away straddles the plane and stays.
                float reach = Mathf.Abs(n.x) * b.extents.x + Mathf.Abs(n.y) * b.extents.y + Mathf.Abs(n.z) * b.extents.z;
                if (camSide * frame.SignedDistance(b.center) <= reach)
                {
                    continue;
                }
                HideFromView(r, shadows);
            }
        }

        /// <summary>
        /// With shadows, a casting renderer is switched to ShadowsOnly so it leaves the view but
        /// still casts, and its old mode is remembered; any other renderer, including one that
        /// casts no shadows, is turned off outright.
        /// </summary>
        private void HideFromView(Renderer r, bool shadows)
        {
            if (shadows)
            {
                ShadowCastingMode cast = r.shadowCastingMode;
                if (cast == ShadowCastingMode.On || cast == ShadowCastingMode.TwoSided)
                {
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    _shadowOnly.Add((r, cast));
                    LabExitShadowCasters++;
                    return;
                }
            }
            r.forceRenderingOff = true;
            _hidden.Add(r);
        }

        /// <summary>
        /// Restores both kinds of hiding, skipping renderers destroyed in between, and clears the
        /// lists so each hide is undone exactly once.
        /// </summary>
        private void ShowBehindExit()
        {
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            _hidden.Clear();
            foreach ((Renderer renderer, ShadowCastingMode shadows) in _shadowOnly)
            {
                if (renderer != null)
                {
                    renderer.shadowCastingMode = shadows;
                }
            }
            _shadowOnly.Clear();
        }

        /// <summary>
        /// Windows get their own sun shafts only while the plugin option is on and the game
        /// camera's effect exists and is enabled.
        /// </summary>
        private void SyncSunShafts(GameCamera gameCamera)
        {
            global::UnityStandardAssets.ImageEffects.SunShafts source =
                gameCamera.GetComponent<global::UnityStandardAssets.ImageEffects.SunShafts>();
            _settings.WindowSunShafts =
                Plugin.SunShafts.Value && source != null && source.enabled;
        }

        internal void MixWindowShafts(RenderTexture outside, RenderTexture inside, RenderTexture destination)
        {
            _renderer.MixInside(outside, inside, destination);
        }

        /// <summary>
        /// The game's sun shafts on the game camera. Where the windows show a sun of their own the effect runs again
        /// with that sun and the windows' sky depth, and the two pictures are mixed by the window mask: once for each
        /// chain of windows that share a sun (Win.FarShafts), else once for the largest window.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(global::UnityStandardAssets.ImageEffects.SunShafts), "OnRenderImage")]
        private static class WindowShafts
        {
            /// <summary>
            /// Calling the patched method again runs this prefix again, so this flag, set only
            /// inside Run, makes that inner call fall through to the game's own code instead of
            /// recursing.
            /// </summary>
            private static bool s_inner;
            private static readonly int s_cameraDepth = Shader.PropertyToID("_CameraDepthTexture");

            /// <summary>
            /// Returning false skips the game's method, because the prefix has already written
            /// destination itself.
            /// </summary>
            private static bool Prefix(global::UnityStandardAssets.ImageEffects.SunShafts __instance, RenderTexture source, RenderTexture destination)
            {
                PortalSystem sys = Instance;
                if (s_inner || sys == null || Suspended) return true;
                // Chain path: the plain result becomes outside, and each chain mixes outside with
                // its own sun's result by its mask, or by the all-windows mask when it has none.
                // With two chains: plain to A, then A and chain 0 into a temporary B, then B and
                // chain 1 into destination; releasing outside each step frees the previous mix.
                if (sys.FarShaftsPlanned(__instance) && sys.ShaftChainCount > 0)
                {
                    RenderTexture outside = Temp(source);
                    Run(__instance, source, outside, null, null);
                    for (int c = 0; c < sys.ShaftChainCount; c++)
                    {
                        ShaftChain chain = sys.ShaftChainAt(c);
                        RenderTexture inside = Temp(source), mixed = c == sys.ShaftChainCount - 1 ? destination : Temp(source);
                        Texture sky = sys.ChainSky(chain, out RenderTexture temp);
                        Run(__instance, source, inside, chain.Sun, sky);
                        sys.MixShafts(outside, inside, chain.Mask != null ? chain.Mask : sys.ShaftsAllMask, mixed);
                        if (temp != null) RenderTexture.ReleaseTemporary(temp);
                        RenderTexture.ReleaseTemporary(inside);
                        RenderTexture.ReleaseTemporary(outside);
                        outside = mixed;
                    }
                    return false;
                }
                // Otherwise, if the largest window has a sun and sky depth this frame, the game's
                // result and one rerun with that sun are mixed straight into destination; failing
                // that the game's effect runs as usual.
                if (!sys.WindowSun(__instance, out Vector3 sun, out RenderTexture skyDepth)) return true;
                RenderTexture own = Temp(source), through = Temp(source);
                Run(__instance, source, own, null, null);
                Run(__instance, source, through, sun, skyDepth);
                sys.MixWindowShafts(own, through, destination);
                RenderTexture.ReleaseTemporary(own);
                RenderTexture.ReleaseTemporary(through);
                return false;
            }

            /// <summary>
            /// Same size and format as the source, with no depth buffer.
            /// </summary>
            private static RenderTexture Temp(RenderTexture like) => RenderTexture.GetTemporary(like.width, like.height, 0, like.format);

            // The game's effect as it is, or with the sun at another place and another depth for the sky.
            private static void Run(global::UnityStandardAssets.ImageEffects.SunShafts shafts, RenderTexture source, RenderTexture destination, Vector3? sun, Texture depth)
            {
                Transform sunAt = shafts.sunTransform;
                Vector3 was = sunAt.position;
                Texture depthWas = Shader.GetGlobalTexture(s_cameraDepth);
                s_inner = true;
                try
                {
                    if (sun.HasValue) sunAt.position = sun.Value;
                    if (depth != null) Shader.SetGlobalTexture(s_cameraDepth, depth);
                    s_render.Invoke(shafts, new object[] { source, destination });
                }
                finally
                {
                    s_inner = false;
                    sunAt.position = was;
                    Shader.SetGlobalTexture(s_cameraDepth, depthWas);
                }
            }

            private static readonly System.Reflection.MethodInfo s_render =
                HarmonyLib.AccessTools.Method(typeof(global::UnityStandardAssets.ImageEffects.SunShafts), "OnRenderImage");
        }

        internal RenderTexture PlaneDepthFor(Component effect)
        {
            // Only the effect on the main camera gets the plane depth, only when view depth was
            // made this frame and the settings allow it for final effects.
            if (!(_main != null) || effect.gameObject != _main.gameObject || !_renderer.ViewDepthThisFrame || !_settings.ViewDepthForFinalEffects)
            {
                return null;
            }
            return _renderer.PlaneDepthTexture;
        }

        internal RenderTexture ViewDepthFor(Component effect)
        {
            // Like PlaneDepthFor, minus the settings check.
            if (!(_main != null) || effect.gameObject != _main.gameObject || !_renderer.ViewDepthThisFrame)
            {
                return null;
            }
            return _renderer.ViewDepthTexture;
        }

        internal RenderTexture LabTaaDepthFor(Camera cam)
        {
            // Only the main camera gets a texture, and only on frames with view depth.
            if (cam == null || cam != _main || !_renderer.ViewDepthThisFrame)
            {
                return null;
            }
            switch (LabTaaDepth)
            {
            case 1:
                return _renderer.ViewDepthTexture;
            case 2:
                return _renderer.PlaneDepthTexture;
            default:
                return null;
            }
        }

        /// <summary>
        /// Counts, for the main camera only, how often the TAA read the renderer's view depth,
        /// plane depth or something else, and the renderer's motion texture or something else.
        /// </summary>
        internal void CountTaaInputs(Camera cam, Texture globalDepth, Texture readDepth, Texture globalMotion, Texture readMotion)
        {
            if (cam == null || cam != _main)
            {
                return;
            }
            int[] n = TaaInputs;
            n[TaaInFrames]++;
            if (_renderer.ViewDepthThisFrame)
            {
                n[TaaInViewFrames]++;
                RenderTexture viewDepth = _renderer.ViewDepthTexture;
                RenderTexture planeDepth = _renderer.PlaneDepthTexture;
                n[globalDepth != null && globalDepth == viewDepth ? TaaInGlobalDepthView : globalDepth != null && globalDepth == planeDepth ? TaaInGlobalDepthPlane : TaaInGlobalDepthOther]++;
                n[readDepth != null && readDepth == viewDepth ? TaaInDepthView : readDepth != null && readDepth == planeDepth ? TaaInDepthPlane : TaaInDepthOther]++;
                if (globalDepth == null || (globalDepth != viewDepth && globalDepth != planeDepth))
                {
                    TaaInOtherDepth = globalDepth;
                }
            }
            if (_renderer.MotionThisFrame)
            {
                n[TaaInMotionFrames]++;
                RenderTexture motion = _renderer.MotionTexture;
                n[globalMotion != null && globalMotion == motion ? TaaInGlobalMotionOurs : TaaInGlobalMotionOther]++;
                n[readMotion != null && readMotion == motion ? TaaInMotionOurs : TaaInMotionOther]++;
                if (globalMotion == null || globalMotion != motion)
                {
                    TaaInOtherMotion = globalMotion;
                }
            }
        }

        /// <summary>
        /// Casts through up to three segments: each pass finds the nearest window crossing on the
        /// rest of the ray, stops on a solid hit before it, else moves the ray into the partner's
        /// space and goes on; after three crossings it returns false.
        /// </summary>
        internal bool RaycastThrough(Vector3 from, Vector3 dir, float max, int mask, out float distance)
        {
            distance = 0f;
            float walked = 0f;
            PortalLink exited = null;
            for (int pass = 0; pass < 3; pass++)
            {
                float segment = max - walked;
                Vector3 to = from + dir * segment;
                PortalLink crossed = null;
                float hit = float.MaxValue;
                Vector3 entryLocal = default;
                foreach (PortalLink link in Live())
                {
                    // The window the ray just came out of is skipped, so the next pass does not
                    // cross straight back through it.
                    if (link == exited || !link.Frame.Crosses(from, to, out Vector3 local, out float t))
                    {
                        continue;
                    }
                    if (t < hit)
                    {
                        crossed = link;
                        hit = t;
                        entryLocal = local;
                    }
                }
                if (crossed == null)
                {
                    RaycastHit plain;
                    // The first pass uses the query default for triggers, later passes ignore
                    // triggers; on a miss distance is the length already walked.
                    bool found = pass == 0 ? Physics.Raycast(from, dir, out plain, segment, mask) : Physics.Raycast(from, dir, out plain, segment, mask, QueryTriggerInteraction.Ignore);
                    distance = walked + (found ? plain.distance : 0f);
                    return found;
                }
                // t is a fraction of the segment: with max 10 and t 0.3 the window is 3 m away,
                // walked becomes 3 and the next segment is 7.
                float until = hit * segment;
                if (Physics.Raycast(from, dir, out RaycastHit solid, until, mask, QueryTriggerInteraction.Ignore))
                {
                    distance = walked + solid.distance;
                    return true;
                }
                Matrix4x4 matrix = PortalMath.Pair(crossed.Frame, crossed.Partner.Frame);
                from = matrix.MultiplyPoint3x4(entryLocal);
                dir = matrix.MultiplyVector(dir).normalized;
                walked += until;
                exited = crossed.Partner;
            }
            return false;
        }

        /// <summary>
        /// Maps the game's sun through the inverse of the largest window's pair matrix, so the
        /// window shows its sun where the far side's sun would appear; fails unless the effect is
        /// on the main camera and sky depth exists this frame.
        /// </summary>
        internal bool WindowSun(global::UnityStandardAssets.ImageEffects.SunShafts shafts, out Vector3 sunPosition, out RenderTexture skyDepth)
        {
            sunPosition = default;
            skyDepth = _renderer.SkyDepthTexture;
            PortalWindow window = _renderer.LargestWindow;
            if (!(_main != null) || shafts.gameObject != _main.gameObject || !_renderer.SkyDepthThisFrame || window == null || window.Partner == null || shafts.sunTransform == null || skyDepth == null)
            {
                return false;
            }
            Matrix4x4 toMine = PortalMath.Pair(window.Frame, window.Partner.Frame).inverse;
            sunPosition = toMine.MultiplyPoint3x4(shafts.sunTransform.position);
            return true;
        }

        /// <summary>
        /// Records per entry window the sun colour, the direction toward it (negated light forward)
        /// and the frame, overwriting any earlier entry for that window.
        /// </summary>
        private void NoteFarSun(PortalWindow entry)
        {
            EnvMan env = EnvMan.instance;
            Light sun = env != null ? env.m_dirLight : null;
            if (sun == null)
            {
                return;
            }
            _farSuns[entry] = new FarSun
            {
                Color = sun.color,
                Toward = -sun.transform.forward,
                Frame = Time.frameCount
            };
        }

        /// <summary>
        /// True only in the frame whose number _shaftsFrame holds, and only for the effect on the
        /// main camera.
        /// </summary>
        internal bool FarShaftsPlanned(global::UnityStandardAssets.ImageEffects.SunShafts shafts)
        {
            return _shaftsFrame == Time.frameCount && _main != null && shafts != null && shafts.gameObject == _main.gameObject;
        }

        internal int ShaftChainCount =>
            _chainCount;

        internal ShaftChain ShaftChainAt(int i) =>
            _chains[i];

        internal Texture ShaftsAllMask =>
            _allMask;
    }
}
