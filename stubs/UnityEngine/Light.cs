// Stand-in for Unity's Light: keeps what is set on it; the members that DorlaVan and the game use.
using System;

namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        private float[] m_LayerShadowCullDistances = new float[32];

        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;

        /// <summary>Per layer, the distance beyond which the layer casts no shadow from this light (0: the shadow distance); read and written as copies.</summary>
        public float[] layerShadowCullDistances
        {
            get { return (float[])m_LayerShadowCullDistances.Clone(); }
            set
            {
                if (value == null || value.Length != 32) throw new ArgumentException("Array needs to contain exactly 32 floats for layerShadowCullDistances.");
                m_LayerShadowCullDistances = (float[])value.Clone();
            }
        }
    }
}
