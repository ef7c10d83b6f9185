// Stand-in for Unity's Texture: keeps what is set on it; the members that DorlaVan and the game use.
namespace UnityEngine
{
    public partial class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }
}
