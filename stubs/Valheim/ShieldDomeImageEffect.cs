// Stand-in for Valheim's ShieldDomeImageEffect (a MonoBehaviour on the game camera): the image effect that draws the
// shield domes (a sphere each: position and radius) with its material (made from its shader), ray marched up to the
// draw distance, its colour gradient (a blank texture here), noise and glow settings. The effect's pass draws nothing
// here; the domes and its settings are kept.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

public partial class ShieldDomeImageEffect : MonoBehaviour
{
    public struct ShieldDome
    {
        public Vector3 position;
        public float radius;
    }

    public float m_smoothing = 1f;
    public float m_drawDistance = 200f;
    public float m_depthFadeDistance = 1f;
    public float m_edgeGlowDistance = 1f;
    public float m_surfaceDistance = 0.01f;
    public float m_normalBias = 0.01f;
    public float m_refractStrength = 0.1f;
    public Texture m_noiseTexture;
    public Texture m_curlNoiseTexture;
    public float m_noiseSize = 1f;
    public float m_curlSize = 1f;
    public float m_curlStrength = 1f;
    public Shader m_shader;

    private Material m_effectMaterial;
    private Texture2D m_gradientTex;
    private ShieldDome[] m_shieldDomes = new ShieldDome[0];
    // The size of one dome in the shader's buffer.
    private int m_ShieldDomeStride = Marshal.SizeOf<ShieldDome>();

    private void Awake()
    {
        if (m_shader != null) m_effectMaterial = new Material(m_shader);
        m_gradientTex = new Texture2D(64, 1, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
            UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
    }

    /// <summary>The domes to draw (the shield generators that stand).</summary>
    public void SetShieldDomes(ShieldDome[] domes) { m_shieldDomes = domes ?? new ShieldDome[0]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
    }
}
