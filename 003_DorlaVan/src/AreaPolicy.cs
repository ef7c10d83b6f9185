using System;
using System.Text;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Far.V2's area policy: one far area per far portal that a portal here leads to, made when
    /// a link first leads there and dropped once no live link has wanted it for the unload
    /// delay (a crossing keeps it a while longer). Each frame it measures how near the player is,
    /// places the area's virtual end, moves its readiness along and scores it; the areas are
    /// grouped into contexts whenever the list changes.
    /// </summary>
    internal static class AreaPolicy
    {
        /// <summary>Seconds a crossing keeps its area.</summary>
        private const float CrossingKeeps = 10f;

        /// <summary>Seconds between two scorings of an area.</summary>
        private const float ScoreEvery = 0.5f;

        private static int s_errors;
        private static float s_errorAt;

        internal static void Update(PortalSystem sys)
        {
            if (!FarWorld.On)
            {
                if (FarAreas.Count > 0) FarAreas.Clear();
                return;
            }
            float now = Time.time;
            Player player = Player.m_localPlayer;
            Vector3 here = player != null ? player.transform.position
                : ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;

            var all = FarAreas.All;
            for (int i = 0; i < all.Count; i++)
            {
                FarArea a = all[i];
                a.Links.Clear();
                a.AnyLive = false;
                a.Nearest = null;
                a.Distance = float.MaxValue;
            }

            // Every link that leads to a far portal joins its area.
            for (int i = 0; i < PortalLink.All.Count; i++)
            {
                PortalLink link = PortalLink.All[i];
                ZDO far = link != null ? link.PartnerZdo : null;
                if (far == null || !far.IsValid() || link.OneWay)
                {
                    if (link != null) link.FarArea = null;
                    continue;
                }
                FarArea a = FarAreas.Get(far.m_uid) ?? FarAreas.Make(far, now);
                link.FarArea = a;
                a.Links.Add(link);
                Vector3 center = far.GetPosition();
                Vector2s zone = ZoneSystem.GetZone(center);
                if (zone != a.Zone) FarAreas.ContextsDirty = true;
                a.Zdo = far;
                a.Center = center;
                a.Zone = zone;
                if (link.IsActive)
                {
                    a.AnyLive = true;
                    a.WantedAt = now;
                }
                float d = Vector3.Distance(here, link.FrameSet ? link.Frame.Center : link.transform.position);
                if (d < a.Distance)
                {
                    a.Distance = d;
                    if (link.Partner != null) a.Nearest = link;
                }
            }

            float delay = Plugin.UnloadDelay != null ? Plugin.UnloadDelay.Value : 0f;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                FarArea a = all[i];
                bool wanted = a.AnyLive || now - a.WantedAt <= delay || now - a.CrossedAt <= CrossingKeeps;
                if (a.Links.Count == 0 || !wanted)
                {
                    FarAreas.Drop(i);
                    continue;
                }
                a.OwnArea = FarArea.InPlayerArea(a.Zone);
                a.End.Update(a.Zdo, a.Partner);
                Readiness.Update(a, sys.Areas, now);
                a.Stage = sys.Areas.Stage(a.Zdo);
                a.Tier = TierOf(a, sys.Areas);
                Score(a, now);
            }

            if (FarAreas.ContextsDirty)
            {
                FarAreas.ContextsDirty = false;
                SimulationDistance sim = RemoteAreas.AreaDistance();
                AreaContext.Build(all, 2 * Mathf.Max(sim.NearSimulationDistance, sim.TotalSimulationDistance) + 1);
            }
        }

        /// <summary>Someone went through `from`: its area is kept a while; the player's way back opens at once.</summary>
        internal static void Crossed(PortalLink from, bool player)
        {
            if (from == null) return;
            float now = Time.time;
            FarArea there = FarAreas.Of(from);
            if (there != null) there.CrossedAt = now;
            if (!player || from.Partner == null) return;
            FarArea back = FarAreas.Of(from.Partner);
            if (back != null) back.CrossedAt = now;
            Readiness.Crossed(back, now);
        }

        /// <summary>An error must not break the frame: logged at most every ten seconds.</summary>
        internal static void Failed(Exception e)
        {
            s_errors++;
            if (Time.unscaledTime < s_errorAt) return;
            s_errorAt = Time.unscaledTime + 10f;
            Plugin.Log.LogError($"FarWorld: area policy error {s_errors}: {e}");
        }

        internal static string Describe(bool detail)
        {
            var sb = new StringBuilder();
            sb.Append($"far areas: {FarAreas.Count} in {AreaContext.All.Count} context(s), made {FarAreas.LabMade}, dropped {FarAreas.LabDropped}");
            if (s_errors > 0) sb.Append($", {s_errors} error(s)");
            sb.Append("; ").Append(Readiness.Describe());
            if (!detail) return sb.ToString();
            for (int i = 0; i < FarAreas.All.Count; i++) sb.Append("\n  ").Append(FarAreas.All[i].Describe());
            return sb.ToString();
        }

        // What the area costs the world now: nothing while no live link wants it, its data while its far side is
        // not loading, its looks while it shows, its real core once things can be thrown through and its live core
        // once it is walkable.
        private static AreaTier TierOf(FarArea a, RemoteAreas areas)
        {
            if (!a.AnyLive) return AreaTier.Cold;
            if (!areas.Has(a.Zdo)) return AreaTier.Data;
            switch (a.Ready)
            {
                case ReadyLevel.Walk: return AreaTier.LiveCore;
                case ReadyLevel.Throw: return AreaTier.RealCore;
                default: return AreaTier.Visual;
            }
        }

        // How soon the player gets there: the seconds to the nearest link at the pace he closes in, less for an
        // area already walkable; the pace is measured between scorings.
        private static void Score(FarArea a, float now)
        {
            if (a.ScoredAt >= 0f && now - a.ScoredAt < ScoreEvery) return;
            if (a.ScoredAt >= 0f && a.ScoredDistance >= 0f && a.Distance < float.MaxValue)
                a.Closing = (a.ScoredDistance - a.Distance) / Mathf.Max(now - a.ScoredAt, 0.001f);
            a.ScoredAt = now;
            a.ScoredDistance = a.Distance < float.MaxValue ? a.Distance : -1f;
            float pace = Mathf.Max(a.Closing, 1f);
            float seconds = a.Distance < float.MaxValue ? a.Distance / pace : 999f;
            a.Score = Mathf.Min(seconds, 999f) * (a.Ready == ReadyLevel.Walk ? 0.5f : 1f);
        }
    }
}
