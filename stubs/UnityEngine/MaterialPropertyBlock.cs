// Stand-in for Unity's MaterialPropertyBlock: per-draw material values handed with a draw.
namespace UnityEngine
{
    public sealed partial class MaterialPropertyBlock
    {
    }
}
