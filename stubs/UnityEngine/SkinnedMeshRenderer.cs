// Stand-in for Unity's SkinnedMeshRenderer: a renderer of a skinned mesh, its bounds the local bounds set on it
// (nothing is skinned or drawn); the members that DorlaVan uses.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
        [field: SerializeField] public Bounds localBounds { get; set; }

        internal override Bounds LocalBounds() { return localBounds; }
    }
}
