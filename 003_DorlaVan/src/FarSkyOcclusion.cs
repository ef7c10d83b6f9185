using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

// The matching image is a depth pass of the same renders the game's depth
// camera takes, drawn with its depth shader: each pixel keeping how much sky
// covers it.
internal sealed class FarSkyOcclusion
{
    private const float WarmSeconds = 40f;
    private const float WarmRefresh = 2.5f;
    private const float Refresh = 30f;
    private const float Unused = 30f;  // freed after an area has shown nothing for this long
    private static readonly int s_texture = Shader.PropertyToID("_SkyAlphaTexture");
    private static readonly int s_position = Shader.PropertyToID("_SkyAlphaPosition");

    // Per-window mode.
    private sealed class View
    {
        public RenderTexture Texture;
        public Vector3 Position;
        public float UsedAt;
        public float RenderedAt = -10f;
    }

    // Per-area mode.
    private sealed class AreaView
    {
        public RenderTexture Texture;
        public Vector3 Position;
        // True once a world has been rendered into the texture. Rendering is
        // deferred to the first frame any window of the area is shown.
        public bool Rendered;
        // True once something the pass records has changed: the next show of
        // the area renders again.
        public bool Dirty;
        public int Stage;
        public float RenderedAt;
        public float CreatedAt;
        public float UsedAt;
        // Vehicles under the area at the render, so one moving later can be told.
        public bool VehicleDirty;
        public readonly List<(Vehicle, Vector3)> Vehicles = new List<(Vehicle, Vector3)>();
    }

    // A vehicle tracked for the depth passes it may stand in.
    private sealed class Vehicle
    {
        public Transform T;
        // -1 until checked, then whether the vehicle renders into a depth pass
        public int OnLayers = -1;
    }

    // Room added to the depth camera's half-width for what an area's pass can
    // be affected by.
    private const float ObjectReach = 16f;
    // Lab instrumentation: depth passes taken.
    internal static int LabRenders;
    // Lab: live redraws, those a vehicle caused, and hand-offs.
    internal static long LabSkyRedraws;
    internal static long LabSkyVehicleRedraws;
    internal static long LabSkyHandOffs;
    private static FarSkyOcclusion s_instance;
    private static bool s_vehiclesFound;
    // A step counts as a vehicle having moved past this, in any direction.
    private const float VehicleMove = 1f;
    // A player moving further than this between two sweeps has jumped.
    private const float CrossJump = 8f;
    private readonly List<object> _drop = new List<object>();
    private readonly Dictionary<object, View> _views = new Dictionary<object, View>();
    // Per-area pictures.
    private readonly Dictionary<object, AreaView> _areas = new Dictionary<object, AreaView>();
    private Vector3 _playerAt;
    private bool _playerKnown;
    private int _renderedFrame = -1;
    // Between two batches' show steps the pair they set up is saved and put
    // back by Hide; the pair is rewritten at each show step.
    private readonly List<(Texture, Vector4)> _saved = new List<(Texture, Vector4)>();
    private Camera _cam;
    private Camera _gameCam;
    private DepthCamera _game;
    private Texture _savedTexture;
    private Vector4 _savedPosition;
    private bool _swapped;
    private float _sweepAt;

    /// <summary>
    /// Changed and Watching read this static, so the most recently constructed instance is the one
    /// they see.
    /// </summary>
    internal FarSkyOcclusion() => s_instance = this;

    internal int Count => _views.Count + _areas.Count;

    private bool Ready()
    {
        if (_game == null)
        {
            _game = Object.FindFirstObjectByType<DepthCamera>();
            _gameCam = _game != null ? _game.GetComponent<Camera>() : null;
        }
        if (_gameCam == null || _game.m_depthShader == null || _game.m_texture == null) return false;

        if (_cam == null)
        {
            GameObject go = new GameObject("DorlaVanSkyOcclusion");
            Object.DontDestroyOnLoad(go);
            _cam = go.AddComponent<Camera>();
            _cam.enabled = false;
        }
        return true;
    }

    // Rendered into the window's own texture; the caller puts the pair back.
    internal void Show(object view, Vector3 player, bool mayRender = true, int stage = 0)
    {
        if (WindowFlags.SkyPerArea)
        {
            ShowArea(view, player, mayRender, stage);
            return;
        }
        ShowPerWindow(view, player);
    }

    private void ShowPerWindow(object view, Vector3 player)
    {
        if (!Ready()) return;
        if (!_views.TryGetValue(view, out View v)) _views[view] = v = new View();
        v.UsedAt = Time.time;

        // Kept in step with the depth render texture's size and descriptor.
        RenderTexture source = _game.m_texture;
        if (v.Texture == null || v.Texture.width != source.width || v.Texture.height != source.height)
        {
            if (v.Texture != null) PortalMath.Kill(v.Texture);
            v.Texture = new RenderTexture(source.descriptor) { name = "DorlaVanSkyAlpha" };
            // The -10 start makes a new texture due at once for any update interval up to 10 s.
            v.RenderedAt = -10f;
        }

        if (Time.time - v.RenderedAt >= _game.m_updateInterval)
        {
            v.RenderedAt = Time.time;
            v.Position = Render(v.Texture, player);
        }

        Swap(v.Texture, v.Position);
    }

    private void ShowArea(object view, Vector3 player, bool mayRender, int stage)
    {
        if (!Ready()) { Push(null, default); return; } // keeps Hide's stack in step
        float now = Time.time;
        if (!_areas.TryGetValue(view, out AreaView v))
            _areas[view] = v = new AreaView { CreatedAt = now, Stage = stage };
        v.UsedAt = now;
        // Reset the warm-up clock at a stage change, so the area gets the
        // short refresh again.
        if (v.Stage != stage)
        {
            v.Stage = stage;
            v.CreatedAt = now;
            v.Dirty = true;
        }

        RenderTexture source = _game.m_texture;
        if (v.Texture == null || v.Texture.width != source.width || v.Texture.height != source.height)
        {
            if (v.Texture != null) PortalMath.Kill(v.Texture);
            v.Texture = new RenderTexture(source.descriptor) { name = "DorlaVanSkyAlpha" };
            v.Rendered = false; // a new texture has nothing in it yet
        }

        // Only a step allowed to render takes a pass; an area with nothing
        // rendered yet pushes no texture.
        if (mayRender)
        {
            // A first render skips the one-pass-per-frame limit below, so several new areas can
            // each take a pass in the same frame.
            if (!v.Rendered) RenderArea(v, player, now);
            else if (_renderedFrame != Time.frameCount) // at most one pass per frame, however many areas are due
            {
                if (Due(v, player, now, WindowFlags.SkyLive && OnScreen(view)))
                {
                    if (WindowFlags.SkyLive) { LabSkyRedraws++; if (v.VehicleDirty) LabSkyVehicleRedraws++; }
                    RenderArea(v, player, now);
                }
            }
        }
        Push(v.Rendered ? v.Texture : null, v.Position);
    }

    // Whether the far end of this link is on screen.
    private static bool OnScreen(object view) =>
        view is PortalLink link && link.Partner != null && WindowReach.OnScreen(link.Partner);

    private bool Due(AreaView v, Vector3 player, float now, bool onScreen)
    {
        float age = now - v.RenderedAt;
        if (age < _game.m_updateInterval) return false; // the game's own cadence
        if (v.Dirty || onScreen) return true;
        // Otherwise refresh when the player has walked off the pass's centre,
        // or on the warm beat during the first seconds and the long beat after.
        float baseline = _gameCam.orthographic ? _gameCam.orthographicSize : 50f;
        // Example: orthographicSize 40 gives max(2, 4) = 4 m of walk, and a perspective camera
        // gives 5 m.
        float walk = Mathf.Max(2f, 0.1f * baseline);
        if ((Center(player) - v.Position).sqrMagnitude > walk * walk) return true;
        // For 40 s after creation or a stage change, the area refreshes every 2.5 s, then every 30
        // s. Both are still gated by the update interval above.
        return age >= (now - v.CreatedAt < WarmSeconds ? WarmRefresh : Refresh);
    }

    private void RenderArea(AreaView v, Vector3 player, float now)
    {
        v.Position = Render(v.Texture, player);
        v.Rendered = true;
        v.Dirty = false;
        v.VehicleDirty = false;
        v.RenderedAt = now;
        _renderedFrame = Time.frameCount;
        // What the pass was taken with, for noticing vehicles moving afterwards.
        v.Vehicles.Clear();
        // Vehicles are recorded only in live mode, and otherwise the list stays empty.
        if (WindowFlags.SkyLive) foreach (Vehicle x in s_vehicles)
            if (x.T != null && Shows(x) && Under(v, x.T.position)) v.Vehicles.Add((x, x.T.position));
    }

    private static void NoteVehicle(GameObject go)
    {
        if (go.GetComponent<Ship>() == null && go.GetComponent<Vagon>() == null) return;
        Transform t = go.transform;
        foreach (Vehicle x in s_vehicles) if (x.T == t) return;
        s_vehicles.Add(new Vehicle { T = t });
    }

    // Flags the rendered areas the object is within reach of, and notes it as
    // a vehicle once vehicles are tracked.
    internal static void Changed(GameObject go)
    {
        FarSkyOcclusion self = s_instance;
        // Vehicles are noted here only after FindVehicles has run. Anything that changes before
        // then is picked up by that first scan instead.
        if (self != null && go != null && WindowFlags.SkyLive && WindowFlags.SkyPerArea && s_vehiclesFound)
            NoteVehicle(go);
        if (self == null || self._areas.Count == 0 || go == null || !WindowFlags.SkyPerArea) return;
        Camera g = self._gameCam;
        // Objects on layers the game's depth camera culls never appear in a pass, so their changes
        // need no retake.
        if (g == null || (g.cullingMask & (1 << go.layer)) == 0) return;
        Vector3 p = go.transform.position;
        // Half-width example: orthographicSize 30 and aspect 1.6 give 48 + 16 = 64 m on x and z.
        // An aspect below 1 counts as 1, height is ignored, and a perspective camera uses a fixed
        // 50.
        float reach = (g.orthographic ? g.orthographicSize * Mathf.Max(1f, g.aspect) : 50f) + ObjectReach;
        foreach (AreaView v in self._areas.Values)
            if (v.Rendered && !v.Dirty &&
                Mathf.Abs(p.x - v.Position.x) <= reach && Mathf.Abs(p.z - v.Position.z) <= reach)
                v.Dirty = true;
    }

    internal static bool Watching => s_instance != null && s_instance._areas.Count > 0 && WindowFlags.SkyPerArea;

    private static void FindVehicles()
    {
        s_vehiclesFound = true;
        foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) NoteVehicle(s.gameObject);
        foreach (Vagon v in Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None)) NoteVehicle(v.gameObject);
    }

    // Whether this vehicle is in the host render's culling set at all -- a
    // vehicle whose parts all sit outside it is not drawn during the depth
    // pass, so no picture records it and none is retaken. Checked once.
    private static readonly List<Vehicle> s_vehicles = new List<Vehicle>();
    private static readonly List<Renderer> s_vehicleRenderers = new List<Renderer>();
    private bool Shows(Vehicle x)
    {
        if (x.OnLayers < 0)
        {
            int mask = _gameCam.cullingMask;
            bool ok = (mask & (1 << x.T.gameObject.layer)) != 0;
            // Inactive children are included, and the shared list is cleared afterwards for reuse.
            x.T.GetComponentsInChildren(true, s_vehicleRenderers);
            foreach (Renderer r in s_vehicleRenderers)
                ok |= r != null && (mask & (1 << r.gameObject.layer)) != 0;
            s_vehicleRenderers.Clear();
            x.OnLayers = ok ? 1 : 0;
        }
        return x.OnLayers > 0;
    }

    // Whether a point is within what a depth pass at this area's position was
    // taken over -- the same half-width the object test in Changed uses.
    private bool Under(AreaView v, Vector3 p)
    {
        float reach = (_gameCam.orthographic ? _gameCam.orthographicSize * Mathf.Max(1f, _gameCam.aspect) : 50f) + ObjectReach;
        return Mathf.Abs(p.x - v.Position.x) <= reach && Mathf.Abs(p.z - v.Position.z) <= reach;
    }

    // A vehicle recorded under an area that has moved more than VehicleMove,
    // or one newly under it, retakes that area's picture. Run on every sweep,
    // and only for rendered, un-dirty areas.
    private void CheckVehicles()
    {
        for (int i = s_vehicles.Count - 1; i >= 0; i--)
            if (s_vehicles[i].T == null) { s_vehicles[i] = s_vehicles[s_vehicles.Count - 1]; s_vehicles.RemoveAt(s_vehicles.Count - 1); }
        if (_gameCam == null || _areas.Count == 0) return;
        // Found once, on the first sweep a world is watched, so a world that is
        // never entered never pays for the scan.
        if (!s_vehiclesFound) FindVehicles();
        foreach (AreaView v in _areas.Values)
        {
            if (!v.Rendered || v.Dirty) continue;
            bool moved = false;
            foreach ((Vehicle x, Vector3 at) in v.Vehicles)
            {
                // Existence first: activeInHierarchy says nothing about Unity's
                // fake null.
                if (x.T != null && x.T.gameObject.activeInHierarchy && (x.T.position - at).sqrMagnitude <= VehicleMove * VehicleMove) continue;
                moved = true;
                break;
            }
            // This looks for a shown, active vehicle under the area that was not recorded at the
            // render. It stops as soon as one change is found.
            for (int i = 0; i < s_vehicles.Count && !moved; i++)
            {
                Vehicle x = s_vehicles[i];
                if (!x.T.gameObject.activeInHierarchy || !Shows(x) || !Under(v, x.T.position)) continue;
                moved = true;
                // An entry already recorded is not new, because its movement was judged in the
                // loop above.
                foreach ((Vehicle y, _) in v.Vehicles) if (y == x) { moved = false; break; }
            }
            if (moved) { v.Dirty = true; v.VehicleDirty = true; }
        }
    }

    private void HandOffOnCrossing()
    {
        Player p = Player.m_localPlayer;
        if (p == null) { _playerKnown = false; return; }
        Vector3 at = p.transform.position;
        // The first sample after the player was unknown never counts as a hop.
        bool hopped = _playerKnown && (at - _playerAt).sqrMagnitude > CrossJump * CrossJump;
        _playerAt = at;
        _playerKnown = true;
        if (!hopped || !Ready()) return;
        // After a jump of the player, the nearest existing picture stands in
        // for the game's depth texture until the area due there takes its own.
        Vector3 src = Center(at);
        float best = _gameCam.orthographic ? _gameCam.orthographicSize : 50f;
        // Example: orthographicSize 40 gives max(8, 10) = 10 m, so only pictures closer than that
        // qualify, and the nearest one wins.
        best = Mathf.Max(8f, 0.25f * best);
        best *= best;
        RenderTexture texture = null;
        Vector3 position = default;
        foreach (AreaView v in _areas.Values)
            if (v.Rendered && v.Texture != null && (v.Position - src).sqrMagnitude < best)
            { best = (v.Position - src).sqrMagnitude; texture = v.Texture; position = v.Position; }
        foreach (View v in _views.Values)
            if (v.Texture != null && v.RenderedAt >= 0f && (v.Position - src).sqrMagnitude < best)
            { best = (v.Position - src).sqrMagnitude; texture = v.Texture; position = v.Position; }
        RenderTexture target = _game.m_texture;
        if (texture == null || target == null || texture.width != target.width || texture.height != target.height
            || !texture.IsCreated() || !target.IsCreated()) return;
        // Copied only between matching formats, and only where copying is supported.
        if (target.format != texture.format || SystemInfo.copyTextureSupport == CopyTextureSupport.None) return;
        // This overwrites the game's own depth texture, and the globals then point the shaders at
        // it with the picture's centre.
        Graphics.CopyTexture(texture, target);
        Shader.SetGlobalTexture(s_texture, target);
        Shader.SetGlobalVector(s_position, position);
        LabSkyHandOffs++;
    }

    private Vector3 Center(Vector3 player)
    {
        // Rounded to the nearest metre, so small moves keep the same centre.
        Vector3 c = player + Vector3.up * _game.m_offset;
        // Example: a centre of (12.4, 30.6, -7.2) becomes (12, 31, -7). The centre includes the
        // game's upward m_offset.
        return new Vector3(Mathf.Round(c.x), Mathf.Round(c.y), Mathf.Round(c.z));
    }

    private Vector3 Render(RenderTexture target, Vector3 player)
    {
        Vector3 centre = Center(player);
        _cam.CopyFrom(_gameCam);
        // Kept disabled so the camera draws only through RenderWithShader here.
        _cam.enabled = false;
        // Set after CopyFrom, which would otherwise replace it with the game camera's target.
        _cam.targetTexture = target;
        _cam.transform.SetPositionAndRotation(centre, _gameCam.transform.rotation);
        // LOD bias raised for the pass, and restored so this never alters the host.
        float bias = QualitySettings.lodBias;
        QualitySettings.lodBias = 10f;
        // Each object is drawn with the depth shader's subshader whose RenderType tag matches its
        // own, and objects with no match are skipped.
        _cam.RenderWithShader(_game.m_depthShader, "RenderType");
        QualitySettings.lodBias = bias;
        LabRenders++;
        return centre;
    }

    private void Swap(Texture texture, Vector3 position)
    {
        // Only one pair is saved, so Hide restores the pair from the latest Swap.
        _savedTexture = Shader.GetGlobalTexture(s_texture);
        _savedPosition = Shader.GetGlobalVector(s_position);
        _swapped = true;
        Shader.SetGlobalTexture(s_texture, texture);
        Shader.SetGlobalVector(s_position, position);
    }

    // Save whatever pair is current and make this window's picture the one
    // the shaders read.
    private void Push(Texture texture, Vector3 position)
    {
        // Defensive cap on a stack that should never grow far within a frame.
        if (_saved.Count >= 8) _saved.Clear();
        _saved.Add((Shader.GetGlobalTexture(s_texture), Shader.GetGlobalVector(s_position)));
        // A null texture still leaves its saved entry on the stack, so every Push pairs with
        // exactly one Hide pop, and the shaders keep whatever pair was already current.
        if (texture == null) return;
        Shader.SetGlobalTexture(s_texture, texture);
        Shader.SetGlobalVector(s_position, position);
    }

    internal void Hide()
    {
        // The Push stack is popped first, and the Swap pair is restored only once that stack is
        // empty.
        if (_saved.Count > 0)
        {
            (Texture texture, Vector4 position) = _saved[_saved.Count - 1];
            _saved.RemoveAt(_saved.Count - 1);
            Shader.SetGlobalTexture(s_texture, texture);
            Shader.SetGlobalVector(s_position, position);
            return;
        }
        if (!_swapped) return;
        _swapped = false;
        Shader.SetGlobalTexture(s_texture, _savedTexture);
        Shader.SetGlobalVector(s_position, _savedPosition);
    }

    internal void Sweep()
    {
        // With live mode off, the player position is forgotten so that turning it back on is not
        // seen as a jump. Vehicle tracking is also dropped so that a later sweep rescans.
        if (WindowFlags.SkyLive) { HandOffOnCrossing(); if (WindowFlags.SkyPerArea) CheckVehicles(); }
        else { _playerKnown = false; if (s_vehiclesFound) { s_vehiclesFound = false; s_vehicles.Clear(); } }
        float now = Time.time;
        if (now < _sweepAt) return;
        // Pruning runs at most every 5 s, while the hand-off and vehicle checks above run on every
        // call.
        _sweepAt = now + 5f;
        // Keys are gathered first because a dictionary cannot be changed while it is being
        // enumerated.
        _drop.Clear();
        foreach (var pair in _views)
            if (now - pair.Value.UsedAt > 60f) _drop.Add(pair.Key);
        foreach (object key in _drop)
        {
            if (_views[key].Texture != null) PortalMath.Kill(_views[key].Texture);
            _views.Remove(key);
        }
        _drop.Clear();
        foreach (var pair in _areas)
            if (now - pair.Value.UsedAt > Unused) _drop.Add(pair.Key);
        foreach (object key in _drop)
        {
            if (_areas[key].Texture != null) PortalMath.Kill(_areas[key].Texture);
            _areas.Remove(key);
        }
        _drop.Clear();
    }

    internal void Clear()
    {
        _playerKnown = false;
        s_vehiclesFound = false;
        s_vehicles.Clear();
        Hide();
        foreach (View v in _views.Values)
            if (v.Texture != null) PortalMath.Kill(v.Texture);
        _views.Clear();
        foreach (AreaView v in _areas.Values)
            if (v.Texture != null) PortalMath.Kill(v.Texture);
        _areas.Clear();
    }
}
