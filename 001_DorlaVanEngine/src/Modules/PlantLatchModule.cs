using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    /// <summary>
    /// Keeps crops growing across SlowUpdater's 10 s cycle.
    /// </summary>
    /// <remarks>
    /// Before Plant.SUpdate runs, a plant whose update time is set and behind the handed time
    /// gets its update time moved up to the handed time. While the budget's latch
    /// (<see cref="SlowUpdaterBudgetModule.GameLatch"/>) is up, the call is left alone and only counted.
    /// </remarks>
    [EngineModule]
    internal static class PlantLatchModule
    {
        /// <summary>Calls whose update time was moved up to the handed time.</summary>
        internal static long Released;
        /// <summary>Calls left alone because the budget's latch was up.</summary>
        internal static long Kept;

        private static readonly Feature s_feature = Features.Register("PlantLatch", true,
            "Crops keep updating when SlowUpdater's cycle passes 10 s (far areas loaded); the game stops them for good then.");

        private static readonly AccessTools.FieldRef<Plant, float> s_updateTime =
            AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

        private static readonly AccessTools.FieldRef<Plant, ZNetView> s_nview =
            AccessTools.FieldRefAccess<Plant, ZNetView>("m_nview");

        private static void Install(Harmony harmony)
        {
            if (s_feature == null) { return; }
            harmony.Patch(AccessTools.Method(typeof(Plant), "SUpdate"),
                prefix: new HarmonyMethod(typeof(PlantLatchModule), "BeforeSUpdate"));
        }

        private static void BeforeSUpdate(Plant __instance, float time)
        {
            if (!s_feature.On) { return; }
            ref float updateTime = ref s_updateTime(__instance);
            if (time <= updateTime || updateTime <= 0f || !s_nview(__instance).IsValid()) { return; }
            if (SlowUpdaterBudgetModule.GameLatch) { Kept++; return; }
            updateTime = time;
            Released++;
        }
    }
}
