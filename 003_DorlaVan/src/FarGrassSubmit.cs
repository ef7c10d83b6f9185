/*
 * Draws grass into extra cameras held in slots. While the GrassTargeted mechanism is in force,
 * each slot camera is excluded from GrassCameraModule. Its grass is then submitted by hand: the
 * batches the module gathered this frame, thinned by LOD distance and optionally eased over time.
 * FrameSync runs each frame. It can switch the engine feature on, recording that ownership in
 * Plugin.GrassEngineOwned so it can be switched back off later, and it keeps exclusions in step. A
 * Harmony patch on InstanceRenderer.CustomUpdate notes, per frame, the renderers a window sees.
 * Before then submits batches and notes to each camera. Clear undoes the exclusions and the
 * feature switch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using DorlaVan.Engine;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DorlaVan;

internal static class FarGrassSubmit
{
  internal static long LabBatches, LabRenders, LabInstances;
  internal static long LabSkippedView, LabSkippedMask, LabErrors;
  internal static long LabNoted, LabNotesDrawn, LabFarSkipped;

  /// <summary>
  /// Seconds an eased count stays valid. It is also the interval between sweeps of stale entries.
  /// </summary>
  private const float EaseGap = 1;

  private static bool s_wanted;
  private static bool s_engineOwned;
  private static bool s_ownedLoaded;
  private static int s_count;
  private static int s_notes;
  private static bool s_slotOnly;
  private static Vector3 s_clutterAt;
  private static float s_clutterReach;
  private static float s_easeSweepAt;

  private static readonly List<Slot> s_slots = new List<Slot>();
  private static readonly UnityEngine.Plane[] s_planes = new UnityEngine.Plane[6];
  /// <summary>
  /// Copy of this frame's engine batches, shared by every camera that renders in the frame. s_pos
  /// and s_posRead run parallel to it and cache each renderer's position.
  /// </summary>
  private static GrassCameraModule.Batch[] s_batches = new GrassCameraModule.Batch[256];
  private static int s_copiedFrame = -1;
  private static Vector3[] s_pos = new Vector3[256];
  private static bool[] s_posRead = new bool[256];

  /// <summary>
  /// Parallel arrays of renderers noted this frame, indexed up to s_notes. They grow together in
  /// Note.
  /// </summary>
  private static InstanceRenderer[] s_noteR = new InstanceRenderer[256];
  private static BoundingSphere[] s_noteB = new BoundingSphere[256];
  private static bool[] s_noteCulls = new bool[256];
  private static bool[] s_noteInMain = new bool[256];
  private static bool[] s_noteDrawn = new bool[256];
  private static bool[] s_notePosRead = new bool[256];
  private static Vector3[] s_notePos = new Vector3[256];
  private static int s_slotOnlyFrame = -1;
  private static int s_clutterLayer = -1;

  private static readonly List<InstanceRenderer> s_easeGone = new List<InstanceRenderer>();

  /// <summary>
  /// Private InstanceRenderer members reached through Harmony's AccessTools, used to refresh and
  /// read bounds and to read the instance count.
  /// </summary>
  private static readonly Action<InstanceRenderer> s_updateBounds =
    AccessTools.MethodDelegate<Action<InstanceRenderer>>(AccessTools.Method(typeof(InstanceRenderer), "UpdateBounds"));
  private static readonly AccessTools.FieldRef<InstanceRenderer, BoundingSphere> s_boundsOf =
    AccessTools.FieldRefAccess<InstanceRenderer, BoundingSphere>("m_bounds");
  private static readonly AccessTools.FieldRef<InstanceRenderer, int> s_instanceCount =
    AccessTools.FieldRefAccess<InstanceRenderer, int>("m_instanceCount");

  private sealed class Slot
  {
    public Camera Cam;
    public bool Excluded;
    public readonly Dictionary<InstanceRenderer, Eased> Counts = new();

    /// <summary>
    /// Moves the shown count toward target at total instances per second, keyed by renderer. If the
    /// last call was within EaseGap seconds the count steps; otherwise it snaps to target. For
    /// example, with prior 100, target 20, total 200 and 0.1 s later, the step is 20 and the count
    /// becomes 80. A second call at the same time keeps the prior count.
    /// </summary>
    public int Ease(InstanceRenderer r, int target, int total)
    {
      var now = Time.time;
      var have = Counts.TryGetValue(r, out var prior);
      float count = prior.Count;
      if (have && now - prior.At <= EaseGap)
      {
        if (now > prior.At)
          count = Mathf.MoveTowards(prior.Count, target, (now - prior.At) * total);
      }
      else count = target;
      // Clamping to total covers a batch that shrank since the last call. The cast truncates, so
      // 79.6 shows 79.
      count = Mathf.Min(count, total);
      Counts[r] = new Eased { Count = count, At = now };
      return (int)count;
    }
  }

  private struct Eased
  {
    public float Count;
    public float At;
  }

  private static IWindowManager Manager
  {
    get
    {
      var sys = PortalSystem.Instance;
      return sys != null ? sys.Manager : null;
    }
  }

  /// <summary>
  /// ReferenceEquals ignores Unity's destroyed-object null, so a destroyed camera still finds its
  /// slot.
  /// </summary>
  private static Slot Find(Camera cam)
  {
    for (int i = 0; i < s_slots.Count; i++)
      if (ReferenceEquals(s_slots[i].Cam, cam)) return s_slots[i];
    return null;
  }

  internal static void Attach(Camera cam)
  {
    // Null and already-attached cameras are ignored. A new slot takes the current mechanism state
    // at once.
    if (cam is null || Find(cam) != null) return;
    var slot = new Slot { Cam = cam };
    s_slots.Add(slot);
    var manager = Manager;
    SetExcluded(slot, manager != null && WindowMechanisms.Effective(manager, WindowMechanism.GrassTargeted));
  }

  internal static void Detach(Camera cam)
  {
    // Walks backwards so removing a slot does not skip the next one. Exclusion is lifted before
    // the slot is dropped.
    for (int i = s_slots.Count - 1; i >= 0; i--)
    {
      if (!ReferenceEquals(s_slots[i].Cam, cam)) continue;
      SetExcluded(s_slots[i], false);
      s_slots.RemoveAt(i);
    }
  }

  private static void SetExcluded(Slot slot, bool excluded)
  {
    // Only a change reaches GrassCameraModule, so calling this every frame costs nothing when the
    // state holds.
    if (slot.Excluded == excluded) return;
    slot.Excluded = excluded;
    if (excluded) GrassCameraModule.ExcludeCamera(slot.Cam);
    else GrassCameraModule.RemoveExcludedCamera(slot.Cam);
  }

  internal static void FrameSync(IWindowManager manager)
  {
    bool wanted = manager != null && WindowMechanisms.Effective(manager, WindowMechanism.GrassTargeted);
    // On the first call the saved ownership is trusted only if the feature is actually on.
    // Otherwise the saved flag is reset.
    bool first = !s_ownedLoaded;
    if (first)
    {
      s_ownedLoaded = true;
      s_engineOwned = Plugin.GrassEngineOwned != null && Plugin.GrassEngineOwned.Value && GrassCameraModule.Feature.On;
      if (!s_engineOwned) SaveOwned(false);
    }

    if (wanted != s_wanted || first)
    {
      s_wanted = wanted;
      string name = GrassCameraModule.Feature.Name;
      if (wanted)
      {
        if (!GrassCameraModule.Feature.On)
        {
          // Ownership is saved before the switch is tried and reset if Features.Set reports
          // failure. A feature that was already on is never claimed.
          SaveOwned(true);
          if (Features.Set(name, true))
          {
            s_engineOwned = true;
            Plugin.Debug("Grass.Targeted in force: the engine's GrassMainCameraOnly switched on");
          }
          else SaveOwned(false);
        }
      }
      else if (s_engineOwned)
        ReleaseEngine("Grass.Targeted not in force: the engine's GrassMainCameraOnly switched back off");
    }

    for (int i = s_slots.Count - 1; i >= 0; i--)
    {
      var slot = s_slots[i];
      // A destroyed camera (Unity null) drops its slot. Every other slot follows the current
      // state.
      if (slot.Cam == null) s_slots.RemoveAt(i);
      else SetExcluded(slot, wanted);
    }

    float now = Time.time;
    // Stale eased counts are swept at most once per EaseGap.
    if (now >= s_easeSweepAt)
    {
      s_easeSweepAt = now + EaseGap;
      for (int i = 0; i < s_slots.Count; i++)
        SweepEase(s_slots[i], now);
    }
  }

  private static void SweepEase(Slot slot, float now)
  {
    if (slot.Counts.Count == 0) return;
    // Keys go into s_easeGone first because a dictionary cannot be changed while it is being
    // enumerated.
    foreach (var pair in slot.Counts)
      if (now - pair.Value.At > EaseGap) s_easeGone.Add(pair.Key);
    for (int i = 0; i < s_easeGone.Count; i++)
      slot.Counts.Remove(s_easeGone[i]);
    s_easeGone.Clear();
  }

  internal static bool SlotOnly
  {
    get
    {
      var frame = Time.frameCount;
      // Works out the slot-only state lazily on the first query of each frame, which also resets
      // that frame's notes.
      if (frame != s_slotOnlyFrame) BeginNotes(frame);
      return s_slotOnly;
    }
  }

  private static void BeginNotes(int frame)
  {
    s_slotOnlyFrame = frame;
    // Clearing the used part of s_noteR drops last frame's renderer references.
    if (s_notes > 0) System.Array.Clear(s_noteR, 0, s_notes);
    s_notes = 0;
    var sys = PortalSystem.Instance;
    var manager = Manager;
    s_slotOnly = WindowFlags.BaseHidesFar && Plugin.Enabled != null && Plugin.Enabled.Value
      && manager != null && WindowMechanisms.Effective(manager, WindowMechanism.GrassTargeted)
      && GrassCameraModule.Active && !PortalSystem.Suspended
      && sys != null && !sys.CameraThroughRecently;
    if (!s_slotOnly) return;
    var clutter = ClutterSystem.instance;
    var player = Player.m_localPlayer;
    var cam = Utils.GetMainCamera();
    // The clutter centre is the player unless in free fly, otherwise the main camera, otherwise
    // the origin. The reach falls back to 48 without a ClutterSystem.
    s_clutterAt = !GameCamera.InFreeFly() && player != null ? player.transform.position
      : cam != null ? cam.transform.position : Vector3.zero;
    s_clutterReach = clutter != null ? clutter.m_distance + clutter.m_grassPatchSize : 48f;
    if (s_clutterLayer < 0) s_clutterLayer = LayerMask.NameToLayer("InstanceRenderer");
  }

  /// <summary>
  /// Returns whether the game's own update should run. Renderers beyond the clutter's horizontal
  /// reach are kept from the engine and left to the windows. Whatever a window sees is noted, and
  /// inMain marks a near renderer the main camera should also draw.
  /// </summary>
  internal static bool SlotOnlyUpdate(PortalSystem sys, InstanceRenderer r, BoundingSphere bounds, bool dirty, ref float state)
  {
    Vector3 at = r.transform.position;
    bool far = Utils.DistanceXZ(at, s_clutterAt) > s_clutterReach;
    // An empty renderer has nothing to note: it updates only when near.
    if (s_instanceCount(r) == 0) return !far;
    bool culls = r.m_frustumCull;
    if (dirty && culls)
    {
      // A near renderer with dirty bounds runs its own update and is not noted this call. A far
      // one has its bounds refreshed here, since its update is skipped.
      if (!far) return true;
      s_updateBounds(r);
      bounds = s_boundsOf(r);
    }
    // Non-culling renderers always count as in view. LOD renderers may use the near-view test
    // bounded by their LOD max distance.
    bool inView = !culls || (FarFlags.GrassViewNear && r.m_useLod
      ? sys.InsideWindowViewNear(bounds, at, r.m_lodMaxDistance, r.m_useXZLodDistance, out _)
      : sys.InsideWindowView(bounds, out _));
    if (inView) Note(r, in bounds, culls, !far && (!culls || Utils.InsideMainCamera(bounds)));
    if (far)
    {
      LabFarSkipped++;
      return false;
    }
    if (inView) state = float.NegativeInfinity;
    return true;
  }

  private static void Note(InstanceRenderer r, in BoundingSphere bounds, bool culls, bool inMain)
  {
    // When full, all seven parallel arrays double together, for example from 256 to 512, so each
    // index stays aligned.
    int i = s_notes;
    if (i == s_noteR.Length)
    {
      int size = i * 2;
      Array.Resize(ref s_noteR, size);
      Array.Resize(ref s_noteB, size);
      Array.Resize(ref s_noteCulls, size);
      Array.Resize(ref s_noteInMain, size);
      Array.Resize(ref s_noteDrawn, size);
      Array.Resize(ref s_notePosRead, size);
      Array.Resize(ref s_notePos, size);
    }
    s_noteR[i] = r;
    s_noteB[i] = bounds;
    s_noteCulls[i] = culls;
    s_noteInMain[i] = inMain;
    s_noteDrawn[i] = false;
    s_notePosRead[i] = false;
    s_notes = i + 1;
    LabNoted++;
  }

  internal static void Drawn(InstanceRenderer r, bool counted)
  {
    // Only the most recent note can match, because the patch's Postfix calls this right after the
    // same renderer's update.
    int i = s_notes - 1;
    if (i >= 0 && ReferenceEquals(s_noteR[i], r))
      s_noteDrawn[i] = s_noteInMain[i] && counted;
  }

  private static bool NotesNow => s_notes > 0 && s_slotOnlyFrame == Time.frameCount && s_slotOnly;

  internal static void Before(WindowState s, Camera cam)
  {
    var slot = Find(cam);
    // Cameras without a slot get only the noted grass, never the engine batches.
    if (slot == null)
    {
      if (NotesNow) Submit(cam, null, 0);
      return;
    }
    var manager = Manager;
    bool targeted = manager != null && WindowMechanisms.Effective(manager, WindowMechanism.GrassTargeted);
    SetExcluded(slot, targeted);
    if (!targeted) return;
    // Engine batches are used only if the module targeted this frame. Otherwise only notes can be
    // drawn.
    int n = GrassCameraModule.TargetedThisFrame ? GrassCameraModule.FrameBatchCount : 0;
    if (n == 0 && !NotesNow) return;
    Submit(cam, slot, n);
  }

  internal static void BeforeNested(WindowState s, Camera cam)
  {
    if (NotesNow) Submit(cam, null, 0);
  }

  internal static void After(WindowState s, Camera cam)
  {
  }

  private static void CopyFrame(int n)
  {
    int frame = Time.frameCount;
    // Repeat calls within one frame with the same count reuse the copy.
    if (s_copiedFrame == frame && s_count == n) return;
    if (s_batches.Length < n)
    {
      // Grows to at least double, so n = 300 on 256 slots gives 512.
      int size = Mathf.Max(n, s_batches.Length * 2);
      Array.Resize(ref s_batches, size);
      Array.Resize(ref s_pos, size);
      Array.Resize(ref s_posRead, size);
    }
    for (int i = 0; i < n; i++)
      s_batches[i] = GrassCameraModule.FrameBatch(i);
    // Entries past the new count are cleared so old batches are not kept alive. s_posRead is reset
    // so positions are read again from the new batches.
    if (s_count > n) Array.Clear(s_batches, n, s_count - n);
    Array.Clear(s_posRead, 0, n);
    s_count = n;
    s_copiedFrame = frame;
  }

  private static void Submit(Camera cam, Slot slot, int n)
  {
    if (n > 0) CopyFrame(n);
    int mask = cam.cullingMask;
    Vector3 viewPos = cam.transform.position;
    GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
    var rp = new RenderParams(null)
    {
      camera = cam,
      shadowCastingMode = ShadowCastingMode.Off,
      lightProbeUsage = LightProbeUsage.BlendProbes,
      reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
    };
    int drawn = 0;

    for (int i = 0; i < n; i++)
    {
      ref var batch = ref s_batches[i];
      // Layers outside 0 to 31 skip the culling-mask test rather than being rejected.
      if (batch.Layer >= 0 && batch.Layer < 32 && (mask & 1 << batch.Layer) == 0)
      {
        LabSkippedMask++;
        continue;
      }
      if (batch.BoundsValid && Outside(in batch.Bounds))
      {
        LabSkippedView++;
        continue;
      }
      var r = batch.Renderer;
      if (r is null || batch.Mesh == null || batch.Material == null) continue;
      int count = ViewCount(r, ref s_pos[i], ref s_posRead[i], viewPos, slot, out _);
      if (count <= 0) continue;
      rp.material = batch.Material;
      rp.layer = batch.Layer;
      rp.receiveShadows = batch.ReceiveShadows;
      rp.matProps = batch.Properties;
      rp.shadowCastingMode = ShadowCastingMode.Off;
      // An axis-aligned cube of side 2r around the sphere, so it encloses the bounding sphere.
      rp.worldBounds = batch.BoundsValid
        ? new Bounds(batch.Bounds.position, Vector3.one * (2f * batch.Bounds.radius))
        : default;
      try
      {
        Graphics.RenderMeshInstanced(in rp, batch.Mesh, batch.Submesh, batch.Matrices, count, 0);
        drawn++;
        LabInstances += count;
      }
      catch (Exception e)
      {
        // Only the first ten failures are logged. LabErrors keeps counting past that.
        if (++LabErrors <= 10)
          Plugin.Log.LogWarning("Grass.Targeted: submitting a grass batch to " + cam.name + " failed: " + e.Message);
      }
    }

    if (NotesNow)
    {
      for (int i = 0; i < s_notes; i++)
      {
        if (s_noteDrawn[i]) continue;
        var r = s_noteR[i];
        if (r == null || r.m_mesh == null || r.m_material == null) continue;
        // Every noted renderer is drawn on the layer looked up by name, falling back to layer 0 if
        // that name is missing.
        int layer = s_clutterLayer;
        if (layer >= 0 && layer < 32 && (mask & 1 << layer) == 0)
        {
          LabSkippedMask++;
          continue;
        }
        if (s_noteCulls[i] && Outside(in s_noteB[i]))
        {
          LabSkippedView++;
          continue;
        }
        int count = ViewCount(r, ref s_notePos[i], ref s_notePosRead[i], viewPos, slot, out var matrices);
        if (count <= 0) continue;
        rp.material = r.m_material;
        rp.layer = layer >= 0 ? layer : 0;
        rp.receiveShadows = true;
        rp.matProps = null;
        rp.shadowCastingMode = r.m_shadowCasting;
        rp.worldBounds = s_noteCulls[i]
          ? new Bounds(s_noteB[i].position, Vector3.one * (2f * s_noteB[i].radius))
          : default;
        try
        {
          Graphics.RenderMeshInstanced(in rp, r.m_mesh, 0, matrices, count, 0);
          drawn++;
          LabInstances += count;
          LabNotesDrawn++;
        }
        catch (Exception e)
        {
          if (++LabErrors <= 10)
            Plugin.Log.LogWarning("Win.BaseHidesFar: submitting a window's grass patch to " + cam.name + " failed: " + e.Message);
        }
      }
    }

    // LabRenders counts camera submissions that drew at least one batch.
    if (drawn > 0)
    {
      LabBatches += drawn;
      LabRenders++;
    }
  }

  // The game's grass renderer: a far area's renderer the game camera does not see waits for the window plan
  // (Far.GrassGate); while the windows draw the far grass themselves one beyond the clutter's reach is left to them,
  // and what a window sees is noted for its camera, as drawn when the game camera's batches already hold it.
  [HarmonyPatch(typeof(InstanceRenderer), nameof(InstanceRenderer.CustomUpdate))]
  private static class GrassRenderer
  {
    private static bool Prefix(InstanceRenderer __instance, ref float deltaTime, BoundingSphere ___m_bounds, bool ___m_dirtyBounds, out int __state)
    {
      // Records the batch count before the update so Postfix can tell whether this renderer added
      // a batch.
      __state = GrassCameraModule.FrameBatchCount;
      // A renderer held by FarGrassGate skips the game's update entirely. Otherwise slot-only mode
      // may still veto it.
      if (FarGrassGate.Holds(__instance, in ___m_bounds, ___m_dirtyBounds, ref deltaTime)) return false;
      float state = 0f; // the stand-in's renderer keeps no state of its own for it
      return !SlotOnly || SlotOnlyUpdate(PortalSystem.Instance, __instance, ___m_bounds, ___m_dirtyBounds, ref state);
    }

    private static void Postfix(InstanceRenderer __instance, int __state)
    {
      if (NotesNow) Drawn(__instance, GrassCameraModule.FrameBatchCount > __state);
    }
  }

  private static int ViewCount(InstanceRenderer r, ref Vector3 pos, ref bool posRead, Vector3 viewPos, Slot slot, out Matrix4x4[] matrices)
  {
    // The count is capped by the matrix array length.
    GrassCameraModule.GetInstances(r, out matrices, out int count);
    if (matrices == null || count <= 0) return 0;
    count = Mathf.Min(count, matrices.Length);
    if (!r.m_useLod) return count;
    if (!posRead)
    {
      pos = r.transform.position;
      posRead = true;
    }
    float distance = r.m_useXZLodDistance ? Utils.DistanceXZ(viewPos, pos) : Vector3.Distance(viewPos, pos);
    // The shown fraction is 1 minus LerpStep of the distance between the LOD limits. If LerpStep
    // gives 0.25 with count 400, target is 300.
    int target = Mathf.Clamp((int)((1f - Utils.LerpStep(r.m_lodMinDistance, r.m_lodMaxDistance, distance)) * count), 0, count);
    // Easing applies only to slot cameras, and only when GrassTargetedEase is set.
    if (slot == null || !FarFlags.GrassTargetedEase) return target;
    return slot.Ease(r, target, count);
  }

  private static bool Outside(in BoundingSphere sphere)
  {
    // The frustum planes face inward, so a centre more than one radius behind any plane is
    // outside. A distance of -5 with radius 3 is culled.
    for (int i = 0; i < s_planes.Length; i++)
      if (s_planes[i].GetDistanceToPoint(sphere.position) < -sphere.radius) return true;
    return false;
  }

  private static void ReleaseEngine(string why)
  {
    s_engineOwned = false;
    // The feature is switched off only if it is still on. The saved ownership is reset either way.
    if (GrassCameraModule.Feature.On)
    {
      Features.Set(GrassCameraModule.Feature.Name, false);
      Plugin.Debug(why);
    }
    SaveOwned(false);
  }

  private static void SaveOwned(bool owned)
  {
    if (Plugin.GrassEngineOwned != null && Plugin.GrassEngineOwned.Value != owned)
      Plugin.GrassEngineOwned.Value = owned;
  }

  internal static void Clear()
  {
    for (int i = 0; i < s_slots.Count; i++)
    {
      SetExcluded(s_slots[i], false);
      s_slots[i].Counts.Clear();
    }
    s_slots.Clear();
    if (s_notes > 0) System.Array.Clear(s_noteR, 0, s_notes);
    s_notes = 0;
    s_slotOnlyFrame = -1;
    s_slotOnly = false;
    // The engine feature is released only if this code switched it on.
    if (s_engineOwned)
      ReleaseEngine("DorlaVan torn down: the engine's GrassMainCameraOnly switched back off");
    s_wanted = false;
    Array.Clear(s_batches, 0, s_count);
    s_count = 0;
    s_copiedFrame = -1;
    FarGrassGate.Clear();
  }
}
