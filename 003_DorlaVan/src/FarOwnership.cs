using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// Replaces the game's <see cref="ZDOMan.ReleaseNearbyZDOS"/> pass while a far active area exists. Objects the player owns that lie
/// outside the player's own active area are released as the game would, unless they lie in the far active area; those are kept and
/// tallied in <see cref="LabReleaseKept"/>. Claiming of unowned objects or of objects outside their owner's area runs as in the game.
/// </summary>
/// <remarks>
/// Falls back to the game's pass when the needed private members cannot be found, and for good once the replacement has thrown.
/// </remarks>
[HarmonyPatch]
internal static class FarOwnership
{
    internal static long LabReleaseKept;

    private static AccessTools.FieldRef<ZDOMan, List<ZDO>> s_nearObjects;
    private static Func<ZDOMan, Vector3, long, bool> s_inPeerArea;
    private static bool s_looked;
    private static bool s_failed;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    private static bool ReleaseNearbyZDOS(ZDOMan __instance, Vector3 refPosition, long uid)
    {
        if (!FarFlags.ClaimLikeGame || !Plugin.Enabled.Value || !Plugin.LiveFarSide.Value ||
            ZNet.instance == null || ZoneSystem.instance == null || uid != ZDOMan.GetSessionID()) return true;
        RemoteAreas? areas = PortalSystem.Instance?.Areas;
        if (areas == null || !areas.HasFarActiveArea || !Resolve()) return true;
        try { Release(__instance, refPosition, uid, areas); return false; }
        catch (Exception e)
        {
            s_failed = true;
            Plugin.Log.LogError("Far.ClaimLikeGame: the release pass failed, the game's runs from now on: " + e);
            return true;
        }
    }

    private static void Release(ZDOMan man, Vector3 refPosition, long uid, RemoteAreas areas)
    {
        Vector2s center = ZoneSystem.GetZone(refPosition);
        SimulationDistance sync = ZNet.instance.GetSyncedSimulationDistance();
        List<ZDO> near = s_nearObjects(man);
        near.Clear();
        man.FindSectorObjects(center, new SimulationDistance(sync.NearSimulationDistance, 0, sync.IsClassic), near, null);
        foreach (ZDO zdo in near)
        {
            if (!zdo.Persistent) continue;
            Vector3 pos = zdo.GetPosition();
            if (zdo.GetOwner() == uid)
            {
                if (ZNetScene.InActiveArea(pos, center)) continue;
                if (areas.InFarActiveArea(pos)) LabReleaseKept++;
                else zdo.SetOwner(0);
            }
            else if (!zdo.HasOwner() || !s_inPeerArea(man, pos, zdo.GetOwner()))
            {
                if (ZNetScene.InActiveArea(pos, center)) zdo.SetOwner(uid);
            }
        }
    }

    private static bool Resolve()
    {
        if (!s_looked)
        {
            s_looked = true;
            try
            {
                s_nearObjects = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>>("m_tempNearObjects");
                s_inPeerArea = AccessTools.MethodDelegate<Func<ZDOMan, Vector3, long, bool>>(
                    AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea"));
            }
            catch (Exception e)
            {
                s_nearObjects = null;
                s_inPeerArea = null;
                Plugin.Log.LogWarning("Far.ClaimLikeGame: the game's release pass runs unchanged (" + e.Message + ")");
            }
        }
        return !s_failed && s_nearObjects != null && s_inPeerArea != null;
    }
}
