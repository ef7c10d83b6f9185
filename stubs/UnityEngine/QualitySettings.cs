// Stand-in for Unity's QualitySettings: the game's quality settings, kept as set (the defaults of a high quality
// level).
namespace UnityEngine
{
    public static partial class QualitySettings
    {
        public static float lodBias { get; set; } = 2f;
        public static int maximumLODLevel { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
        public static float shadowDistance { get; set; } = 150f;
        public static float shadowNearPlaneOffset { get; set; } = 3f;
        public static int shadowCascades { get; set; } = 4;
        public static float shadowCascade2Split { get; set; } = 1f / 3f;
        public static Vector3 shadowCascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public static int vSyncCount { get; set; } = 1;

        /// <summary>The color space the project renders in.</summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }
}
