// Stand-in for Unity's RenderParams: the settings of a Graphics.Render* call, kept as set.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            motionVectorMode = MotionVectorGenerationMode.Camera;
            renderingLayerMask = 1;
        }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public uint renderingLayerMask { get; set; }

        /// <summary>The bounds of all the instances (default: worked out from them).</summary>
        public Bounds worldBounds { get; set; }
    }
}
