// Stand-in for Valheim's Utils: the helpers that the rendering modules call.
using UnityEngine;

public static partial class Utils
{
    /// <summary>The game camera (Unity's main camera), or null.</summary>
    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    /// <summary>Distance on the ground plane, heights left out.</summary>
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Where <paramref name="value"/> lies between low and high, clamped to 0..1.</summary>
    public static float LerpStep(float low, float high, float value)
    {
        return Mathf.Clamp01((value - low) / (high - low));
    }
}
