// Stand-in for Valheim's ZNet, the Terrain area's part: whether this is a dedicated server, which the game is when it
// runs without a graphics device (the host's --server).
using UnityEngine;
using UnityEngine.Rendering;

public partial class ZNet
{
    public bool IsDedicated() { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
}
