/*
 * Builds a second copy of the distant terrain grid around an anchor point, copying tile size,
 * region count, vertex spacing and material from the scene's TerrainLod by reflection, then
 * generates its heightmaps one tile per call once terrain data there is ready. During a hand-off,
 * camera callbacks show the copy and hide the real terrain only while the main camera renders,
 * restoring both after it. The hand-off ends when the real terrain has stepped to the given
 * position, after 20 seconds, or when FarFlags.CrossAtOnce is off, and an orphaned copy is
 * destroyed at that point.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

internal sealed class FarTerrain
{
    private readonly GameObject _root;
    private readonly List<Heightmap> _maps = new();
    private readonly List<Heightmap> _waiting = new();
    private readonly List<Renderer> _renderers = new();
    private bool _visible = true;

    private static readonly FieldInfo s_size = AccessTools.Field(typeof(TerrainLod), "m_terrainSize");
    private static readonly FieldInfo s_regions = AccessTools.Field(typeof(TerrainLod), "m_regionsPerAxis");
    private static readonly FieldInfo s_vertex = AccessTools.Field(typeof(TerrainLod), "m_vertexDistance");
    private static readonly FieldInfo s_material = AccessTools.Field(typeof(TerrainLod), "m_material");
    private static TerrainLod s_main;

    internal FarTerrain(Vector3 anchor)
    {
        TerrainLod lod = MainLod();
        if (lod == null) return;
        float size = (float)s_size.GetValue(lod);
        int regions = (int)s_regions.GetValue(lod);
        float vertex = (float)s_vertex.GetValue(lod);
        Material material = (Material)s_material.GetValue(lod);

        // Width counts vertices per tile: for size 2560, 5 regions and spacing 32, width is 2560 /
        // 5 / 32 = 16.
        float scale = Mathf.Round(vertex);
        int width = Mathf.RoundToInt(size / regions / scale);
        // Snaps the anchor to the vertex grid on X and Z with Y at zero: anchor x 100 with spacing
        // 32 gives round(3.125) * 32 = 96.
        Vector3 origin = new(Mathf.Round(anchor.x / vertex) * vertex, 0, Mathf.Round(anchor.z / vertex) * vertex);

        _root = new GameObject("DorlaVanFarTerrain");
        for (int x = 0; x < regions; x++)
            for (int z = 0; z < regions; z++)
            {
                // Centres the grid on the origin: with 5 regions, x = 0 gives -0.4 * size and x =
                // 4 gives +0.4 * size, so tile centres sit size / regions apart.
                Vector3 offset = new((x * 2f - regions + 1) * size * 0.5f / regions, 0, (z * 2f - regions + 1) * size * 0.5f / regions);
                GameObject mesh = new("lodMesh") { transform = { position = origin + offset } };
                mesh.transform.SetParent(_root.transform);
                Heightmap map = mesh.AddComponent<Heightmap>();
                map.m_scale = scale;
                map.m_width = width;
                map.m_material = material;
                map.IsDistantLod = true;
                map.enabled = true;
                _maps.Add(map);
                _waiting.Add(map);
            }

        // Includes inactive renderers; hiding works here because _visible starts true, so the copy
        // draws nothing until a hand-off shows it.
        _root.GetComponentsInChildren(true, _renderers);
        SetVisible(false);
    }

    /// <summary>
    /// A constructor that found no TerrainLod leaves _root null, so that copy never counts as
    /// built.
    /// </summary>
    internal bool Built => _root != null && _waiting.Count == 0;

    // One tile per frame: main-thread work no matter how big the step is
    internal bool BuildStep()
    {
        for (int i = 0; i < _waiting.Count; i++)
        {
            Heightmap map = _waiting[i];
            // Tiles whose data isn't ready are passed over for later ones; a destroyed tile is
            // dropped but reported as no progress.
            if (map == null || HeightmapBuilder.instance.IsTerrainReady(map.transform.position, map.m_width, map.m_scale, true, WorldGenerator.instance))
            {
                _waiting.RemoveAt(i);
                if (map == null) return false;
                map.Regenerate();
                return true;
            }
        }
        return false;
    }

    internal void SetVisible(bool visible)
    {
        // Skipping unchanged states keeps the per-camera callbacks from walking the renderer list
        // every time.
        if (_root == null || visible == _visible) return;
        foreach (Renderer renderer in _renderers)
            if (renderer != null) renderer.forceRenderingOff = !visible;
        _visible = visible;
    }

    internal void Destroy()
    {
        if (_root != null) Object.Destroy(_root);
    }

    private static TerrainLod MainLod()
    {
        // Cached, but Unity's null check makes it search again once the cached terrain is
        // destroyed.
        if (s_main == null) s_main = Object.FindFirstObjectByType<TerrainLod>();
        return s_main;
    }

    private static readonly List<Renderer> s_mainRenderers = new();
    private static float s_mainListedAt = -10;

    // The real terrain's tiles, listed every two seconds: this runs per camera per frame
    internal static void SetMainVisible(bool visible)
    {
        TerrainLod lod = MainLod();
        if (lod == null) return;
        // The -10 start forces a listing on the first call; only active tiles are gathered.
        if (Time.unscaledTime - s_mainListedAt > 2f)
        {
            s_mainListedAt = Time.unscaledTime;
            s_mainRenderers.Clear();
            lod.GetComponentsInChildren(false, s_mainRenderers);
        }
        foreach (Renderer renderer in s_mainRenderers)
            if (renderer != null) renderer.forceRenderingOff = !visible;
    }

    // Handoff: the pair change during the step, so both cameras see a façade for a
    // moment: whoever drew it last in a frame decides what the main camera sees.
    private const float HandOffMax = 20f;
    private static FarTerrain s_handOff;
    private static bool s_handOffOrphan;
    private static bool s_shownToMain;
    private static bool s_hooked;
    private static float s_handOffAt;
    private static int s_shownFrame;
    internal static int LabHandOffs;
    internal static long LabHandOffFrames;
    private static readonly AccessTools.FieldRef<TerrainLod, Vector3> s_lastPoint = AccessTools.FieldRefAccess<TerrainLod, Vector3>("m_lastPoint");
    private static readonly AccessTools.FieldRef<TerrainLod, float> s_stepDistance = AccessTools.FieldRefAccess<TerrainLod, float>("m_updateStepDistance");

    internal static void HandOff(FarTerrain t, Vector3 at)
    {
        if (t == null || !t.Built) return;
        // Calling again with the current copy only renews its timer.
        if (t == s_handOff)
        {
            s_handOffAt = Time.time;
            return;
        }
        EndHandOff();
        // Ends any earlier hand-off first, so at most one copy is ever swapped in.
        if (MainStands(at)) return; // the real one is standing here already
        s_handOff = t;
        s_handOffOrphan = false;
        s_handOffAt = Time.time;
        LabHandOffs++;
        // Hooks are added once and stay; they return early while no hand-off is set.
        if (!s_hooked)
        {
            s_hooked = true;
            Camera.onPreCull += HandOffPreCull;
            Camera.onPostRender += HandOffPostRender;
        }
    }

    internal static bool Orphan(FarTerrain t)
    {
        // Other terrains return false so the caller deals with them itself.
        if (t == null || t != s_handOff) return false;
        s_handOffOrphan = true;
        return true; // not destroyed: the hand-off still needs it
    }

    internal static void EndHandOff()
    {
        FarTerrain t = s_handOff;
        if (t == null) return;
        // Must run before s_handOff is cleared, because HideFromMain hides the copy through it.
        HideFromMain();
        s_handOff = null;
        if (s_handOffOrphan) t.Destroy();
        s_handOffOrphan = false;
    }

    // Because the real terrain has been rebuilt around the player.
    internal static void HandOffStep(Vector3 at)
    {
        FarTerrain t = s_handOff;
        if (t == null) return;
        // Twenty seconds is HandOffMax; a root destroyed elsewhere also ends it.
        if (!FarFlags.CrossAtOnce || t._root == null || Time.time - s_handOffAt > HandOffMax || MainStands(at)) EndHandOff();
    }

    private static bool MainStands(Vector3 at)
    {
        TerrainLod lod = MainLod();
        // With no real terrain there is nothing to hand to, so it counts as standing.
        if (lod == null) return true;
        Vector3 stepped = s_lastPoint(lod);
        // Standing means the player is within one step of the terrain's last update point and its
        // heightmap tiles are centred on that point, averaged, within one unit on X and Z.
        if (Utils.DistanceXZ(at, stepped) > s_stepDistance(lod)) return false;
        Transform t = lod.transform;
        Vector3 sum = Vector3.zero;
        int maps = 0;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform child = t.GetChild(i);
            if (child.TryGetComponent(out Heightmap _)) { sum += child.position; maps++; }
        }
        return maps == 0 || Utils.DistanceXZ(sum / maps, stepped) < 1f;
    }

    private static void HandOffPreCull(Camera cam)
    {
        FarTerrain t = s_handOff;
        if (t == null || cam == null || cam != Utils.GetMainCamera()) return;
        // Shown in an earlier frame without being hidden after rendering, so the real terrain is
        // restored before deciding again.
        if (s_shownToMain && s_shownFrame != Time.frameCount) HideFromMain(); // last frame's still standing
        if (s_shownToMain) return;
        PortalSystem ps = PortalSystem.Instance;
        // While a portal renders the main camera's view this frame, the swap is left out.
        if (PortalSystem.Suspended || ps != null && ps.CameraThroughFrame == Time.frameCount) return; // inside someone else: their view is what renders
        s_shownToMain = true;
        s_shownFrame = Time.frameCount;
        t.SetVisible(true);
        SetMainVisible(false);
        LabHandOffFrames++;
    }

    private static void HandOffPostRender(Camera cam)
    {
        // Restores the real terrain after each main-camera render, so other cameras keep seeing
        // it.
        if (s_shownToMain && cam != null && cam == Utils.GetMainCamera()) HideFromMain();
    }

    private static void HideFromMain()
    {
        if (!s_shownToMain) return;
        s_shownToMain = false;
        s_handOff?.SetVisible(false);
        SetMainVisible(true);
    }
}
