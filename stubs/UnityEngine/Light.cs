// Stand-in for Unity's Light: keeps what is set on it; the members that DorlaVan and the game use.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        [SerializeField] private float[] m_LayerShadowCullDistances = new float[32];

        [field: SerializeField] public LightType type { get; set; } = LightType.Point;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        [field: SerializeField] public LightShadows shadows { get; set; }
        [field: SerializeField] public float shadowStrength { get; set; } = 1f;
        [field: SerializeField] public float shadowBias { get; set; } = 0.05f;
        [field: SerializeField] public float shadowNormalBias { get; set; } = 0.4f;

        /// <summary>The shadow map's size in pixels when above 0; else the resolution picks it.</summary>
        [field: SerializeField] public int shadowCustomResolution { get; set; } = -1;
        [field: SerializeField] public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public float range { get; set; } = 10f;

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
