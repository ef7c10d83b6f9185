// Stand-in for Valheim's LodFadeInOut (a MonoBehaviour): an object with levels of detail that appears away from the
// game camera fades in over a short random time (nothing is drawn here: the time is drawn and kept).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LodFadeInOut : MonoBehaviour
{
    private float m_fadeDuration;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera != null && Vector3.Distance(camera.transform.position, transform.position) > 20f && GetComponent<LODGroup>() != null)
            m_fadeDuration = Random.Range(0.1f, 0.3f);
    }
}
