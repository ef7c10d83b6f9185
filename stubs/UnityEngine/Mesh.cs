// Stand-in for Unity's Mesh: keeps what is set on it; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class Mesh : Object
    {
    }
}
