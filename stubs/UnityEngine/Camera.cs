// Stand-in for Unity's Camera: keeps what is set on it and computes its matrices (world to camera from its
// transform in the OpenGL convention, the projection from its field of view, aspect and clip planes, or from its
// physical lens, unless one is set); the members that DorlaVan and the game use. Nothing is drawn: Render() raises
// onPreCull, onPreRender and onPostRender, runs its command buffers at their CameraEvent and its image effects, so
// the mod's render hooks run; each frame the enabled cameras render by depth when the host's frame renders
// (Host.Rendering).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public enum GateFitMode { None, Vertical, Horizontal, Fill, Overscan }

        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        private float[] m_LayerCullDistances = new float[32];
        private readonly List<(CameraEvent Event, CommandBuffer Buffer)> m_CommandBuffers = new List<(CameraEvent, CommandBuffer)>();
        private Matrix4x4? m_Projection, m_NonJittered, m_Culling;
        private float? m_Aspect;

        static Camera()
        {
            Host.Rendering += RenderAll;
        }

        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public float depth { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool layerCullSpherical { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public OpaqueSortMode opaqueSortMode { get; set; }
        public TransparencySortMode transparencySortMode { get; set; }
        public Vector3 transparencySortAxis { get; set; } = new Vector3(0f, 0f, 1f);
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public bool useJitteredProjectionMatrixForTransparentRendering { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The part of the target drawn into, in 0..1 of it.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public bool usePhysicalProperties { get; set; }
        public float focalLength { get; set; } = 50f;
        public Vector2 sensorSize { get; set; } = new Vector2(36f, 24f);
        public Vector2 lensShift { get; set; }
        public GateFitMode gateFit { get; set; } = GateFitMode.Horizontal;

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

        // ---- size ----

        /// <summary>Width of the drawn part in pixels: the target texture's, else the screen's, times the rect.</summary>
        public int pixelWidth { get { return Math.Max(1, (int)Math.Round((targetTexture != null ? targetTexture.width : Screen.width) * Mathf.Clamp01(rect.width))); } }
        public int pixelHeight { get { return Math.Max(1, (int)Math.Round((targetTexture != null ? targetTexture.height : Screen.height) * Mathf.Clamp01(rect.height))); } }

        /// <summary>Width over height: as set, else of the pixel size.</summary>
        public float aspect
        {
            get { return m_Aspect ?? (float)pixelWidth / pixelHeight; }
            set { m_Aspect = value; }
        }

        /// <summary>The path the camera renders with: the player's (forward) for UsePlayerSettings; deferred needs a
        /// perspective camera.</summary>
        public RenderingPath actualRenderingPath
        {
            get
            {
                RenderingPath path = renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
                return path == RenderingPath.DeferredShading && orthographic ? RenderingPath.Forward : path;
            }
        }

        // ---- matrices ----

        /// <summary>World to camera space, which looks down -z (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix { get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; } }

        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }

        /// <summary>As set, else from the lens (physical properties), the orthographic size or the field of view.</summary>
        public Matrix4x4 projectionMatrix
        {
            get { return m_Projection ?? ComputedProjection(); }
            set { m_Projection = value; }
        }

        /// <summary>The projection (and the unjittered one) follow the camera's settings again.</summary>
        public void ResetProjectionMatrix() { m_Projection = null; m_NonJittered = null; }

        /// <summary>As set, else the projection matrix.</summary>
        public Matrix4x4 nonJitteredProjectionMatrix
        {
            get { return m_NonJittered ?? projectionMatrix; }
            set { m_NonJittered = value; }
        }

        /// <summary>The world to clip matrix that culling uses: as set, else projection times world to camera.</summary>
        public Matrix4x4 cullingMatrix
        {
            get { return m_Culling ?? projectionMatrix * worldToCameraMatrix; }
            set { m_Culling = value; }
        }

        public void ResetCullingMatrix() { m_Culling = null; }

        private Matrix4x4 ComputedProjection()
        {
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
            }
            if (!usePhysicalProperties) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            // the sensor seen through the lens; with no gate fit the sensor fills the view, with a fit its height does
            float sensorH = sensorSize.y, sensorW = gateFit == GateFitMode.None ? sensorSize.x : sensorSize.y * aspect;
            Matrix4x4 m = Matrix4x4.Perspective(2f * Mathf.Atan(sensorH * 0.5f / focalLength) * Mathf.Rad2Deg, sensorW / sensorH, nearClipPlane, farClipPlane);
            m.m02 = 2f * lensShift.x;
            m.m12 = 2f * lensShift.y;
            return m;
        }

        public static float VerticalToHorizontalFieldOfView(float verticalFieldOfView, float aspectRatio)
        {
            return 2f * Mathf.Atan(Mathf.Tan(verticalFieldOfView * 0.5f * Mathf.Deg2Rad) * aspectRatio) * Mathf.Rad2Deg;
        }

        /// <summary>The point in viewport space (0..1 across the view, z the distance in front of the camera).</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = Mathf.Abs(clip.w) > 1e-20f ? clip.w : 1e-20f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        /// <summary>The ray from the near plane through a viewport point.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 clipToWorld = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = position.x * 2f - 1f, y = position.y * 2f - 1f;
            Vector3 near = clipToWorld.MultiplyPoint(new Vector3(x, y, -1f));
            Vector3 far = clipToWorld.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main
        {
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera")); }
        }

        /// <summary>Takes over the other camera's settings and pose (its command buffers stay its own).</summary>
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new NullReferenceException("Camera.CopyFrom: the other camera is null");
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            cullingMask = other.cullingMask; cameraType = other.cameraType; depth = other.depth;
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            layerCullSpherical = other.layerCullSpherical; m_LayerCullDistances = (float[])other.m_LayerCullDistances.Clone();
            orthographic = other.orthographic; orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            allowDynamicResolution = other.allowDynamicResolution; useOcclusionCulling = other.useOcclusionCulling;
            opaqueSortMode = other.opaqueSortMode; transparencySortMode = other.transparencySortMode;
            transparencySortAxis = other.transparencySortAxis; stereoTargetEye = other.stereoTargetEye;
            useJitteredProjectionMatrixForTransparentRendering = other.useJitteredProjectionMatrixForTransparentRendering;
            targetTexture = other.targetTexture; rect = other.rect;
            usePhysicalProperties = other.usePhysicalProperties; focalLength = other.focalLength; sensorSize = other.sensorSize;
            lensShift = other.lensShift; gateFit = other.gateFit;
            m_Aspect = other.m_Aspect; m_Projection = other.m_Projection; m_NonJittered = other.m_NonJittered; m_Culling = other.m_Culling;
        }

        // ---- command buffers ----

        public int commandBufferCount { get { return m_CommandBuffers.Count; } }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new NullReferenceException("Camera.AddCommandBuffer: the buffer is null");
            m_CommandBuffers.Add((evt, buffer));
        }

        /// <summary>Removes every registration of the buffer at that event.</summary>
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            m_CommandBuffers.RemoveAll(e => e.Event == evt && ReferenceEquals(e.Buffer, buffer));
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            return m_CommandBuffers.Where(e => e.Event == evt).Select(e => e.Buffer).ToArray();
        }

        // ---- rendering ----

        /// <summary>Renders the camera now: the culling and rendering callbacks run (the static ones, then those of
        /// the behaviours on its object), the command buffers at their events in the order a frame reaches them,
        /// and the image effects (OnRenderImage) of its object.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            SendToBehaviours("OnPreCull");
            onPreRender?.Invoke(this);
            SendToBehaviours("OnPreRender");
            bool deferred = actualRenderingPath == RenderingPath.DeferredShading;
            bool depthTexture = (depthTextureMode & (DepthTextureMode.Depth | DepthTextureMode.DepthNormals)) != 0;
            foreach (CameraEvent evt in (CameraEvent[])Enum.GetValues(typeof(CameraEvent)))
            {
                if (evt == CameraEvent.AfterEverything) continue;
                if (evt <= CameraEvent.AfterDepthTexture ? !depthTexture || deferred
                    : evt <= CameraEvent.AfterLighting ? !deferred
                    : evt <= CameraEvent.AfterForwardOpaque && deferred)
                    continue;
                if (evt == CameraEvent.BeforeImageEffects)
                {
                    onPostRender?.Invoke(this);
                    SendToBehaviours("OnPostRender");
                }
                RunCommandBuffers(evt);
                if (evt == CameraEvent.BeforeImageEffects) RunImageEffects();
            }
            RunCommandBuffers(CameraEvent.AfterEverything);
        }

        /// <summary>Renders the camera with the shader replaced (by <paramref name="replacementTag"/>): as Render().</summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
            Render();
        }

        private void RunCommandBuffers(CameraEvent evt)
        {
            foreach ((CameraEvent Event, CommandBuffer Buffer) e in m_CommandBuffers.ToArray())
                if (e.Event == evt) e.Buffer.Execute(this);
        }

        private void SendToBehaviours(string message)
        {
            foreach (Behaviour b in GetComponents<Behaviour>())
                if (b.isActiveAndEnabled)
                    b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(b, null);
        }

        // OnRenderImage(source, destination) of the enabled behaviours on the camera's object, chained through
        // temporary textures, the last one into the camera's target
        private void RunImageEffects()
        {
            var effects = new List<(Behaviour Behaviour, MethodInfo Method)>();
            foreach (Behaviour b in GetComponents<Behaviour>())
            {
                MethodInfo m = b.isActiveAndEnabled ? b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null) : null;
                if (m != null) effects.Add((b, m));
            }
            if (effects.Count == 0) return;
            RenderTexture source = RenderTexture.GetTemporary(pixelWidth, pixelHeight, 24, allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
            for (int i = 0; i < effects.Count; i++)
            {
                RenderTexture destination = i == effects.Count - 1 ? targetTexture
                    : RenderTexture.GetTemporary(source.width, source.height, 0, source.format);
                RenderTexture.active = destination;
                effects[i].Method.Invoke(effects[i].Behaviour, new object[] { source, destination });
                RenderTexture.ReleaseTemporary(source);
                source = destination;
            }
        }

        // the frame's rendering: every enabled camera, lowest depth first; its time is the frame's GPU time
        private static void RenderAll()
        {
            long start = Stopwatch.GetTimestamp();
            foreach (Camera cam in FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                if (cam) cam.Render();
            FrameTimingManager.Rendered((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency);
        }
    }
}
