// Stand-in for Valheim's ClutterSystem (a MonoBehaviour): the grass and small clutter, in square patches around the
// player (the game camera where there is no player) out to m_distance. A patch is made where its ground is built, one
// a frame: for each clutter of the patch's biome an object from its prefab under the grass root, with m_amount
// instances scattered on the ground when it is an InstanceRenderer. Each frame the patches in reach are kept; a patch
// not kept for two seconds is removed. The members that DorlaVan calls, reads (also by reflection) or patches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public enum Quality
    {
        Off,
        Low,
        Med,
        High
    }

    public class Clutter
    {
        public bool m_enabled = true;
        public Heightmap.Biome m_biome = (Heightmap.Biome)(-1);
        public GameObject m_prefab;
        public int m_amount = 10;
    }

    public static ClutterSystem instance;

    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_grassPatchSize = 8f;
    public float m_distance = 40f;

    private Quality m_quality = Quality.High;
    private GameObject m_grassRoot;
    private readonly Dictionary<Vector2Int, Patch> m_patches = new Dictionary<Vector2Int, Patch>();
    private readonly List<Vector2Int> m_tempRemove = new List<Vector2Int>();

    // a patch's objects, and the seconds since it was last asked for
    private sealed class Patch
    {
        public List<GameObject> m_objects;
        public float m_timer;
    }

    private void Awake()
    {
        instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public Vector2Int GetVegPatch(Vector3 point)
    {
        return new Vector2Int(Mathf.FloorToInt(point.x / m_grassPatchSize), Mathf.FloorToInt(point.z / m_grassPatchSize));
    }

    public Vector3 GetVegPatchCenter(Vector2Int p)
    {
        return new Vector3((p.x + 0.5f) * m_grassPatchSize, 0f, (p.y + 0.5f) * m_grassPatchSize);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Camera camera = Utils.GetMainCamera();
        if (m_quality == Quality.Off || (Player.m_localPlayer == null && camera == null)) return;
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : camera.transform.position;
        Vector2Int origin = GetVegPatch(center);
        int reach = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        bool generated = false;
        for (int y = origin.y - reach; y <= origin.y + reach; y++)
            for (int x = origin.x - reach; x <= origin.x + reach; x++)
                GeneratePatch(center, new Vector2Int(x, y), ref generated, false);
        m_tempRemove.Clear();
        foreach (KeyValuePair<Vector2Int, Patch> patch in m_patches)
            if ((patch.Value.m_timer += Time.deltaTime) > 2f) m_tempRemove.Add(patch.Key);
        foreach (Vector2Int p in m_tempRemove) RemovePatch(p);
    }

    private void RemovePatch(Vector2Int p)
    {
        foreach (GameObject made in m_patches[p].m_objects) Object.Destroy(made);
        m_patches.Remove(p);
    }

    /// <summary>Keeps the patch if it lies within reach of the point (made again when rebuildAll); a missing one is made
    /// where its ground is built, one a pass: not once generated is set, which it sets when it made one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GeneratePatch(Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll)
    {
        Vector3 center = GetVegPatchCenter(p);
        if (Utils.DistanceXZ(center, camPos) > m_distance) return;
        if (m_patches.TryGetValue(p, out Patch kept))
        {
            kept.m_timer = 0f;
            if (!rebuildAll) return;
            RemovePatch(p);
        }
        if (generated && !rebuildAll) return;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(center, out center.y)) return;
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(center) : Heightmap.Biome.None;
        var objects = new List<GameObject>();
        var random = new System.Random(p.x * 73856093 ^ p.y * 19349663);
        foreach (Clutter clutter in m_clutter)
        {
            if (!clutter.m_enabled || clutter.m_prefab == null || (clutter.m_biome & biome) == Heightmap.Biome.None) continue;
            GameObject made = Object.Instantiate(clutter.m_prefab, center, Quaternion.identity);
            made.transform.SetParent(m_grassRoot.transform);
            objects.Add(made);
            if (!made.TryGetComponent(out InstanceRenderer renderer)) continue;
            for (int i = 0; i < clutter.m_amount; i++)
            {
                Vector3 at = center + new Vector3(((float)random.NextDouble() - 0.5f) * m_grassPatchSize, 0f,
                    ((float)random.NextDouble() - 0.5f) * m_grassPatchSize);
                if (!ZoneSystem.instance.GetGroundHeight(at, out at.y)) continue;
                renderer.AddInstance(at, Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f), 1f);
            }
        }
        m_patches[p] = new Patch { m_objects = objects };
        generated = true;
    }
}
