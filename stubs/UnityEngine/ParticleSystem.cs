// Stand-in for Unity's ParticleSystem: nothing is simulated; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class ParticleSystem : Component
    {
    }
}
