namespace DorlaVan
{
    /// <summary>
    /// Whether a mechanism of the window pipeline is in force for a manager: its switch is on,
    /// the switches it needs are on, and the part it runs on is ready.
    /// </summary>
    internal static class WindowMechanisms
    {
        internal static bool Effective(IWindowManager m, WindowMechanism mechanism)
        {
            if (m == null || !m.Ready) return false;
            switch (mechanism)
            {
                case WindowMechanism.CameraSlots: return WindowFlags.CameraSlots && Ready(m.Pool);
                case WindowMechanism.OwnFog: return WindowFlags.OwnFog && Effective(m, WindowMechanism.CameraSlots);
                case WindowMechanism.AoTierA: return WindowFlags.AoTierA;
                case WindowMechanism.AoTemporal: return WindowFlags.AoTemporal && Effective(m, WindowMechanism.CameraSlots);
                case WindowMechanism.GrassTargeted: return WindowFlags.GrassTargeted && Effective(m, WindowMechanism.CameraSlots);
                case WindowMechanism.Tiers: return WindowFlags.Tiers && Ready(m.Scheduler);
                case WindowMechanism.Budget: return WindowFlags.Budget && Effective(m, WindowMechanism.Tiers) && Ready(m.Cost);
                case WindowMechanism.ErrorModel: return WindowFlags.ErrorModel && Effective(m, WindowMechanism.Tiers);
                case WindowMechanism.Resolve: return WindowFlags.Resolve && Ready(m.Resolver);
                case WindowMechanism.Occlusion:
                    return WindowFlags.Occlusion && Ready(m.Visibility) && m.Composite != null && m.Composite.ReadyIds;
                case WindowMechanism.CompositeMRT: return WindowFlags.CompositeMRT && Ready(m.Composite);
                case WindowMechanism.ShadowTiers: return WindowFlags.ShadowTiers;
                case WindowMechanism.ShadowTiersSmall: return WindowFlags.ShadowTiersSmall;
                case WindowMechanism.RestoreFromWindow:
                    return WindowFlags.RestoreFromWindow && m.Composite != null && m.Composite.ReadyRestoreFromWindow;
                default: return false;
            }
        }

        /// <summary>Whether a tier's shadow caps apply: cached windows with Win.ShadowTiers, the small
        /// ones only with Win.ShadowTiersSmall; live windows keep the game's shadows.</summary>
        internal static bool ShadowCaps(IWindowManager m, WindowTier tier)
        {
            bool all = Effective(m, WindowMechanism.ShadowTiers);
            bool small = Effective(m, WindowMechanism.ShadowTiersSmall);
            if (tier == WindowTier.SmallCached) return all || small;
            if (tier == WindowTier.NearCached) return all && !small;
            return false;
        }

        static bool Ready(IWindowPart part) => part != null && part.Ready;
    }
}
