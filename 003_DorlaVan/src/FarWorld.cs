using System;
using BepInEx.Logging;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// DorlaVan V2's entry point: one object that says whether the new
    /// world system is on (<c>Far.V2</c>), owns the single SectorRegistry and
    /// builds it while a world stands and the registry is switched on, drops
    /// it when either goes, pumps it once a frame together with the proxies,
    /// and hands the far areas' calls on to the area policy.
    /// </summary>
    [HarmonyPatch]
    internal static class FarWorld
    {
        private static SectorRegistry s_registry;

        internal static void UpdateAreas(PortalSystem sys)
        {
            // Also runs after V2 is switched off while areas remain, so leftover areas still get
            // updated.
            if (!FarFlags.V2 && FarAreas.Count == 0) return;
            try
            {
                AreaPolicy.Update(sys);
            }
            catch (Exception e)
            {
                // Area errors go to the area policy and do not stop the registry.
                AreaPolicy.Failed(e);
            }
        }

        internal static ReadyLevel ReadinessOf(PortalLink link)
        {
            return Readiness.Level(link);
        }

        internal static void OnCrossed(PortalLink from, bool player)
        {
            try
            {
                AreaPolicy.Crossed(from, player);
            }
            catch (Exception e)
            {
                AreaPolicy.Failed(e);
            }
        }

        internal static void ClearAreas()
        {
            FarAreas.Clear();
            FrameCache.Flush();
        }

        internal static string DescribeAreas(bool detail = false)
        {
            return AreaPolicy.Describe(detail);
        }

        internal static bool On { get { return FarFlags.V2; } }
        internal static bool RegistryOn { get { return FarFlags.V2 && FarFlags.Registry; } }
        internal static bool JournalOn { get { return FarFlags.V2 && FarFlags.Registry && FarFlags.Journal; } }
        /// <summary>
        /// The fourth readiness level, on top of Far.V2: off, the world gates
        /// portals as it always has, nothing of it is measured.
        /// </summary>
        internal static bool Readiness3On { get { return FarFlags.V2 && FarFlags.Readiness3; } }
        /// <summary>
        /// The virtual end, on top of Far.V2: off, no tunnel is found, no end
        /// dot is written and no destination zone of S' is watched.
        /// </summary>
        internal static bool VirtualEndOn { get { return FarFlags.V2 && FarFlags.VirtualEnd; } }

        /// <summary>Raised whenever the registry is built or dropped.</summary>
        internal static event Action RegistryChanged;

        /// <summary>Built while a world stands, gone when it goes.</summary>
        internal static SectorRegistry Registry
        {
            // Reading this can build the registry.
            get { Ensure(); return s_registry; }
        }

        /// <summary>
        /// The registry's portal revision, 0 while none is alive: the cheap
        /// test the source master hook makes per portal, before anything else.
        /// A changed value says "reclassify", nothing more; the hook falls
        /// back to its own walk whenever nothing is in effect.
        /// </summary>
        internal static long PortalRevision
        {
            // Unlike Registry, this does not call Ensure, so reading it never builds a registry.
            get { return s_registry == null ? 0 : s_registry.PortalRevision; }
        }

        /// <summary>
        /// A setting changed under the registry: let the next frame's
        /// <c>Update</c> look again at whether it should stand, instead of
        /// waiting for the scene to turn over.
        /// </summary>
        internal static void Switched()
        {
            s_switched = true;
            s_broken = false;   // a switch says "wake up", even after an error stop
        }

        /// <summary>
        /// One V2 frame, at most once per frame: make sure the registry stands
        /// as it should, advance it and feed the proxies.
        /// </summary>
        internal static void Update()
        {
            int frame = Time.frameCount;
            // Runs at most once per frame, however many callers reach it.
            if (frame == s_frame) return;
            s_frame = frame;
            // With V2 off and no registry, only the proxies are updated, with no registry, while
            // any are still alive.
            if (s_registry == null && !FarFlags.V2)
            {
                s_switched = false;
                if (FarProxies.Alive) FarProxies.Update(null);
                return;
            }
            try
            {
                Ensure();
                if (s_registry != null) s_registry.Update();
                FarProxies.Update(s_registry);
            }
            catch (Exception e)
            {
                Failed(e);
            }
        }

        /// <summary>The scene went (world gone, or an error): drop the world.</summary>
        internal static void Clear()
        {
            Stop("the scene went");
            FarProxies.Clear();
        }

        private static int s_ensureFrame = -1;
        private static void Ensure()
        {
            int frame = Time.frameCount;
            // Decides once per frame, unless Switched asked for another look in the same frame.
            if (frame == s_ensureFrame && !s_switched) return;
            s_ensureFrame = frame;
            s_switched = false;
            // After an error, s_broken keeps the registry down until Switched clears it.
            bool want = RegistryOn && !s_broken && WorldStands();
            if (want && s_registry == null) Start();
            else if (!want && s_registry != null) Stop(s_broken ? "an error" : (!RegistryOn ? "switched off" : "no world"));
        }

        // true while the world can stand under a registry; false at the title
        // screen, a plain connect or the main menu
        private static bool WorldStands()
        {
            return ZNet.instance != null && ZDOMan.instance != null && ZNetScene.instance != null && ZoneSystem.instance != null;
        }

        private static void Start()
        {
            // The generation goes up on both start and stop, so a value taken from an earlier
            // registry never matches the current one.
            int gen = ++s_generation;
            s_registry = new SectorRegistry(gen);
            Plugin.Log.LogInfo("FarWorld: on (generation " + gen + "; journal " + (JournalOn ? "on" : "off") + ", readiness3 " + (Readiness3On ? "on" : "off") + ", virtual end " + (VirtualEndOn ? "on" : "off") + "; engine ZdoJournal " + (ZdoJournalModule.Feature.On ? "on" : "off") + ", " + (ZdoJournal.IsInstalled ? ZdoJournal.SelfCheck : "journal not installed") + ")");
            Raise();
        }
        private static void Stop(string why)
        {
            if (s_registry == null) return;
            // The field is cleared before Dispose, so handlers and re-entrant calls already see no
            // registry; a throwing Dispose is only logged and the stop completes.
            var r = s_registry;
            s_registry = null;
            ++s_generation;
            try { r.Dispose(); } catch (Exception e) { Plugin.Log.LogError("FarWorld: dropping the registry: " + e); }
            Plugin.Log.LogInfo("FarWorld: off (" + why + ")");
            Raise();
        }
        private static void Raise()
        {
            // A throwing handler is logged so that start and stop still finish.
            try { if (RegistryChanged != null) RegistryChanged(); } catch (Exception e) { Plugin.Log.LogError("FarWorld: RegistryChanged handler: " + e); }
        }

        // an error must not brick a frame
        private static void Failed(Exception e)
        {
            ++s_errors;
            // Logging is limited to once every 10 s of unscaled time, while the counter records
            // every error.
            if (Time.unscaledTime >= s_errorAt)
            {
                s_errorAt = Time.unscaledTime + 10f;
                Plugin.Log.LogError("FarWorld: error " + s_errors + ", stopping until a Far.* switch is set again: " + e);
            }
            s_broken = true;
            Stop("an error");
        }

        // pumps the V2 frame after the scene's own update
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Update")]
        private static void SceneUpdated() { if (FarFlags.V2 || s_registry != null) Update(); }

        // the registry goes with the scene
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static void SceneGone() { if (s_registry != null) Stop("the scene went"); FarProxies.Clear(); }
        /// <summary>
        /// Starts true so the first Ensure decides whether the registry should stand.
        /// </summary>
        private static bool s_switched = true;
        /// <summary>
        /// -1 so that frame 0 still runs.
        /// </summary>
        private static int s_frame = -1;
        private static bool s_broken;
        internal static int Generation { get { return s_generation; } }
        private static int s_generation;
        private static int s_errors;
        private static float s_errorAt;

        /// <summary>
        /// True while no lab observation is still waiting. With the registry
        /// off nothing is watching, so there is nothing to wait for.
        /// </summary>
        internal static bool LabSettled
        {
            get { return s_registry == null || s_registry.LabSettled; }
        }

        /// <summary>
        /// For the chat command: a few lines about the control.
        /// </summary>
        internal static string Describe()
        {
            return "FarWorld: Far.V2 " + OnOff(FarFlags.V2)
                + " (journal " + OnOff(FarFlags.Journal) + ", registry " + OnOff(FarFlags.Registry)
                + ", readiness3 " + OnOff(FarFlags.Readiness3) + ", virtual end " + OnOff(FarFlags.VirtualEnd) + ")"
                + ", generation " + s_generation
                + (s_broken ? ", stopped after " + s_errors + " error(s)" : "") + "; "
                + (s_registry != null ? s_registry.Describe() : "no registry") + "; "
                + ZdoJournal.LabStats() + "; instance events "
                + (SectorInstanceIndexModule.InstanceEventsLive
                    ? "live (epoch " + SectorInstanceIndexModule.InstanceEpoch + ")"
                    : "not live")
                + (FarFlags.Proxies || FarProxies.Drawing ? "; " + FarProxies.Describe() : "");
        }
        private static string OnOff(bool on) { return on ? "on" : "off"; }
    }
}
