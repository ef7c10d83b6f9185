// Stand-in for Valheim's Cover: how sheltered a point is: the share of rays cast from it over the upper half
// of the sky that meet something solid within 30 m, and whether the ray straight up does (a roof).
using UnityEngine;

public static partial class Cover
{
    private const float RayLength = 30f;
    private static readonly int s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    private static Vector3[] s_rays;

    public static void GetCoverForPoint(Vector3 point, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        s_rays ??= Rays();
        Vector3 from = point + Vector3.up * offset;
        int covered = 0;
        foreach (Vector3 dir in s_rays)
            if (Physics.Raycast(from, dir, out RaycastHit _, RayLength, s_mask)) covered++;
        coverPercentage = (float)covered / s_rays.Length;
        underRoof = Physics.Raycast(from, Vector3.up, out RaycastHit _, RayLength, s_mask);
    }

    // straight up, and three rings of eight at 30, 60 and 85 degrees from it
    private static Vector3[] Rays()
    {
        var rays = new Vector3[25];
        rays[0] = Vector3.up;
        int i = 1;
        foreach (float tilt in new[] { 30f, 60f, 85f })
            for (int k = 0; k < 8; k++) rays[i++] = Quaternion.Euler(0f, k * 45f, 0f) * Quaternion.Euler(tilt, 0f, 0f) * Vector3.up;
        return rays;
    }
}
