using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

/// <summary>
/// A zone's active area as an inert value: a square around the zone's center, optionally cut to a circle.
/// </summary>
internal readonly struct ActiveArea
{
    private readonly Vector3 _center;
    private readonly float _half;
    private readonly float _radius2;
    private readonly bool _circle;

    private ActiveArea(Vector3 center, float half, float radius2, bool circle)
    {
        _center = center;
        _half = half;
        _radius2 = radius2;
        _circle = circle;
    }

    /// <summary>The game's own active area (`ZoneSystem.GetActiveArea`) for a zone, as an inert value.</summary>
    internal static ActiveArea Of(Vector2s zone, SimulationDistance sim, float zoneSize)
    {
        // With zoneSize 64, a near distance of 1 gives a square of half side 64 and anything else
        // gives 96. The circle has radius 112, stored squared as 12544.
        float near = sim.NearSimulationDistance == 1 ? 1f : 1.5f;
        float maxDist = zoneSize * 1.75f;
        return new ActiveArea(ZoneSystem.GetZonePos(zone), near * zoneSize,
            maxDist * maxDist, sim.NearSimulationDistance == 2 && !sim.IsClassic);
    }

    internal bool Holds(Vector3 point)
    {
        // Height is dropped, so only the ground plane decides.
        point.y = 0f;
        // Written as a negated test so that a NaN distance falls out as not held.
        if (!(Utils.ChebyshevDistance(_center, point) <= _half)) return false;
        return !_circle || (_center - point).sqrMagnitude < _radius2;
    }
}
