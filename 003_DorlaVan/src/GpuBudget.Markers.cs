namespace DorlaVan
{
    public sealed partial class GpuBudget
    {
        // The types of the two player loop subsystems Install puts right before and right after
        // TimeUpdate.WaitForLastPresentationAndUpdateTime: the loop names its systems by type, and Remove
        // finds ours by them.
        private struct DorlaVanPresentWaitBegin { }

        /// <summary>
        /// Both types must stay distinct, because Remove tells the two systems apart by type.
        /// </summary>
        private struct DorlaVanPresentWaitEnd { }
    }
}
