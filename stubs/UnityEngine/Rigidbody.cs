// Stand-in for Unity's Rigidbody: keeps what is set on it; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class Rigidbody : Component
    {
    }
}
