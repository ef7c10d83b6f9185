// Stand-in for Valheim's Utils: the game's main camera (the enabled camera tagged MainCamera).
using UnityEngine;

public static partial class Utils
{
    public static Camera GetMainCamera()
    {
        foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            if (camera.enabled && camera.CompareTag("MainCamera")) return camera;
        return null;
    }
}
