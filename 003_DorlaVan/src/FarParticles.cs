/*
 * Keeps particle systems that sit far from the main camera, but can be seen through portal
 * windows, from being frozen by culling, using one of three paths picked by flags. The default
 * path in Update switches systems near recently shown portal points to AlwaysSimulate every two
 * seconds, records each original culling mode in _changed, and puts it back once the system is no
 * longer wanted. The by-view path (ByView, ListByView, SweepByView) holds systems inside each
 * visible portal's far half and widened view, and reverts those not held for HoldSeconds. The gate
 * path (Gate, List, BeforeRender, Sweep) instead pauses systems of remote portal areas the game
 * does not simulate, then steps them by hand within a per-frame time budget whenever that area is
 * rendered through a portal. Clear and Release undo what the paths changed, and Made handles
 * freshly spawned effects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// The static fields s_gate and s_byView point back at the instance that last ran Gate or ByView,
/// so the static Made hook and the lab counters can reach its state.
/// </summary>
internal sealed class FarParticles
{
    /// <summary>
    /// Reused buffer that InstancesNear fills with the views around the shown points in the default
    /// path.
    /// </summary>
    private readonly List<ZNetView> _near = new List<ZNetView>();
    /// <summary>
    /// Original culling mode of every system this class switched to AlwaysSimulate, shared by the
    /// default and by-view paths. Systems that were already AlwaysSimulate are never entered, so
    /// restoring never touches a mode this class did not set.
    /// </summary>
    private readonly Dictionary<ParticleSystem, ParticleSystemCullingMode> _changed = new Dictionary<ParticleSystem, ParticleSystemCullingMode>();
    /// <summary>
    /// Per-view cache of particle systems, inactive children included. It is cleared wholesale once
    /// it passes 20000 views rather than pruned.
    /// </summary>
    private readonly Dictionary<ZNetView, ParticleSystem[]> _systems = new Dictionary<ZNetView, ParticleSystem[]>();
    /// <summary>
    /// Rebuilt on each default pass; any system in _changed but missing from this set is restored.
    /// </summary>
    private readonly HashSet<ParticleSystem> _wanted = new HashSet<ParticleSystem>();
    private readonly List<ParticleSystem> _drop = new List<ParticleSystem>();
    /// <summary>
    /// The last non-empty list of shown points. It is kept through frames with nothing shown and
    /// used for up to 10 seconds after _shownAt.
    /// </summary>
    private readonly List<Vector3> _points = new List<Vector3>();
    /// <summary>
    /// Starts 100 seconds in the past so the 10-second window is closed until points are first
    /// shown.
    /// </summary>
    private float _shownAt = -100f;
    private float _nextAt;
    /// <summary>
    /// Within this distance of the camera the game's own culling is left alone; it is also the
    /// search radius around shown points and portal far ends.
    /// </summary>
    private const float Reach = 120f;
    private Vector3 _camPos;
    private Vector3 _camFwd;
    private bool _hasCam;
    /// <summary>
    /// Player zone and simulation distances, sampled once per frame by SampleCamera for GameHas.
    /// </summary>
    private Vector2s _meZone;
    private int _nearZones;
    private int _totalZones;
    private bool _classic;
    private bool _hasZone;
    /// <summary>
    /// Time of the next SweepByView; sweeps run at most every two seconds.
    /// </summary>
    private float _viewSweepAt;
    internal int Count => _changed.Count;

    private static FarParticles s_gate;

    // The camera-view path, behind its own flag. Fields below exist only for it.
    private static FarParticles s_byView;
    /// <summary>
    /// Holds the same LinkView objects as _viewList. The dictionary finds a link's record, and the
    /// list is walked and swap-removed in ByView.
    /// </summary>
    private readonly Dictionary<PortalLink, LinkView> _viewLinks = new Dictionary<PortalLink, LinkView>();
    private readonly List<LinkView> _viewList = new List<LinkView>();
    /// <summary>
    /// Last time each system was held by ListByView. SweepByView reverts systems whose time is more
    /// than HoldSeconds old.
    /// </summary>
    private readonly Dictionary<ParticleSystem, float> _heldAt = new Dictionary<ParticleSystem, float>();
    /// <summary>
    /// Renderer arrays kept index for index with the _systems arrays of the same view.
    /// </summary>
    private readonly Dictionary<ZNetView, ParticleSystemRenderer[]> _renderers = new Dictionary<ZNetView, ParticleSystemRenderer[]>();
    private readonly List<Vector3> _viewPoints = new List<Vector3>();
    private readonly List<ZNetView> _viewNear = new List<ZNetView>();
    /// <summary>
    /// Static buffer shared by Made and MadeByView, cleared after each GameObject so no references
    /// stay behind.
    /// </summary>
    private static readonly List<ParticleSystem> s_made = new List<ParticleSystem>();
    /// <summary>
    /// Filled by GeometryUtility.CalculateFrustumPlanes in its order: left, right, bottom, top,
    /// near, far. Outside reads only the first five, so the far plane never excludes anything.
    /// </summary>
    private readonly Plane[] _camPlanes = new Plane[6];
    /// <summary>
    /// Frame of the last SampleCamera. ByView resets it to -1 so it always samples afresh, while
    /// MadeByView reuses a sample taken in the same frame.
    /// </summary>
    private int _camFrame = -1;
    private const float HoldSeconds = 10f;
    private const float ViewRelistSeconds = 2f;
    private const float ViewMoveRelist = 4f;
    private const float ViewTurnRelistDegrees = 15f;
    /// <summary>
    /// Caps relists caused by a changed view. A link newly covered is listed regardless of the cap.
    /// </summary>
    private const int MaxRelistsPerFrame = 2;
    /// <summary>
    /// A window counts as in view if it was rendered or shown in the last four frames; at frame
    /// 100, frame 96 qualifies and 95 does not.
    /// </summary>
    private const int ViewFrames = 4;
    private float _viewReach = 600f;
    /// <summary>
    /// Rotating start index into the active links, so links past the relist cap come first on the
    /// next frame.
    /// </summary>
    private int _relistFrom;
    /// <summary>
    /// tan(10°) is about 0.176, so a system 100 units from the apex gets about 17.6 units of extra
    /// slack on each side plane.
    /// </summary>
    private static readonly float s_viewSlack = Mathf.Tan(ViewSlackDegrees * Mathf.Deg2Rad);
    /// <summary>
    /// cos(15°) is about 0.966. A dot product of camera headings below it means the camera turned
    /// by more than 15 degrees since the last listing.
    /// </summary>
    private static readonly float s_turnRelistCos = Mathf.Cos(ViewTurnRelistDegrees * Mathf.Deg2Rad);
    internal static long LabParticlesByView;
    private const float ViewSlackDegrees = 10f;

    /// <summary>
    /// Assumed radius of a freshly spawned effect when it is tested against the main camera's view.
    /// </summary>
    private const float MadeRadius = 4f;

    /// <summary>
    /// Per-link record of the view state the link was last listed under, compared each frame to
    /// decide on a relist. Covered means the link is currently treated as visible; ByView means the
    /// last listing used the window's frustum.
    /// </summary>
    private sealed class LinkView
    {
        internal PortalLink Link;
        internal bool Covered;
        internal bool ByView;
        internal Vector3 ListedEye;
        internal Vector3 ListedFwd;
        internal int ListedHalf;
        internal int SeenFrame;
        /// <summary>
        /// Starts well in the past so the time test always finds a new record due.
        /// </summary>
        internal float ListedAt = -100f;
    }

    /// <summary>
    /// Link chosen by PickLive. Its partner's area always runs, and its far point feeds Update
    /// through _livePoints.
    /// </summary>
    private PortalLink _live;
    private static PortalLink s_live;
    /// <summary>
    /// Gated areas keyed by the ZDO id of the partner portal at their centre; _areaList holds the
    /// same objects in order.
    /// </summary>
    private readonly Dictionary<ZDOID, GatedArea> _areas = new Dictionary<ZDOID, GatedArea>();
    private readonly List<GatedArea> _areaList = new List<GatedArea>();
    /// <summary>
    /// Every system this class tracks for gating. Only those with Mine set are paused by it; Sweep
    /// walks _all to give back the rest.
    /// </summary>
    private readonly Dictionary<ParticleSystem, Gated> _gated = new Dictionary<ParticleSystem, Gated>();
    private readonly List<Gated> _all = new List<Gated>();
    private readonly List<Vector3> _gatePoints = new List<Vector3>();
    private readonly List<ZNetView> _gateNear = new List<ZNetView>();
    /// <summary>
    /// Centres of the areas running this Gate call; List treats systems within _reach of any of
    /// them as simulated.
    /// </summary>
    private readonly List<Vector3> _running = new List<Vector3>();
    private readonly List<Vector3> _livePoints = new List<Vector3>();
    private float _areasAt;
    private int _sweep;
    private float _reach = 600f;
    /// <summary>
    /// Frame whose stepping time is held in _spentTicks. The ticks add up over every BeforeRender
    /// of that frame, so the budget is per frame, not per render.
    /// </summary>
    private int _spentFrame = -1;
    private long _spentTicks;

    /// <summary>
    /// Bookkeeping for one gated system. At is the time the system has been simulated up to, Frame
    /// is the last frame it was stepped so it steps at most once per frame, and a negative Radius
    /// means no bounds are measured yet, so it cannot be culled.
    /// </summary>
    private sealed class Gated
    {
        internal ParticleSystem Ps;
        internal int Frame = -1;
        internal float At;
        internal float ListedAt;
        internal float Radius = -1f;
        internal bool Mine;
        /// <summary>
        /// Set for systems found at interior height while listing a ground area; such systems are
        /// listed but never stepped.
        /// </summary>
        internal bool Interior;
        internal Vector3 Center;
        internal ParticleSystemRenderer Renderer;
        internal bool RendererLooked;
    }

    /// <summary>
    /// A remote area around one partner portal. Cursor is where round-robin stepping resumes;
    /// ListedAt at -50 makes the first relist due at once; Fresh marks that the first listing has
    /// not happened yet.
    /// </summary>
    private sealed class GatedArea
    {
        internal ZDOID Portal;
        internal Vector3 Center;
        internal readonly List<Gated> Systems = new List<Gated>();
        internal int Cursor;
        internal float ListedAt = -50f;
        /// <summary>
        /// Time of the last FindAreas that saw the portal; an area whose SeenAt is older than the
        /// current pass is removed.
        /// </summary>
        internal float SeenAt;
        internal bool Running;
        internal bool Fresh = true;
    }

    /// <summary>
    /// Caps one step: a system paused for 30 seconds is advanced by 2 seconds, and the rest of the
    /// gap is dropped because At is set to now.
    /// </summary>
    private const float CatchUpMax = 2f;

    // The backlog an area was gated out for is run off over several frames,
    // never as one blocking pass; each step advances a system by at most CatchUpMax.
    private const double CatchUpBudgetMs = 1.0;

    /// <summary>
    /// Fallback distance from a portal frame for a link whose window has no state.
    /// </summary>
    private const float LiveDistance = 8f;
    /// <summary>
    /// An area runs while the player is within 200 units of its centre on the horizontal plane.
    /// </summary>
    private const float PlayerNear = 200f;

    // Interiors sit high above their entrance, so an area on the ground also lists around the
    // interior height.
    private const float InteriorHeight = 3000f;
    /// <summary>
    /// Height of the second search point added for ground areas in List.
    /// </summary>
    private const float InteriorY = 5000f;
    private const float RelistSeconds = 1f;
    /// <summary>
    /// A system not listed for this long is given back by Sweep; a bounds measurement older than
    /// this is not used to cull.
    /// </summary>
    private const float StaleSeconds = 5f;
    /// <summary>
    /// Sweep examines at most this many records per call, so a large _all is walked over several
    /// frames.
    /// </summary>
    private const int SweepPerFrame = 256;

    private const float CullMargin = 10f;
    private const float CullRefreshSeconds = 5f;

    // In-view stepping limits: systems per call and the frame's time budget.
    internal static int InViewStepMax = 128;
    internal static double InViewFrameBudgetMs = 2.5;


    // Effects spawned this frame far from the camera but near a portal's far side
    // are set to keep simulating, so they stay alive when seen through that portal.
    internal static void Made(GameObject[] made)
    {
        if (FarFlags.ParticlesByView)
        {
            s_byView?.MadeByView(made);
            return;
        }

        PortalSystem ps = PortalSystem.Instance;
        Camera cam = Utils.GetMainCamera();
        // Nothing to do without spawned objects, a portal system or a camera.
        if (made == null || made.Length == 0 || ps == null || cam == null)
            return;
        IReadOnlyList<PortalLink> all = ps.Active;
        if (all.Count == 0)
            return;

        foreach (GameObject go in made)
        {
            if (go == null)
                continue;
            Vector3 pos = go.transform.position;
            // Close to the camera the game's own culling already keeps the effect alive.
            if ((pos - cam.transform.position).sqrMagnitude < Reach * Reach)
                continue;
            bool gated = false;
            foreach (PortalLink link in all)
            {
                if (link == null || link.Partner == null)
                    continue;
                // Within Reach of a partner frame, the spawn is near the far side of an active
                // portal.
                if ((pos - link.Partner.Frame.Center).sqrMagnitude < Reach * Reach)
                {
                    gated = true;
                    break;
                }
            }

            if (gated)
            {
                // true includes inactive children, so effects that start disabled are switched
                // too.
                go.GetComponentsInChildren(true, s_made);
                foreach (ParticleSystem p in s_made)
                {
                    ParticleSystem.MainModule main = p.main;
                    main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                }

                s_made.Clear();
            }
        }
    }

    /// <summary>
    /// Called per frame with the points shown through portals and the camera position. The by-view
    /// flag sends every call to ByView; otherwise the default pass runs at most every two seconds.
    /// </summary>
    internal void Update(List<Vector3> shown, Vector3 camera)
    {
        if (FarFlags.ParticlesByView)
        {
            // View-derived cull.
            ByView(camera);
            return;
        }
        // Switching away from the by-view path drops its bookkeeping. Its entries in _changed stay
        // and are restored by the pass below, since they are not in _wanted.
        if (_viewLinks.Count > 0 || _heldAt.Count > 0)
            DropByView();

        if (FarFlags.ParticleWindowGate)
            shown = _livePoints; // the live portal's far point stands in for what is shown

        // An empty list keeps the previous points, so short gaps in what is shown do not drop held
        // systems.
        if (shown.Count > 0)
        {
            _shownAt = Time.time;
            _points.Clear();
            _points.AddRange(shown);
        }

        // Every step past this line runs at most once per two seconds.
        if (Time.time < _nextAt)
            return;
        _nextAt = Time.time + 2f;

        _wanted.Clear();
        PortalSystem ps = PortalSystem.Instance;
        // Once 10 seconds pass with nothing shown, _near stays empty, _wanted ends up empty, and
        // every changed system is restored below.
        if (ps != null && Time.time - _shownAt < 10f)
            ps.Areas.InstancesNear(_points, Reach, _near, false);
        else
            _near.Clear();

        foreach (ZNetView view in _near)
        {
            if (view == null)
                continue;
            if ((view.transform.position - camera).sqrMagnitude < Reach * Reach)
                continue; // the game's culling is working there
            if (!_systems.TryGetValue(view, out ParticleSystem[] found))
                _systems[view] = found = view.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps2 in found)
            {
                if (ps2 == null)
                    continue;
                // Systems that were AlwaysSimulate before this class touched them are skipped, so
                // they are never recorded and never reverted.
                if (!_changed.ContainsKey(ps2) && ps2.main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                    continue;
                _wanted.Add(ps2);
            }
        }

        foreach (ParticleSystem ps2 in _wanted)
        {
            // Already changed: the first recorded original mode is kept.
            if (_changed.ContainsKey(ps2))
                continue;
            ParticleSystem.MainModule main = ps2.main;
            _changed[ps2] = main.cullingMode;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }

        // Restores systems that are destroyed or no longer wanted. They are collected first
        // because _changed cannot be changed while it is being enumerated.
        _drop.Clear();
        foreach (KeyValuePair<ParticleSystem, ParticleSystemCullingMode> kv in _changed)
            if (kv.Key == null || !_wanted.Contains(kv.Key))
                _drop.Add(kv.Key);
        foreach (ParticleSystem ps2 in _drop)
        {
            // A destroyed system compares equal to null in Unity; its entry is removed without
            // restoring anything.
            if (ps2 != null)
            {
                ParticleSystem.MainModule main = ps2.main;
                main.cullingMode = _changed[ps2];
            }

            _changed.Remove(ps2);
        }

        if (_systems.Count > 20000)
            _systems.Clear();
    }

    /// <summary>
    /// Restores every recorded mode from both culling paths, forgets the caches and the by-view
    /// state, and releases all gated systems through Release.
    /// </summary>
    internal void Clear()
    {
        // Restore what this system itself changed.
        foreach (KeyValuePair<ParticleSystem, ParticleSystemCullingMode> kv in _changed)
            if (kv.Key != null)
            {
                ParticleSystem.MainModule main = kv.Key.main;
                main.cullingMode = kv.Value;
            }
        _changed.Clear();
        _systems.Clear();
        _renderers.Clear();
        DropByView();
        if (s_byView == this)
            s_byView = null;
        Release();
    }


    // Hold every particle system in a portal's view box from culling. On a new
    // sighting, or once the view has changed, list it again against the current view. Systems
    // not held for a while go back to the game's own culling.
    private void ByView(Vector3 camera)
    {
        // Records this instance so the static Made hook can reach MadeByView.
        s_byView = this;
        float now = Time.time;
        int frame = Time.frameCount;
        // Forces SampleCamera to sample again, even if MadeByView sampled earlier in this frame.
        _camFrame = -1;
        SampleCamera(camera, frame);
        PortalSystem ps = PortalSystem.Instance;
        if (ps != null && ZNet.instance != null)
        {
            _viewReach = AreaReach();
            IReadOnlyList<PortalLink> all = ps.Active;
            int relisted = 0, count = all.Count;
            // With 5 active links and _relistFrom at 7, start is 2 and the loop visits indexes 2,
            // 3, 4, 0, 1.
            int start = count > 0 ? _relistFrom % count : 0;
            int resume = start;
            for (int step = 0; step < count; step++)
            {
                int index = start + step < count ? start + step : start + step - count;
                PortalLink link = all[index];
                PortalWindow w = link != null ? link.Window : null;
                if (w == null || link.PartnerZdo == null)
                    continue;
                if (!_viewLinks.TryGetValue(link, out LinkView v))
                {
                    v = new LinkView { Link = link };
                    _viewLinks[link] = v;
                    _viewList.Add(v);
                }
                v.SeenFrame = frame;
                // byView means the window has its own view frustum and was rendered or shown
                // within ViewFrames frames. Otherwise the link is kept only while WindowReach says
                // it is about to show.
                bool byView = w.HasView && (w.RenderedThisFrame || w.RenderedAtFrame >= frame - ViewFrames || w.ShownAtFrame >= frame - ViewFrames);
                if (!byView && !WindowReach.AboutToShow(link))
                {
                    // Out of view and not about to show: the next sighting lists it again.
                    v.Covered = false;
                    continue;
                }
                // A link newly covered is always listed, outside the per-frame cap.
                bool gained = !v.Covered;
                v.Covered = true;
                // Without a camera sample, half 1 is used.
                int half = _hasCam ? WindowReach.ShownHalf(link, _camPos) : 1;
                bool relist = gained;
                if (!relist && relisted < MaxRelistsPerFrame)
                {
                    // A link first listed without a view and now seen by view always relists.
                    // Otherwise it relists when the shown half changed, ViewRelistSeconds passed,
                    // the camera turned more than 15 degrees, or, by view, the window eye moved
                    // more than 4 units.
                    relist = !byView || v.ByView
                        ? half != v.ListedHalf || now - v.ListedAt >= ViewRelistSeconds || Vector3.Dot(_camFwd, v.ListedFwd) < s_turnRelistCos || (byView && (w.ViewPos - v.ListedEye).sqrMagnitude > ViewMoveRelist * ViewMoveRelist)
                        : true;
                    if (relist)
                    {
                        relisted++;
                        // The next frame starts just after the last link relisted by the cap; if
                        // none was relisted, _relistFrom stays on start.
                        resume = index + 1;
                    }
                }
                if (relist)
                    ListByView(ps, v, w, byView, half, now);
            }
            _relistFrom = resume;
        }

        // Walked backwards because records are removed by swapping in the last one.
        for (int i = _viewList.Count - 1; i >= 0; i--)
        {
            LinkView v = _viewList[i];
            if (v.SeenFrame == frame)
                continue;
            v.Covered = false; // the next sighting lists it again
            // A record is forgotten once its link is gone or it has gone unseen for more than 600
            // frames.
            if (v.Link == null || frame - v.SeenFrame > 600)
            {
                _viewLinks.Remove(v.Link);
                int last = _viewList.Count - 1;
                _viewList[i] = _viewList[last];
                _viewList.RemoveAt(last);
            }
        }

        if (now >= _viewSweepAt)
        {
            _viewSweepAt = now + 2f;
            SweepByView(now);
        }
    }

    // Once per frame: the player's zone and simulation distances, and the main camera's planes
    // and heading.
    private void SampleCamera(Vector3 camera, int frame)
    {
        if (_camFrame == frame)
            return;
        _camFrame = frame;
        ZNet net = ZNet.instance;
        _hasZone = net != null && ZoneSystem.instance != null;
        if (_hasZone)
        {
            _meZone = ZoneSystem.GetZone(net.GetReferencePosition());
            SimulationDistance sim = net.GetSyncedSimulationDistance();
            _nearZones = sim.NearSimulationDistance;
            _totalZones = sim.TotalSimulationDistance;
            _classic = sim.IsClassic;
        }
        Camera cam = Utils.GetMainCamera();
        if (!(_hasCam = cam != null))
            return;
        GeometryUtility.CalculateFrustumPlanes(cam, _camPlanes);
        _camPos = camera;
        _camFwd = cam.transform.forward;
    }

    /// <summary>
    /// Stores the view state the listing used, then holds each system near the link's far end that
    /// lies in the shown half, inside the widened window frustum when byView, and outside what the
    /// game camera sees. Systems that fail are not released here; their hold simply ages out in
    /// SweepByView.
    /// </summary>
    private void ListByView(PortalSystem sys, LinkView v, PortalWindow w, bool byView, int half, float now)
    {
        PortalLink link = v.Link;
        v.ListedAt = now;
        v.ByView = byView;
        v.ListedHalf = half;
        v.ListedEye = w.ViewPos;
        v.ListedFwd = _camFwd;
        PortalFrame far = link.FarFrame;
        _viewPoints.Clear();
        // The far frame's centre when there is one, else the partner ZDO's position.
        _viewPoints.Add(far != null ? far.Center : link.PartnerZdo.GetPosition());
        sys.Areas.InstancesNear(_viewPoints, _viewReach, _viewNear, false);
        Plane[] frustum = byView ? w.ViewFrustum : null;
        Vector3 apex = w.ViewPos;
        for (int i = 0; i < _viewNear.Count; i++)
        {
            ZNetView view = _viewNear[i];
            if (view == null)
                continue;
            ZDO zdo = view.GetZDO();
            // The ZDO's distant flag wins over the view's own when a ZDO exists.
            bool gameHas = GameHas(view.transform.position, zdo != null ? zdo.Distant : view.m_distant);
            ParticleSystem[] systems = SystemsOf(view, out ParticleSystemRenderer[] renderers);
            for (int j = 0; j < systems.Length; j++)
            {
                ParticleSystem ps = systems[j];
                if (ps == null)
                    continue;
                Sphere(ps, renderers[j], out Vector3 center, out float radius);
                // Bounds radius plus CullMargin; a system with no bounds still gets 10 units of
                // slack.
                float slack = radius + CullMargin;
                if (far != null && !WindowReach.InHalf(far, center, half, slack))
                    continue;
                // Outside the portal's widened view: not held.
                if (frustum != null && OutsideWidened(frustum, apex, center, slack))
                    continue;
                // What the game's own camera sees and simulates is left to the game.
                if (SeenByGameCamera(center, radius, gameHas))
                    continue;
                Hold(ps, now);
            }
        }

        _viewNear.Clear();
    }

    /// <summary>
    /// Returns the cached systems of a view and fills the renderer array index for index. The array
    /// is rebuilt when its length no longer matches the systems array.
    /// </summary>
    private ParticleSystem[] SystemsOf(ZNetView view, out ParticleSystemRenderer[] renderers)
    {
        if (!_systems.TryGetValue(view, out ParticleSystem[] all))
            _systems[view] = all = view.GetComponentsInChildren<ParticleSystem>(true);
        if (!_renderers.TryGetValue(view, out renderers) || renderers.Length != all.Length)
        {
            renderers = new ParticleSystemRenderer[all.Length];
            for (int j = 0; j < all.Length; j++)
                renderers[j] = all[j] != null ? all[j].GetComponent<ParticleSystemRenderer>() : null;
            _renderers[view] = renderers;
        }

        return all;
    }

    // Renderer bounds when there are some, else the position with radius 0.
    private static void Sphere(ParticleSystem ps, ParticleSystemRenderer r, out Vector3 center, out float radius)
    {
        Vector3 pos = ps.transform.position;
        if (r != null && ps.gameObject.activeInHierarchy)
        {
            Bounds b = r.bounds;
            Vector3 e = b.extents;
            if (e.x > 0f || e.y > 0f || e.z > 0f)
            {
                center = b.center;
                radius = Mathf.Max(e.magnitude, Vector3.Distance(pos, b.center));
                return;
            }
        }

        center = pos;
        radius = 0f;
    }

    // Conservative: the four side planes are widened with the distance from the apex, the fifth
    // plane uses the bare radius.
    private static bool OutsideWidened(Plane[] view, Vector3 apex, Vector3 center, float radius)
    {
        float slack = radius + s_viewSlack * Vector3.Distance(apex, center);
        for (int i = 0; i < 4; i++)
            if (view[i].GetDistanceToPoint(center) < -slack)
                return true;
        return view[4].GetDistanceToPoint(center) < -radius;
    }

    // True when the game simulates the system, and it is near and inside the main camera's view.
    private bool SeenByGameCamera(Vector3 center, float radius, bool gameHas)
    {
        // Beyond Reach of the camera, or with no camera sample, this is false, so the system is
        // held.
        if (gameHas && _hasCam && (center - _camPos).sqrMagnitude < Reach * Reach)
            return !Outside(_camPlanes, center, radius);
        return false;
    }

    // Whether the game itself simulates an object at this position: within the near zones always,
    // within the total zones only for distant objects.
    private bool GameHas(Vector3 at, bool distant)
    {
        if (!_hasZone)
            return true;
        Vector2s z = ZoneSystem.GetZone(at);
        int max = Mathf.Max(Mathf.Abs(z.x - _meZone.x), Mathf.Abs(z.y - _meZone.y));
        if (max <= _nearZones)
            return _classic || max == 0 || ZoneSystem.instance.ZonesWithinRadius(_meZone, z, _nearZones, false) ||
                   (distant && max <= _totalZones && (_classic || max == 0 || ZoneSystem.instance.ZonesWithinRadius(_meZone, z, _totalZones, true)));
        return distant && max <= _totalZones &&
               (_classic || max == 0 || ZoneSystem.instance.ZonesWithinRadius(_meZone, z, _totalZones, true));
    }

    /// <summary>
    /// A system already AlwaysSimulate and not recorded is left alone with no hold time, so it is
    /// never reverted. LabParticlesByView counts only new changes.
    /// </summary>
    private void Hold(ParticleSystem ps, float now)
    {
        if (!_changed.ContainsKey(ps))
        {
            ParticleSystem.MainModule main = ps.main;
            if (main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                return;
            _changed[ps] = main.cullingMode;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            LabParticlesByView++;
        }
        _heldAt[ps] = now;
    }

    // Reverting long-off systems to the game's own culling is what lets the game pause them.
    private void SweepByView(float now)
    {
        _drop.Clear();
        foreach (KeyValuePair<ParticleSystem, ParticleSystemCullingMode> kv in _changed)
            if (kv.Key == null || !_heldAt.TryGetValue(kv.Key, out float t) || now - t > HoldSeconds)
                _drop.Add(kv.Key);
        foreach (ParticleSystem ps in _drop)
        {
            if (ps != null)
            {
                ParticleSystem.MainModule main = ps.main;
                main.cullingMode = _changed[ps];
            }
            _changed.Remove(ps);
            _heldAt.Remove(ps);
        }
        _drop.Clear();
        if (_heldAt.Count > _changed.Count) // own bookkeeping of systems already gone
        {
            foreach (KeyValuePair<ParticleSystem, float> kv in _heldAt)
                if (kv.Key == null || !_changed.ContainsKey(kv.Key))
                    _drop.Add(kv.Key);
            foreach (ParticleSystem ps in _drop)
                _heldAt.Remove(ps);
            _drop.Clear();
        }
        // Same wholesale cap as in the default path, applied to both caches together.
        if (_systems.Count > 20000 || _renderers.Count > 20000)
        {
            _systems.Clear();
            _renderers.Clear();
        }
    }

    /// <summary>
    /// Forgets the by-view records and hold times only. Recorded modes in _changed stay until a
    /// restore pass or Clear.
    /// </summary>
    private void DropByView()
    {
        _viewLinks.Clear();
        _viewList.Clear();
        _heldAt.Clear();
    }

    // New effects inside a covered portal's listed view, and not seen by the game's camera, are
    // set to keep simulating at once.
    private void MadeByView(GameObject[] made)
    {
        if (made == null || made.Length == 0 || _viewList.Count == 0)
            return;
        int frame = Time.frameCount;
        Camera cam = Utils.GetMainCamera();
        if (cam != null)
            SampleCamera(cam.transform.position, frame);
        float reach2 = _viewReach * _viewReach;
        foreach (GameObject go in made)
        {
            if (go == null)
                continue;
            Vector3 pos = go.transform.position;
            bool mine = false;
            for (int i = 0; i < _viewList.Count && !mine; i++)
            {
                LinkView v = _viewList[i];
                PortalLink link = v.Link;
                PortalWindow w = link != null ? link.Window : null;
                PortalFrame far = link != null ? link.FarFrame : null;
                if (!v.Covered || w == null || far == null || (pos - far.Center).sqrMagnitude > reach2)
                    continue;
                const float slack = 14f; // spawn position only
                if (!WindowReach.InHalf(far, pos, v.ListedHalf, slack))
                    continue;
                if (v.ByView && w.HasView && OutsideWidened(w.ViewFrustum, w.ViewPos, pos, slack))
                    continue; // outside the listed view
                mine = true;
            }
            // A spawn is tested as non-distant and with MadeRadius, since its own bounds are not
            // measured.
            if (!mine || SeenByGameCamera(pos, MadeRadius, GameHas(pos, false)))
                continue;
            go.GetComponentsInChildren(true, s_made);
            foreach (ParticleSystem ps in s_made)
            {
                ParticleSystem.MainModule main = ps.main;
                if (main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                    continue;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                LabParticlesByView++;
            }
            s_made.Clear();
        }
    }


    // ---- lab counters (dev tool) ----
    internal static long LabCatchUpSystems;
    internal static long LabCatchUpRenders;
    internal static long LabCatchUpCut;
    internal static long LabCatchUpFrames;
    internal static long LabCatchUpCulled;
    internal static long LabInViewSteps;
    internal static long LabInViewCut;
    internal static double LabCatchUpMs;
    internal static float LabCatchUpMaxMs;
    /// <summary>
    /// Number of systems the gate currently owns.
    /// </summary>
    internal static int LabGatePaused
    {
        get
        {
            int n = 0;
            if (s_gate != null)
                foreach (Gated g in s_gate._all)
                    if (g.Mine)
                        ++n;
            return n;
        }
    }

    internal static int LabGateAreas => s_gate == null ? 0 : s_gate._areaList.Count;
    internal static PortalLink LabGateLive => s_live;

    /// <summary>
    /// True while any system record or area is tracked, even if none is owned.
    /// </summary>
    internal bool Gating => _all.Count > 0 || _areaList.Count > 0;

    // The gate. Decided from portal state, never from where the camera is.
    internal void Gate(PortalSystem sys)
    {
        if (!FarFlags.ParticleWindowGate)
        {
            // Flag off: put back anything a lab toggle may have paused while it was on.
            Release();
            return;
        }
        s_gate = this;

        float now = Time.time;
        int frame = Time.frameCount;
        CloseCatchUpFrame(frame); // the CatchUp budget counts per frame number
        if (now >= _areasAt && ZNet.instance != null)
        {
            _areasAt = now + RelistSeconds;
            FindAreas(sys, now);
        }
        PickLive(sys, frame);

        Player player = Player.m_localPlayer;
        ZDO areaZdo = _live != null ? _live.PartnerZdo : null; // the running area is the live portal's partner
        _running.Clear();
        foreach (GatedArea ga in _areaList)
        {
            // An area runs when it surrounds the live link's partner or the player is within
            // PlayerNear of its centre.
            bool run = (areaZdo != null && ga.Portal == areaZdo.m_uid)
                       || (player != null && Utils.DistanceXZ(player.transform.position, ga.Center) < PlayerNear);
            if (run != ga.Running)
            {
                ga.Running = run;
                ga.ListedAt = float.NegativeInfinity; // settle membership at once, like a new sighting
            }
            if (run)
                _running.Add(ga.Center);
        }

        // New sightings first, then at most one due area per call, stalest first.
        GatedArea due = null;
        for (int i = 0; i < _areaList.Count; i++)
        {
            GatedArea ga = _areaList[i];
            // Areas whose ListedAt is negative infinity are listed this call, with no limit on how
            // many.
            if (float.IsNegativeInfinity(ga.ListedAt))
                List(ga, sys, now);
            else if (now - ga.ListedAt >= RelistSeconds)
                if (due == null || ga.ListedAt < due.ListedAt)
                    due = ga;
        }
        if (due != null)
            List(due, sys, now);
        Sweep(now);
    }

    /// <summary>
    /// Keeps one area per real link whose valid partner ZDO is known to the remote areas, and
    /// refreshes its centre. Areas not seen in this pass are removed; their records in _all are
    /// given back by Sweep once they go unlisted for StaleSeconds.
    /// </summary>
    private void FindAreas(PortalSystem sys, float now)
    {
        _reach = AreaReach();
        for (int i = 0; i < PortalLink.All.Count; i++)
        {
            PortalLink link = PortalLink.All[i];
            ZDO a = link != null && link.IsReal ? link.PartnerZdo : null;
            if (a == null || !a.IsValid() || !sys.Areas.Has(a))
                continue;
            if (!_areas.TryGetValue(a.m_uid, out GatedArea ga))
            {
                ga = new GatedArea { Portal = a.m_uid };
                _areas[a.m_uid] = ga;
                _areaList.Add(ga);
            }
            ga.Center = a.GetPosition();
            ga.SeenAt = now;
        }
        for (int i = _areaList.Count - 1; i >= 0; i--)
            if (_areaList[i].SeenAt < now)
            {
                _areas.Remove(_areaList[i].Portal);
                _areaList.RemoveAt(i);
            }
        if (_systems.Count > 20000)
            _systems.Clear();
    }

    // Radius of a remote area from its simulation distance, with a margin.
    private static float AreaReach()
    {
        return RemoteAreas.AreaRadius() + 32f;
    }

    /// <summary>
    /// Only windows rendered within the last two frames count. A link qualifies when its state is
    /// Live tier or crossing, or, with no state, when the camera is within LiveDistance of its
    /// frame. A crossing link beats a nearer one that is not crossing: A at 3 units that is not
    /// crossing loses to B crossing at 10.
    /// </summary>
    private void PickLive(PortalSystem sys, int frame)
    {
        Camera cam = Utils.GetMainCamera();
        Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
        IReadOnlyList<PortalLink> active = sys.Active;
        // A crossing window first, else the nearest near link; the current live link is kept
        // unless a crossing one appears beside it.
        PortalLink best = null;
        bool bestCrossing = false, held = false, heldCrossing = false;
        float bestScore = float.MaxValue;
        for (int i = 0; i < active.Count; i++)
        {
            PortalLink link = active[i];
            PortalWindow w = link != null ? link.Window : null;
            if (w == null || link.PartnerZdo == null || w.RenderedAtFrame < frame - 2)
                continue;
            WindowState st = w.State;
            bool crossing = st != null && st.Crossing;
            float dist = cam != null ? Vector3.Distance(camPos, link.Frame.Center) : 0f;
            if ((st != null ? st.Tier == WindowTier.Live || crossing : dist <= LiveDistance))
            {
                if (link == _live)
                {
                    held = true;
                    heldCrossing = crossing;
                }
                if (best == null || (crossing && !bestCrossing) || (crossing == bestCrossing && dist < bestScore))
                {
                    best = link;
                    bestCrossing = crossing;
                    bestScore = dist;
                }
            }
        }
        // The current live link stays while it still qualifies, unless it is not crossing and a
        // crossing one is available.
        if (held && (heldCrossing || !bestCrossing))
            best = _live; // keep the current one
        _live = best;
        s_live = best;
        _livePoints.Clear();
        if (best != null)
            _livePoints.Add(sys.FarPoint(best));
    }

    // Lists an area's particle systems: those the game or a running area simulates are handed
    // back, the rest are paused and owned.
    private void List(GatedArea a, PortalSystem sys, float now)
    {
        a.ListedAt = now;
        a.Systems.Clear();
        if (ZNet.instance == null)
            return;
        bool fresh = a.Fresh;
        // Only the first listing adopts systems it finds already paused and resumes paused ones
        // that turn out to be simulated.
        a.Fresh = false; // only the first listing takes over systems already paused
        _gatePoints.Clear();
        _gatePoints.Add(a.Center);
        // For a ground area the instance search also runs around the same x and z at InteriorY.
        bool under = a.Center.y < InteriorHeight;
        if (under)
            _gatePoints.Add(new Vector3(a.Center.x, InteriorY, a.Center.z));
        sys.Areas.InstancesNear(_gatePoints, _reach, _gateNear, false);
        Vector2s me = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        float reach2 = _reach * _reach;
        for (int i = 0; i < _gateNear.Count; i++)
        {
            ZNetView view = _gateNear[i];
            if (view == null)
                continue;
            Vector3 at = view.transform.position;
            // Instances above InteriorHeight found while listing a ground area are marked Interior
            // and never count as near a running area.
            bool afar = under && at.y > InteriorHeight;
            // The game's own active-area test, then the running areas.
            bool near = ZNetScene.InActiveArea(at, me);
            for (int i2 = 0; i2 < _running.Count && !near && !afar; i2++)
                near = (at - _running[i2]).sqrMagnitude < reach2;
            if (!_systems.TryGetValue(view, out ParticleSystem[] found))
                _systems[view] = found = view.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in found)
            {
                if (ps == null)
                    continue;
                _gated.TryGetValue(ps, out Gated g);
                if (near)
                {
                    // Simulated by the game or a running area: give it back.
                    if (g != null && g.Mine)
                    {
                        // false resumes only this system, not its children.
                        if (ps.isPaused)
                            ps.Play(false);
                        g.Mine = false;
                    }
                    else if (fresh && ps.isPaused)
                        ps.Play(false);
                }
                else
                {
                    if (g != null && g.Mine)
                    {
                        // Resumed while owned: pause it again, unless it no longer plays or emits.
                        if (!ps.isPaused)
                        {
                            // A system that stopped or stopped emitting while owned is let go and
                            // left off the list.
                            if (!ps.isPlaying || !ps.isEmitting)
                            {
                                g.Mine = false;
                                continue;
                            }
                            ps.Pause(false);
                            g.At = now;
                            g.Radius = -1f;
                        }
                    }
                    else
                    {
                        // A system that is playing and emitting is paused and taken over. A system
                        // that is not is skipped, except on the fresh listing when it is already
                        // paused, in which case it is adopted as is.
                        if (ps.isPlaying && ps.isEmitting)
                            ps.Pause(false);
                        else if (!fresh || !ps.isPaused)
                            continue;
                        if (g == null)
                        {
                            g = new Gated { Ps = ps };
                            _gated[ps] = g;
                            _all.Add(g);
                        }
                        g.Mine = true;
                        g.At = now; // the catch-up counts from here
                        g.Frame = -1;
                        g.Radius = -1f; // measured when next stepped
                    }
                    // Marks the system as listed now, which keeps Sweep from giving it back for
                    // StaleSeconds.
                    g.ListedAt = now;
                    g.Interior = afar;
                    a.Systems.Add(g);
                }
            }
        }
    }

    // Once per far render of a link: steps the paused systems of its gated area.
    internal void BeforeRender(PortalLink link, Vector3 camPos)
    {
        ZDO zdo = link != null ? link.PartnerZdo : null;
        if (zdo == null || !_areas.TryGetValue(zdo.m_uid, out GatedArea a) || a.Running || a.Systems.Count == 0)
            return;
        int frame = Time.frameCount;
        CloseCatchUpFrame(frame);
        if (_spentFrame != frame)
        {
            _spentFrame = frame;
            _spentTicks = 0L;
            ++LabCatchUpFrames;
        }
        float now = Time.time;
        Plane[] view = ViewOf(link, camPos);
        // With in-view stepping, a view built from this camera steps only what it shows.
        if (FarFlags.InViewStep && view != null)
        {
            StepInView(a, view, frame, now);
            return;
        }
        // Systems measured outside the view are skipped; the rest are
        // stepped round-robin within the frame budget, each by at most CatchUpMax.
        bool cull = FarFlags.ParticleCatchupCull;
        if (!cull)
            view = null;
        // Converts milliseconds to stopwatch ticks: with a 10 MHz stopwatch, 1 ms is 10000 ticks.
        long budget = (long)(CatchUpBudgetMs * Stopwatch.Frequency / 1000.0);
        List<Gated> systems = a.Systems;
        int n = systems.Count;
        // Resumes round-robin where the last render stopped; a cursor past a shrunken list starts
        // again at 0.
        int c = a.Cursor < n ? a.Cursor : 0;
        int spent = 0;
        long start = Stopwatch.GetTimestamp(), last = start;
        for (int k = 0; k < n; ++k)
        {
            Gated g = systems[c];
            ParticleSystem ps = g.Ps;
            if (!g.Mine || g.Interior || g.Frame == frame || ps == null)
            {
                c = c + 1 < n ? c + 1 : 0;
                continue;
            }
            // Culls by the last measurement only while it is recent. After StaleSeconds without a
            // step the system is stepped again, which refreshes its bounds.
            if (view != null && g.Radius >= 0f && now - g.At < StaleSeconds && Outside(view, g.Center, g.Radius + CullMargin))
            {
                c = c + 1 < n ? c + 1 : 0;
                ++LabCatchUpCulled;
                continue;
            }
            // At least one system is stepped per call. After that, the budget counts ticks already
            // spent this frame plus this call's time up to the last step.
            if (spent > 0 && _spentTicks + (last - start) >= budget)
            {
                ++LabCatchUpCut;
                break;
            }
            c = c + 1 < n ? c + 1 : 0;
            g.Frame = frame;
            // At is set to now even when no step follows, so time spent inactive or unpaused is
            // not caught up later.
            float dt = now - g.At;
            g.At = now;
            if (dt <= 0f || !ps.isPaused || !ps.gameObject.activeInHierarchy)
                continue;
            // Advances only this system by at most CatchUpMax from its current state without
            // restarting, in one variable step, leaving it paused.
            ps.Simulate(Mathf.Min(dt, CatchUpMax), false, false, false);
            // Bounds are measured only when culling is on, since nothing else reads them.
            if (cull)
                Measure(g, ps);
            ++spent;
            last = Stopwatch.GetTimestamp();
        }
        // The next render of this area continues where this one stopped.
        a.Cursor = c;
        long elapsed = Stopwatch.GetTimestamp() - start;
        _spentTicks += elapsed;
        LabCatchUpMs += elapsed * 1000.0 / Stopwatch.Frequency;
        if (spent > 0)
        {
            ++LabCatchUpRenders;
            LabCatchUpSystems += spent;
        }
    }

    // Steps only the systems inside the view, capped by a count and by its own frame budget.
    private void StepInView(GatedArea a, Plane[] view, int frame, float now)
    {
        List<Gated> systems = a.Systems;
        int n = systems.Count;
        int c = a.Cursor < n ? a.Cursor : 0;
        int spent = 0;
        // At least one system is stepped even if the cap is set to zero or less.
        int max = Mathf.Max(1, InViewStepMax);
        long budget = (long)(InViewFrameBudgetMs * Stopwatch.Frequency / 1000.0);
        long start = Stopwatch.GetTimestamp(), last = start;
        for (int k = 0; k < n; ++k)
        {
            Gated g = systems[c];
            ParticleSystem ps = g.Ps;
            if (!g.Mine || g.Interior || g.Frame == frame || ps == null)
            {
                c = c + 1 < n ? c + 1 : 0;
                continue;
            }
            if (g.Radius >= 0f && now - g.At < StaleSeconds && Outside(view, g.Center, g.Radius + CullMargin))
            {
                c = c + 1 < n ? c + 1 : 0;
                ++LabCatchUpCulled;
                continue;
            }
            if (spent >= max || (spent > 0 && _spentTicks + (last - start) >= budget))
            {
                ++LabCatchUpCut;
                ++LabInViewCut;
                break;
            }
            c = c + 1 < n ? c + 1 : 0;
            g.Frame = frame;
            float dt = now - g.At;
            g.At = now;
            if (dt <= 0f || !ps.isPaused || !ps.gameObject.activeInHierarchy)
                continue;
            ps.Simulate(Mathf.Min(dt, CatchUpMax), false, false, false);
            Measure(g, ps);
            ++spent;
            last = Stopwatch.GetTimestamp();
        }
        a.Cursor = c;
        long elapsed = Stopwatch.GetTimestamp() - start;
        _spentTicks += elapsed;
        LabCatchUpMs += elapsed * 1000.0 / Stopwatch.Frequency;
        if (spent > 0)
        {
            ++LabCatchUpRenders;
            LabCatchUpSystems += spent;
            LabInViewSteps += spent;
        }
    }

    // The window's view planes, only when they were built from this very camera position.
    private static Plane[] ViewOf(PortalLink link, Vector3 camPos)
    {
        PortalWindow win = link.Window;
        if (win == null || !win.HasView)
            return null;
        Vector3 eye = win.ViewPos;
        return eye.x == camPos.x && eye.y == camPos.y && eye.z == camPos.z ? win.ViewFrustum : null;
    }

    // Outside when wholly behind any one of the five planes.
    private static bool Outside(Plane[] view, Vector3 center, float radius)
    {
        for (int i = 0; i < 5; ++i)
            if (view[i].GetDistanceToPoint(center) < -radius)
                return true;
        return false;
    }

    // Renderer bounds after emission when there are some, else the position with radius 0.
    private static void Measure(Gated g, ParticleSystem ps)
    {
        if (!g.RendererLooked)
        {
            g.RendererLooked = true;
            g.Renderer = ps.GetComponent<ParticleSystemRenderer>();
        }
        Vector3 pos = ps.transform.position;
        ParticleSystemRenderer r = g.Renderer;
        if (r != null)
        {
            Bounds b = r.bounds;
            Vector3 e = b.extents;
            if (e.x > 0f || e.y > 0f || e.z > 0f)
            {
                g.Center = b.center;
                g.Radius = Mathf.Max(e.magnitude, Vector3.Distance(pos, b.center));
                return;
            }
        }

        g.Center = pos;
        g.Radius = 0f;
    }

    /// <summary>
    /// When a new frame has started, records the finished frame's spend as the peak if it is the
    /// largest so far. A _spentFrame of -1 means no frame is open.
    /// </summary>
    private void CloseCatchUpFrame(int frame)
    {
        if (_spentFrame < 0 || _spentFrame == frame)
            return;
        float ms = (float)(_spentTicks * 1000.0 / Stopwatch.Frequency);
        if (ms > LabCatchUpMaxMs)
            LabCatchUpMaxMs = ms;
        _spentFrame = -1;
        _spentTicks = 0L;
    }

    /// <summary>
    /// A record is kept only while its system exists, is owned and was listed within StaleSeconds.
    /// Otherwise it is resumed if owned and paused, then swap-removed, and the record swapped in is
    /// checked at the same index on the next turn.
    /// </summary>
    private void Sweep(float now)
    {
        // Systems gone or not listed for a while are given back.
        for (int k = 0; k < SweepPerFrame && _all.Count > 0; ++k)
        {
            if (_sweep >= _all.Count)
                _sweep = 0;
            Gated g = _all[_sweep];
            ParticleSystem ps = g.Ps;
            bool alive = ps != null;
            if (alive && g.Mine && now - g.ListedAt < StaleSeconds)
            {
                ++_sweep;
                continue;
            }
            if (alive && g.Mine && ps.isPaused)
                ps.Play(false);
            g.Mine = false;
            _gated.Remove(ps);
            int last = _all.Count - 1;
            _all[_sweep] = _all[last];
            _all.RemoveAt(last);
        }
    }

    // Paused systems of idle areas go to the remote areas where they adopt them; the rest resume.
    private void Release()
    {
        RemoteAreas adopting = PortalSystem.Instance != null ? PortalSystem.Instance.Areas : null;
        if (adopting != null)
            foreach (GatedArea area in _areaList)
            {
                if (area.Running)
                    continue;
                foreach (Gated g in area.Systems)
                    if (g.Mine && g.Ps != null && g.Ps.isPaused && adopting.AdoptPaused(area.Portal, g.Ps, -1f))
                        g.Mine = false;
            }
        foreach (Gated g in _all)
            if (g.Mine && g.Ps != null && g.Ps.isPaused)
                g.Ps.Play(false);
        _all.Clear();
        _gated.Clear();
        _areas.Clear();
        _areaList.Clear();
        _livePoints.Clear();
        _live = null;
        s_live = null;
        _sweep = 0;
        _areasAt = 0f;
    }
}
