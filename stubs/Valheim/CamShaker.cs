// Stand-in for Valheim's CamShaker: shakes the camera when it is within range (nothing is shown here).
using UnityEngine;

public class CamShaker : MonoBehaviour
{
    public float m_range = 20f;
}
