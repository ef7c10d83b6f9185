// Stand-in for Unity's Graphics and SystemInfo: nothing is drawn; what the device reports is set by the host.
namespace UnityEngine
{
    public static partial class Graphics
    {
    }

    public static partial class SystemInfo
    {
    }
}
