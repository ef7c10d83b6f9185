/*
 * Keeps extra realtime reflection probes at the far point of portal links, so portal glass can
 * reflect the destination's land. When WindowFlags.ProbePerArea is off, each shown link gets its
 * own probe. When it is on, links whose points lie within 64 units of each other share an area
 * probe: one kind is driven by the shown list, and the live kind owns two probes it alternates
 * between and resizes on every pass. Update runs once per frame, either from the portal system or
 * from the static onPreCull hook. Each pass starts at most one new draw. PreCull spots a camera
 * standing at a probe, asks the portal system to show that link's far side for it and records the
 * probe, and PostRender hides the far side again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// A moving probe for each shown far link. The point is the land behind it — that is what the glass
    /// shows — so one probe can stand in for a destination nothing else has loaded, which no fitted
    /// probe can.
    /// </summary>
    internal sealed class FarReflections
    {
        /// <summary>
        /// Per-link probe state. NextAt is the earliest time of the next draw, ShownAt is the last
        /// time the link was in the shown list, and Ready turns true once the first draw has
        /// finished.
        /// </summary>
        private sealed class Probe
        {
            public ReflectionProbe P;
            public PortalLink Link;
            public float NextAt;
            public float ShownAt;
            public bool Ready;
            /// <summary>
            /// -1 means never drawn; every check tests RenderId &gt;= 0 before asking the probe
            /// whether that render has finished.
            /// </summary>
            public int RenderId = -1;
        }

        /// <summary>
        /// A world-space area lifted for the whole destination: the shell, the exterior, mountains, and the
        /// interior as long as the portal is rendering it. Nothing is measured around a portal window.
        /// </summary>
        private sealed class AreaProbe
        {
            public ReflectionProbe P;
            public PortalLink Link;
            /// <summary>
            /// Last time this probe's own Link claimed it; another link may take the probe over
            /// only after this is more than a second old.
            /// </summary>
            public float LinkShownAt;
            public Vector3 At;
            /// <summary>
            /// Position at the last draw, checked against At in Due so a far point that moved more
            /// than MoveRedraw is redrawn.
            /// </summary>
            public Vector3 DrawnAt;
            public float ShownAt;
            public float DrawnTime;
            /// <summary>
            /// Environment, blend flag and day fraction captured at the last draw; Due redraws when
            /// any of them no longer matches.
            /// </summary>
            public object Env;
            public bool Blending;
            public float Day;
            public bool Ready;
            public int RenderId = -1;
            // Two probes, because destroying the reflection an idle pass may still sample is how it goes
            // dark; the other stays out of the way until it is the one being taken.
            public ReflectionProbe P2;
            /// <summary>
            /// Index of the probe currently shown, 0 for P and 1 for P2; the next draw goes into
            /// the other one.
            /// </summary>
            public int Shows;
            /// <summary>
            /// Completed draws; until there are two, FitAreas keeps the probe that is not shown
            /// shrunk, because it has never held a picture.
            /// </summary>
            public int Draws;
            /// <summary>
            /// Frame the area was made; Rendered turns true once a claiming link's window renders
            /// at or after it, and a first draw that finishes before that is counted in
            /// LabProbeEarly.
            /// </summary>
            public int MadeFrame;
            public float DrawStart;
            /// <summary>
            /// Last time any link claimed this area in live mode; an area left unclaimed for more
            /// than Unwanted seconds is destroyed.
            /// </summary>
            public float WantedAt;
            /// <summary>
            /// Whether Live was set when the last draw started; Live without DrawnLive puts the
            /// area first in line and makes it due at once.
            /// </summary>
            public bool DrawnLive;
            public bool Rendered;
            /// <summary>
            /// Recomputed on every live pass, OR'd over all links that share this area.
            /// </summary>
            public bool Live, OnScreen;
            /// <summary>
            /// Index of the probe being drawn, or -1 when none is.
            /// </summary>
            public int Drawing = -1;
            /// <summary>
            /// False while a newly shown probe is still growing in; Drawn sets it true after the
            /// first draw, so that one appears at full size at once.
            /// </summary>
            public bool Grown = true;
        }

        /// <summary>
        /// Links whose points lie within this distance share one area probe; comparisons use its
        /// square, 4096.
        /// </summary>
        private const float AreaRadius = 64f;
        private const float MoveRedraw = 20f;
        /// <summary>
        /// Seconds after which a drawn area is due again whatever else has changed.
        /// </summary>
        private const float MaxAge = 30f;
        /// <summary>
        /// Fraction of the day cycle the sun may move before a redraw, about 0.0056.
        /// </summary>
        private const float SunRedraw = 1f / 180f;

        private readonly Dictionary<PortalLink, Probe> _probes = new Dictionary<PortalLink, Probe>();
        /// <summary>
        /// Reused list of keys to remove, gathered first because the dictionary can't be changed
        /// while it is being iterated.
        /// </summary>
        private readonly List<PortalLink> _drop = new List<PortalLink>();
        private readonly List<AreaProbe> _areas = new List<AreaProbe>();
        /// <summary>
        /// Frame of the last pass, so the hook and the system's own call don't both update in the
        /// same frame.
        /// </summary>
        private int _updatedFrame = -1;
        /// <summary>
        /// Set by PreCull for the probe whose render is under way, and cleared by PostRender.
        /// </summary>
        private Probe _rendering;
        private AreaProbe _renderingArea;

        internal static int LabRedraws;
        internal static long LabProbeEarly;
        internal static string LabLast = "";

        /// <summary>
        /// Seconds a probe or area may go unclaimed before it is destroyed.
        /// </summary>
        private const float Unwanted = 10f;
        /// <summary>
        /// Latest constructed instance, which the static hook drives.
        /// </summary>
        static FarReflections s_instance;
        /// <summary>
        /// Static, so the hook is added once per process no matter how many instances are built.
        /// </summary>
        static bool s_hooked;
        /// <summary>
        /// Empty list handed to Update by the hook; only live mode is reached that way, and it
        /// ignores the list.
        /// </summary>
        private static readonly List<PortalLink> s_none = new List<PortalLink>();

        /// <summary>
        /// Which area mode the entries in _areas were made for.
        /// </summary>
        bool _areasLive;

        internal int Count
        {
            // Each area counts once here even though a live area owns two probes.
            get { return _probes.Count + _areas.Count; }
        }

        internal FarReflections()
        {
            s_instance = this;
            if (!s_hooked)
            {
                s_hooked = true;
                // When the system's own update does not run, a probe would wait out its whole interval;
                // the main camera's cull drives the live areas as well.
                Camera.onPreCull += IdlePreCull;
            }
        }

        /// <summary>
        /// Runs for every camera's cull and falls through to Update only in live area mode, with
        /// far weather on, for the main game camera, and when no pass has run yet this frame.
        /// </summary>
        private static void IdlePreCull(Camera cam)
        {
            if (!FarFlags.ProbeLive || !WindowFlags.ProbePerArea)
            {
                return;
            }
            // Reflection probe renders use their own camera type, so the Game check keeps them
            // from starting a pass.
            if (cam == null || cam.cameraType != CameraType.Game || !Plugin.FarWeather.Value)
            {
                return;
            }

            PortalSystem sys = PortalSystem.Instance;
            FarReflections self = s_instance;
            if (PortalSystem.Suspended || self == null || sys == null || self._updatedFrame == Time.frameCount)
            {
                return;
            }
            if (cam != global::Utils.GetMainCamera())
            {
                return;
            }
            self.Update(sys, s_none);
        }

        // The live probes alongside the game's, for the rig to show and the diagnostics to count.
        internal void ProbesInto(List<ReflectionProbe> into)
        {
            // Appends without clearing the list, and skips probes that are already destroyed; both
            // probes of an area are added.
            foreach (Probe probe in _probes.Values)
            {
                if (probe.P != null)
                {
                    into.Add(probe.P);
                }
            }
            for (int i = 0; i < _areas.Count; i++)
            {
                AreaProbe area = _areas[i];
                if (area.P != null)
                {
                    into.Add(area.P);
                }
                if (area.P2 != null)
                {
                    into.Add(area.P2);
                }
            }
        }

        /// <summary>
        /// Called each frame with the links whose windows are shown. It picks one of three modes:
        /// per-link probes, area probes driven by the shown list, or live area probes. Switching
        /// modes destroys what the other mode built.
        /// </summary>
        internal void Update(PortalSystem sys, List<PortalLink> shown)
        {
            ReflectionUpdate game = ReflectionUpdate.instance;
            // The game's first probe is the template for every probe made here, and its interval,
            // height and transition settings drive all pacing.
            if (game == null || game.m_probe1 == null)
            {
                return;
            }

            if (WindowFlags.ProbePerArea)
            {
                // Area modes keep no per-link probes.
                DropLinks();
                bool live = FarFlags.ProbeLive;
                if (live && _updatedFrame == Time.frameCount)
                {
                    // The camera can come through a frame more than once; only the first pass updates.
                    return;
                }
                _updatedFrame = Time.frameCount;
                if (live != _areasLive)
                {
                    // The two modes keep their areas differently; nothing is carried across.
                    DropAreas();
                    _areasLive = live;
                }
                if (live)
                {
                    UpdateAreasLive(sys, game);
                    return;
                }
                UpdateAreas(sys, shown, game);
                return;
            }

            // Per-link mode from here on.
            DropAreas();
            float now = Time.time;
            Player localPlayer = Player.m_localPlayer;
            foreach (PortalLink link in shown)
            {
                Probe probe;
                if (!_probes.TryGetValue(link, out probe))
                {
                    // A new probe copies the game probe's settings and starts at a size of 0.01,
                    // so it lends nothing until it is sized.
                    probe = new Probe { P = Create(game.m_probe1), Link = link };
                    _probes[link] = probe;
                }
                // Refreshed on every call, so a probe lives for as long as its link keeps being
                // shown.
                probe.ShownAt = now;
            }

            _drop.Clear();
            bool startedOne = false;
            foreach (KeyValuePair<PortalLink, Probe> entry in _probes)
            {
                Probe probe = entry.Value;
                // Dropped if it was destroyed, its link is gone or inactive, or it has not been
                // shown for more than Unwanted seconds.
                if (probe.P == null || entry.Key == null || !entry.Key.IsActive || now - probe.ShownAt > Unwanted)
                {
                    _drop.Add(entry.Key);
                    continue;
                }
                // The probe sits at the link's far point, raised by the game's reflection height.
                Vector3 at = sys.FarPoint(entry.Key) + Vector3.up * game.m_reflectionHeight;
                if (Near(game.m_probe1, at) || Near(game.m_probe2, at))
                {
                    // The game has terrain here already and reaches its own probe; this one is only in the
                    // way.
                    _drop.Add(entry.Key);
                    continue;
                }

                // The first finished render marks the probe ready and gives it a real size.
                if (!probe.Ready)
                {
                    if (probe.RenderId >= 0 && probe.P.IsFinishedRendering(probe.RenderId))
                    {
                        probe.Ready = true;
                        Size(probe.P, localPlayer);
                    }
                }
                // At most one render starts per pass, and only once NextAt has passed.
                if (startedOne || now < probe.NextAt)
                {
                    continue;
                }
                // A render still in progress is left to finish rather than restarted.
                if (probe.RenderId >= 0 && !probe.P.IsFinishedRendering(probe.RenderId))
                {
                    continue;
                }
                // Slower as more of them are open: every one costs the same frame, so more frames between
                // them is the same work spread out rather than a steeper frame.
                startedOne = true;
                // If m_interval were 5 and six probes existed, the next draw would come 5 × 3 = 15
                // seconds later; with one or two probes the factor stays at 1.
                probe.NextAt = now + game.m_interval * Mathf.Max(1f, _probes.Count * 0.5f);
                probe.P.transform.position = at;
                if (probe.Ready)
                {
                    Size(probe.P, localPlayer);
                }
                probe.RenderId = probe.P.RenderProbe();
            }

            // Removed only after the loop, so the dictionary is not changed while it is being
            // iterated.
            foreach (PortalLink link in _drop)
            {
                Probe probe;
                if (_probes.TryGetValue(link, out probe))
                {
                    if (probe.P != null)
                    {
                        Object.Destroy(probe.P.gameObject);
                    }
                    _probes.Remove(link);
                }
            }
        }

        /// <summary>
        /// One probe per shown destination area, fixed for that point, kept while someone has it open,
        /// drawn when the rest have nothing to take.
        /// </summary>
        private void UpdateAreas(PortalSystem sys, List<PortalLink> shown, ReflectionUpdate game)
        {
            // Non-live area mode. Shown links claim the nearest area, areas that are no longer
            // wanted are destroyed, and when no area is still drawing, the one most in need of a
            // draw is started.
            float now = Time.time;
            float height = game.m_reflectionHeight;
            Player localPlayer = Player.m_localPlayer;
            // Far points can move, so each area with a valid link is repositioned before any
            // distances are compared.
            foreach (AreaProbe a in _areas)
            {
                if (Valid(a.Link))
                {
                    a.At = sys.FarPoint(a.Link) + Vector3.up * height;
                }
            }
            foreach (PortalLink link in shown)
            {
                if (!Valid(link))
                {
                    continue;
                }
                Vector3 at = sys.FarPoint(link) + Vector3.up * height;
                if (Near(game.m_probe1, at) || Near(game.m_probe2, at))
                {
                    // The game can already see what is on that far side; this would run alongside it.
                    continue;
                }
                // The search prefers the area this link already owns and stops there. Otherwise it
                // takes the closest area within AreaRadius whose link is still valid.
                AreaProbe nearest = null;
                float nearestD = AreaRadius * AreaRadius;
                foreach (AreaProbe area in _areas)
                {
                    float d = (area.At - at).sqrMagnitude;
                    if (area.Link == link || (Valid(area.Link) && d < nearestD))
                    {
                        nearest = area;
                        if (area.Link == link)
                        {
                            break;
                        }
                        nearestD = d;
                    }
                }
                if (nearest == null)
                {
                    nearest = new AreaProbe { P = Create(game.m_probe1), Link = link, At = at };
                    _areas.Add(nearest);
                }
                // An area held by another link is taken over only if that link has not been shown
                // for more than a second and no draw is in progress; otherwise the links share it
                // where it stands.
                if (nearest.Link != link && now - nearest.LinkShownAt > 1f && !Busy(nearest))
                {
                    nearest.Link = link;
                    nearest.At = at;
                }
                if (nearest.Link == link)
                {
                    nearest.LinkShownAt = now;
                }
                // Refreshed even when the area stays with another link, so a shared area lives
                // while any link near it is shown.
                nearest.ShownAt = now;
            }

            bool drawingOne = false;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _areas.Count - 1; i >= 0; i--)
            {
                AreaProbe area = _areas[i];
                if (area.P == null || !Valid(area.Link) || now - area.ShownAt > Unwanted || Near(game.m_probe1, area.At) || Near(game.m_probe2, area.At))
                {
                    if (area.P != null)
                    {
                        Object.Destroy(area.P.gameObject);
                    }
                    _areas.RemoveAt(i);
                    continue;
                }
                bool busy = Busy(area);
                drawingOne |= busy;
                // A first render that has finished (it has an id and is not busy) marks the area
                // ready and sizes it.
                if (!area.Ready && area.RenderId >= 0 && !busy)
                {
                    area.Ready = true;
                    Size(area.P, localPlayer);
                }
            }
            // Only one area draws at a time.
            if (drawingOne)
            {
                return;
            }

            // The longest one that cannot wait, and otherwise none.
            AreaProbe due = null;
            float pace = game.m_interval * Mathf.Max(1f, _areas.Count * 0.5f);
            // Keeps the area that comes first under Before among those that Due accepts: areas
            // never drawn, then the one drawn longest ago.
            foreach (AreaProbe area in _areas)
            {
                if (due == null || Before(area, due))
                {
                    if (Due(area, now, pace))
                    {
                        due = area;
                    }
                }
            }
            if (due == null)
            {
                return;
            }

            // Records the environment, day and position the picture is taken in, for Due to
            // compare later.
            due.Env = FarEnvironment.EnvAt(due.At, out due.Blending);
            due.Day = FarEnvironment.DayFraction;
            due.DrawnAt = due.At;
            due.DrawnTime = now;
            due.P.transform.position = due.At;
            if (due.Ready)
            {
                Size(due.P, localPlayer);
            }
            due.RenderId = due.P.RenderProbe();
            LabRedraws++;
        }

        /// <summary>
        /// Needs an active link with a partner; Showable does not ask for active.
        /// </summary>
        private static bool Valid(PortalLink link)
        {
            return link != null && link.IsActive && link.Partner != null;
        }

        // Known a window ahead of when it shows. Nothing less than the partner and the glass; a link can
        // be deactivated the same frame its window is destroyed.
        private static bool Showable(PortalLink link)
        {
            return link != null && link.Partner != null && link.Window != null;
        }

        /// <summary>
        /// Areas never drawn come first; otherwise the one drawn earlier comes first.
        /// </summary>
        private static bool Before(AreaProbe a, AreaProbe b)
        {
            if ((a.RenderId < 0) != (b.RenderId < 0))
            {
                return a.RenderId < 0;
            }
            return a.DrawnTime < b.DrawnTime;
        }

        private static bool Busy(AreaProbe a)
        {
            return a.P != null && a.RenderId >= 0 && !a.P.IsFinishedRendering(a.RenderId);
        }

        /// <summary>
        /// Order of checks: never drawn is due at once; within pace it is never due; past MaxAge or
        /// moved more than MoveRedraw it is due; a changed environment, or blending either now or
        /// at the last draw, makes it due; last of all, the sun's movement decides.
        /// </summary>
        private static bool Due(AreaProbe a, float now, float pace)
        {
            if (a.RenderId < 0)
            {
                return true;
            }
            if (now - a.DrawnTime < pace)
            {
                return false;
            }
            if (now - a.DrawnTime >= MaxAge || (a.At - a.DrawnAt).sqrMagnitude > MoveRedraw * MoveRedraw)
            {
                return true;
            }
            bool blending;
            if (FarEnvironment.EnvAt(a.At, out blending) != a.Env || blending || a.Blending)
            {
                return true;
            }
            // Wrapped both ways, or a wait across the cycle never comes.
            float d = Mathf.Abs(FarEnvironment.DayFraction - a.Day);
            return Mathf.Min(d, 1f - d) > SunRedraw;
        }

        /// <summary>
        /// Every link in reach has a probe near its point; a second door within the radius shares it.
        /// One probe is drawn per pass, and only when no other is still drawing.
        ///
        /// A probe yields to the game's once the game's own probe stands there.
        /// </summary>
        private void UpdateAreasLive(PortalSystem sys, ReflectionUpdate game)
        {
            // Live area mode. It walks all links rather than the shown list, claims areas for
            // links in reach or about to show, finishes draws that are done, resizes every probe,
            // and then starts at most one new draw.
            float now = Time.time;
            float height = game.m_reflectionHeight;
            foreach (AreaProbe area in _areas)
            {
                // Looked at afresh rather than carried.
                area.Live = false;
                area.OnScreen = false;
                // Showable rather than Valid, so an area stays placed while its link is inactive
                // but about to show.
                if (Showable(area.Link))
                {
                    area.At = sys.FarPoint(area.Link) + Vector3.up * height;
                }
            }
            Camera cam = global::Utils.GetMainCamera();
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            float reach = WindowReach.Render;
            int frame = Time.frameCount;

            foreach (PortalLink link in PortalLink.All)
            {
                // Links marked Vanilla are skipped.
                if (!Showable(link) || link.Vanilla)
                {
                    continue;
                }
                if (cam == null)
                {
                    // Nothing here sees a drawing before there is a camera to look with.
                    continue;
                }
                bool active = link.IsActive;
                // The reach is widened by the frame's larger half-extent, so a big window counts
                // as in reach by its edge.
                float radius = reach + Mathf.Max(link.Frame.HalfSize.x, link.Frame.HalfSize.y);
                bool incoming = WindowReach.AboutToShow(link);
                // An active link counts when it is about to show or its frame centre is within the
                // radius. An inactive link counts only when it is about to show and Stage for its
                // partner returns at least 2.
                if (!active || (!incoming && (link.Frame.Center - eye).sqrMagnitude > radius * radius))
                {
                    // Ahead of the window: drawn where the window will show once the far side is loaded.
                    if (!incoming || sys.Areas.Stage(link.PartnerZdo) < 2)
                    {
                        continue;
                    }
                }
                Vector3 at = sys.FarPoint(link) + Vector3.up * height;
                // Where one of the game's own probes stands within 100 units, no area is made.
                if (Near(game.m_probe1, at) || Near(game.m_probe2, at))
                {
                    continue;
                }

                AreaProbe nearest = null;
                float nearestD = AreaRadius * AreaRadius;
                foreach (AreaProbe area in _areas)
                {
                    float d = (area.At - at).sqrMagnitude;
                    if (area.Link == link || (Showable(area.Link) && d < nearestD))
                    {
                        nearest = area;
                        if (area.Link == link)
                        {
                            break;
                        }
                        nearestD = d;
                    }
                }
                if (nearest == null)
                {
                    // Live areas own two probes, so the one shown is never the one being redrawn.
                    nearest = new AreaProbe { P = Create(game.m_probe1), P2 = Create(game.m_probe1), Link = link, At = at, MadeFrame = frame };
                    _areas.Add(nearest);
                }
                // Same takeover rule as in UpdateAreas, but the busy test looks at whichever of
                // the two probes is drawing.
                if (nearest.Link != link && now - nearest.LinkShownAt > 1f && !BusyLive(nearest))
                {
                    nearest.Link = link;
                    nearest.At = at;
                }
                if (nearest.Link == link)
                {
                    nearest.LinkShownAt = now;
                }
                nearest.WantedAt = now;
                // OR'd so that any active or on-screen link sharing the area marks it.
                nearest.Live |= active;
                nearest.OnScreen |= active && WindowReach.OnScreen(link);
                nearest.Rendered |= link.Window.RenderedAtFrame >= nearest.MadeFrame;
            }

            bool drawingOne = false;
            // Unwanted areas lose both probes. Areas whose draw has finished swap it in through
            // Drawn, and a draw still running blocks a new one.
            for (int i = _areas.Count - 1; i >= 0; i--)
            {
                AreaProbe area = _areas[i];
                if (area.P == null || area.P2 == null || !Showable(area.Link) || now - area.WantedAt > Unwanted || Near(game.m_probe1, area.At) || Near(game.m_probe2, area.At))
                {
                    DestroyArea(area);
                    _areas.RemoveAt(i);
                    continue;
                }
                if (area.Drawing >= 0)
                {
                    if (BusyLive(area))
                    {
                        drawingOne = true;
                        continue;
                    }
                    Drawn(area);
                }
            }
            // Runs even while a draw is under way, so grow-in and shrinking carry on every pass.
            FitAreas(game, now);
            if (drawingOne)
            {
                return;
            }

            AreaProbe due = null;
            float pace = game.m_interval * Mathf.Max(1f, _areas.Count * 0.5f);
            foreach (AreaProbe area in _areas)
            {
                if (due == null || BeforeLive(area, due))
                {
                    if (DueLive(area, now, pace, game.m_interval))
                    {
                        due = area;
                    }
                }
            }
            if (due == null)
            {
                return;
            }
            // The first draw goes into Shows, which is 0. After that each draw goes into the other
            // probe: with Shows 0 and Ready, it goes into P2.
            int to = due.Ready ? 1 - due.Shows : due.Shows;
            ReflectionProbe probe = to == 0 ? due.P : due.P2;
            due.Env = FarEnvironment.EnvAt(due.At, out due.Blending);
            due.Day = FarEnvironment.DayFraction;
            due.DrawnAt = due.At;
            due.DrawnTime = now;
            due.DrawStart = now;
            due.DrawnLive = due.Live;
            probe.transform.position = due.At;
            // Shrunk at once because FitAreas has already run this pass and did not yet know this
            // probe was being drawn.
            probe.size = Vector3.one * 0.01f;
            due.Drawing = to;
            due.RenderId = probe.RenderProbe();
            LabRedraws++;
        }

        /// <summary>
        /// Makes the finished probe the shown one and counts the draw. A first draw appears at full
        /// size, and later ones grow in from DrawStart.
        /// </summary>
        private void Drawn(AreaProbe a)
        {
            bool first = !a.Ready;
            a.Shows = a.Drawing;
            a.Drawing = -1;
            a.Ready = true;
            a.Grown = first;
            a.Draws++;
            if (first && !a.Rendered)
            {
                LabProbeEarly++;
            }
        }

        private static ReflectionProbe ProbeOf(AreaProbe a, int k)
        {
            return k == 0 ? a.P : a.P2;
        }

        private static bool BusyLive(AreaProbe a)
        {
            // Only the probe being drawn is asked about its render id.
            ReflectionProbe drawing = a.Drawing >= 0 ? ProbeOf(a, a.Drawing) : null;
            return drawing != null && a.RenderId >= 0 && !drawing.IsFinishedRendering(a.RenderId);
        }

        private static bool BeforeLive(AreaProbe a, AreaProbe b)
        {
            // Areas never drawn come first, then areas whose link went live since their draw, then
            // areas on screen, then the oldest draw.
            if (a.Ready != b.Ready)
            {
                return !a.Ready;
            }
            // A probe whose link went live since it was drawn comes first.
            bool aWaiting = a.Live && !a.DrawnLive;
            bool bWaiting = b.Live && !b.DrawnLive;
            if (aWaiting != bWaiting)
            {
                return aWaiting;
            }
            // With nothing missing, a probe whose window is on screen goes before one that is not.
            if (a.OnScreen != b.OnScreen)
            {
                return a.OnScreen;
            }
            return a.DrawnTime < b.DrawnTime;
        }

        // A probe on screen is redrawn at the game's interval; the rest are paced across all probes.
        private static bool DueLive(AreaProbe a, float now, float pace, float interval)
        {
            // An area never drawn, or one whose link went live after its draw, is due regardless
            // of pace.
            if (!a.Ready || (a.Live && !a.DrawnLive))
            {
                return true;
            }
            if (a.OnScreen)
            {
                return now - a.DrawnTime >= interval;
            }
            return Due(a, now, pace);
        }

        /// <summary>
        /// Sized for its point: the shown probe grows in over the game's transition time, the standing one
        /// sits just around it, and a probe being drawn or not yet needed is shrunk out of the way.
        /// </summary>
        private void FitAreas(ReflectionUpdate game, float now)
        {
            // Each probe is sized to stay inside the loaded land around the far side. The shown
            // probe gets importance 3, while the probe behind it and any hidden probe get
            // importance 2.
            Player player = Player.m_localPlayer;
            global::SimulationDistance loaded =
                global::ZNet.instance != null ? RemoteAreas.AreaDistance() : new global::SimulationDistance();
            // With TotalSimulationDistance 4 the half-width is (4 + 0.5) × 64 = 288; a distance of
            // 0 still counts as 1.
            float areaHalf = (Mathf.Max(loaded.TotalSimulationDistance, 1) + 0.5f) * 64f;
            foreach (AreaProbe a in _areas)
            {
                // The partner's ZDO position, when there is one, is taken as the centre of the
                // loaded land; otherwise the partner frame's centre is used.
                Vector3 far = a.Link.PartnerZdo != null ? a.Link.PartnerZdo.GetPosition() : a.Link.Partner.Frame.Center;
                for (int k = 0; k < 2; k++)
                {
                    ReflectionProbe probe = ProbeOf(a, k);
                    // Shrunk when it is being drawn, when the area is not ready, or when it is the
                    // spare probe and has never been drawn.
                    if (k == a.Drawing || !a.Ready || (k != a.Shows && a.Draws < 2))
                    {
                        // Kept out of the way while it is not the one shown.
                        probe.size = Vector3.one * 0.01f;
                        probe.importance = 2;
                        continue;
                    }
                    float h = Half(probe.transform.position, far, areaHalf, player);
                    if (k == a.Shows)
                    {
                        float t = 1f;
                        if (!a.Grown)
                        {
                            // t runs from 0 to 1 over the game's transition time, floored at 0.01
                            // seconds, then is raised to the game's power; once it reaches 1,
                            // Grown is set and the probe stays at full size.
                            t = Mathf.Clamp01((now - a.DrawStart) / Mathf.Max(game.m_transitionDuration, 0.01f));
                            t = Mathf.Pow(t, game.m_power);
                            a.Grown = t >= 1f;
                        }
                        probe.size = new Vector3(2f * h * t, 1000f * t, 2f * h * t);
                        probe.importance = 3;
                    }
                    else
                    {
                        // The standing probe is one unit wider and taller and less important, so
                        // it sits just behind the one growing in.
                        probe.size = new Vector3(2f * h + 1f, 1001f, 2f * h + 1f);
                        probe.importance = 2;
                    }
                }
            }
        }

        const float PlayerClear = 100f;
        const float MinHalf = 16f;
        const float GameHalf = 1000f;
        const float GameHeight = 1000f;

        /// <summary>
        /// Half-width from the probe's square offset to the far point: it stays within the loaded
        /// area, at most GameHalf, at least PlayerClear short of the watcher, and never below
        /// MinHalf.
        /// </summary>
        private static float Half(Vector3 at, Vector3 far, float areaHalf, Player player)
        {
            // The land near the far point is the loaded area; the probe stays within it and clear of the
            // ground under the watcher.
            float matched = Mathf.Min(GameHalf, areaHalf - Mathf.Max(Mathf.Abs(at.x - far.x), Mathf.Abs(at.z - far.z)));
            if (player != null)
            {
                Vector3 feet = player.transform.position;
                // Continuing the example, a player 150 away on x gives 150 − 100 = 50, so 50 is
                // returned; anything under 16 is raised to 16.
                matched = Mathf.Min(matched, Mathf.Max(Mathf.Abs(at.x - feet.x), Mathf.Abs(at.z - feet.z)) - PlayerClear);
            }
            return Mathf.Max(matched, MinHalf);
        }

        private static void DestroyArea(AreaProbe a)
        {
            if (a.P != null)
            {
                Object.Destroy(a.P.gameObject);
            }
            if (a.P2 != null)
            {
                Object.Destroy(a.P2.gameObject);
            }
        }

        private void DropLinks()
        {
            if (_probes.Count == 0)
            {
                return;
            }
            foreach (Probe p in _probes.Values)
            {
                if (p.P != null)
                {
                    Object.Destroy(p.P.gameObject);
                }
            }
            _probes.Clear();
            // Also forgets a per-link probe marked as rendering, since it has just been destroyed.
            _rendering = null;
        }

        private void DropAreas()
        {
            if (_areas.Count == 0)
            {
                return;
            }
            foreach (AreaProbe area in _areas)
            {
                DestroyArea(area);
            }
            _areas.Clear();
            // Also forgets an area probe marked as rendering, since it has just been destroyed.
            _renderingArea = null;
        }

        private static bool Near(ReflectionProbe game, Vector3 at)
        {
            // A game probe counts only with importance above 0, and only within 100 units (square
            // 10000).
            return game != null && game.importance > 0 && (game.transform.position - at).sqrMagnitude < 10000f;
        }

        private static ReflectionProbe Create(ReflectionProbe like)
        {
            GameObject o = new GameObject("DorlaVanReflection");
            // Survives scene loads, so the probe outlives the scene and is removed only by the
            // Destroy calls here.
            Object.DontDestroyOnLoad(o);
            ReflectionProbe p = o.AddComponent<ReflectionProbe>();
            p.mode = ReflectionProbeMode.Realtime;
            // Refreshed only through RenderProbe, one cube face per frame, so each draw is spread
            // over several frames and polled with IsFinishedRendering.
            p.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
            p.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            p.resolution = like.resolution;
            p.hdr = like.hdr;
            p.cullingMask = like.cullingMask;
            p.nearClipPlane = like.nearClipPlane;
            p.farClipPlane = like.farClipPlane;
            p.clearFlags = like.clearFlags;
            p.backgroundColor = like.backgroundColor;
            p.intensity = like.intensity;
            p.boxProjection = like.boxProjection;
            p.blendDistance = like.blendDistance;
            p.shadowDistance = like.shadowDistance;
            p.importance = 2;
            // Starts almost zero in size, so nothing samples it before its first draw.
            p.size = Vector3.one * 0.01f;
            return p;
        }

        private static void Size(ReflectionProbe p, Player player)
        {
            // Sized by how far the watcher is from the probe, kept clear of the ground they stand on.
            float dist = player != null ? Vector3.Distance(player.transform.position, p.transform.position) : 2000f;
            // Example: a watcher 600 units away gives 2 × (600 − 100) = 1000. With no player the
            // distance is taken as 2000, which clamps to 2000.
            float half = Mathf.Clamp(2f * (dist - PlayerClear), PlayerClear, 2000f);
            p.size = new Vector3(half, 1000f, half);
        }

        /// <summary>
        /// A probe render places its camera at the probe, so a camera within 0.5 units (square
        /// 0.25) of one is taken as that probe drawing. Area probes are checked before per-link
        /// ones, and true means the far side has been shown for it.
        /// </summary>
        internal bool PreCull(PortalSystem sys, Camera cam)
        {
            foreach (AreaProbe area in _areas)
            {
                if (!Showable(area.Link))
                {
                    continue;
                }
                if (!At(area.P, cam) && !At(area.P2, cam))
                {
                    continue;
                }
                _renderingArea = area;
                sys.ShowFarForProbe(area.Link, cam.transform.position);
                LabLast = area.Link.name + " at " + cam.transform.position.ToString("F0") + " weather " +
                          (FarEnvironment.LabApplied ?? "the game's");
                return true;
            }
            foreach (Probe p in _probes.Values)
            {
                if (p.P == null || p.Link == null || (cam.transform.position - p.P.transform.position).sqrMagnitude >= 0.25f)
                {
                    continue;
                }
                _rendering = p;
                sys.ShowFarForProbe(p.Link, cam.transform.position);
                LabLast = p.Link.name + " at " + cam.transform.position.ToString("F0") + " weather " + (FarEnvironment.LabApplied ?? "the game's");
                return true;
            }
            return false;
        }

        private static bool At(ReflectionProbe p, Camera cam)
        {
            return p != null && (cam.transform.position - p.transform.position).sqrMagnitude < 0.25f;
        }

        /// <summary>
        /// Undoes ShowFarForProbe only when PreCull marked a render, and clears the marks for the
        /// next render.
        /// </summary>
        internal void PostRender(PortalSystem sys, Camera cam)
        {
            if (_rendering == null && _renderingArea == null)
            {
                return;
            }
            _rendering = null;
            _renderingArea = null;
            sys.HideFarForProbe();
        }

        /// <summary>
        /// Destroys every probe in both modes.
        /// </summary>
        internal void Clear()
        {
            foreach (Probe p in _probes.Values)
            {
                if (p.P != null)
                {
                    Object.Destroy(p.P.gameObject);
                }
            }
            _probes.Clear();
            _rendering = null;
            DropAreas();
        }
    }
}
