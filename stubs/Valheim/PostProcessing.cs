// Stand-in for the post-processing library the game ships (UnityEngine.PostProcessing, Unity's first stack): the
// behaviour on the game camera, its profile and the models DorlaVan reads, kept as set. Nothing is drawn; with
// temporal antialiasing on, the behaviour jitters the camera's projection for each render by a sub-pixel offset
// (a Halton sequence) and restores it after, as the game's does.
using UnityEngine;

namespace UnityEngine.PostProcessing
{
    public partial class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;

        private TaaComponent m_Taa = new TaaComponent();

        /// <summary>Forgets what the temporal effects gathered over past frames.</summary>
        public void ResetTemporalEffects() { m_Taa.ResetHistory(); }

        private void OnPreCull()
        {
            m_Taa.model = profile != null ? profile.antialiasing : null;
            if (!m_Taa.active) return;
            Camera cam = GetComponent<Camera>();
            if (cam != null) m_Taa.Jitter(cam);
        }

        private void OnPostRender()
        {
            Camera cam = GetComponent<Camera>();
            if (cam != null && m_Taa.active) cam.ResetProjectionMatrix();
        }
    }

    public partial class PostProcessingProfile : ScriptableObject
    {
        public FogModel fog = new FogModel();
        public AntialiasingModel antialiasing = new AntialiasingModel();
        public BuiltinDebugViewsModel debugViews = new BuiltinDebugViewsModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public partial class FogModel : PostProcessingModel
    {
        public struct Settings
        {
            public bool excludeSkybox;

            public static Settings defaultSettings { get { return new Settings { excludeSkybox = true }; } }
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }

    public partial class AntialiasingModel : PostProcessingModel
    {
        public enum Method { Fxaa, Taa }

        public Method method { get; set; } = Method.Taa;
    }

    /// <summary>The debug views of the stack: one that is on replaces the picture.</summary>
    public class BuiltinDebugViewsModel : PostProcessingModel
    {
        public bool willInterrupt { get { return enabled; } }
    }

    public sealed partial class TaaComponent
    {
        private int m_SampleIndex;

        public AntialiasingModel model { get; internal set; }

        public bool active { get { return model != null && model.enabled && model.method == AntialiasingModel.Method.Taa; } }

        /// <summary>This frame's offset of the projection, in viewport units (a shift of the clip space's x by twice it).</summary>
        public Vector2 jitterVector { get; private set; }

        internal void ResetHistory() { m_SampleIndex = 0; }

        internal void Jitter(Camera cam)
        {
            m_SampleIndex = m_SampleIndex % 8 + 1;
            jitterVector = new Vector2((Halton(m_SampleIndex, 2) - 0.5f) / cam.pixelWidth, (Halton(m_SampleIndex, 3) - 0.5f) / cam.pixelHeight);
            Matrix4x4 plain = cam.projectionMatrix;
            cam.nonJitteredProjectionMatrix = plain;
            plain.m02 += 2f * jitterVector.x;
            plain.m12 += 2f * jitterVector.y;
            cam.projectionMatrix = plain;
        }

        private static float Halton(int index, int radix)
        {
            float result = 0f, fraction = 1f / radix;
            for (; index > 0; index /= radix, fraction /= radix) result += index % radix * fraction;
            return result;
        }
    }
}
