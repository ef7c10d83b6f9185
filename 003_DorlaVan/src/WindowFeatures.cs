/*
 * Registers named on/off switches with the plugin's feature registry and copies each switch's
 * value into static fields of WindowFlags or FarFlags, once at registration and again on every
 * later change. Register binds the full list and RegisterServer binds only two multiplayer
 * switches. A shared flag makes whichever of the two runs first the only registration. BindQuality
 * ties a Window.Quality config entry to a preset table. It first runs the static constructors of
 * two engine module types. It then writes every switch in the table when the stored record differs
 * from the current quality and preset version, and again whenever the setting changes.
 */
using BepInEx.Configuration;
using DorlaVan.Engine;
using System;
using System.Runtime.CompilerServices;

namespace DorlaVan
{
    /// <summary>
    /// Registration of the window, far-area and grass switches, each with its description
    /// and default, and the Window.Quality presets that set a list of them at once.
    /// </summary>
    internal static class WindowFeatures
    {
        /// <summary>Set once the switches have been registered.</summary>
        private static bool s_registered;

        /// <summary>
        /// Binds Window.Quality: its preset is applied now when the recorded one differs,
        /// and again on every change of the setting.
        /// </summary>
        internal static void BindQuality(
            ConfigEntry<WindowQuality> quality, ConfigEntry<string> applied)
        {
            // A null entry makes the whole method return early. No module constructors run, the
            // preset is not applied and no change handler is attached, so the switches keep the
            // values Bind gave them.
            if (quality is null || applied is null) return;

            // The engine's switch classes are initialised here, once, before any
            // preset writes their switches.
            foreach (Type m in s_engineModules)
            {
                // RunClassConstructor runs a type's static constructor at most once per process,
                // so calling it after the constructor has already run does nothing. A constructor
                // that throws surfaces as a TypeInitializationException whose InnerException holds
                // the underlying error, which is why the log line unwraps it.
                try { RuntimeHelpers.RunClassConstructor(m.TypeHandle); }
                catch (Exception ex)
                {

                    // The failure is only logged and the loop continues, so one module that fails
                    // to start does not stop the other module or the preset below from running.
                    Plugin.Log.LogWarning($"Window.Quality: the engine's {m.Name} did not start: " +
                        (ex.InnerException ?? ex).Message);
                }
            }

            // Example: with quality Continuation and PresetVersion "4", the expected record is
            // "Continuation/4". If the stored record already equals it, nothing is written at
            // startup, so switches changed individually since the last apply keep their values. A
            // record written under another quality or an earlier PresetVersion makes the preset
            // apply now.
            if (applied.Value != Applied(quality.Value)) ApplyQuality(quality.Value, applied);
            // Every later change of Window.Quality reapplies the preset without the record
            // comparison and overwrites every switch in the table, whatever its current value.
            // Each call of BindQuality adds one more handler to the entry.
            quality.SettingChanged += (_, __) => ApplyQuality(quality.Value, applied);
        }

        /// <summary>
        /// Builds the record stored in the applied entry: the enum value's name, a slash and
        /// PresetVersion, for example "Continuation/4". BindQuality compares this string with the
        /// stored one to tell whether this quality, at this table version, has already been
        /// written.
        /// </summary>
        private static string Applied(WindowQuality q) => q + "/" + PresetVersion;

        /// <summary>Sets the switches of a quality preset and records the preset as applied.</summary>
        private static void ApplyQuality(WindowQuality q, ConfigEntry<string> applied)
        {
            // Only Continuation takes the table values as listed; every other WindowQuality value
            // gets the inverse of each entry. For example, Win.Tiers is listed false, so
            // Continuation turns it off and any other quality turns it on, while Win.AllLive is
            // listed true and moves the opposite way.
            bool continuation = q == WindowQuality.Continuation;
            // The table is walked in declaration order. Switches that do not appear in the table
            // are never touched by a preset.
            foreach ((string name, bool onContinuation) in s_quality)
            {
                // A false result from Features.Set is treated as a missing switch: it is logged
                // and the loop goes on with the rest. WearNTearActiveSectors and FarNavmeshCap
                // have no Bind call in this class, so Set can find them only if something outside
                // this class registered them under those exact names.
                if (!Features.Set(name, continuation ? onContinuation : !onContinuation))
                    Plugin.Log.LogWarning($"Window.Quality: no engine switch {name}");
            }

            // The record is written after the loop whether or not every switch was found, so a
            // missing switch does not make the preset apply again at the next start.
            applied.Value = Applied(q);
            // The summary is fixed text and is not built from the table, so editing the table
            // entries does not change what this line reports.
            Plugin.Log.LogInfo($"Window.Quality {q}: " + (continuation
                ? "windows live every frame (Win.Tiers off, the V0 parts on), far particles" +
                  " and mist run by the game every frame, the parity and ripple switches and" +
                  " FarWorld proxies of preset 4 on"
                : "windows in tiers with cached views (Win.Tiers on, the V0 parts off), far" +
                  " particles and mist stepped only for renders, the parity and ripple" +
                  " switches and FarWorld proxies of preset 4 off"));
        }

        /// <summary>
        /// Registers only the server-relevant switches and sets them.
        /// </summary>
        internal static void RegisterServer()
        {
            // s_registered is shared with Register. Once either method has run, both return at
            // once, so a process registers either the two server switches or the full list, never
            // both sets.
            if (s_registered) return;
            // The flag is set before the first Bind call, so a second call that arrives while
            // binding is still in progress also returns early.
            s_registered = true;

            // The description comes from the shared constant MpParityText, which Register also
            // uses, so the switch reads the same whichever registration path ran.
            Bind("Far.MpParity", v => FarFlags.MpParity = v, MpParityText);
                // Like Far.MpParity, this switch starts on and takes its text from
                // FullAreaZonesText, the same constant Register's binding of this name uses.
                Bind("Far.FullAreaZones", v => FarFlags.FullAreaZones = v, FullAreaZonesText);
        }

        /// <summary>
        /// Registers every switch with its description and sets the initial values.
        /// </summary>
        internal static void Register()
        {
            // This is the same guard as in RegisterServer. If RegisterServer ran first, none of
            // the switches below are registered, and their flags keep whatever values they held
            // before.
            if (s_registered) return;
            s_registered = true;

            // Each Bind writes its flag immediately with the value Features.Register reports, so
            // by the end of Register every listed WindowFlags and FarFlags field has been set, in
            // the order of these calls. Any switch without a defaultOn argument is registered as
            // on.
            Bind("Win.DepthOnly", v => WindowFlags.DepthOnly = v,
                "Window camera: the depth texture only (no depth+normals, no motion vectors; its" +
                " SSAO without the temporal filter).");
            Bind("Win.FallbackFlag", v => WindowFlags.FallbackFlag = v,
                "Inside a window render the other windows show their fallback through one" +
                " global shader flag, not per-window material writes.");
            Bind("Win.LayerCull", v => WindowFlags.LayerCull = v,
                "Object layers culled beyond the distance the game loads objects, on the window" +
                " cameras and (while far areas are loaded, not in free fly) the game camera:" +
                " other far areas are not drawn.");
            Bind("Win.LeanFixed", v => WindowFlags.LeanFixed = v,
                "The game camera's fixed window passes only when they do something (depth copy," +
                " motion vectors, second sun shafts chain).");
            // The 32 px size classes and the budget described here are handled by the code that
            // reads WindowFlags.RTPool; this line only registers the switch and copies its value.
            Bind("Win.RTPool", v => WindowFlags.RTPool = v,
                "Window view textures in 32 px size classes, kept between frames with an idle" +
                " expiry and a budget (oldest classes go first).");
            Bind("Win.Margin", v => WindowFlags.Margin = v,
                "The border rendered around a window's rect is at most a quarter of the rect," +
                " but not less than the SSAO reaches (min(Margin, max(0.25 x rect, SSAO radius))), in 32 px steps.");
            Bind("Win.EnvGroups", v => WindowFlags.EnvGroups = v,
                "One far-side state per far area and frame, applied once per group of window" +
                " renders onto that area.");
            Bind("Win.SkyPerArea", v => WindowFlags.SkyPerArea = v,
                "Sky occlusion of the far side kept per far area (not per window), re-rendered" +
                " when something under it changes, as the area loads, or every 30 s; at most one a frame.");
            Bind("Win.ProbePerArea", v => WindowFlags.ProbePerArea = v,
                "One far reflection probe per far area, refreshed on change or every 30 s, never" +
                " faster than the per-link pace, one drawing at a time.");
            Bind("Win.CameraSlots", v => WindowFlags.CameraSlots = v,
                "One window camera per render slot, set up once and rendering at most once a " +
                "frame (sticky for large windows), instead of one camera copied from the game " +
                "camera for every window.");
            Bind("Win.OwnFog", v => WindowFlags.OwnFog = v,
                "Slot cameras fog their view with their own command buffer (the game's fog, the" +
                " far side's values) instead of a post-processing stack each.");
            // Win.AoTierA is registered off. Win.FarAoTint's description further down refers to
            // it, but the two are bound independently and neither value constrains the other here.
            Bind("Win.AoTierA", v => WindowFlags.AoTierA = v,
                "The window camera's SSAO only for large or near windows (and half-resolution for" +
                " middling ones), not for every window render. Off by default: cached views come" +
                " out brighter than live ones.", defaultOn: false);
            Bind("Win.AoTemporal", v => WindowFlags.AoTemporal = v,
                "SSAO with its temporal filter on the sticky camera of a large window (its own" +
                " history; costs motion vectors). Off by default until the lab's flicker test.", defaultOn: false);
            Bind("Grass.Targeted", v => WindowFlags.GrassTargeted = v,
                "Slot cameras get the game camera's grass culled by their own view right before" +
                " they render, instead of every grass patch handed to every camera (needs the" +
                " engine's GrassMainCameraOnly).");
            // Win.Tiers is registered off, but it is the table's first entry, listed false. Any
            // quality other than Continuation therefore switches it on, which is the
            // Window.Quality=Performance note in its description.
            Bind("Win.Tiers", v => WindowFlags.Tiers = v,
                "Windows in tiers (live, cached near, cached small, closed, hidden) planned once" +
                " the camera has moved, instead of refreshing small windows every 2nd or 3rd" +
                " frame. Off by default: cached views trail when the camera turns under the" +
                " game's antialiasing (Window.Quality=Performance turns it on).", defaultOn: false);
            // Bind writes each flag on its own. Win.Budget and Win.ErrorModel describe themselves
            // as needing Win.Tiers, but nothing here checks that or ties their values together.
            Bind("Win.Budget", v => WindowFlags.Budget = v,
                "Window renders within a main-thread millisecond budget and a GPU budget (needs" +
                " Win.Tiers), not only a count per frame.");
            Bind("Win.ErrorModel", v => WindowFlags.ErrorModel = v,
                "A cached window view is renewed when its error on screen (parallax, age, size)" +
                " reaches a pixel or two, within the age caps (needs Win.Tiers).");
            Bind("Win.Resolve", v => WindowFlags.Resolve = v,
                "A cached window view is reprojected by its depth onto the window's current" +
                " place on screen, instead of laid flat onto the opening.");
            Bind("Win.Occlusion", v => WindowFlags.Occlusion = v,
                "Visible pixels of each window counted on the GPU: windows behind walls or other" +
                " windows stop rendering (results two frames late).");
            Bind("Win.CompositeMRT", v => WindowFlags.CompositeMRT = v,
                "The game camera's window passes (fog depth, view depth, sky, mask, ids) in one" +
                " multi-target draw per window instead of one draw per pass.");
            // Win.ShadowTiers and Win.ShadowTiersSmall, which is bound further down, are separate
            // switches, both off by default. Nothing in this class makes one imply the other.
            Bind("Win.ShadowTiers", v => WindowFlags.ShadowTiers = v,
                "Shadow distance and cascades limited and point-light shadows off for cached windows (live windows keep the game's)." +
                " Off by default: far slopes lose their shadow in cached views.", defaultOn: false);
            Bind("Win.RestoreFromWindow", v => WindowFlags.RestoreFromWindow = v,
                "Window pixels restored after the game's opaque effects from the window's own" +
                " view, without a full-screen copy. Off by default until the lab's parity check.", defaultOn: false);
            Bind("Win.MandatoryCap", v => WindowFlags.MandatoryCap = v,
                "Window renders owed outside the budget (first show, camera jump, urgent) at" +
                " most two a frame, the rest queued by size and distance.");
            Bind("Win.SlotPrewarm", v => WindowFlags.SlotPrewarm = v,
                "Slot cameras with their AO and fog made before the first window needs them and" +
                " kept while portals are live.");
            Bind("Win.CacheBudget", v => WindowFlags.CacheBudget = v,
                "Cached views of hidden windows kept by least-recent use within a memory budget" +
                " instead of dropped after 10 s.", defaultOn: false);
            Bind("Win.Prewarm", v => WindowFlags.Prewarm = v,
                "Windows just outside the view with no cached view rendered ahead, one a frame.", defaultOn: false);
            // From here on, most Far and Grass switches write FarFlags rather than WindowFlags.
            // Their later changes still raise WindowFlags' change notice, because Bind raises it
            // for every switch.
            Bind("Far.MistWarmSpread", v => FarFlags.MistWarmSpread = v,
                "The far Mistlands mist warmed up over frames within a budget as the area loads," +
                " not in one frame when its window goes live.");
            Bind("Far.MistTickShown", v => FarFlags.MistTickShown = v,
                "Far mist copies advanced only before their window renders, by the time gone" +
                " since.");
            Bind("Far.DrainCalm", v => FarFlags.DrainCalm = v,
                "Far areas unload without terrain modifiers re-poking heightmaps of zones that" +
                " unload too, one shared destroy budget, nearest last.");
            // Far.ParticleWindowGate and Far.MistTickShown are among the few table entries listed
            // false. Continuation turns them off and any other quality turns them on, matching the
            // preset log's "stepped only for renders".
            Bind("Far.ParticleWindowGate", v => FarFlags.ParticleWindowGate = v,
                "Far particle systems paused except in the live window's area and the area of a" +
                " window rendering this frame (advanced before that render).");
            Bind("Far.DeferInteriors", v => FarFlags.DeferInteriors = v,
                "Dungeon interiors (high above the far side) not created for a far area; the" +
                " game makes them once the player is there.");
            Bind("Far.LoadPacer", v => FarFlags.LoadPacer = v,
                "Far loading steps only when the frame's budget left covers their usual cost;" +
                " one new area a frame; relists spread.");
            Bind("Grass.GrowBudget", v => FarFlags.GrassGrowBudget = v,
                "Grass patches for windows grown one or two a frame over all watched portals.");
            Bind("Grass.ViewNear", v => FarFlags.GrassViewNear = v,
                "Grass let through for window views tested against the window frusta near it" +
                " only (a 64 m grid).");
            Bind("Far.KeepAliveSlice", v => FarFlags.KeepAliveSlice = v,
                "Far objects kept alive by sector, a sixth of the scene checked per tick, instead" +
                " of every instance every tick.", defaultOn: false);
            Bind("Far.KeepAliveVerify", v => FarFlags.KeepAliveVerify = v,
                "Lab: Far.KeepAliveSlice's result compared with the full check every Nth tick.", defaultOn: false);
            Bind("Far.NoDupAreas", v => FarFlags.NoDupAreas = v,
                "No far area for a far portal that lies in the player's own active area.");
            Bind("Far.CoreFirst", v => FarFlags.CoreFirst = v,
                "A far area loads the zones around its portal first and the window goes live" +
                " then; the rest follows with a share of the budget.");
            Bind("Far.LinkScaling", v => FarFlags.LinkScaling = v,
                "Per-portal work (light distance, item walls, creatures, audio, wind) limited to" +
                " the portals near what it concerns.");
            // Far.FreezeLists is registered off, and Far.FreezeVerify, which checks its output, is
            // also off. Both are plain flag writes, so either can be on while the other is off.
            Bind("Far.FreezeLists", v => FarFlags.FreezeLists = v,
                "Only one far area simulates (the one being crossed, aimed at or near); the" +
                " others' creatures, sync and timers stand still, ownership kept.", defaultOn: false);
            Bind("Far.SleepBudget", v => FarFlags.SleepBudget = v,
                "Far areas fall asleep and wake in parts within a budget, each on its own phase," +
                " waking ahead of the view.");
            // The 8 ms and 40 m figures are part of the description text only; no code in this
            // class reads or enforces them.
            Bind("Far.PacerBoostAll", v => FarFlags.PacerBoostAll = v,
                "With Far.LoadPacer: the 8 ms loading budget near every portal within 40 m whose" +
                " far end is not there yet, as without the pacer, not only for the one walked up to.", defaultOn: false);
            Bind("Far.FreezeVerify", v => FarFlags.FreezeVerify = v,
                "Lab: with Far.FreezeLists, every update list it hands over again is checked to" +
                " be the game's list less what stands still.", defaultOn: false);
            Bind("Win.ShadowTiersSmall", v => WindowFlags.ShadowTiersSmall = v,
                "Shadow caps (distance, cascades, point-light shadows) for SmallCached windows" +
                " only; NearCached keeps the game's shadows.", defaultOn: false);
            Bind("Win.ShadowCost", v => WindowFlags.ShadowCost = v,
                "The window cost model counts each window's shadow casters from its last render," +
                " so shadow-heavy renders are spread over frames.");
            // This setter writes the flag first and then calls FarHeightmaps.Switched, so the
            // notified code sees the new value. The setter also runs during registration, because
            // Bind calls it once with the starting value.
            Bind("Far.HeightmapDrainSkip", v =>
                {
                    FarFlags.HeightmapDrainSkip = v;
                    FarHeightmaps.Switched();
                },
                "Heightmaps of far zones that are unloading are not rebuilt (they are about to go).");
            // This follows the same pattern as Far.HeightmapDrainSkip: both heightmap switches
            // notify FarHeightmaps after every write, including the first one made during
            // registration.
            Bind("Far.FarRegenBudget", v =>
                {
                    FarFlags.FarRegenBudget = v;
                    FarHeightmaps.Switched();
                },
                "Far heightmap rebuilds within a per-frame budget (the player's own area first" +
                " and never held back).");
            Bind("Far.GrassGate", v => FarFlags.GrassGate = v,
                "Grass instance renderers of far areas updated only in frames where a window" +
                " onto their area renders (or the game camera sees them).");
            Bind("Far.ParticleCatchupCull", v => FarFlags.ParticleCatchupCull = v,
                "Before a window renders, only the far particle systems in or near its view are" +
                " advanced.", defaultOn: false);
            // Far.KeepAliveEveryTick, bound further down, describes how often this switch's work
            // runs. Each is written independently, so the two can take any combination of values.
            Bind("Far.KeepAliveFast", v => FarFlags.KeepAliveFast = v,
                "ZNetScene.RemoveObjects walks only the instances outside far areas; far areas'" +
                " objects are kept and unloaded by RemoteAreas.");
            Bind("Far.AiStaggerFar", v => FarFlags.AiStaggerFar = v,
                "Far creatures not in the live window's area think every few frames instead of" +
                " every frame.", defaultOn: false);
            Bind("Far.ZoneSpawnSplit", v => FarFlags.ZoneSpawnSplit = v,
                "A far zone's spawn split over frames (terrain first, then what grows and stands" +
                " on it) within the loading budget.");
            Bind("Far.ArrivalPacer", v => FarFlags.ArrivalPacer = v,
                "After the player arrives far from where he was (teleport, portal), far areas and" +
                " windows are brought back over frames, not all in the first one.", defaultOn: false);
            // This switch and every switch after it down to Far.InViewStep are listed true in the
            // preset table. Continuation turns them on and any other quality turns them off.
            Bind("Win.PointDepth", v => WindowFlags.PointDepth = v,
                "The depth seen through a window read pixel by pixel (no blending of neighbours)," +
                " so motion vectors and depth effects are exact along silhouettes.");
            Bind("Win.ExplicitJitter", v => WindowFlags.ExplicitJitter = v,
                "Window renders get the game's antialiasing jitter as an explicit projection" +
                " beside the unjittered one, transparent objects unjittered (as the game camera)," +
                " not through the lens shift.");
            Bind("Win.LiveFill", v => WindowFlags.LiveFill = v,
                "Without Win.Tiers, windows due every 2nd or 3rd frame render every frame while" +
                " the frame has time to spare, largest first.");
            Bind("Win.EnvOncePerArea", v => WindowFlags.EnvOncePerArea = v,
                "The far side's weather, mist and distant terrain set up once for the window" +
                " renders of one far area in a row (kept between them; needs Win.EnvGroups), and" +
                " the area woken once a frame.");
            Bind("Win.CaptureOnce", v => WindowFlags.CaptureOnce = v,
                "The buffers that capture a window view's depth and normals attached to each" +
                " window camera once, not added and removed around every render.");
            Bind("Far.InViewStep", v => FarFlags.InViewStep = v,
                "Far particle systems in the windows rendered this frame advance every frame (up" +
                " to a count), not caught up in turns within a millisecond.");
            // Far.V2 and the four switches after it notify FarWorld on every write. During
            // Register, Far.V2's first notice comes before this method has set Far.Journal,
            // Far.Registry, Far.Readiness3 and Far.VirtualEnd. FarWorld therefore sees their
            // earlier values at that moment and is notified again as each of them is bound.
            Bind("Far.V2", v => { FarFlags.V2 = v; FarWorld.Switched(); },
                "FarWorld: what the far areas hold is kept per sector from the world's change" +
                " journal (no relists), areas into one place share it, and portals open by" +
                " readiness. Off by default until its lab gate.", defaultOn: false);
            Bind("Far.Journal", v => { FarFlags.Journal = v; FarWorld.Switched(); },
                "With Far.V2: the far sectors follow the engine's ZDO change journal (needs the" +
                " engine's ZdoJournal); off, they are read from the game's lists whenever asked," +
                " as a relist.");
            Bind("Far.Registry", v => { FarFlags.Registry = v; FarWorld.Switched(); },
                "With Far.V2: far content kept per sector with reference counts, so far areas" +
                " that overlap list each sector once; off, every far area lists its own zones.");
            Bind("Far.Readiness3", v => { FarFlags.Readiness3 = v; FarWorld.Switched(); },
                "With Far.V2: a window shows, takes thrown things and lets you walk through at" +
                " three separate readiness steps of its far side, not at one.");
            Bind("Far.VirtualEnd", v => { FarFlags.VirtualEnd = v; FarWorld.Switched(); },
                "With Far.V2: a far portal that is not loaded is stood in for by its measured" +
                " frame and its saved place, so its window can be set up before it loads.");
            // Win.TaaViewDepth, Win.BlurInputs, Win.ShadowRes and Win.StaleTaa are registered off
            // but listed true in the preset table. Applying Continuation turns them on, and any
            // other quality turns them back off.
            Bind("Win.TaaViewDepth", v => WindowFlags.TaaViewDepth = v,
                "The game's TAA gets the depth seen through the windows on its own material" +
                " every frame, so it follows the motion of what a window shows at its edges," +
                " not of the window's flat surface.", defaultOn: false);
            Bind("Win.BlurInputs", v => WindowFlags.BlurInputs = v,
                "The motion vectors and depth seen through the windows bound again first at the" +
                " game camera's BeforeImageEffects, so its motion blur reads them and not its" +
                " own; the depth also reaches the effects after it (depth of field, and TAA's" +
                " dilation when its material has no depth of its own).", defaultOn: false);
            Bind("Win.ShadowRes", v => WindowFlags.ShadowRes = v,
                "The sun's shadow map during a window render is as large as the game camera's," +
                " not sized by the window's texture (no sharpness pops as a window grows or" +
                " shrinks; costs GPU per window).", defaultOn: false);
            Bind("Win.ShadowFullCull", v => WindowFlags.ShadowFullCull = v,
                "A window camera culls by the game camera's whole frustum from its place, its" +
                " projection still the window's (whether the sun's cascades then hold still;" +
                " costs main-thread time for large windows).", defaultOn: false);
            Bind("Win.NearSteps", v => WindowFlags.NearSteps = v,
                "The window camera's near plane at the opening moves in 2 % steps, not every" +
                " frame (its frustum and shadow fit keep their shape between steps).", defaultOn: false);
            // Win.LiveShare, Win.LiveFill and Win.AllLive all describe behaviour without
            // Win.Tiers, but only LiveFill and AllLive appear in the preset table, so a preset
            // leaves Win.LiveShare at its own value.
            Bind("Win.LiveShare", v => WindowFlags.LiveShare = v,
                "Without Win.Tiers, windows from 1.5 % of the screen render every frame whatever" +
                " time the frame has left, and windows within 8 m of the player too (not only of" +
                " the camera).", defaultOn: false);
            Bind("Win.StaleTaa", v => WindowFlags.StaleTaa = v,
                "A window shown from an earlier render keeps that render's antialiasing offset" +
                " and the motion of its opening, and the LOD cross-fade stays instant through" +
                " such frames.", defaultOn: false);
            Bind("Win.FullFrameHero", v => WindowFlags.FullFrameHero = v,
                "Without Win.Tiers, the largest window renders every frame over the whole screen," +
                " with the game camera's own frustum, shadow cascades and shadow map size (costs" +
                " about a full scene render).", defaultOn: false);
            Bind("Far.SectorSleep", v => FarFlags.SectorSleep = v,
                "Far areas sleep and wake by zone: nothing in the zones the game loads around the" +
                " player, or in a watched, waking or nearby area, ever sleeps; a window about to" +
                " come into view (the camera's turn rate counted) wakes its area ahead, one on" +
                " screen finishes waking before it renders, and what wakes is caught up" +
                " (animator states kept, particles advanced up to 2 s). Off: each area sleeps by" +
                " its own object list (what it shares with a watched place or the player's" +
                " surroundings too, beyond 200 m of the player), wakes within 1 ms a frame," +
                " animators restart.");
            Bind("Far.ClaimLikeGame", v => FarFlags.ClaimLikeGame = v,
                "Far objects are owned (simulated) as by a player standing at the far portal:" +
                " those in its active area, claimed before the window goes live (characters first)" +
                " and every frame after, and kept while the area drains (the game's 2 s release" +
                " keeps them only while the area does not drain); in multiplayer at most 200 a" +
                " frame and never one another player owns. Off: the whole near square, 500" +
                " per relisting once live, released and taken again by the game's pass (creatures" +
                " blink and stop).");
            // Far.SideReady starts on and is listed true in the table, so the non-Continuation
            // preset switches it off.
            Bind("Far.SideReady", v => FarFlags.SideReady = v,
                "A window goes live only once the half of its far side it shows stands: every" +
                " object there made, every zone spawned, no heightmap rebuild queued; that half" +
                " loads first, and the link drops back while the camera is on a side not ready." +
                " Off: live once the zones around the far portal stand, the rest streaming into" +
                " the live window (Window.Quality=Continuation turns it on).");
            Bind("Far.CrossAtOnce", v => FarFlags.CrossAtOnce = v,
                "After walking through, the far area of the place just left is made in the same" +
                " frame (the game's removal cannot unload it first), its distant terrain built" +
                " ahead while you stand by the portal, and the arriving place's distant terrain" +
                " kept until the game's own has rebuilt. Off: the area waits for a frame under" +
                " Far.LoadPacer (the place may unload and rebuild over seconds), at once only after" +
                " jumps over 200 m with Far.ArrivalPacer.");
            Bind("Far.TrackUntilListed", v => FarFlags.TrackUntilListed = v,
                "Something made in or carried into a loaded far area (thrown, followed, felled," +
                " born) is kept until its area is next listed (30 s at most). Off: kept 3 s," +
                " then destroyed by the game's removal and made again at the next listing (or" +
                " lost if not saved).");
            Bind("Far.DupEdge", v => FarFlags.DupEdge = v,
                "A far portal inside the player's own active area gets an edge area: the far" +
                " side's sectors outside the zones the game loads for the player, with the far" +
                " active area less the player's owned. Off: no area (Far.NoDupAreas), so small" +
                " objects past the player's near ring are missing in the window and creatures in" +
                " the far active area stand invisible.");
                // This second binding of Far.MpParity runs only when RegisterServer has not,
                // because of the shared guard, so the name is registered once per process.
                Bind("Far.MpParity", v => FarFlags.MpParity = v, MpParityText);
            Bind("Far.LiveRecheck", v => FarFlags.LiveRecheck = v,
                "A live link whose far end has an area is checked every frame and drops back while" +
                " that area drains or the half it shows is not ready. Off: once live it stays" +
                " live while both portals are loaded (a half-unloaded place shows).");
            Bind("Far.VisibleNear", v => FarFlags.VisibleNear = v,
                "Far heightmaps in areas whose window is live or about to show, or that load the" +
                " half a window will show, rebuild at once as the player's own. Off: within" +
                " Far.FarRegenBudget (ground under locations shows unlevelled for frames).");
                // The same holds for Far.FullAreaZones. It also appears in the preset table with
                // true, so any quality other than Continuation turns it off.
                Bind("Far.FullAreaZones", v => FarFlags.FullAreaZones = v, FullAreaZonesText);
            // Win.DistantLive, Win.NestedLive and Win.AllLive all start on and are listed true in
            // the preset table. Their "Continuation turns it on" notes therefore matter only after
            // another quality has switched them off.
            Bind("Win.DistantLive", v => WindowFlags.DistantLive = v,
                "Windows render as far as their far end stays loaded (PreloadDistance +" +
                " UnloadExtraDistance) and down to a few pixels on screen; every reach that went" +
                " by Window.MaxDistance (wake, lights, grass, culling) follows. Off: not" +
                " beyond Window.MaxDistance or under MinScreenFraction of the screen, where the" +
                " fallback shows (Window.Quality=Continuation turns it on).");
            Bind("Win.VanillaLook", v => WindowFlags.VanillaLook = v,
                "A window that is not rendered (out of reach, too small, seen through another" +
                " window, in a reflection) looks as the game's portal does: an empty ring." +
                " Off: a glowing blue disc.");
            Bind("Win.NestedLive", v => WindowFlags.NestedLive = v,
                "Windows seen through a window render too when their own far side is loaded" +
                " (largest first, at most 4 a frame and 3 ms). Off: Window.Recursion decides," +
                " and at 0 they show the fallback (Window.Quality=Continuation turns it on).");
            Bind("Win.AllLive", v => WindowFlags.AllLive = v,
                "Without Win.Tiers every window on screen renders every frame: no every 2nd/3rd" +
                " frame for small windows, no MaxRendersPerFrame hold, no time cap for them" +
                " (Win.LiveShare with its share at 0). Off: RefreshSmallWindowsLess," +
                " MaxRendersPerFrame and Win.LiveFill's cap as set (Window.Quality=Continuation" +
                " turns it on).");
            Bind("Win.OcclusionStatic", v => WindowFlags.OcclusionStatic = v,
                "With Win.Occlusion, a window behind something still renders while a character" +
                " (you too), ship, door or moving body stands between the camera and it." +
                " Off: hidden by the camera's stillness alone (its old view shows for frames" +
                " when something moving uncovers it).");
            Bind("Win.TransparentDepth", v => WindowFlags.TransparentDepth = v,
                "Transparent effects of this side at a window (soft particles, mist, water) read" +
                " the depth seen through it, with ambient occlusion a few pixels past its edge." +
                " Off: they meet the window as a flat surface.");
            Bind("Win.LightsPerPlace", v => WindowFlags.LightsPerPlace = v,
                "The game's light limits (point lights, their shadows) ranked per place: around" +
                " the player and around each live window's far point within reach, and far" +
                " lights mapped as far as windows render. Off: one ranking over all places" +
                " (far torches take the player's shadows), far lights to Window.MaxDistance.");
            Bind("Win.LodFadeWindowsOnly", v => WindowFlags.LodFadeWindowsOnly = v,
                "LOD switches are instant only during the window renders; the game camera keeps" +
                " the game's cross-fade. Off: instant for the whole game while windows render.");
            Bind("Grass.Ahead", v => FarFlags.GrassAhead = v,
                "Far grass kept for every live window, new patches grown first for windows about" +
                " to show, and the full circle round the exit while you stand by a portal." +
                " Off: kept and grown for watched windows only (bare ground grows back patch" +
                " by patch on a look back).");
            Bind("Win.ExitShadows", v => WindowFlags.ExitShadows = v,
                "What a window render hides behind the exit portal still casts its shadow onto" +
                " the visible side. Off: hidden with its shadow (sunlit ground where the place" +
                " has shade).");
            Bind("Win.BaseHidesFar", v => WindowFlags.BaseHidesFar = v,
                "The game camera draws only what the game itself loaded: far areas' heightmaps," +
                " water, lights, effects and objects beyond the player's rings are hidden from" +
                " it, window grass reaches window cameras only, and Win.LayerCull follows the" +
                " ground's real relief. Off: far areas show from the base view as far as" +
                " Win.LayerCull lets them (its height allowance a fixed 400 m).");
            Bind("Win.CrossingBodies", v => WindowFlags.CrossingBodies = v,
                "Creatures, other players, ships and carts in an opening show on both sides, cut" +
                " at the opening, as you do. Off: only you; the others are cut at the opening" +
                " and jump across.");
            Bind("Win.ShieldDome", v => WindowFlags.ShieldDome = v,
                "Shield-generator domes of the far side show in their windows, and domes on this" +
                " side stop at the window surface. Off: far domes never show; near ones are drawn over the windows.");
            Bind("Grass.GateAhead", v => FarFlags.GrassGateAhead = v,
                "Far grass also for windows about to show, tested against last frame's views" +
                " widened by the camera's motion (with Far.GrassGate and for window-only" +
                " grass). Off: last frame's windows and views only (a window coming into" +
                " view misses grass for a frame).");
            Bind("Grass.TargetedEase", v => FarFlags.GrassTargetedEase = v,
                "With Grass.Targeted, a window's grass density eases as the game's does." +
                " Off: it changes at once.");
            Bind("Win.FarAoTint", v => WindowFlags.FarAoTint = v,
                "Ambient occlusion in a window takes the far side's tint and strength. Off:" +
                " only with Win.AoTierA, else the player's.");
            Bind("Win.FarShafts", v => WindowFlags.FarShafts = v,
                "Sun shafts in windows in the far sun's colour, for every window whose sky can" +
                " reach its sun (one chain per pair rotation), and no near shafts over window" +
                " pixels. Off: the largest window only, in the player's sun colour, near" +
                " shafts drawn over the windows.");
            // Far.KeepAliveEveryTick's "every 6th tick" figure is description text; the tick
            // pacing is not set in this class.
            Bind("Far.KeepAliveEveryTick", v => FarFlags.KeepAliveEveryTick = v,
                "Far.KeepAliveFast runs on every tick of the game's removal, so objects at the" +
                " edge of the player's ring go when the game removes them. Off: every 6th tick (about 0.17 s late).");
            Bind("Far.ArriveOnCross", v => FarFlags.ArriveOnCross = v,
                "The far side's weather takes over at once only when you cross a portal. Off:" +
                " on any camera jump over 5 m (a vanilla teleport, a respawn, a hitch).");
            Bind("Win.ParticleSize", v => WindowFlags.ParticleSize = v,
                "Far particles keep their size on screen in small windows. Off: large close" +
                " particles shrink in small windows.");
            Bind("Win.CrossNearPlane", v => WindowFlags.CrossNearPlane = v,
                "While your copy shows (ShowPlayerThroughPortal) the view keeps its near plane at" +
                " the opening; without it only your real body past the exit raises it." +
                " Off: the whole view's near plane is pushed to your body (things near the far" +
                " portal cut for a moment).");
            Bind("Far.ParticlesByView", v => FarFlags.ParticlesByView = v,
                "Far particle systems in a window's view simulate at any distance from the far point," +
                " from the frame the window shows or is about to; near the game camera only those in" +
                " its view whose objects the game itself has there are left to the game's culling." +
                " Off: only within 120 m of a shown far point, the list rebuilt every 2 s.");
            Bind("Far.LocalWeatherSim", v => FarFlags.LocalWeatherSim = v,
                "Far fires, cinders, slipping characters, windmills, sails, banners and waves go" +
                " by the far side's own weather and wind. Off: by the player's.");
            Bind("Far.Viewer", v => FarFlags.Viewer = v,
                "The game's distance tests for smoke puffs, foot placement, footstep dust and" +
                " cloth count each window's place as a viewer (such puffs neither count against" +
                " your own nor show in your own view), monsters there look for targets every" +
                " 2 s as near a player, and far pieces wear and settle as in an active area once" +
                " that place stands, their rain, roof and snow tests by that place's weather." +
                " Off: they go by the player alone (none of that at a far side).");
            Bind("Far.Spawning", v => FarFlags.Spawning = v,
                "With Far.Viewer, the game's spawners (spawn system, creature spawners, spawn" +
                " areas, loot spawners) also run at a watched far side, within the game's caps." +
                " Off by default: what lives there lives on, new spawns only where you are.",
                defaultOn: false);
            Bind("Far.MistParity", v => FarFlags.MistParity = v,
                "Far Mistlands mist warmed in the order windows will show it, finished before a" +
                " window shows a cold copy, advanced in real time while shown, caught up when the" +
                " game takes it over, with your Wisplight's clear bubble at the far side." +
                " Off: warmed by distance and shown all at once, topped up faster than real" +
                " time while shown, no bubble.");
            Bind("Far.WeatherParity", v => FarFlags.WeatherParity = v,
                "The far side's weather as the game would have it there: shelter tested at the" +
                " far point, changes blended over the game's transition, rain starting to fall," +
                " environment overrides of the far point, wetness from the weather before, aurora" +
                " per far environment, one weather copy per place." +
                " Off: your shelter and forced environment, changes that snap, rain shown" +
                " already fallen.");
            Bind("Far.ProbeLive", v => FarFlags.ProbeLive = v,
                "A far area's reflection probe is drawn before its window goes live, cross-faded" +
                " as the game's, redrawn every 3 s while on screen and kept inside the far area." +
                " Off: drawn after go-live, paced per link, redraws that snap.");
            Bind("Win.SkyLive", v => WindowFlags.SkyLive = v,
                "The far sky-cover picture (what keeps rain off under roofs) of an area whose" +
                " window is on screen is redrawn every second and when a vehicle under it moves," +
                " and handed to the game after a crossing. Off: every 30 s.");
            Bind("Far.SlowVisibleNear", v => FarFlags.SlowVisibleNear = v,
                "The game's slow updates (crops, falling stones) visit awake far cores at the" +
                " game's near pace, and around you plants keep the game's own pause. Off: far" +
                " crops ripen late, far stones never fall, and plants around you grow where" +
                " the game pauses them.");

            // Every write to Far.Proxies notifies FarProxies first and FarWorld second. It is
            // registered off but listed true in the table, so Continuation turns it on together
            // with Far.V2, which its description names as a requirement.
            Bind("Far.Proxies", v => {
                FarFlags.Proxies = v;
                FarProxies.Switched();
                FarWorld.Switched();
            }, "With Far.V2: far objects proven static (pieces, trees, rocks, plants and the" +
                " like with nothing but reviewed components) that lie outside every far area's" +
                " active area are not instantiated; windows draw them with the game's own meshes," +
                " materials and LODs, exactly as their real objects. Inside an active area, and" +
                " whatever cannot be drawn exactly, everything stays real. Off: every far object" +
                " is real, as before.", defaultOn: false);

            // Win.Virtual is not in the preset table, so Window.Quality never changes it. It stays
            // off unless switched directly.
            Bind("Win.Virtual", v => WindowFlags.Virtual = v,
                "Lab spike: the window PortalSystem.LabVirtualWindow names (-1: every window it" +
                " can take) is drawn without a camera: its far side's static content (proxies," +
                " terrain, the far core's static meshes) by one command buffer into screen-sized" +
                " G-buffer targets, lit by the game's own deferred shading and sun shadows, and" +
                " shown as its slot camera's render would be. Transparents, particles, water, grass," +
                " creatures, point lights and the window's AO are not drawn yet. Off: every window" +
                " renders through its camera.",
                defaultOn: false);
        }

        /// <summary>
        /// One switch: registers it with its default and description, passes its current
        /// value on, and on every change passes the new value on and raises
        /// WindowFlags' change notice.
        /// </summary>
        private static void Bind(string name, Action<bool> set, string description,
            bool defaultOn = true)
        {
            // Features.Register returns the Feature whose Switched event drives later updates. Its
            // On value is pushed through the setter straight away, so the flag holds the
            // registered value before registration goes on.
            Feature f = Features.Register(name, defaultOn, description);
            set(f.On);
            // On each Switched event, the new value is written first and the change notice raised
            // after, so WindowFlags' listeners read the updated flag. The initial write just above
            // raises no notice; only later changes do.
            f.Switched += on =>
            {
                set(on);
                // Every switch raises WindowFlags' change notice, the Far and Grass ones included,
                // so a single notice covers all flags registered in this class.
                WindowFlags.RaiseChanged();
            };
        }

        /// <summary>
        /// Window.Quality presets: each switch with its value under Continuation; the
        /// other preset sets the opposite value.
        /// </summary>
        private static readonly (string Name, bool OnContinuation)[] s_quality =
        {
            ("Win.Tiers", false),
            ("Win.PointDepth", true),
            ("Win.ExplicitJitter", true),
            ("Win.LiveFill", true),
            ("Win.EnvOncePerArea", true),
            ("Win.CaptureOnce", true),
            ("Far.InViewStep", true),
            ("Far.ParticleWindowGate", false),
            ("Far.MistTickShown", false),
            ("Far.SideReady", true),
            ("Far.FullAreaZones", true),
            ("Win.DistantLive", true),
            ("Win.NestedLive", true),
            ("Win.AllLive", true),
            ("WearNTearActiveSectors", true),
            ("FarNavmeshCap", true),
            ("Win.TaaViewDepth", true),
            ("Win.BlurInputs", true),
            ("Win.ShadowRes", true),
            ("Win.StaleTaa", true),
            ("Far.V2", true),
            ("Far.Proxies", true),
        };

        /// <summary>
        /// The engine's switch classes whose class constructors run before Window.Quality
        /// sets their switches.
        /// </summary>
        private static readonly Type[] s_engineModules =
        {
            typeof(DorlaVan.Engine.WearNTearActiveModule),
            typeof(DorlaVan.Engine.FarNavmeshCapModule),
        };

        /// <summary>
        /// PresetVersion is part of the stored record. Changing it makes every saved record differ,
        /// so the next BindQuality writes the preset table once even when the quality setting
        /// itself is unchanged.
        /// </summary>
        private const string PresetVersion = "4";

        /// <summary>
        /// Both registration paths share this text, so Far.MpParity keeps one description. The
        /// numbers in it are description only and are not read by any code here.
        /// </summary>
        private const string MpParityText =
                "Multiplayer far ends: the watched ones first, then the nearest, up to" +
                " Distance.MultiplayerFarEnds (32) a player; what changes at a watched one sent with the priority of the player's own surroundings;" +
                " the far core counted as arrived once all its objects came or their count held still for 1 s;" +
                " no window live without the core's objects; stale owners handed over by a modded server." +
                " Off: the first 8 far ends, the core at 90 % less 3, live on bare terrain after 60 s.";

        /// <summary>
        /// This text is shared the same way for Far.FullAreaZones. The Continuation note in it
        /// corresponds to the switch's true entry in the preset table.
        /// </summary>
        private const string FullAreaZonesText =
                "Far areas load everything as far out as the game does around the player" +
                " (the simulation distance), whatever Distance.FarAreaZones says." +
                " Off: everything within FarAreaZones zones only, so at simulation distance 4-5" +
                " small objects 3-5 zones out are missing (Window.Quality=Continuation turns it on).";
    }
}
