// Stand-in for Unity's LineRenderer: a renderer of a line (nothing is drawn).
namespace UnityEngine
{
    public partial class LineRenderer : Renderer
    {
    }
}
