// Stand-in for Unity's Cloth: a cloth simulation on a skinned mesh (none runs here); it keeps whether it is on.
namespace UnityEngine
{
    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }
}
