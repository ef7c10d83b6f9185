// Stand-in for Unity's ReflectionProbe: keeps what is set on it; the members that DorlaVan and the game use.
// RenderProbe renders the six faces through the probes' reflection camera (nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class ReflectionProbe : Behaviour
    {
        private static Camera s_camera;
        private static int s_renders;

        private static readonly Vector3[] s_faces =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
        };

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public int cullingMask { get; set; } = -1;

        /// <summary>Renders the probe's cube map from its position; returns the render's id.</summary>
        public int RenderProbe()
        {
            if (s_camera == null)
            {
                var go = new GameObject("Reflection Probes Camera") { hideFlags = HideFlags.HideAndDontSave };
                s_camera = go.AddComponent<Camera>();
                s_camera.enabled = false;
                s_camera.cameraType = CameraType.Reflection;
                s_camera.fieldOfView = 90f;
                s_camera.aspect = 1f;
            }
            s_camera.cullingMask = cullingMask;
            foreach (Vector3 face in s_faces)
            {
                s_camera.transform.SetPositionAndRotation(transform.position,
                    Quaternion.LookRotation(face, face.y != 0f ? Vector3.forward : Vector3.up));
                s_camera.Render();
            }
            return ++s_renders;
        }
    }
}
