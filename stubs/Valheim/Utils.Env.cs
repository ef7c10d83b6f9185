// Stand-in for Valheim's Utils: the helpers that the far visuals call.
using UnityEngine;

public static partial class Utils
{
    private static readonly Plane[] s_mainPlanes = new Plane[6];

    /// <summary>Whether the sphere is (partly) within the game camera's view.</summary>
    public static bool InsideMainCamera(BoundingSphere bounds)
    {
        Camera camera = GetMainCamera();
        if (camera == null) return false;
        GeometryUtility.CalculateFrustumPlanes(camera, s_mainPlanes);
        foreach (Plane plane in s_mainPlanes)
            if (plane.GetDistanceToPoint(bounds.position) < -bounds.radius) return false;
        return true;
    }

    /// <summary>The value moved from the range a..b to the range c..d (not clamped).</summary>
    public static float Remap(float value, float a, float b, float c, float d)
    {
        return c + (value - a) / (b - a) * (d - c);
    }
}
