// Stand-in for Unity's LODGroup: keeps its levels and settings (nothing is drawn, so no level is picked); the
// members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class LODGroup : Component
    {
        [SerializeField] private LOD[] m_LODs = new LOD[0];

        /// <summary>How long a cross-fade between levels lasts, in seconds, for every group.</summary>
        public static float crossFadeAnimationDuration { get; set; } = 0.5f;

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public float size { get; set; } = 1f;
        [field: SerializeField] public Vector3 localReferencePoint { get; set; }
        [field: SerializeField] public LODFadeMode fadeMode { get; set; }
        [field: SerializeField] public bool animateCrossFading { get; set; }

        /// <summary>A copy of the levels.</summary>
        public LOD[] GetLODs() { return (LOD[])m_LODs.Clone(); }

        /// <summary>Takes the levels (each a screen height below the one before).</summary>
        public void SetLODs(LOD[] lods)
        {
            for (int i = 1; i < lods.Length; i++)
                if (lods[i].screenRelativeTransitionHeight > lods[i - 1].screenRelativeTransitionHeight)
                    throw new System.ArgumentException("SetLODs: attempting to set LOD where the screen relative size is greater than or equal to a higher detail LOD level.");
            m_LODs = (LOD[])lods.Clone();
        }
    }
}
