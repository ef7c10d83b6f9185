// Stand-in for Unity's ReflectionProbe: keeps what is set on it; the members that DorlaVan and the game use.
// RenderProbe renders the six faces through the probes' reflection camera (nothing is drawn) into the probe's
// texture, at once: every render is finished when it returns.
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

        [field: SerializeField] public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        [field: SerializeField] public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        [field: SerializeField] public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public int resolution { get; set; } = 128;
        [field: SerializeField] public bool hdr { get; set; } = true;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public bool boxProjection { get; set; }
        [field: SerializeField] public float blendDistance { get; set; } = 1f;
        [field: SerializeField] public float shadowDistance { get; set; } = 100f;
        [field: SerializeField] public int importance { get; set; } = 1;
        [field: SerializeField] public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        /// <summary>The cube map the probe rendered into; none before its first render.</summary>
        public Texture texture { get; private set; }

        /// <summary>How shaders decode the texture's HDR values: scaled by the intensity.</summary>
        public Vector4 textureHDRDecodeValues { get { return new Vector4(intensity, 1f, 0f, 0f); } }

        /// <summary>The box the probe affects, in world space.</summary>
        public Bounds bounds { get { return new Bounds(transform.position, size); } }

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
            if (!(texture is RenderTexture rt) || rt.width != resolution || rt.format != (hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32))
            {
                if (texture != null) DestroyImmediate(texture);
                texture = new RenderTexture(resolution, resolution, 16, hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32) { name = "Reflection Probe " + name };
            }
            s_camera.cullingMask = cullingMask;
            s_camera.nearClipPlane = nearClipPlane;
            s_camera.farClipPlane = farClipPlane;
            s_camera.targetTexture = (RenderTexture)texture;
            foreach (Vector3 face in s_faces)
            {
                s_camera.transform.SetPositionAndRotation(transform.position,
                    Quaternion.LookRotation(face, face.y != 0f ? Vector3.forward : Vector3.up));
                s_camera.Render();
            }
            s_camera.targetTexture = null;
            return ++s_renders;
        }

        /// <summary>Whether the render of that id is done: every render is done when RenderProbe returns.</summary>
        public bool IsFinishedRendering(int renderId) { return renderId > 0 && renderId <= s_renders; }
    }
}
