// Stand-in for Valheim's Pathfinding (a MonoBehaviour): the navmesh in tiles of one zone. A tile is made when an
// area is asked for and poked again on each ask; Update builds one due tile a frame (never built first in the
// tiles' order, then the ones poked longer than the update interval after their last build). Building a tile
// samples the ground of the heightmaps under it. The members that DorlaVan calls, reads or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Pathfinding : MonoBehaviour
{
    private class NavMeshTile
    {
        public Vector3 m_center;
        public float m_pokeTime;
        public float m_buildTime = NeverBuilt;
        // Cells of the tile an agent can stand on, at the last build.
        public int m_walkable;
    }

    private const float NeverBuilt = -1000f;
    private const int CellsPerSide = 8;
    // Steepest ground an agent walks, as rise over run.
    private const float MaxSlope = 1f;

    private static Pathfinding m_instance;
    public static Pathfinding instance { get { return m_instance; } }

    public float m_tileSize = 64f;
    public float m_updateInterval = 5f;

    // By (tile x, tile z, agent type).
    private readonly Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Update()
    {
        Buildtiles();
    }

    /// <summary>Asks for the navmesh around a point: its tiles are made when missing and poked.</summary>
    public void PokeArea(Vector3 point, float radius)
    {
        Vector3Int lo = TileOf(point - new Vector3(radius, 0f, radius)), hi = TileOf(point + new Vector3(radius, 0f, radius));
        for (int x = lo.x; x <= hi.x; x++)
            for (int z = lo.y; z <= hi.y; z++)
            {
                var id = new Vector3Int(x, z, 0);
                if (!m_tiles.TryGetValue(id, out NavMeshTile tile))
                    m_tiles.Add(id, tile = new NavMeshTile { m_center = new Vector3(x * m_tileSize, 0f, z * m_tileSize) });
                tile.m_pokeTime = Time.time;
            }
    }

    private Vector3Int TileOf(Vector3 point)
    {
        return new Vector3Int(Mathf.FloorToInt(point.x / m_tileSize + 0.5f), Mathf.FloorToInt(point.z / m_tileSize + 0.5f), 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Buildtiles()
    {
        NavMeshTile tile = null;
        foreach (NavMeshTile t in m_tiles.Values)
        {
            if (t.m_pokeTime - t.m_buildTime > m_updateInterval)
            {
                tile = t;
                break;
            }
        }
        if (tile != null)
            BuildTile(tile);
    }

    // Marks the cells whose ground is there and not too steep.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuildTile(NavMeshTile tile)
    {
        float cell = m_tileSize / CellsPerSide;
        Vector3 corner = tile.m_center - new Vector3(m_tileSize * 0.5f - cell * 0.5f, 0f, m_tileSize * 0.5f - cell * 0.5f);
        ZoneSystem zones = ZoneSystem.instance;
        int walkable = 0;
        for (int z = 0; z < CellsPerSide; z++)
            for (int x = 0; x < CellsPerSide; x++)
            {
                Vector3 p = corner + new Vector3(x * cell, 0f, z * cell);
                if (zones.GetGroundHeight(p, out float h) && zones.GetGroundHeight(p + new Vector3(cell, 0f, 0f), out float hx)
                    && zones.GetGroundHeight(p + new Vector3(0f, 0f, cell), out float hz)
                    && Mathf.Abs(hx - h) <= MaxSlope * cell && Mathf.Abs(hz - h) <= MaxSlope * cell && h > WorldGenerator.WaterLevel)
                    walkable++;
            }
        tile.m_walkable = walkable;
        tile.m_buildTime = Time.time;
    }
}
