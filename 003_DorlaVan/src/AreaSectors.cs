using System.Collections.Generic;

namespace DorlaVan;

/// <summary>
/// One consumer's borrow on the shared sectors: the near sectors with their roles and the
/// ring sectors of one area, with their record indices.
/// </summary>
internal sealed class AreaSectors
{
    internal readonly SectorRegistry Registry;
    internal readonly Vector2s Zone;
    internal readonly SimulationDistance Sim;
    internal readonly object Owner;
    internal readonly uint[] Near, Ring;
    internal readonly SectorRole[] NearRoles;
    internal readonly int[] NearRecs, RingRecs;
    internal bool Live;

    internal AreaSectors(SectorRegistry registry, Vector2s zone, SimulationDistance sim, object owner,
        List<uint> near, List<SectorRole> nearRoles, List<uint> ring)
    {
        Registry = registry;
        Zone = zone;
        Sim = sim;
        Owner = owner;
        // The lists are copied, so later changes to the caller's lists do not reach this borrow.
        Near = near.ToArray();
        NearRoles = nearRoles.ToArray();
        Ring = ring.ToArray();
        // The record arrays run parallel to Near and Ring, one slot per sector, and start at zero.
        NearRecs = new int[Near.Length];
        RingRecs = new int[Ring.Length];
    }

    internal int SectorCount => Near.Length + Ring.Length;
    public override string ToString() => $"area {Zone.x},{Zone.y} ({Near.Length} near, {Ring.Length} ring sectors{(Live ? "" : ", released")})";
}
