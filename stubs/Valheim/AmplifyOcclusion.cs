// Stand-in for Amplify Occlusion, the ambient occlusion effect the game ships: its settings, kept as set, and its
// render texture helpers (which DorlaVan patches), through which the effect makes its occlusion target at the
// camera's size when it renders. Nothing is drawn.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AmplifyOcclusion
{
    public static partial class AmplifyOcclusionCommon
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RenderTexture SafeAllocateRT(string name, int width, int height, RenderTextureFormat format, FilterMode filterMode,
            int antiAliasing = 1, bool aUseMipMap = false)
        {
            var rt = new RenderTexture(Mathf.Clamp(width, 1, 65536), Mathf.Clamp(height, 1, 65536), 0, format)
            {
                name = name, hideFlags = HideFlags.DontSave, filterMode = filterMode,
                antiAliasing = Mathf.Max(antiAliasing, 1), useMipMap = aUseMipMap,
            };
            rt.Create();
            return rt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SafeReleaseRT(ref RenderTexture rt)
        {
            if (rt == null) return;
            if (RenderTexture.active == rt) RenderTexture.active = null;
            rt.Release();
            Object.DestroyImmediate(rt);
            rt = null;
        }
    }
}

public partial class AmplifyOcclusionEffect : MonoBehaviour
{
    public enum SampleCountLevel { Low, Medium, High, VeryHigh }

    public SampleCountLevel SampleCount = SampleCountLevel.Medium;
    public float Intensity = 1f;
    public Color Tint = Color.black;
    public float Radius = 2f;
    public bool Downsample = true;
    public bool FilterEnabled = true;
    public bool FadeEnabled;
    public float FadeToRadius = 2f;
    public Color FadeToTint = Color.black;

    private RenderTexture m_occlusion;

    // the occlusion target follows the camera's size (half of it when downsampled)
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        int w = Downsample ? source.width / 2 : source.width, h = Downsample ? source.height / 2 : source.height;
        if (m_occlusion == null || m_occlusion.width != w || m_occlusion.height != h)
        {
            AmplifyOcclusion.AmplifyOcclusionCommon.SafeReleaseRT(ref m_occlusion);
            m_occlusion = AmplifyOcclusion.AmplifyOcclusionCommon.SafeAllocateRT("_AO_OcclusionTexture", w, h, RenderTextureFormat.RGHalf, FilterMode.Bilinear);
        }
        Graphics.Blit(source, destination);
    }

    private void OnDisable()
    {
        AmplifyOcclusion.AmplifyOcclusionCommon.SafeReleaseRT(ref m_occlusion);
    }
}
