// Stand-in for Unity's MeshFilter: holds the mesh its object's renderer draws; the members that DorlaVan and
// the game use.
namespace UnityEngine
{
    public partial class MeshFilter : Component
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }
}
