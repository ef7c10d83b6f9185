// Stand-in for Valheim's TerrainLod (a MonoBehaviour): the distant terrain, a square of m_terrainSize metres split into
// m_regionsPerAxis² distant-LOD heightmaps with a vertex every m_vertexDistance metres, centred on the game camera. When
// the camera has moved m_updateStepDistance from the last centre, the square is moved there and its heightmaps are
// rebuilt.
using UnityEngine;

public partial class TerrainLod : MonoBehaviour
{
    [SerializeField] private float m_terrainSize = 2400f;
    [SerializeField] private int m_regionsPerAxis = 3;
    [SerializeField] private float m_vertexDistance = 10f;
    [SerializeField] private float m_updateStepDistance = 256f;
    [SerializeField] private Material m_material;

    private Vector3 m_lastPoint = new Vector3(float.MaxValue, 0f, float.MaxValue);
    private Heightmap[] m_heightmaps;

    private void Awake()
    {
        float scale = Mathf.Round(m_vertexDistance);
        int width = Mathf.RoundToInt(m_terrainSize / m_regionsPerAxis / scale);
        m_heightmaps = new Heightmap[m_regionsPerAxis * m_regionsPerAxis];
        for (int i = 0; i < m_heightmaps.Length; i++)
        {
            var region = new GameObject("lodMesh");
            region.transform.SetParent(transform);
            Heightmap map = region.AddComponent<Heightmap>();
            map.m_scale = scale;
            map.m_width = width;
            map.m_material = m_material;
            map.IsDistantLod = true;
            m_heightmaps[i] = map;
        }
    }

    private void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 point = camera.transform.position;
        if (Utils.DistanceXZ(point, m_lastPoint) <= m_updateStepDistance) return;
        m_lastPoint = new Vector3(Mathf.Round(point.x / m_vertexDistance) * m_vertexDistance, 0f,
            Mathf.Round(point.z / m_vertexDistance) * m_vertexDistance);
        for (int x = 0; x < m_regionsPerAxis; x++)
            for (int z = 0; z < m_regionsPerAxis; z++)
            {
                Heightmap map = m_heightmaps[x * m_regionsPerAxis + z];
                float half = m_terrainSize * 0.5f / m_regionsPerAxis;
                map.transform.position = m_lastPoint + new Vector3((x * 2f - m_regionsPerAxis + 1) * half, 0f, (z * 2f - m_regionsPerAxis + 1) * half);
                map.Poke(false);
            }
    }
}
