/*
 * Decides, per far grass renderer and per frame, whether its render waits until after the window
 * plan, then renders the waiting ones whose zones got opened. Each renderer asks Holds, and the
 * first call in a frame runs Begin. Begin rebuilds the zone presence table from the remote areas,
 * captures the player zone, camera and grass reach, and opens the zones of windows on screen last
 * frame. Renderers in tabled zones that are neither opened nor seen by the camera are collected.
 * AfterPlan opens the zones of chosen or about-to-show windows and calls CustomUpdate on the
 * collected renderers in those zones. Each zone opening records a per-slot clock, so grass in a
 * zone skipped for several frames is handed the elapsed time, capped at one second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    // Holds the far grass renderers of remote areas that the main camera
    // does not see, and renders them again once the window plan has opened
    // their zones this frame.
    internal static class FarGrassGate
    {
        /// <summary>
        /// Upper bound, in seconds, on the gap OpenZone records for a slot.
        /// </summary>
        const float MaxGap = 1f;

        /// <summary>
        /// Width of the square zone grid the table covers; Index centers it on zone zero, so zones
        /// -256 through 255 on each axis are tracked and grass in any other zone is never held.
        /// </summary>
        const int ZoneSpan = 512;

        // Presence is a flat table over the zone grid: zone -> slot + 1.
        static ushort[] s_zoneSlot;
        /// <summary>
        /// Grid indices written into s_zoneSlot, so Unmark can zero just those entries instead of
        /// the whole 262144-entry grid.
        /// </summary>
        static readonly List<int> s_marked = new List<int>();
        /// <summary>
        /// Number of slots handed out, which is also the next free slot.
        /// </summary>
        static int s_slots;
        /// <summary>
        /// The areas object and version the table was built from; Table skips the rebuild while
        /// both still match.
        /// </summary>
        static RemoteAreas s_tableAreas;
        static int s_tableVersion;

        // Per-slot open clock, indexed by the presence slot.
        static int[] s_openFrame = new int[256];
        /// <summary>
        /// These three clocks start at 256 slots and Table doubles them together, so they always
        /// share one length.
        /// </summary>
        static float[] s_openTime = new float[256];
        static float[] s_openDt = new float[256];

        /// <summary>
        /// -1 so the very first Holds call runs Begin.
        /// </summary>
        static int s_frame = -1;

        static float s_patch = 8f;
        /// <summary>
        /// 48 matches Begin's fallback: a clutter distance of 40 plus a patch size of 8.
        /// </summary>
        static float s_grassReach = 48f;
        /// <summary>
        /// Renderers held this frame, paired by index with s_heldSlot, the presence slot of each
        /// renderer's zone.
        /// </summary>
        static readonly List<InstanceRenderer> s_held =
            new List<InstanceRenderer>();
        static readonly List<int> s_heldSlot = new List<int>();

        internal static long LabHeld;
        internal static long LabCaughtUp;
        internal static long LabOpenedLate;   // the late-plan opening
        internal static long LabOpenedAhead;  // windows about to show

        static bool s_on;
        static bool s_hasCamera;
        static Vector2s s_me;
        /// <summary>
        /// Zone radius around s_me inside which grass is never held; Holds tests each axis
        /// separately, so the area is a square.
        /// </summary>
        static int s_near;
        static Vector3 s_cameraAt;
        /// <summary>
        /// True while AfterPlan calls CustomUpdate, so a Holds call made then never adds to the
        /// list being walked.
        /// </summary>
        static bool s_catchingUp;
        /// <summary>
        /// Unscaled time before which another catch-up error is not logged.
        /// </summary>
        static float s_errorAt;

        // Called by the renderer before it renders its grass. Returns true
        // when the renderer is held back this frame.
        internal static bool Holds(InstanceRenderer r, in BoundingSphere bounds,
            bool dirtyBounds, ref float deltaTime)
        {
            // The first call of a frame resets the held list and the per-frame state before any
            // renderer of that frame is judged.
            int frame = Time.frameCount;
            if (frame != s_frame)
            {
                Begin(frame);
            }
            // Gate off, bounds marked dirty, or a renderer that does not frustum-cull: it renders
            // as usual.
            if (!s_on || dirtyBounds || !r.m_frustumCull)
            {
                return false;
            }
            // Only the bounds center picks the zone, so a sphere that spans zones is judged by its
            // center.
            Vector2s zone = ZoneSystem.GetZone(bounds.position);

            if (Mathf.Abs(zone.x - s_me.x) <= s_near
                && Mathf.Abs(zone.y - s_me.y) <= s_near)
            {
                return false; // the player's own near area
            }

            // The stored value is slot + 1, so both off-grid zones and zones in no remote area
            // come out as -1 and are never held.
            int index = Index(zone.x, zone.y);
            int live = index >= 0 ? s_zoneSlot[index] - 1 : -1;
            if (live < 0)
            {
                return false;
            }

            // The zone was opened this frame: serve the renderer the time
            // since the zone was last opened.
            if (s_openFrame[live] == frame)
            {
                // This only ever raises deltaTime. A zone last opened 0.4 s ago with a 0.016 s
                // frame delta hands 0.4 to the renderer; a zone's first opening hands MaxGap.
                if (s_openDt[live] > deltaTime)
                {
                    deltaTime = s_openDt[live];
                }
                return false;
            }

            // Anything the main camera sees renders now; only unseen grass waits.
            if (GameCameraSees(r, bounds))
            {
                return false;
            }

            if (!s_catchingUp)
            {
                s_held.Add(r);
                s_heldSlot.Add(live);
            }
            // Counts every hold, including those during catch-up that are not added to the list.
            LabHeld++;
            return true;
        }

        // Does the game camera see the renderer's bounds this frame?
        static bool GameCameraSees(InstanceRenderer r, in BoundingSphere b)
        {
            // No camera was captured in Begin, so the bounds count as unseen.
            if (!s_hasCamera)
            {
                return false;
            }
            if (r.m_useLod)
            {
                // LOD renderers get a flat XZ distance test first. With a LOD range of 80, radius
                // 10 and patch 8, the limit is 98; a center 60 by 80 away is 100 away, so it
                // counts as unseen without a frustum test.
                float dx = s_cameraAt.x - b.position.x;
                float dz = s_cameraAt.z - b.position.z;
                float far = r.m_lodMaxDistance + b.radius + s_patch;
                if (dx * dx + dz * dz >= far * far)
                {
                    return false;
                }
            }
            return Utils.InsideMainCamera(b);
        }

        static void Begin(int frame)
        {
            s_frame = frame;
            // Anything still held from an earlier frame is discarded, and the gate stays off
            // unless every check below passes.
            s_held.Clear();
            s_heldSlot.Clear();
            s_on = false;

            PortalSystem sys = PortalSystem.Instance;
            if ((!FarFlags.GrassGate) || sys == null
                || Plugin.Enabled == null || !Plugin.Enabled.Value
                || ZNet.instance == null || ZoneSystem.instance == null)
            {
                return;
            }

            RemoteAreas areas = sys.Areas;
            // With no remote areas there is nothing to gate, and the table is left as it was.
            if (areas.Count == 0)
            {
                return;
            }
            Table(areas);

            s_me = ZoneSystem.GetZone(
                ZNet.instance.GetReferencePosition());
            // Kept at 1 or more, so the player's zone and the ring around it are never held, even
            // when the synced near distance is 0.
            s_near = Mathf.Max(
                1,
                ZNet.instance.GetSyncedSimulationDistance()
                    .NearSimulationDistance);

            Camera cam = Utils.GetMainCamera();
            s_hasCamera = cam != null;
            s_cameraAt = s_hasCamera
                ? cam.transform.position
                : Vector3.zero;

            ClutterSystem cs = ClutterSystem.instance;
            s_patch = cs != null ? cs.m_grassPatchSize : 8f;
            // Grass reach is the clutter distance plus one patch, for example 40 + 8 = 48 with the
            // fallbacks; Open uses it to size the square around a far point.
            s_grassReach = (cs != null
                    ? cs.m_distance
                    : 40f) + s_patch;
            s_on = true;

            IWindowManager manager = sys.Manager;
            bool planned = manager != null && manager.WantsPlan;
            IReadOnlyList<PortalLink> active = sys.Active;
            bool ahead = FarFlags.GrassGateAhead;
            // Zones of windows rendered last frame are opened now, so their grass renders without
            // being held. When no plan is wanted, a window shown last frame or later also
            // qualifies. With the ahead flag on, other windows about to show are opened too.
            for (int i = 0; i < active.Count; i++)
            {
                PortalLink l = active[i];
                PortalWindow w = l != null ? l.Window : null;
                if (w != null && (
                    w.RenderedAtFrame == frame - 1
                    || !planned && w.ShownAtFrame >= frame - 1))
                {
                    Open(sys, l, frame);
                }
                else if (ahead && w != null && WindowReach.AboutToShow(l)
                         && Open(sys, l, frame))
                {
                    LabOpenedAhead++;
                }
            }
        }

        // After the window plan: open the zones of the windows the plan
        // chose this frame and render the held renderers of opened zones.
        internal static void AfterPlan()
        {
            int frame = Time.frameCount;
            // Nothing held, or Begin did not run this frame: there is nothing to catch up.
            if (s_frame != frame || s_held.Count == 0)
            {
                return;
            }
            PortalSystem sys = PortalSystem.Instance;
            bool unavailable =
                (!FarFlags.GrassGate) || sys == null
                || Plugin.Enabled == null || !Plugin.Enabled.Value;
            // When the gate is unavailable, ready starts true and the slot test in the loop is
            // bypassed, so every held renderer is rendered rather than dropped.
            bool ready = unavailable;
            if (unavailable)
            {
                s_on = false;
            }
            else
            {
                if (FarFlags.GrassGateAhead)
                {
                    sys.PrepareAhead(true);
                    IReadOnlyList<PortalLink> links = sys.Active;
                    for (int i = 0; i < links.Count; i++)
                    {
                        PortalLink l = links[i];
                        if (l != null && l.Window != null
                            && WindowReach.AboutToShow(l)
                            && Open(sys, l, frame))
                        {
                            ready = true;
                            LabOpenedAhead++;
                        }
                    }
                }
                IWindowManager manager = sys.Manager;
                if (manager != null && manager.WantsPlan)
                {
                    IReadOnlyList<PortalLink> active = sys.Active;
                    for (int i = 0; i < active.Count; i++)
                    {
                        PortalLink l = active[i];
                        WindowState state = l != null && l.Window != null
                            ? l.Window.State : null;

                        // Only windows the plan chose this frame.
                        if (state != null && state.Chosen
                            && state.PlannedFrame == frame
                            && Open(sys, l, frame))
                        {
                            ready = true;
                            LabOpenedLate++;
                        }
                    }
                }
            }
            // ready stays false when no Open here opened a fresh zone. Zones opened earlier this
            // frame never had grass held, because Holds lets opened zones through, so nothing can
            // be due.
            if (!ready)
            {
                s_held.Clear();
                s_heldSlot.Clear();
                return;
            }

            // Catch-up render of the held renderers for this frame.
            s_catchingUp = true;
            try
            {
                // Every caught-up renderer gets this frame's delta and time.
                float dt = Time.deltaTime;
                float at = Time.time;
                for (int i = 0; i < s_held.Count; i++)
                {
                    // Only renderers whose zone slot was opened this frame are rendered; the rest
                    // stay unrendered this frame.
                    if (!unavailable && s_openFrame[s_heldSlot[i]] != frame)
                    {
                        continue;
                    }
                    InstanceRenderer r = s_held[i];
                    if (r != null && r.isActiveAndEnabled)
                    {
                        r.CustomUpdate(dt, at);
                        LabCaughtUp++;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged at most once per 10 s of unscaled time. The held renderers
                // after the failing one are skipped for this frame.
                if (Time.unscaledTime >= s_errorAt)
                {
                    s_errorAt = Time.unscaledTime + 10f;
                    Plugin.Log.LogWarning(
                        "Far.GrassGate: far grass after the window plan"
                        + " failed: " + e.Message);
                }
            }
            finally
            {
                // Runs on success and failure alike, so no held renderer outlives this call.
                s_catchingUp = false;
                s_held.Clear();
                s_heldSlot.Clear();
            }
        }

        // Opens the partner's remote area zones and the zones within grass
        // reach of the far point.
        static bool Open(PortalSystem sys, PortalLink link, int frame)
        {
            bool opened = false;
            ZDO partner = link.PartnerZdo;
            RemoteAreas areas = sys.Areas;
            if (partner != null)
            {
                ZDOID id = partner.m_uid;
                // Every area whose portal is the partner's ZDO contributes all its zones, and more
                // than one area may match.
                for (int i = 0; i < areas.Count; i++)
                {
                    if (areas.AreaPortal(i) != id)
                    {
                        continue;
                    }
                    List<Vector2s> zones = areas.AreaZones(i);
                    for (int k = 0; k < zones.Count; k++)
                    {
                        opened |= OpenZone(zones[k].x, zones[k].y, frame);
                    }
                }
            }
            // Without a partner object, the grass-reach square is skipped.
            if (link.Partner == null)
            {
                return opened;
            }

            // Opens each zone touched by the square of half-width s_grassReach around the far
            // point. OpenZone ignores zones that are not in the table.
            Vector3 far = sys.FarPoint(link);
            float reach = s_grassReach;
            Vector2s min = ZoneSystem.GetZone(
                new Vector3(far.x - reach, 0f, far.z - reach));
            Vector2s max = ZoneSystem.GetZone(
                new Vector3(far.x + reach, 0f, far.z + reach));
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    opened |= OpenZone(x, y, frame);
                }
            }
            return opened;
        }

        static bool OpenZone(int x, int y, int frame)
        {
            int index = Index(x, y);
            int slot = index >= 0 ? s_zoneSlot[index] - 1 : -1;
            // Off-table zones and repeat openings in the same frame return false, so a caller's
            // opened flag marks only fresh openings.
            if (slot < 0 || s_openFrame[slot] == frame)
            {
                return false;
            }
            float now = Time.time;
            // The gap since the last opening, capped. Openings at 10.00 and 10.25 give 0.25, a 3 s
            // gap gives 1, and a first opening (time negative infinity) gives 1.
            s_openDt[slot] = Mathf.Min(now - s_openTime[slot], MaxGap);
            s_openTime[slot] = now;
            s_openFrame[slot] = frame;
            return true;
        }

        // Rebuilds the presence table whenever the remote areas change.
        static void Table(RemoteAreas areas)
        {
            int version = areas.AreasVersion;
            if (areas == s_tableAreas && version == s_tableVersion)
            {
                return;
            }
            s_tableAreas = areas;
            s_tableVersion = version;
            if (s_zoneSlot == null)
            {
                // Allocated once, 512 by 512 entries, and reused across rebuilds.
                s_zoneSlot = new ushort[ZoneSpan * ZoneSpan];
            }
            Unmark();
            for (int a = 0; a < areas.Count; a++)
            {
                List<Vector2s> zones = areas.AreaZones(a);
                for (int z = 0; z < zones.Count; z++)
                {
                    int index = Index(zones[z].x, zones[z].y);
                    // Skips off-grid zones, zones already given a slot by an earlier area, and any
                    // zone past 65535 slots; the cap keeps slot + 1 within a ushort.
                    if (index < 0 || s_zoneSlot[index] != 0
                        || s_slots >= ushort.MaxValue)
                    {
                        continue;
                    }
                    // All three clocks grow together by doubling: 256, 512 and so on.
                    if (s_slots == s_openFrame.Length)
                    {
                        int size = s_slots * 2;
                        Array.Resize(ref s_openFrame, size);
                        Array.Resize(ref s_openTime, size);
                        Array.Resize(ref s_openDt, size);
                    }
                    // A fresh slot looks never opened. Frame -1 cannot match a real frame count,
                    // and time negative infinity makes its first gap the MaxGap cap.
                    s_openFrame[s_slots] = -1;
                    s_openTime[s_slots] = float.NegativeInfinity;
                    s_openDt[s_slots] = 0f;
                    s_zoneSlot[index] = (ushort)(s_slots + 1);
                    s_marked.Add(index);
                    s_slots++;
                }
            }
        }

        static void Unmark()
        {
            if (s_zoneSlot != null)
            {
                for (int i = 0; i < s_marked.Count; i++)
                {
                    s_zoneSlot[s_marked[i]] = 0;
                }
            }
            s_marked.Clear();
            s_slots = 0;
        }

        static int Index(int x, int y)
        {
            // Shifts by half the span and casts to uint, so a negative sum wraps to a huge value
            // and one compare rejects both sides. Zone (-3, 5) maps to 261 * 512 + 253 = 133885;
            // zone (300, 0) maps to -1.
            uint ux = (uint)(x + ZoneSpan / 2);
            uint uy = (uint)(y + ZoneSpan / 2);
            if (ux >= ZoneSpan || uy >= ZoneSpan)
            {
                return -1;
            }
            return (int)uy * ZoneSpan + (int)ux;
        }

        internal static void Clear()
        {
            s_held.Clear();
            s_heldSlot.Clear();
            Unmark();
            // Forgetting the areas forces the next Begin to rebuild the table, and frame -1 makes
            // the next Holds call run Begin.
            s_tableAreas = null;
            s_frame = -1;
            s_on = false;
        }
    }
}
