// Stand-in for Unity's Animator: a character's animation player (nothing is animated here); only its being on
// or off is used.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
    }
}
