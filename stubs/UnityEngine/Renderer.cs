// Stand-in for Unity's Renderer: keeps what is set on it; its world bounds are its local bounds (the mesh's, for
// a mesh renderer) carried by its transform. The members that DorlaVan and the game use. Nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = new Material[0];
        private MaterialPropertyBlock m_Block;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool forceRenderingOff { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;
        [field: SerializeField] public bool staticShadowCaster { get; set; }
        [field: SerializeField] public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        [field: SerializeField] public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        [field: SerializeField] public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        [field: SerializeField] public bool allowOcclusionWhenDynamic { get; set; } = true;
        [field: SerializeField] public uint renderingLayerMask { get; set; } = 1;
        [field: SerializeField] public Transform probeAnchor { get; set; }
        [field: SerializeField] public GameObject lightProbeProxyVolumeOverride { get; set; }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { if (m_Materials.Length > 0) m_Materials[0] = value; else m_Materials = new[] { value }; }
        }

        /// <summary>Read and written as copies.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Matrix4x4 localToWorldMatrix { get { return transform.localToWorldMatrix; } }

        /// <summary>The world axis-aligned box of what the renderer draws.</summary>
        public Bounds bounds { get { return WorldBounds(); } }

        /// <summary>The local bounds as the transform carries them.</summary>
        internal virtual Bounds WorldBounds()
        {
            Bounds local = LocalBounds();
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 center = m.MultiplyPoint3x4(local.center), e = local.extents;
            Vector3 extents = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(center, extents * 2f);
        }

        /// <summary>The bounds of what the renderer draws, in its own space (none for a bare renderer).</summary>
        internal virtual Bounds LocalBounds() { return default; }

        public bool HasPropertyBlock() { return m_Block != null; }

        /// <summary>Copies the renderer's values into the block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (var p in m_Block.m_Values) dest.m_Values[p.Key] = p.Value;
        }
    }
}
