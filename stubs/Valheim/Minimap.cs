// Stand-in for Valheim's Minimap (a MonoBehaviour): the fog of the map, one pixel per square of the world, cleared
// around the player every few seconds; each Explore that clears a pixel uploads the fog texture. The members that
// DorlaVan calls, reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

public partial class Minimap : MonoBehaviour
{
    private static Minimap m_instance;
    public static Minimap instance { get { return m_instance; } }

    public int m_textureSize = 512;
    public float m_pixelSize = 32f;
    public float m_exploreRadius = 100f;
    public float m_exploreInterval = 2f;

    private Texture2D m_fogTexture;
    private System.Collections.BitArray m_explored;
    private float m_exploreTimer;

    private void Awake()
    {
        m_instance = this;
        m_explored = new System.Collections.BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new System.Collections.BitArray(m_textureSize * m_textureSize);
        m_exploreTimer = m_exploreInterval; // the first update explores where the player stands
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None);
        m_fogTexture.name = "_Minimap_Fog";
        m_fogTexture.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
                m_fogTexture.SetPixel(x, y, Color.white);
        m_fogTexture.Apply();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        m_exploreTimer += Time.deltaTime;
        if (m_exploreTimer < m_exploreInterval || ZNet.instance == null) return;
        m_exploreTimer = 0f;
        Explore(ZNet.instance.GetReferencePosition(), m_exploreRadius);
    }

    /// <summary>Clears the fog within the radius of the point; uploads the fog when a pixel changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int r = (int)Mathf.Ceil(radius / m_pixelSize);
        WorldToPixel(p, out int px, out int py);
        bool changed = false;
        for (int y = py - r; y <= py + r; y++)
            for (int x = px - r; x <= px + r; x++)
                if ((x - px) * (x - px) + (y - py) * (y - py) <= r * r && Explore(x, y))
                    changed = true;
        if (changed)
            m_fogTexture.Apply();
    }

    private bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        m_fogTexture.SetPixel(x, y, Color.clear);
        return true;
    }

    private void WorldToPixel(Vector3 p, out int px, out int py)
    {
        int half = m_textureSize / 2;
        px = Mathf.RoundToInt(p.x / m_pixelSize + half);
        py = Mathf.RoundToInt(p.z / m_pixelSize + half);
    }
}
