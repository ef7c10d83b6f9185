// Stand-in for Unity's TrailRenderer: a renderer of a trail (nothing is drawn).
namespace UnityEngine
{
    public partial class TrailRenderer : Renderer
    {
    }
}
