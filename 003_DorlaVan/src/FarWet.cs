using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// The place a question about wetness is asked for. While a caller has entered a place on a
/// far side, EnvMan.IsWet answers from that place's own weather instead of the player's.
/// </summary>
[HarmonyPatch]
internal static class FarWet
{
    private static int s_depth;
    private static Vector3 s_at;

    internal static bool InContext => s_depth > 0;

    internal static void Enter(Vector3 place)
    {
        s_at = place;
        s_depth++;
    }

    internal static void Exit()
    {
        // An Exit with no matching Enter leaves the depth at zero instead of going negative.
        if (s_depth > 0) s_depth--;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(EnvMan), nameof(EnvMan.IsWet))]
    private static bool IsWet(ref bool __result)
    {
        // Returning true lets the game's own IsWet run, so outside any Enter and Exit pair the
        // answer is unchanged.
        if (s_depth == 0) return true;
        EnvSetup env = FarEnvironment.LocalWeather(s_at);
        if (env == null) return true;   // the game's own weather stands there
        __result = env.m_isWet;
        return false;
    }
}
