// Stand-in for Unity's MeshRenderer: draws the mesh of its object's MeshFilter (nothing is drawn); the members
// that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
        [field: SerializeField] public Mesh additionalVertexStreams { get; set; }
        [field: SerializeField] public Mesh enlightenVertexStream { get; set; }

        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
        }
    }
}
