// Stand-in for the game's ShieldDomeImageEffect: the image effect on the main camera that draws the shield domes
// (the game's shield generators' spheres: position and radius) through its material, made from its shader;
// nothing is drawn. The fields DorlaVan reads, also by reflection.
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

    private Material m_effectMaterial;
    private ShieldDome[] m_shieldDomes = new ShieldDome[0];
    private Texture2D m_gradientTex;
    private int m_ShieldDomeStride = Marshal.SizeOf<ShieldDome>();
    private ComputeBuffer m_domeBuffer;

    public Texture m_noiseTexture;
    public Texture m_curlNoiseTexture;
    public float m_smoothing = 1f;
    public float m_depthFadeDistance = 1f;
    public float m_edgeGlowDistance = 1f;
    public float m_drawDistance = 300f;
    public float m_noiseSize = 1f;
    public float m_curlSize = 1f;
    public float m_curlStrength = 1f;
    public float m_surfaceDistance = 0.01f;
    public float m_normalBias = 0.01f;
    public float m_refractStrength = 0.1f;
    public Shader m_shader;

    private void Awake()
    {
        if (m_shader != null) m_effectMaterial = new Material(m_shader);
        m_gradientTex = new Texture2D(64, 1, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
            UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
    }

    /// <summary>The domes to draw (the shield generators that stand).</summary>
    public void SetShieldDomes(ShieldDome[] domes) { m_shieldDomes = domes ?? new ShieldDome[0]; }

    /// <summary>Draws the domes over the camera's picture: their data goes to the material, which draws the source
    /// into the destination; without domes or material the picture passes through.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (m_effectMaterial == null || m_shieldDomes.Length == 0)
        {
            Graphics.Blit(source, destination);
            return;
        }
        if (m_domeBuffer == null || m_domeBuffer.count < m_shieldDomes.Length)
        {
            m_domeBuffer?.Release();
            m_domeBuffer = new ComputeBuffer(m_shieldDomes.Length, m_ShieldDomeStride);
        }
        m_domeBuffer.SetData(m_shieldDomes, 0, 0, m_shieldDomes.Length);
        m_effectMaterial.SetBuffer(Shader.PropertyToID("_DomeBuffer"), m_domeBuffer);
        m_effectMaterial.SetInt(Shader.PropertyToID("_DomeCount"), m_shieldDomes.Length);
        m_effectMaterial.SetTexture(Shader.PropertyToID("_ShieldColorGradient"), m_gradientTex);
        Graphics.Blit(source, destination, m_effectMaterial);
    }

    private void OnDestroy()
    {
        m_domeBuffer?.Release();
    }
}
