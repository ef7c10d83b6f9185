/*
 * Prefixes on Character.UpdateLava and ZoneSystem.GetGroundData work as a pair. The UpdateLava
 * prefix stores the character in s_asking, and the next GetGroundData call takes it and clears it.
 * That probe is answered without running the original only when all of these hold: it targets that
 * character's m_lastGroundHeight, its position lies outside Ashlands and Deep North, and no Deep
 * North sector lies within Reach of its zone. Each zone's verdict is cached in s_zones until the
 * world's biome map changes or the feature is switched.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    // Character.UpdateLava asks ZoneSystem.GetGroundData for the ground under
    // the character, which costs a long raycast. Where neither Ashlands nor
    // Deep North can be near, the answer is given without casting.
    [EngineModule]
    internal static class LavaCheckModule
    {
        private static readonly Feature s_feature = Features.Register("LavaCheck", true,
            "Character.UpdateLava skips its 10 km ground raycast where neither Ashlands heat nor Deep North snow can apply.");
        /// <summary>
        /// Used only to read the address of the character's m_lastGroundHeight, never its value.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> s_lastGroundHeight =
            AccessTools.FieldRefAccess<Character, Vector3>(nameof(Character.m_lastGroundHeight));

        /// <summary>
        /// Holds at most one pending character, so each UpdateLava call can have at most one probe
        /// answered.
        /// </summary>
        private static Character s_asking;
        private static BiomeSector s_map;
        /// <summary>
        /// Maps a zone to whether its surroundings are free of Deep North; entries are valid only
        /// for the map held in s_map.
        /// </summary>
        private static readonly Dictionary<Vector2s, bool> s_zones = new Dictionary<Vector2s, bool>();
        /// <summary>
        /// The distance in world units on each side of a zone's centre, so the scanned square is
        /// 256 units wide.
        /// </summary>
        private const float Reach = 128f;

        /// <summary>
        /// Skipped counts answered probes; Cast counts UpdateLava probes that still needed the
        /// original.
        /// </summary>
        internal static long Skipped;
        internal static long Cast;

        private static void Install(HarmonyLib.Harmony harmony)
        {
            if (s_feature == null) return;
            var upd = AccessTools.DeclaredMethod(typeof(Character), nameof(Character.UpdateLava));
            var gd = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetGroundData));
            if (upd == null || gd == null)
            {
                EnginePlugin.Log.LogWarning("LavaCheck: Character.UpdateLava or ZoneSystem.GetGroundData not found, left as it is.");
                return;
            }
            // GetGroundData's prefix runs first so it decides before other prefixes; UpdateLava's
            // runs last, setting s_asking just before the method body.
            harmony.Patch(gd, prefix: new HarmonyMethod(typeof(LavaCheckModule), nameof(BeforeGroundData)) { priority = Priority.First });
            harmony.Patch(upd, prefix: new HarmonyMethod(typeof(LavaCheckModule), nameof(BeforeUpdateLava)) { priority = Priority.Last });
            s_feature.Switched += on =>
            {
                // Dropping the cache and the pending character means nothing decided under the old
                // setting carries over.
                s_zones.Clear();
                s_asking = null;
            };
        }

        private static void BeforeUpdateLava(Character __instance)
        {
            s_asking = s_feature.On ? __instance : null;
        }

        // Only the call made from UpdateLava, recognised by the field it
        // passes, is answered here; any other ground probe still casts.
        private static bool BeforeGroundData(ref Vector3 p, ref Vector3 normal, ref Heightmap.Biome biome, ref Heightmap.BiomeArea biomeArea, ref Heightmap hmap)
        {
            Character c = s_asking;
            if (c is null) return true;
            // Cleared before the checks, so a probe that fails them does not leave the character
            // pending for a later call.
            s_asking = null;
            if (!s_feature.On || !SameField(ref p, ref s_lastGroundHeight(c))) return true;

            if (!Unneeded(p, out Heightmap.Biome here))
            {
                Cast++;
                return true;
            }
            // p is left unchanged, and the other outputs get a flat upward normal, no heightmap
            // and the biome at p.
            normal = Vector3.up;
            biomeArea = Heightmap.BiomeArea.Everything;
            hmap = null;
            biome = here;
            Skipped++;
            return false;
        }

        // The caller passes m_lastGroundHeight by reference (ldflda), which
        // no Harmony annotation can express; its address is the only fact
        // about it that identifies the call.
        private static unsafe bool SameField(ref Vector3 a, ref Vector3 b)
        {
            // Both references are pinned so their addresses can be compared; equal addresses mean
            // the same field.
            fixed (Vector3* x = &a) fixed (Vector3* y = &b)
                return x == y;
        }

        private static bool Unneeded(Vector3 p, out Heightmap.Biome here)
        {
            here = Heightmap.Biome.None;
            WorldGenerator world = WorldGenerator.instance;
            // A missing world, or a position inside either region, always forces the cast.
            if (world == null || WorldGenerator.IsAshlands(p.x, p.z) || WorldGenerator.IsDeepnorth(p.x, p.z))
                return false;
            // The sector at the origin marks which map is loaded; a different object there
            // invalidates every cached zone.
            BiomeSector map = world.GetBiomeSector(0f, 0f, false);
            if (Placeholder(map)) return false;
            if (map != s_map)
            {
                s_zones.Clear();
                s_map = map;
            }
            Vector2s zone = ZoneSystem.GetZone(p);
            // A cached false returns at once, a cached true falls through, and an unseen zone is
            // computed and stored.
            if (s_zones.TryGetValue(zone, out bool safe)) { if (!safe) return false; }
            else s_zones.Add(zone, safe = NoDeepNorthAround(world, zone));
            if (!safe) return false;
            here = world.GetBiomeSector(p.x, p.z, false).Biome;
            return true;
        }

        private static bool NoDeepNorthAround(WorldGenerator world, Vector2s zone)
        {
            // For a zone centre at x = 64, the columns run from map cell of x = -64 to that of x =
            // 192, each bound included.
            Vector3 c = ZoneSystem.GetZonePos(zone);
            int l = AltBiomeWorldData.WorldSpaceToMapSpace(c.x - Reach);
            int r = AltBiomeWorldData.WorldSpaceToMapSpace(c.x + Reach);
            int b = AltBiomeWorldData.WorldSpaceToMapSpace(c.z - Reach);
            int t = AltBiomeWorldData.WorldSpaceToMapSpace(c.z + Reach);
            for (int i = b; i <= t; i++)
                for (int j = l; j <= r; j++)
                {
                    BiomeSector s = world.GetBiomeSector(AltBiomeWorldData.MapSpaceToWorldSpace(j), AltBiomeWorldData.MapSpaceToWorldSpace(i), false);
                    // Any missing or empty sector marks the zone as unsafe, so an unknown area
                    // always casts.
                    if (Placeholder(s) || s.Biome == Heightmap.Biome.DeepNorth) return false;
                }
            return true;
        }

        // Missing or stand-in sectors say nothing about Deep North.
        private static bool Placeholder(BiomeSector s)
        {
            // Matched by reference against the shared empty instances.
            return s == null || s == BiomeSector.Empty || s == BiomeSector.EmptyMeadows
                || s == BiomeSector.EmptyBlackForest || s == BiomeSector.EmptyEdge;
        }
    }
}
