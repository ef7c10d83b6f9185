/*
 * Holds process-wide boolean switches with fixed starting values, plus one parameterless event for
 * reporting edits; the fields and the event are not linked, so whether listeners hear of a change
 * depends entirely on the code that writes a field.
 */
using System;

namespace DorlaVan
{
    /// <summary>
    /// Runtime A/B switches for the window renderer. Whoever flips a switch calls
    /// RaiseChanged so listeners can react.
    /// </summary>
    public static class WindowFlags
    {
        /// <summary>
        /// Because the event is static, subscribers stay attached for the life of the process
        /// unless they unsubscribe; handlers receive no argument and must reread whichever fields
        /// they depend on.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Handlers run synchronously on the caller's thread in subscription order; if one throws,
        /// later handlers are skipped and the exception reaches the caller. Setting several flags
        /// and then raising once gives listeners a single notification for the whole batch.
        /// </summary>
        public static void RaiseChanged()
        {
            // The null-conditional call makes this a no-op while nobody is subscribed.
            Changed?.Invoke();
        }

        /// <summary>
        /// These initializers run once when the class is first used; after that any code can
        /// overwrite the public fields directly.
        /// </summary>
        public static bool DepthOnly = true;
        public static bool FallbackFlag = true;
        public static bool LayerCull = true;
        public static bool LeanFixed = true;
        public static bool RTPool = true;
        public static bool Margin = true;
        public static bool EnvGroups = true;
        public static bool SkyPerArea = true;
        public static bool ProbePerArea = true;
        public static bool LeanPatchCopy = true;
        public static bool LeanMotion = true;
        public static bool LeanShafts = true;
        public static bool LeanIdle = true;
        public static bool CameraSlots = true;
        public static bool OwnFog = true;
        public static bool AoTierA = false;
        public static bool AoTemporal = false;
        public static bool GrassTargeted = true;
        public static bool Tiers = false;
        public static bool Budget = true;
        public static bool ErrorModel = true;
        public static bool Resolve = true;
        public static bool Occlusion = true;
        public static bool CompositeMRT = true;

        /// <summary>
        /// As with the fields above, assigning any of these raises nothing by itself; several start
        /// false, so whatever they gate stays off until something sets them true.
        /// </summary>
        public static bool ShadowTiers = false;
        public static bool RestoreFromWindow = false;
        public static bool MandatoryCap = true;
        public static bool SlotPrewarm = true;
        public static bool CacheBudget = false;
        public static bool Prewarm = false;
        public static bool ShadowTiersSmall = false;
        public static bool ShadowCost = true;
        public static bool PointDepth = true;
        public static bool ExplicitJitter = true;
        public static bool LiveFill = true;
        public static bool EnvOncePerArea = true;
        public static bool CaptureOnce = true;
        public static bool TaaViewDepth = false;
        public static bool BlurInputs = false;
        public static bool ShadowRes = false;
        public static bool ShadowFullCull = false;
        public static bool NearSteps = false;
        public static bool LiveShare = false;
        public static bool StaleTaa = false;
        public static bool FullFrameHero = false;
        public static bool DistantLive = true;
        public static bool VanillaLook = true;
        public static bool NestedLive = true;
        public static bool AllLive = true;
        public static bool OcclusionStatic = true;
        public static bool TransparentDepth = true;
        public static bool LightsPerPlace = true;
        public static bool LodFadeWindowsOnly = true;
        public static bool ExitShadows = true;
        public static bool BaseHidesFar = true;
        public static bool CrossingBodies = true;
        public static bool ShieldDome = true;
        public static bool FarAoTint = true;
        public static bool FarShafts = true;
        public static bool ParticleSize = true;
        public static bool CrossNearPlane = true;
        public static bool SkyLive = true;
        public static bool Virtual = false;
    }
}
