// Stand-in for Valheim's ArmorStand: the stand with the gear hung on it. Each frame the cloth of its gear runs
// only while the main camera is within the cloth distance.
using UnityEngine;

public partial class ArmorStand : MonoBehaviour
{
    public float m_clothSimDistance = 12f;

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        bool near = Vector3.Distance(camera.transform.position, transform.position) < m_clothSimDistance;
        foreach (Cloth cloth in GetComponentsInChildren<Cloth>())
            if (cloth.enabled != near) cloth.enabled = near;
    }
}
