using UnityEngine;

namespace DorlaVan.Burst
{
    /// <summary>
    /// A template as the view jobs read it: the mirror of DorlaVan's ProxyTemplateData, field for
    /// field, so that the plugin's table can be handed over as bytes.
    /// </summary>
    public struct ViewTemplate
    {
        /// <summary>
        /// Field order and types must match ProxyTemplateData exactly, because the table arrives as
        /// raw bytes.
        /// </summary>
        public int Prefab;
        public int PartStart;
        public int PartCount;
        public int LodCount;
        public int FadeMode;
        public bool AnimateCrossFading;
        public bool LodFadeInOut;
        public float LodSize;
        public Vector3 LodLocalRef;
        public Matrix4x4 LodLocal;
        /// <summary>
        /// Levels 0..3 are held in the A vectors and 4..7 in the B ones, so at most eight levels
        /// fit.
        /// </summary>
        public Vector4 HeightsA;
        public Vector4 HeightsB;
        public Vector4 FadeA;
        public Vector4 FadeB;

        /// <summary>The relative screen height from which level <paramref name="level"/> (0..7) is drawn.</summary>
        public float Height(int level) => level < 4 ? HeightsA[level] : HeightsB[level - 4];

        /// <summary>The cross-fade width of level <paramref name="level"/> (0..7).</summary>
        public float FadeWidth(int level) => level < 4 ? FadeA[level] : FadeB[level - 4];
    }
}
