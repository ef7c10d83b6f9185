using System;

namespace DorlaVan;

/// <summary>
/// One sector's record: how many core, near and ring references hold it, its build and
/// queue state, and its revisions. The role is derived from the reference counts.
/// </summary>
internal sealed class SectorRec
{
    internal uint Sector;                // 0 is never buildable
    internal Vector2s Zone;
    internal bool InUse;
    internal int RefCore, RefNear, RefRing;
    internal bool Built;
    internal bool Queued;
    internal int QueueToken;
    internal bool PlayerOwned;

    internal int Count;
    internal ulong RevSum;
    internal uint MemberRev;
    internal uint Rev;

    internal int Refs => RefCore + RefNear + RefRing;
    internal bool Full => RefCore + RefNear > 0;
    internal SectorRole Roles => (SectorRole)(byte)((RefCore > 0 ? 1 : 0) | (RefNear > 0 ? 2 : 0) | (byte)(RefRing > 0 ? SectorRole.Ring : SectorRole.None));

    /// <summary>Real sectors -- 0 and anything past the world's sector range are not.</summary>
    internal bool Buildable => Sector != 0 && Sector < 262144u;

    /// <summary>Slot in the registry's columns.</summary>
    internal int Slot = -1;
    internal int[] Rows = Array.Empty<int>();
}
