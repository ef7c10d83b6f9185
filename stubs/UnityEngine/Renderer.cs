// Stand-in for Unity's Renderer: keeps what is set on it; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class Renderer : Component
    {
    }
}
