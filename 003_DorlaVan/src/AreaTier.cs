namespace DorlaVan;

/// <summary>
/// The standing cost a world pays for being resolved, from the cheapest tier to the fullest.
/// </summary>
internal enum AreaTier : byte
{
    /// <summary>
    /// Values rise with cost, so a higher number means a fuller tier.
    /// </summary>
    Cold = 0,

    Data = 1,

    Visual = 2,

    RealCore = 3,

    LiveCore = 4,
}
