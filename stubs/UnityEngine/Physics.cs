// Stand-in for Unity's physics queries: answered from the colliders that exist (their world bounds).
namespace UnityEngine
{
    public static partial class Physics
    {
    }

    public partial struct RaycastHit
    {
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
}
