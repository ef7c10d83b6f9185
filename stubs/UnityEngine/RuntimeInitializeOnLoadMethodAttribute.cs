// Stand-in for Unity's [RuntimeInitializeOnLoadMethod]: marks a static method Unity runs when the game loads.
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : System.Attribute
    {
    }
}
