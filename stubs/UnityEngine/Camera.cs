// Stand-in for Unity's Camera: keeps what is set on it; the members that DorlaVan and the game use. Nothing is
// drawn: Render() raises onPreCull, onPreRender and onPostRender, so the mod's render hooks run, and each frame
// the enabled cameras render by depth when the host's frame renders (Host.Rendering).
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private float[] m_LayerCullDistances = new float[32];

        static Camera()
        {
            Host.Rendering += RenderAll;
        }

        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool layerCullSpherical { get; set; }

        /// <summary>Per layer, the distance beyond which the layer is not drawn (0: the far plane); read and written as copies.</summary>
        public float[] layerCullDistances
        {
            get { return (float[])m_LayerCullDistances.Clone(); }
            set
            {
                if (value == null || value.Length != 32) throw new ArgumentException("Array needs to contain exactly 32 floats for layerCullDistances.");
                m_LayerCullDistances = (float[])value.Clone();
            }
        }

        public Matrix4x4 projectionMatrix { get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); } }

        /// <summary>World to camera space, which looks down -z (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; } }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")); }
        }

        /// <summary>Renders the camera now: its culling and rendering callbacks run.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        /// <summary>Renders the camera with the shader replaced (by <paramref name="replacementTag"/>): as Render().</summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            Render();
        }

        // the frame's rendering: every enabled camera, lowest depth first
        private static void RenderAll()
        {
            foreach (Camera cam in FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                if (cam) cam.Render();
        }
    }
}
