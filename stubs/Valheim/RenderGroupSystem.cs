// Stand-in for Valheim's RenderGroupSystem: which render group is drawn now; the interiors while the game camera is in
// one (high above the world), the world outside otherwise.
using UnityEngine;

public static partial class RenderGroupSystem
{
    // Interiors stand above this height.
    private const float InteriorHeight = 3000f;

    public static bool IsGroupActive(RenderGroup group)
    {
        Camera camera = Utils.GetMainCamera();
        bool inside = camera != null && camera.transform.position.y > InteriorHeight;
        return group == (inside ? RenderGroup.Interior : RenderGroup.Overworld);
    }
}
