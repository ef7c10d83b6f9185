using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

/// Patches for objects that appear while a visible proxy stands in for them: skip LodFadeInOut's
/// Awake and run the per-instance material steps (MaterialVariation / RandomMaterialValues)
/// as soon as the object is created.
[HarmonyPatch]
internal static class ProxyHandoff
{
    private static readonly Action<MaterialVariation> s_mvCheck =
        AccessTools.MethodDelegate<Action<MaterialVariation>>(
            AccessTools.Method(typeof(MaterialVariation), "CheckMaterial"));
    private static readonly Action<RandomMaterialValues> s_rmvCheck =
        AccessTools.MethodDelegate<Action<RandomMaterialValues>>(
            AccessTools.Method(typeof(RandomMaterialValues), "CheckMaterial"));
    private static readonly AccessTools.FieldRef<RandomMaterialValues, ZNetView> s_rmvView =
        AccessTools.FieldRefAccess<RandomMaterialValues, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<RandomMaterialValues, Piece> s_rmvPiece =
        AccessTools.FieldRefAccess<RandomMaterialValues, Piece>("m_piece");
    private static readonly List<MaterialVariation> s_mvs = new();
    private static readonly List<RandomMaterialValues> s_rmvs = new();
    private static float s_errorAt;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LodFadeInOut), "Awake")]
    private static bool LodFadeAwake(LodFadeInOut __instance)
    {
        // With no proxies being drawn, the original Awake always runs.
        if (!FarProxies.Drawing) return true;
        try
        {
            // Prefer ZNetView.m_initZDO and fall back to the ZDO of the nearest parent ZNetView;
            // without either the object gets the normal Awake.
            ZDO? zdo = ZNetView.m_initZDO ?? __instance.GetComponentInParent<ZNetView>()?.GetZDO();
            if (zdo == null || !ProxyDraw.HasVisibleProxy(zdo)) return true;
            Camera? cam = Utils.GetMainCamera();
            if (cam != null && Vector3.Distance(cam.transform.position, __instance.transform.position) > 20f
                && __instance.GetComponent<LODGroup>() != null)
            {
                // keep the RNG sequence as Awake would leave it
                UnityEngine.Random.Range(0.1f, 0.3f);
            }
            ProxyDraw.LabHandoffSkips++;
            // Returning false skips LodFadeInOut's Awake for objects that still have a visible
            // proxy.
            return false;
        }
        catch (Exception e) { Warn("LodFadeInOut skip", e); return true; }
    }

    /// Instances created while a visible proxy stands in for them run their material checks
    /// right away.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    private static void ObjectCreated(ZDO zdo, GameObject __result)
    {
        if (__result == null || zdo == null || !FarProxies.Drawing) return;
        try
        {
            if (!ProxyDraw.HasVisibleProxy(zdo)) return;
            // Inactive children are collected too, but only active ones are checked below; the
            // shared lists are emptied in finally so they hold no scene references between calls.
            __result.GetComponentsInChildren(true, s_mvs);
            for (int i = 0; i < s_mvs.Count; i++)
                if (s_mvs[i] != null && s_mvs[i].gameObject.activeInHierarchy) s_mvCheck(s_mvs[i]);
            __result.GetComponentsInChildren(true, s_rmvs);
            for (int i = 0; i < s_rmvs.Count; i++)
            {
                RandomMaterialValues rmv = s_rmvs[i];
                if (rmv == null || !rmv.isActiveAndEnabled) continue;
                // If m_nview is still unset, fill it and m_piece from the parents; CheckMaterial
                // is only called once a view exists.
                if (s_rmvView(rmv) == null) { s_rmvView(rmv) = rmv.GetComponentInParent<ZNetView>(); s_rmvPiece(rmv) = rmv.GetComponentInParent<Piece>(); }
                if (s_rmvView(rmv) != null) s_rmvCheck(rmv);
            }
            // Counted once per created object, not per component.
            ProxyDraw.LabFirstFrameChecks++;
        }
        catch (Exception e) { Warn("first-frame material check", e); }
        finally { s_mvs.Clear(); s_rmvs.Clear(); }
    }

    private static void Warn(string what, Exception e)
    {
        // a failing patch would log once per instance: at most one warning every 10 s
        if (Time.unscaledTime < s_errorAt) return;
        s_errorAt = Time.unscaledTime + 10f;
        Plugin.Log.LogWarning($"FarProxies handoff: {what} failed: {e}");
    }
}
