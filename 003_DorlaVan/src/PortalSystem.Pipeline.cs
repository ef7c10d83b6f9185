/*
 * Sets up, drives and tears down the window render pipeline of PortalSystem, and holds the fields
 * its parts share. InitWindowPipeline builds the manager from the renderer, the _pipeline settings
 * and the loaded assets, then hooks the effect modules to slot camera creation, destruction and
 * each slot or nested render. Once a frame RenderWindows copies the config into _settings and
 * _pipeline, lists the live windows, syncs fog, sun shafts, occlusion and slot effects, plans,
 * then renders the chosen windows as one batch. Its finally block puts the far side's state back
 * even when a render throws. With no manager, rendering falls back to the renderer's RenderAll
 * over every listed window.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    public sealed partial class PortalSystem : MonoBehaviour
    {
        private void ApplyPipelineConfig()
        {
            var c = _pipeline;
            // Nothing is copied until the CpuBudgetMs entry is bound; the other entries below are
            // then read without checks of their own.
            if (Plugin.CpuBudgetMs == null) return;
            // Negative budgets are clamped to zero; the three tier shares pass through as they
            // are.
            c.CpuBudgetMs = Mathf.Max(0f, Plugin.CpuBudgetMs.Value);
            c.GpuBudgetMs = Mathf.Max(0f, Plugin.GpuBudgetMs.Value);
            c.TierA_Share = Plugin.TierAShare.Value;
            c.TierB_Share = Plugin.TierBShare.Value;
            c.TierC_Share = Plugin.TierCShare.Value;
            // A negative render cap becomes zero.
            c.MaxRendersPerFrame = Mathf.Max(0, Plugin.MaxWindowRenders.Value);
        }

        /// <summary>The Window settings, into the fields of the render settings that the renderer reads.</summary>
        private void ApplyRenderConfig()
        {
            var s = _settings;
            s.Resolution = Plugin.Resolution.Value;
            // The reach comes from WindowReach.Render, not straight from a config entry.
            s.MaxDistance = WindowReach.Render;
            // A FarClip of zero or less means no limit: float.MaxValue stands in the settings.
            s.FarClip = Plugin.FarClip.Value > 0f ? Plugin.FarClip.Value : float.MaxValue;
            s.ShadowDistance = Plugin.ShadowDistance.Value;
            s.LodBias = Plugin.LodBias.Value;
            s.Recursion = Plugin.Recursion.Value;
            s.MaxRendersPerFrame = Mathf.Max(0, Plugin.MaxWindowRenders.Value);
            s.ClearFlags = Plugin.Sky.Value;
            s.RenderingPath = Plugin.RenderPath.Value;
            s.Clip = Plugin.Clip.Value;
            s.VirtualDepth = Plugin.VirtualDepth.Value;
            s.FullFrame = Plugin.FullFrame.Value;
            s.Margin = Plugin.Margin.Value;
            s.MotionVectors = Plugin.MotionVectors.Value;
            s.RefreshSmallLess = Plugin.RefreshSmallLess.Value;
        }

        private void InitWindowPipeline()
        {
            try
            {
                // Messages from the window code are logged as warnings by the plugin.
                WindowLog.Sink = m => Plugin.Log.LogWarning(m);
                var assets = WindowAssetLoader.Load(Plugin.Bundle, Plugin.WindowMaterial);
                // The manager is built around _renderer and _pipeline, so what ApplyPipelineConfig
                // writes into _pipeline later is what it plans with.
                _manager = WindowManager.CreateDefault(_renderer, _pipeline, assets);
                // The manager is given the _windows list that PlanWindows and RenderWindows refill
                // every frame.
                _manager.Windows = _windows;
                _manager.World = new WindowWorld(this);
                // Creation hooks run fog, occlusion, grass; destruction hooks run them in reverse,
                // so each module's Detach sees state that later-attached modules have already
                // dropped.
                _manager.OnSlotCameraCreated += FogCommandBuffer.Attach;
                _manager.OnSlotCameraCreated += AoSync.Attach;
                _manager.OnSlotCameraCreated += FarGrassSubmit.Attach;
                _manager.OnSlotCameraDestroyed += FarGrassSubmit.Detach;
                _manager.OnSlotCameraDestroyed += AoSync.Detach;
                _manager.OnSlotCameraDestroyed += FogCommandBuffer.Detach;
                // Before and After are nested the same way: TierEffects runs first before a slot
                // render and last after it, so every other module's After runs while the tier's
                // effects still stand.
                _manager.BeforeSlotRender += TierEffects.Before;
                _manager.BeforeSlotRender += FogCommandBuffer.Before;
                _manager.BeforeSlotRender += AoSync.Before;
                _manager.BeforeSlotRender += FarGrassSubmit.Before;
                _manager.BeforeSlotRender += ProxyDraw.Before;
                _manager.AfterSlotRender += FarGrassSubmit.After;
                _manager.AfterSlotRender += AoSync.After;
                _manager.AfterSlotRender += FogCommandBuffer.After;
                _manager.AfterSlotRender += TierEffects.After;
                // Nested renders get only the tier, grass and proxy hooks; of these, only the tier
                // has a matching After.
                _renderer.BeforeNestedRender += TierEffects.Before;
                _renderer.BeforeNestedRender += FarGrassSubmit.BeforeNested;
                _renderer.BeforeNestedRender += ProxyDraw.BeforeNested;
                _renderer.AfterNestedRender += TierEffects.After;
                // A change to the game's graphics settings and a change of window flags go through
                // the same handler.
                GraphicsSettingsManager.GraphicsSettingsChanged += WindowSettingsChanged;
                WindowFlags.Changed += WindowSettingsChanged;
            }
            catch (Exception e)
            {
                // With _manager null, the rest of the class takes the fallback path: PlanWindows
                // does nothing and RenderChosenWindows renders every window with the plain
                // renderer.
                Plugin.Log.LogError("Window pipeline v2 could not be set up (windows render as before): " + e);
                _manager = null;
            }
            // The screen content is set up whether or not the pipeline could be built.
            InitWindowScreen();
            // Called with _manager possibly null; a failure here is only a warning and leaves the
            // pipeline as it is.
            try { FarGrassSubmit.FrameSync(_manager); }
            catch (Exception e) { Plugin.Log.LogWarning("Grass.Targeted: syncing the engine's GrassMainCameraOnly failed: " + e.Message); }
        }

        private void DisposeWindowPipeline()
        {
            // Unsubscribed before the null check, so the handlers go even when setup failed and
            // _manager is null.
            GraphicsSettingsManager.GraphicsSettingsChanged -= WindowSettingsChanged;
            WindowFlags.Changed -= WindowSettingsChanged;
            if (_manager == null) return;
            try { _manager.Dispose(); }
            catch (Exception e) { Plugin.Log.LogError("Window pipeline v2 dispose: " + e); }
            // Cleared even when Dispose threw, so no disposed manager is used again.
            _manager = null;
        }

        private void WindowSettingsChanged()
        {
            // The manager may be missing; the two static modules are told in any case.
            _manager?.SettingsChanged();
            // Marks AoSync stale, so the next AoSync.FrameSync bumps its version and every slot
            // copy takes the game's occlusion settings over again.
            AoSync.SettingsChanged();
            ProxyDraw.SettingsChanged();
        }

        internal void PlanWindows(GameCamera gameCamera)
        {
            // Planning needs a manager that asks for a plan, a running system, a game camera and
            // an enabled plugin.
            if (_manager == null || !_manager.WantsPlan || Suspended
                || gameCamera == null || Plugin.Enabled == null || !Plugin.Enabled.Value) return;
            // The game camera's Camera is looked up once and kept in _main for the later frames.
            if (_main == null) _main = gameCamera.GetComponent<Camera>();
            if (_main == null) return;
            try
            {
                // Budgets and caps are copied before planning so a changed setting counts in this
                // frame's plan.
                ApplyPipelineConfig();
                _windows.Clear();
                // The list is rebuilt from the live links right before planning, so the plan sees
                // the links as they stand now.
                foreach (var link in Live()) _windows.Add(link.Window);
                _manager.Plan(_main);
            }
            catch (Exception e)
            {
                // Planning errors are logged at most once every ten seconds; the ones in between
                // go unlogged.
                if (Time.unscaledTime >= _pipelineErrorAt)
                {
                    _pipelineErrorAt = Time.unscaledTime + 10f;
                    Plugin.Log.LogError("Window planning failed: " + e);
                }
            }
        }

        private void RenderChosenWindows()
        {
            // The pipeline config is copied again right before rendering the chosen windows.
            if (_manager != null) { ApplyPipelineConfig(); _manager.RenderChosen(_main); }
            else _renderer.RenderAll(_main, _windows);
        }

        /// <summary>
        /// Once a frame, before the game camera culls: the layer distances and the game camera's effects are
        /// taken over, the live windows are listed, planned and rendered as one batch, and the far side's state
        /// set up for the batch is put back once after it. While windows are off the pipeline drops its frame
        /// state and hands its slot cameras back.
        /// </summary>
        private void RenderWindows(GameCamera gameCamera)
        {
            // While windows are off or the system is suspended, no window is rendered.
            if (!Plugin.Enabled.Value || Suspended)
            {
                // _lastWindowRenderFrame is above zero only once a batch has run; setting it to
                // -1000 makes the reset, slot release and culling switch-off happen once per off
                // period, not every frame.
                if (_lastWindowRenderFrame > 0)
                {
                    _lastWindowRenderFrame = -1000;
                    ResetWindowPipeline();
                    ReleaseWindowSlots();
                    WindowLayerCull.Off();
                }
                return;
            }
            LabBeforeWindows?.Invoke();
            ListCrossing();
            ApplyRenderConfig();
            // The game's LOD cross-fade time is read here, before any window render, and
            // GameCrossFadeDuration returns this value afterwards.
            _crossFade = LODGroup.crossFadeAnimationDuration;
            WindowLayerCull.Update(_main);
            _windows.Clear();
            // Filled before the syncs so they see this frame's windows; PlanWindows refills it
            // again before planning.
            foreach (var link in Live()) _windows.Add(link.Window);
            SyncFog(gameCamera);
            SyncSunShafts(gameCamera);
            SyncOcclusion(gameCamera);
            // Runs AoSync.FrameSync and the fog sync before any slot render, so AoSync.Before
            // works from this frame's game occlusion and version.
            SyncSlotEffects(gameCamera);
            PlanWindows(gameCamera);
            FarGrassGate.AfterPlan();
            // While this is set Grouped can be true, letting a far side's state carry from one
            // render of an area to the next.
            _windowBatch = true;
            try
            {
                RenderChosenWindows();
                // The dump renders inside the batch, after the chosen windows, so it sees the
                // far-side state they left set.
                if (_dumpRequested) Dump();
            }
            finally
            {
                // The finally block ends the batch, drops the kept terrain and set-up area,
                // restores the environment and hides the mist even when a render throws; the
                // exception still leaves this method.
                _windowBatch = false;
                KeepTerrain(null);
                _setUpArea = null;
                FarEnvironment.Restore();
                FarMist.Hide();
                // Stamped even after a throw, so the off branch above knows a batch has run.
                _lastWindowRenderFrame = Time.frameCount;
                LabAfterWindows?.Invoke();
            }
        }

        /// <summary>
        /// Debug.DumpKey: what the window camera renders for the window looked into, the whole view and one picture
        /// per layer of the game camera, saved with the camera details to BepInEx/DorlaVanDebug.
        /// </summary>
        private void Dump()
        {
            // The request is cleared first, so a dump that throws is not tried again every frame.
            _dumpRequested = false;
            PortalWindow window = null;
            float best = 0f;
            foreach (var w in _windows)
            {
                // Cosine between the camera's forward axis and the direction to the window's
                // centre: 1 straight ahead, 0 at a right angle.
                float facing = Vector3.Dot(_main.transform.forward, (w.Frame.Center - _main.transform.position).normalized);
                // best starts at 0, so only rendered windows in front of the camera can be picked;
                // of windows at 0.9 and 0.4, the one at 0.9 wins.
                if (w.RenderedThisFrame && facing > best) { best = facing; window = w; }
            }
            // A window that was rendered but has no link in _byWindow is treated as nothing found.
            if (window == null || !_byWindow.TryGetValue(window, out var link))
            {
                Plugin.Log.LogInfo("Dump: no window rendered in view; nothing saved.");
                return;
            }
            // Each dump gets its own folder, named from the local time and the frame count.
            _dumpDir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "DorlaVanDebug", DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Time.frameCount);
            System.IO.Directory.CreateDirectory(_dumpDir);
            // The target has the game camera's pixel size and a 24-bit depth buffer; the readback
            // texture matches it.
            var target = new RenderTexture(_main.pixelWidth, _main.pixelHeight, 24, RenderTextureFormat.ARGB32) { name = "DorlaVan dump" };
            var pixels = new Texture2D(target.width, target.height, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB,
                UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
            var lines = new List<string>();
            // Renders the debug view with the given culling mask into the target, reads it back
            // with the target briefly active, writes a PNG and notes the mask.
            void Picture(string file, int mask, Color? clear)
            {
                _renderer.RenderDebug(_main, _windows, window, target, mask, clear);
                var was = RenderTexture.active;
                // ReadPixels reads from the active render texture, so the target is made active
                // and the old one put back right after.
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
                RenderTexture.active = was;
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(_dumpDir, file), pixels.EncodeToPNG());
                lines.Add($"{file}: culling mask 0x{mask:X8}");
            }
            // The whole view uses the game camera's own mask and no clear colour of its own.
            Picture("view.png", _main.cullingMask, null);
            // One picture for each layer the game camera culls that has a name, on a transparent
            // clear.
            for (int layer = 0; layer < 32; layer++)
                if ((_main.cullingMask & (1 << layer)) != 0 && LayerMask.LayerToName(layer).Length > 0)
                    Picture($"layer{layer:00}-{LayerMask.LayerToName(layer)}.png", 1 << layer, Color.clear);
            Camera cam = _renderer.Camera;
            // Six heading lines are put before the picture lines, which is why the count logged
            // below subtracts six.
            lines.InsertRange(0, new[]
            {
                $"frame {Time.frameCount}, portal {link.name} -> {link.Partner.name}",
                $"game camera {_main.name}: position {_main.transform.position:F3}, rotation {_main.transform.rotation.eulerAngles:F2}, "
                    + $"field of view {_main.fieldOfView:0.##}, clip {_main.nearClipPlane:0.###}..{_main.farClipPlane:0.#}, {_main.pixelWidth}x{_main.pixelHeight}",
                $"frames: near centre {window.Frame.Center:F3} half size {window.Frame.HalfSize:F3}; far centre {window.Partner.Frame.Center:F3} half size {window.Partner.Frame.HalfSize:F3}",
                $"window camera {cam.name}: position {cam.transform.position:F3}, rotation {cam.transform.rotation.eulerAngles:F2}, "
                    + $"clip {cam.nearClipPlane:0.###}..{cam.farClipPlane:0.#}, lens shift {cam.lensShift:F4}, rendering path {cam.actualRenderingPath}",
                $"window camera projection: {cam.projectionMatrix.ToString().Replace('\n', ' ')}",
                $"pair: {PortalMath.Pair(window.Frame, window.Partner.Frame).ToString().Replace('\n', ' ')}",
            });
            System.IO.File.WriteAllLines(System.IO.Path.Combine(_dumpDir, "camera.txt"), lines);
            // The dump's render texture and readback texture are released before the summary is
            // logged.
            PortalMath.Kill(target);
            PortalMath.Kill(pixels);
            // With view.png and three layer pictures the file has 10 lines, logged as 10 - 6 = 4
            // pictures.
            Plugin.Log.LogInfo($"Dump: the window of {link.name}, {lines.Count - 6} pictures and the camera details saved to {_dumpDir}");
        }

        /// <summary>Inside the batch of window renders with Win.EnvGroups: the far side's state stays set
        /// from one render of an area to the next and is put back after the batch.</summary>
        private bool Grouped => _windowBatch && WindowFlags.EnvGroups;

        /// <summary>Maps the player's side onto the camera's: the camera's portal mapping while it stands
        /// through a portal this frame, else nothing.</summary>
        private Matrix4x4 PlayerToCamera => CameraThroughFrame == Time.frameCount ? CameraMatrix : Matrix4x4.identity;

        /// <summary>The game's LOD cross-fade time, as read outside the window renders this frame.</summary>
        internal float GameCrossFadeDuration => _crossFade >= 0f ? _crossFade : LODGroup.crossFadeAnimationDuration;

        private void ResetWindowPipeline() { _manager?.Reset(); }
        private void ReleaseWindowSlots() { _manager?.ReleaseSlots(); }

        private void SyncSlotEffects(GameCamera gameCamera)
        {
            // Grass is synced even with no manager; occlusion, fog and prewarming need one.
            FarGrassSubmit.FrameSync(_manager);
            if (_manager == null) return;
            AoSync.FrameSync(gameCamera, _manager);
            FogCommandBuffer.FrameSync(gameCamera, _manager);
            // Runs after AoSync.FrameSync, so the prewarm compares slot copies against this
            // frame's version.
            PrewarmSlots();
        }

        private void PrewarmSlots()
        {
            // Prewarming needs the slot prewarm flag, the game camera, and a camera pool with
            // camera slots in effect.
            if (!WindowFlags.SlotPrewarm || _main == null) return;
            if (!(_manager.Pool is WindowCameraPool pool) || !WindowMechanisms.Effective(_manager, WindowMechanism.CameraSlots)) return;
            int live = Live().Count;
            if (live == 0 || Time.unscaledTime < _prewarmCheckAt) return;
            // One slot beyond the live windows: with 3 live windows and a capacity of 8, four
            // cameras are readied.
            int count = Mathf.Min(pool.Capacity, live + 1);
            // At most one piece of work per frame: a non-null result from the pool counts as this
            // frame's work and ends it.
            if (pool.Prewarm(count, _main, _renderer.Settings) != null) { LabPrewarmCameras++; return; }
            for (int i = 0; i < count; i++)
            {
                var cam = pool.CameraAt(i);
                if (cam == null) continue;
                // The first slot whose occlusion copy was made or brought up to date ends the
                // frame's work; fog is tried only when occlusion needed nothing.
                if (AoSync.Prewarm(cam)) { LabPrewarmAo++; return; }
                if (FogCommandBuffer.Prewarm(cam)) { LabPrewarmFog++; return; }
            }
            // Only when no slot needed work does the next check wait one second.
            _prewarmCheckAt = Time.unscaledTime + 1f;
        }

        private readonly List<UnityEngine.ReflectionProbe> _virtualProbes = new List<UnityEngine.ReflectionProbe>(8);

        /// <summary>
        /// The renderer's shared window camera or any slot camera of the manager's pool.
        /// </summary>
        internal bool IsWindowCamera(Camera cam)
            => cam != null && (cam == _renderer.Camera || _manager != null && _manager.Pool != null && _manager.Pool.IsSlotCamera(cam));

        internal Camera MainForWindows => _main;

        internal int WindowGroupKey(PortalWindow w) => RenderGroupKey(w);

        /// <summary>
        /// Live means the window's link is known, has a partner, and the partner has a window of
        /// its own.
        /// </summary>
        internal bool IsLiveWindow(PortalWindow w)
            => w != null && _byWindow.TryGetValue(w, out var l) && l != null && l.Partner != null && l.Partner.Window != null;

        private void InitWindowScreen()
        {
            _screenContent = new WindowScreenContent(this);
            _renderer.ScreenContent = _screenContent;
            _renderer.ScreenPick = VirtualPick;
            // The screen shader is loaded from the bundle when asked for; without a bundle the
            // loader gives null.
            _renderer.ScreenShaderLoader = () => Plugin.Bundle != null ? Plugin.Bundle.LoadAsset<Shader>("WindowScreen") : null;
        }

        private bool VirtualPick(PortalWindow window)
        {
            // LabVirtualWindow below zero picks every window; otherwise only the window at that
            // index of _windows, so 1 picks the second listed and an index past the end picks
            // none.
            int k = LabVirtualWindow;
            if (k < 0) return true;
            return k < _windows.Count && ReferenceEquals(_windows[k], window);
        }

        internal int JitterLastMissFrame = -1;

        internal readonly int[] TaaInputs = new int[TaaInCount];

        private void CaptureForVirtual(Camera cam)
        {
            // Virtual capture needs the Win.Virtual flag and a camera; the sun may be null, which
            // gives a shadow resolution of 0.
            if (!WindowFlags.Virtual || cam == null) return;
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            _renderer.VirtualMainRendered(cam, sun, VirtualShadowRes(sun));
        }

        internal int VirtualShadowRes(Light sun)
            => sun == null ? 0 : GameShadowRes(sun, _shadowResLight == sun ? _shadowResWas : sun.shadowCustomResolution);

        internal ReflectionProbe VirtualProbeAt(Vector3 at)
        {
            // The buffer gathers the far reflection probes plus the game's two ReflectionUpdate
            // probes when present.
            _virtualProbes.Clear();
            _reflections.ProbesInto(_virtualProbes);
            ReflectionUpdate ru = ReflectionUpdate.instance;
            if (ru != null)
            {
                if (ru.m_probe1 != null) _virtualProbes.Add(ru.m_probe1);
                if (ru.m_probe2 != null) _virtualProbes.Add(ru.m_probe2);
            }
            ReflectionProbe best = null;
            float bestSize = float.MaxValue;
            for (int i = 0; i < _virtualProbes.Count; i++)
            {
                var p = _virtualProbes[i];
                // Only enabled probes that have a texture and whose bounds hold the point are
                // candidates.
                if (p == null || !p.isActiveAndEnabled || p.texture == null) continue;
                Bounds b = p.bounds;
                if (!b.Contains(at)) continue;
                float size = b.size.x * b.size.y * b.size.z;
                // Higher importance wins; at equal importance the smaller box wins, so of two
                // importance-1 probes with volumes 1000 and 200 the 200 one is chosen.
                if (best == null || p.importance > best.importance || p.importance == best.importance && size < bestSize)
                    { best = p; bestSize = size; }
            }
            // Emptied again so the reused buffer keeps no probes between calls.
            _virtualProbes.Clear();
            return best;
        }

        internal static string DescribeVirtual()
            => PortalRenderer.DescribeVirtual() + "; " + WindowScreen.DescribeProf() + "; " + ProxyDraw.DescribeProf() + BenchLine();

        private static string BenchLine()
            => string.Format("; content: {0} renders, last {1} heightmaps and {2} core renderers, ",
                   WindowScreenContent.LabRenders, WindowScreenContent.LabMaps, WindowScreenContent.LabCore)
             + string.Format("{0} core objects listed, {1} materials left out; proxies: {2} views, ",
                   WindowScreenContent.LabCoreObjects, WindowScreenContent.LabSkipped, ProxyDraw.LabVirtualViews)
             + string.Format("{0} G-buffer and {1} caster draws, {2} runs without the pass",
                   ProxyDraw.LabVirtualBodyDraws, ProxyDraw.LabVirtualCasterDraws, ProxyDraw.LabVirtualNoPass);

        /// <summary>
        /// Filled by ApplyRenderConfig each batch; the renderer reads these fields.
        /// </summary>
        private readonly PortalRenderSettings _settings = new PortalRenderSettings();
        private readonly List<PortalWindow> _windows = new List<PortalWindow>();
        private readonly List<PortalLink> _active = new List<PortalLink>();
        private readonly Collider[] _hits = new Collider[64];
        private Dictionary<Rigidbody, Vector3> _itemLast = new Dictionary<Rigidbody, Vector3>();
        private Dictionary<Rigidbody, Vector3> _itemNow = new Dictionary<Rigidbody, Vector3>();
        internal readonly RemoteAreas Areas = new RemoteAreas();
        private readonly Collider[] _pickupHits = new Collider[32];

        /// <summary>
        /// Maps a window back to its link, for Dump and IsLiveWindow.
        /// </summary>
        private readonly Dictionary<PortalWindow, PortalLink> _byWindow = new Dictionary<PortalWindow, PortalLink>();
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private readonly List<ValueTuple<Renderer, ShadowCastingMode>> _shadowOnly = new List<ValueTuple<Renderer, ShadowCastingMode>>();
        private int _exitShadowFrame = -1;

        private readonly Dictionary<PortalWindow, FarSun> _farSuns = new Dictionary<PortalWindow, FarSun>();
        private readonly List<PortalWindow> _farSunsGone = new List<PortalWindow>();

        private readonly List<ShaftChain> _chains = new List<ShaftChain>();
        private readonly List<RenderTexture> _chainMasks = new List<RenderTexture>();
        private readonly CommandBuffer _shaftMasks = new CommandBuffer { name = "DorlaVan window sun masks" };
        private int _mixPass = -1, _maskPass = -1;
        private int _shaftsFrame = -1;
        private bool _occlusionStale = true;
        private readonly List<Vector3> _lightPlaces = new List<Vector3>();
        private int _lightFrame = -1;
        private readonly List<RankedLight> _rankedLights = new List<RankedLight>();
        private readonly List<Plane[]> _aheadFrusta = new List<Plane[]>();
        private readonly List<Vector3> _aheadViews = new List<Vector3>();
        private readonly Plane[] _aheadMain = new Plane[6];
        private int _aheadFrame = -1;
        private readonly Dictionary<long, int> _viewCells = new Dictionary<long, int>();
        private int[] _viewNext = new int[32];
        private int _viewsFrame = -1, _viewsCount = -1, _viewsAhead = -1;
        private readonly List<Renderer> _playerRenderers = new List<Renderer>();
        private int _playerCrossedFrame = -10;
        /// <summary>
        /// -1000 until the first batch, and again after windows go off, so the off branch of
        /// RenderWindows runs once per off period.
        /// </summary>
        private int _lastWindowRenderFrame = -1000;
        private int _windowsFrame = -1;
        /// <summary>
        /// Below zero until a batch has read the game's value; GameCrossFadeDuration reads the live
        /// value meanwhile.
        /// </summary>
        private float _crossFade = -1f;
        private readonly List<(Vector3 apex, Matrix4x4 mapping)> _farPlaces = new List<(Vector3, Matrix4x4)>();

        private readonly Dictionary<PortalWindow, ViewWatch> _viewWatch = new Dictionary<PortalWindow, ViewWatch>();
        private readonly List<PortalWindow> _viewWatchDrop = new List<PortalWindow>();
        private readonly List<FollowPlayer> _followers = new List<FollowPlayer>();
        private readonly List<Vector3> _followerPos = new List<Vector3>();
        private float _followersAt = -1f;
        private readonly Dictionary<FollowPlayer, Transform> _spaces = new Dictionary<FollowPlayer, Transform>();
        private readonly List<ParticleSystemRenderer> _spaceRenderers = new List<ParticleSystemRenderer>();
        private int _boundsFrame = -1;
        private bool _boundsDirty = true;
        private readonly Dictionary<FollowPlayer, ParticleSystem[]> _followerParticles = new Dictionary<FollowPlayer, ParticleSystem[]>();
        private readonly List<ValueTuple<ParticleSystem, float, int>> _distanceEmitters = new List<ValueTuple<ParticleSystem, float, int>>();
        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[1024];
        private readonly List<ZDO> _wokenAreas = new List<ZDO>();
        private int _wokenFrame = -1;

        private readonly FarSkyOcclusion _sky = new FarSkyOcclusion();

        private readonly Dictionary<PortalLink, float> _grassNext = new Dictionary<PortalLink, float>();
        private readonly Dictionary<PortalLink, float> _grassTouch = new Dictionary<PortalLink, float>();
        private PortalLink[] _growOrder = new PortalLink[16];
        private float[] _growDist = new float[16];
        private bool[] _growAhead = new bool[16];
        private readonly FarReflections _reflections = new FarReflections();
        private readonly FarParticles _farParticles = new FarParticles();
        private readonly PortalAudio _audio = new PortalAudio();

        private readonly List<Vector3> _shownPoints = new List<Vector3>();
        private readonly List<PortalLink> _shownLinks = new List<PortalLink>();
        private readonly Dictionary<PortalLink, SizeList> _sizeLists = new Dictionary<PortalLink, SizeList>();
        private readonly Dictionary<ZNetView, ParticleSystemRenderer[]> _sizeRenderers = new Dictionary<ZNetView, ParticleSystemRenderer[]>();
        private readonly List<ValueTuple<ParticleSystemRenderer, float>> _sizeChanged = new List<ValueTuple<ParticleSystemRenderer, float>>();
        private readonly List<ValueTuple<ParticleSystemRenderer, float>> _followerSizes = new List<ValueTuple<ParticleSystemRenderer, float>>();
        private readonly List<Vector3> _sizePoints = new List<Vector3>();
        private readonly List<ZNetView> _sizeViews = new List<ZNetView>();
        private float _followerSizesAt = float.NaN;
        private int _sizeListFrame = -1;
        private int _shadowResPx = -1, _shadowResQuality = -1;

        /// <summary>
        /// The frame in which the camera stands through a portal; only in that frame does
        /// PlayerToCamera use CameraMatrix, else identity.
        /// </summary>
        internal int CameraThroughFrame = -1;
        internal Matrix4x4 CameraMatrix = Matrix4x4.identity;

        private readonly FrameNote[] _recent = new FrameNote[3];

        private readonly Dictionary<Character, Vector3> _creatureLast = new Dictionary<Character, Vector3>();
        private readonly Dictionary<Character, Vector3> _creatureNow = new Dictionary<Character, Vector3>();

        private readonly Dictionary<long, int> _crossCells = new Dictionary<long, int>();
        private int[] _crossNodeLink = new int[64];
        private int[] _crossNodeNext = new int[64];
        private readonly Dictionary<Transform, Body> _crossBodies = new Dictionary<Transform, Body>();
        private readonly List<Transform> _crossGone = new List<Transform>();
        private readonly List<Crossing> _crossing = new List<Crossing>();
        private readonly List<Renderer> _crossRenderers = new List<Renderer>();
        private readonly List<ValueTuple<Transform, Vector3, Quaternion, Vector3>> _crossMoved = new List<ValueTuple<Transform, Vector3, Quaternion, Vector3>>();
        private readonly List<ValueTuple<Transform, Vector3, Quaternion, Vector3>> _crossMain = new List<ValueTuple<Transform, Vector3, Quaternion, Vector3>>();
        private readonly List<ValueTuple<Body, Matrix4x4>> _crossToGame = new List<ValueTuple<Body, Matrix4x4>>();
        private int _crossingFrame = -1;

        private readonly Dictionary<Character, Collider[]> _bodies = new Dictionary<Character, Collider[]>();
        private readonly Dictionary<(Collider, Collider), bool> _ignored = new Dictionary<(Collider, Collider), bool>();
        private readonly List<(Collider, Collider)> _ignoredDrop = new List<(Collider, Collider)>();
        private readonly Collider[] _itemHits = new Collider[64];

        private readonly List<PortalLink> _wallLinks = new List<PortalLink>();
        private readonly List<Collider> _wallColliders = new List<Collider>();
        private readonly List<Vector4> _wallReach = new List<Vector4>();
        private readonly Dictionary<long, int> _wallCells = new Dictionary<long, int>();
        private int[] _wallNodeOf = new int[64];
        private int[] _wallNodeNext = new int[64];
        private bool[] _wallNear = new bool[64];
        private readonly List<PortalLink> _steered = new List<PortalLink>();
        /// <summary>
        /// Handed to the manager at setup and refreshed by ApplyPipelineConfig before planning and
        /// before rendering.
        /// </summary>
        private readonly WindowPipelineSettings _pipeline = new WindowPipelineSettings();
    }
}
