// Stand-in for Unity's Screen: the size of the game's window and the display's mode, set by the host.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static Resolution currentResolution { get; set; } = new Resolution { refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio { get; set; }
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value { get { return denominator == 0 ? 0d : (double)numerator / denominator; } }
    }
}
