/*
 * Moves shadowless instanced clutter off the every-camera path: it is drawn for the game camera
 * only, recorded, and later re-issued camera by camera. A Harmony transpiler reroutes
 * InstanceRenderer.CustomUpdate's two Graphics.DrawMeshInstanced calls into Draw, which draws for
 * the game camera and appends each call to a per-frame batch array. A prefix on
 * DepthCamera.RenderDepth and a Camera.onPreCull handler then hand that array to other cameras
 * through Submit, filtered by culling mask and, where enabled, by frustum. All shared state is
 * static and keyed by Time.frameCount: the first Draw or onPreCull of a new frame clears the
 * batches and the per-camera records. Feature switches choose the path at run time, and public
 * counters plus Report show what happened.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan.Engine;

/// <summary>
/// Grass, and the other instanced clutter InstanceRenderer draws, that casts NO shadow, is
/// drawn for the game camera only, and handed again, by each camera's view and culling mask,
/// to every other camera that renders in that frame, except the cameras a mod excludes.
/// Shadow-casting InstanceRenderer instances go to every camera, as in the game.
/// </summary>
[EngineModule]
public static class GrassCameraModule
{
    /// <summary>
    /// One DrawMeshInstanced call, recorded from the game's grass: the arguments a
    /// camera-targeted re-issue needs, plus the bounds and the layer the cull tests use.
    /// </summary>
    public struct Batch
    {
        /// <summary>The renderer the batch came from.</summary>
        public InstanceRenderer Renderer;

        /// <summary>
        /// Mesh through Layer hold DrawMeshInstanced's arguments in call order, so Submit can
        /// replay a batch with only the camera argument added.
        /// </summary>
        public Mesh Mesh;
        public int Submesh;
        public Material Material;
        /// <summary>
        /// This is the array reference handed to the draw, not a copy, so a later re-issue in the
        /// same frame draws whatever the array holds at that moment.
        /// </summary>
        public Matrix4x4[] Matrices;
        public int Count;
        public MaterialPropertyBlock Properties;
        public ShadowCastingMode Shadows;
        public bool ReceiveShadows;
        public int Layer;
        /// <summary>
        /// Read from the renderer's m_bounds when the batch is recorded. BoundsValid is false while
        /// m_dirtyBounds is set, and Submit then skips the view test for that batch instead of
        /// testing stale bounds.
        /// </summary>
        public BoundingSphere Bounds;
        public bool BoundsValid;
    }

    /// <summary>
    /// The batch is passed by readonly reference to the slot in the retained array, so handlers
    /// read it without copying the struct.
    /// </summary>
    public delegate void BatchHandler(in Batch batch);

    /// <summary>
    /// Fires once for each grass call retained for the game camera, right after it was
    /// drawn for that camera.
    /// </summary>
    public static event BatchHandler Submitted;

    /// <summary>
    /// Whether a render of a camera that already rendered this frame gets that frame's
    /// grass again, or only the first render does.
    /// </summary>
    public static bool ResubmitEachRender
    {
        // Backed by ResubmitFeature, so setting this property is the same as flipping that
        // feature.
        get => ResubmitFeature.On;
        set => ResubmitFeature.Switch(value);
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: for example, 20,000 ticks at a frequency of
    /// 10,000,000 per second gives 2 ms.
    /// </summary>
    public static double SubmitMs => SubmitTicks * 1000d / Stopwatch.Frequency;

    public static double MaxFrameSubmitMs => MaxFrameSubmitTicks * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Needs all three: a finished install, a transpile that matched both calls, and our patches
    /// still found on their methods. That last check is throttled to about once a second.
    /// </summary>
    public static bool Patched => s_installed && s_patched && HooksInPlace();

    public static bool Active => Feature.On && Patched;

    public static bool TargetedThisFrame
    {
        get
        {
            // Before install nothing can have been targeted.
            if (!s_installed)
            {
                return false;
            }
            int frame = Time.frameCount;
            // A draw that Draw targeted at the game camera in this frame settles the answer.
            if (s_targetedFrame == frame)
            {
                return true;
            }
            // In a frame where OnSwitched ran, the answer is false until a targeted draw happens;
            // otherwise it follows Active.
            return s_switchedFrame != frame && Active;
        }
    }

    /// <summary>
    /// The counters below only grow. Nothing in this class resets them, so they accumulate over the
    /// whole session.
    /// </summary>
    public static long MainDraws;
    public static long MainInstances;
    public static long FallbackDraws;
    public static long ShadowDraws;
    public static long Resubmitted;
    public static long DepthRenders;
    public static long ReflectionRenders;
    public static long OtherRenders;
    public static long MainRerenders;
    public static long SkippedByMask;
    public static long SkippedByView;
    public static long ExcludedRenders;
    public static long HookErrors;
    public static int LastFrameBatches;
    public static int MaxFrameBatches;
    public static long ReflectionPreCulls;
    public static long DepthCalls;
    public static long DepthPreCulls;
    public static int MaxReflectionPreCullsPerFrame;
    /// <summary>
    /// Set once PreCull sees the depth camera's onPreCull right after a RenderDepth prefix. From
    /// then on, BeforeRenderDepth leaves the submission to PreCull. Nothing clears it.
    /// </summary>
    public static bool DepthRaisesPreCull;
    /// <summary>Stopwatch ticks spent handing grass again to other cameras.</summary>
    public static long SubmitTicks;
    /// <summary>
    /// The largest total of Submit time spent within a single frame.
    /// </summary>
    public static long MaxFrameSubmitTicks;
    /// <summary>Frames that resubmitted at least one batch this way.</summary>
    public static long ResubmitFrames;
    public static bool DepthCameraSeen;
    public static bool ReflectionCameraSeen;
    /// <summary>
    /// Culling mask of the depth camera as last noted by NoteDepth.
    /// </summary>
    public static int DepthCameraMask;
    /// <summary>Distinct materials among the batches the depth camera was handed.</summary>
    public static int DepthMaterialsSeen;
    /// <summary>Of those, visible to the game replacement shader's subshaders.</summary>
    public static int DepthGrassMaterials;
    /// <summary>
    /// Culling mask of the most recent reflection camera seen in onPreCull.
    /// </summary>
    public static int ReflectionCameraMask;

    /// <summary>
    /// OnSwitched handles changes of this switch. The other three switches are read each time they
    /// are needed, so their changes take effect on the next draw or render.
    /// </summary>
    public static readonly Feature Feature = Features.Register("GrassMainCameraOnly", false, "Grass and other instanced clutter (InstanceRenderer) that casts no shadow is drawn for the game camera only, and handed again, by each camera's view and culling mask, to every other camera that renders, except the cameras a mod excludes. Off by default: the saving comes once DorlaVan excludes its window cameras and submits window grass itself; until then it costs more than it saves.");
    public static readonly Feature ResubmitFeature = Features.Register("GrassResubmitEachRender", true, "Lab (GrassMainCameraOnly): every render of a camera gets its grass again (safe whether or not one Render() consumes a camera-targeted draw); off once the lab shows such a draw stays queued for the camera's later renders in the frame.");
    public static readonly Feature FrustumFeature = Features.Register("GrassResubmitFrustum", true, "Lab (GrassMainCameraOnly): grass handed to other cameras leaves out patches outside that camera's view.");
    public static readonly Feature ExcludeOthersFeature = Features.Register("GrassExcludeOthers", false, "Lab (GrassMainCameraOnly): only the game's own cameras (game, depth, reflection probes) get grass; every other camera, DorlaVan's windows among them, gets none. Measures the saving of DorlaVan's own window grass (S2), not the same images.");

    /// <summary>The Graphics.DrawMeshInstanced calls in the game's InstanceRenderer.CustomUpdate.</summary>
    private const int GameSites = 2;

    /// <summary>The tag Unity's renderers name their subshaders with; the value is the
    /// part of the name that decides which cameras the subshader draws into.</summary>
    private const string RenderTypeTag = "RenderType";

    /// <summary>
    /// The exact overload CustomUpdate calls. The transpiler matches call instructions against this
    /// MethodInfo, and Install throws if it is null.
    /// </summary>
    private static readonly MethodInfo s_drawGame = AccessTools.Method(typeof(Graphics), nameof(Graphics.DrawMeshInstanced),
        [typeof(Mesh), typeof(int), typeof(Material), typeof(Matrix4x4[]), typeof(int), typeof(MaterialPropertyBlock), typeof(ShadowCastingMode), typeof(bool), typeof(int)]);
    /// <summary>
    /// Draw must take the same nine parameters plus the renderer; Install checks this before
    /// patching.
    /// </summary>
    private static readonly MethodInfo s_drawOurs = AccessTools.DeclaredMethod(typeof(GrassCameraModule), nameof(Draw));

    /// <summary>
    /// The two methods that get patched, kept so HooksInPlace can look up their patch lists.
    /// </summary>
    private static MethodBase s_target;
    private static MethodBase s_renderDepth;
    /// <summary>
    /// Delegates that read private instance fields of the game's types directly. They are assigned
    /// only after every field has resolved, so a failed install leaves them null.
    /// </summary>
    private static AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> s_instancesOf;
    private static AccessTools.FieldRef<InstanceRenderer, int> s_countOf;
    private static AccessTools.FieldRef<InstanceRenderer, BoundingSphere> s_boundsOf;
    private static AccessTools.FieldRef<InstanceRenderer, bool> s_dirtyBoundsOf;
    private static AccessTools.FieldRef<DepthCamera, Camera> s_depthCameraOf;
    /// <summary>
    /// Set only after both patches went on and the transpile matched; most entry points do nothing
    /// while it is false.
    /// </summary>
    private static bool s_installed;
    /// <summary>
    /// Written by CustomUpdateTranspiler, which Harmony runs inside harmony.Patch.
    /// </summary>
    private static bool s_patched;

    /// <summary>The grass retained for the frame in progress, in order.</summary>
    private static Batch[] s_batches = new Batch[256];
    private static int s_count;
    /// <summary>The layers any of those batches draws on, one bit per layer.</summary>
    private static int s_frameLayers;
    /// <summary>
    /// The frame the retained batches belong to. It starts at -1 so the first Draw always begins a
    /// new frame.
    /// </summary>
    private static int s_frame = -1;
    /// <summary>
    /// The game camera, fetched once per frame in NewFrame.
    /// </summary>
    private static Camera s_main;
    /// <summary>
    /// The camera taken from the last RenderDepth call, which PreCull uses to recognise depth
    /// renders.
    /// </summary>
    private static Camera s_depthCam;
    /// <summary>onPreCull calls seen.</summary>
    private static long s_preCulls;
    /// <summary>The onPreCull count at the last DepthCamera.RenderDepth call.</summary>
    private static long s_depthCallAt = -1L;
    /// <summary>
    /// Frames of the last targeted draw and of the last switch, both read by TargetedThisFrame.
    /// </summary>
    private static int s_targetedFrame = -1;
    private static int s_switchedFrame = -1;
    /// <summary>
    /// Compared by reference. Destroyed cameras compare equal to null under Unity's operator and
    /// are dropped at each new frame.
    /// </summary>
    private static readonly List<Camera> s_excluded = [];
    /// <summary>
    /// The last transpile outcome, so Note logs only when the outcome changes.
    /// </summary>
    private static string s_reported = "not patched yet";
    /// <summary>
    /// Read through reflection. If either field is not found, Plain treats the instruction as
    /// having no labels or blocks.
    /// </summary>
    private static readonly FieldInfo s_labels = AccessTools.Field(typeof(CodeInstruction), "labels");
    private static readonly FieldInfo s_blocks = AccessTools.Field(typeof(CodeInstruction), "blocks");
    /// <summary>
    /// Throttle state for HooksInPlace: whether a result is cached, when it was read
    /// (Environment.TickCount), and the result itself.
    /// </summary>
    private static bool s_hooksChecked;
    private static int s_hooksCheckedAt;
    private static bool s_hooksInPlace = true;
    /// <summary>
    /// Number of Served records in use this frame. The list keeps objects from earlier frames for
    /// reuse.
    /// </summary>
    private static int s_servedCount;
    /// <summary>
    /// Counts onPreCull calls for the game camera this frame; only the second and later ones get a
    /// resubmission.
    /// </summary>
    private static int s_mainRendersInFrame;
    /// <summary>
    /// Frustum-plane buffer shared by Submit and Outside, so the planes must be computed before any
    /// Outside call.
    /// </summary>
    private static readonly Plane[] s_planes = new Plane[6];
    /// <summary>
    /// Per-frame Submit timing, and the last frame that counted toward ResubmitFrames.
    /// </summary>
    private static int s_submitFrame = -1;
    private static long s_submitFrameTicks;
    private static int s_resubmitFrame = -1;
    /// <summary>
    /// Verdict cache, keyed by material and valid only for the replacement shader in
    /// s_replacementSeen.
    /// </summary>
    private static Shader s_replacementSeen;
    private static readonly Dictionary<Material, Verdict> s_replacementDraws = new();
    private static Shader s_depthShaderNoted;
    private static int s_reflectionFrame = -1;
    private static int s_reflectionsInFrame;
    private static readonly List<int> s_reflectionMasks = [];
    /// <summary>
    /// -2 means the layer has not been looked up yet. -1 is what LayerMask.NameToLayer returns for
    /// a missing layer.
    /// </summary>
    private static int s_instanceLayer = -2;
    private static bool s_probesLogged;

    /// <summary>Per camera: the retained batches already handed to it this frame, and the
    /// onPreCull count at a submission made ahead of its render.</summary>
    private sealed class Served
    {
        /// <summary>
        /// Null marks a free slot after ResetServed.
        /// </summary>
        public Camera Camera;
        /// <summary>
        /// How many words of Sent are valid this frame. Submit clears newly used words lazily
        /// rather than the whole array.
        /// </summary>
        public int Words;
        /// <summary>Sent[word] has the bit for retained batch word*64+bit.</summary>
        public ulong[] Sent = new ulong[8];
        /// <summary>
        /// -1 means no submission is pending ahead of this camera's render; otherwise it holds the
        /// onPreCull count at that submission.
        /// </summary>
        public long AheadAt = -1L;
    }

    /// <summary>
    /// Grows but never shrinks; only the first s_servedCount entries are live.
    /// </summary>
    private static readonly List<Served> s_served = [];

    /// <summary>Whether the replacement shader has a subshader for a material's shader.</summary>
    private struct Verdict
    {
        /// <summary>
        /// The shader the verdict was computed for. A material whose shader has changed is judged
        /// again.
        /// </summary>
        public Shader Shader;
        public bool Draws;
    }

    /// <summary>
    /// Resolves every method, field and signature first and throws before patching if anything is
    /// missing. Then it patches RenderDepth with the prefix and CustomUpdate with the transpiler,
    /// checks that the transpile matched, and only then marks the module installed and hooks the
    /// feature events.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        var transpiled = AccessTools.DeclaredMethod(typeof(InstanceRenderer), "CustomUpdate", [typeof(float), typeof(float)]);
        var renderDepth = AccessTools.DeclaredMethod(typeof(DepthCamera), "RenderDepth");
        var transpiler = AccessTools.DeclaredMethod(typeof(GrassCameraModule), nameof(CustomUpdateTranspiler));
        var prefix = AccessTools.DeclaredMethod(typeof(GrassCameraModule), nameof(BeforeRenderDepth));

        // The two static MethodInfo initialisers can yield null, so they are checked here together
        // with the game methods.
        if (transpiled == null || renderDepth == null || s_drawGame == null || s_drawOurs == null)
        {
            throw new MissingMethodException("InstanceRenderer.CustomUpdate, DepthCamera.RenderDepth or Graphics.DrawMeshInstanced(Mesh, int, Material, Matrix4x4[], int, MaterialPropertyBlock, ShadowCastingMode, bool, int) not found (game or Unity update?)");
        }

        var renderer = typeof(InstanceRenderer);

        AccessTools.FieldRef<InstanceRenderer, Matrix4x4[]> instancesOf = AccessTools.FieldRefAccess<InstanceRenderer, Matrix4x4[]>(Field(renderer, "m_instances", typeof(Matrix4x4[])));
        AccessTools.FieldRef<InstanceRenderer, int> countOf = AccessTools.FieldRefAccess<InstanceRenderer, int>(Field(renderer, "m_instanceCount", typeof(int)));
        AccessTools.FieldRef<InstanceRenderer, BoundingSphere> boundsOf = AccessTools.FieldRefAccess<InstanceRenderer, BoundingSphere>(Field(renderer, "m_bounds", typeof(BoundingSphere)));
        AccessTools.FieldRef<InstanceRenderer, bool> dirtyBoundsOf = AccessTools.FieldRefAccess<InstanceRenderer, bool>(Field(renderer, "m_dirtyBounds", typeof(bool)));
        AccessTools.FieldRef<DepthCamera, Camera> depthCameraOf = AccessTools.FieldRefAccess<DepthCamera, Camera>(Field(typeof(DepthCamera), "m_camera", typeof(Camera)));

        // The replacement call has to take a parameter for every one of
        // Graphics.DrawMeshInstanced's, plus the renderer.
        var shape = s_drawGame.GetParameters();
        var ours = s_drawOurs.GetParameters();
        // DrawMeshInstanced here has 9 parameters, so Draw needs 10, the tenth an
        // InstanceRenderer, with the same return type. The transpiler swaps the call operand
        // without touching the stack, so any mismatch would break the method's IL.
        var aligned = ours.Length == shape.Length + 1 && ours[shape.Length].ParameterType == typeof(InstanceRenderer) && s_drawOurs.ReturnType == s_drawGame.ReturnType;
        for (int i = 0; aligned && i < shape.Length; i++)
        {
            aligned = ours[i].ParameterType == shape[i].ParameterType;
        }
        if (!aligned)
        {
            throw new InvalidOperationException("the replacement's signature does not match Graphics.DrawMeshInstanced");
        }

        // Stored only after every lookup and check above has passed.
        s_instancesOf = instancesOf;
        s_countOf = countOf;
        s_boundsOf = boundsOf;
        s_dirtyBoundsOf = dirtyBoundsOf;
        s_depthCameraOf = depthCameraOf;
        s_target = transpiled;
        s_renderDepth = renderDepth;

        // The patches are taken back one by one if installing fails.
        var done = new List<KeyValuePair<MethodBase, MethodInfo>>();
        try
        {
            // Each entry is added before its Patch call, so a Patch that throws partway through is
            // still undone in the catch.
            done.Add(new(renderDepth, prefix));
            // At Priority.Last our prefix runs after the other prefixes, and our transpiler after
            // the other transpilers. It therefore sees their IL, and __runOriginal tells the
            // prefix whether an earlier prefix skipped RenderDepth.
            harmony.Patch(renderDepth, prefix: new HarmonyMethod(prefix) { priority = Priority.Last });
            done.Add(new(transpiled, transpiler));
            harmony.Patch(transpiled, transpiler: new HarmonyMethod(transpiler) { priority = Priority.Last });
            // The transpiler runs during the Patch call above. If s_patched is false, it rejected
            // the IL and left CustomUpdate as the game's, so the whole install is taken back.
            if (!s_patched)
            {
                throw new InvalidOperationException("InstanceRenderer.CustomUpdate " + s_reported);
            }
        }
        catch
        {
            // Undoes each recorded patch in order, logs any undo that fails, and then rethrows the
            // original exception.
            s_patched = false;
            foreach (var undo in done)
            {
                try
                {
                    harmony.Unpatch(undo.Key, undo.Value);
                }
                catch (Exception e)
                {
                    EnginePlugin.Log?.LogWarning($"GrassMainCameraOnly: could not take back {undo.Value.Name} on {undo.Key.Name}: {e.Message}");
                }
            }
            throw;
        }

        s_installed = true;
        // Forces the next HooksInPlace call to read the patch lists fresh.
        s_hooksChecked = false;

        Feature.Switched += OnSwitched;
        Features.Changed += OnFeatureChanged;
        // Applies the switch's current state now, because OnSwitched otherwise runs only when the
        // Switched event fires.
        if (Feature.On)
        {
            OnSwitched(true);
        }
    }

    /// <summary>
    /// Accepts only an instance field declared on exactly that type with exactly that field type.
    /// Anything else throws MissingFieldException, and it does so before any patch is made.
    /// </summary>
    private static FieldInfo Field(Type type, string name, Type fieldType)
    {
        FieldInfo field = AccessTools.DeclaredField(type, name);
        if (field == null || field.IsStatic || field.FieldType != fieldType)
        {
            throw new MissingFieldException(type.Name, name);
        }
        return field;
    }

    /// <summary>
    /// Switches the module on or off: the patches stay for the whole session, and the
    /// switch decides whether the grass takes the re-issued path or the game's own.
    /// </summary>
    private static void OnSwitched(bool on)
    {
        // Switching off does not unsubscribe here. PreCull removes itself on the first onPreCull
        // of a later frame while the feature is off.
        s_switchedFrame = Time.frameCount;
        if (!on)
        {
            return;
        }
        // Subscribe is idempotent, so switching on twice adds PreCull only once.
        Subscribe();

        if (!Patched)
        {
            EnginePlugin.Log?.LogWarning($"GrassMainCameraOnly: switched on, but it does nothing: InstanceRenderer.CustomUpdate {s_reported}{(s_hooksInPlace ? "" : "; our patches are no longer in place")}");
        }
    }

    /// <summary>
    /// Any feature change forces a fresh patch check on the next HooksInPlace call.
    /// </summary>
    private static void OnFeatureChanged(Feature f)
    {
        s_hooksChecked = false;
    }

    private static void Subscribe()
    {
        if (s_subscribed)
        {
            return;
        }
        // Camera.onPreCull is a static Unity event raised for every camera render, including
        // reflection and depth renders.
        Camera.onPreCull += PreCull;
        s_subscribed = true;
    }

    private static void Unsubscribe()
    {
        if (!s_subscribed)
        {
            return;
        }
        Camera.onPreCull -= PreCull;
        s_subscribed = false;
    }

    private static bool s_subscribed;

    /// <summary>
    /// Whether our transpiler and our prefix are still in place, re-read at most once
    /// a second.
    /// </summary>
    private static bool HooksInPlace()
    {
        if (!s_installed)
        {
            return false;
        }

        // The int subtraction stays correct when TickCount wraps: a value just past the wrap minus
        // one just before it gives a small positive difference.
        int now = Environment.TickCount;
        if (s_hooksChecked && now - s_hooksCheckedAt < 1000)
        {
            return s_hooksInPlace;
        }
        s_hooksChecked = true;
        s_hooksCheckedAt = now;

        bool ok;
        string why;
        try
        {
            bool transpiled = Ours(Harmony.GetPatchInfo(s_target)?.Transpilers, nameof(CustomUpdateTranspiler));
            bool prefixed = Ours(Harmony.GetPatchInfo(s_renderDepth)?.Prefixes, nameof(BeforeRenderDepth));
            ok = transpiled && prefixed;
            // When both hooks are missing, the transpiler is the one reported.
            why = !transpiled ? "our transpiler is no longer on InstanceRenderer.CustomUpdate" : "our prefix is no longer on DepthCamera.RenderDepth";
        }
        catch (Exception e)
        {
            ok = false;
            why = "reading Harmony's patch info failed (" + e.Message + ")";
        }

        // Logs only when the state flips, not on every check.
        if (ok != s_hooksInPlace)
        {
            if (ok)
            {
                EnginePlugin.Log?.LogInfo("GrassMainCameraOnly: our patches are in place again");
            }
            else
            {
                EnginePlugin.Log?.LogWarning($"GrassMainCameraOnly: {why} (another mod unpatched it?); the grass draws take the game's path, GrassMainCameraOnly does nothing");
            }
        }
        s_hooksInPlace = ok;

        return ok;
    }

    /// <summary>True if our patch method sits in the patch's list under our Harmony id.</summary>
    private static bool Ours(IEnumerable<Patch> patches, string name)
    {
        if (patches == null)
        {
            return false;
        }
        foreach (var patch in patches)
        {
            var method = patch.PatchMethod;
            // A patch counts as ours only if it has our Harmony id as owner and a method of this
            // class with the given name.
            if (patch.owner == "valheim.dorlavan.engine" && method != null && method.DeclaringType == typeof(GrassCameraModule)
                                                              && method.Name == name)
            {
                return true;
            }
        }
        return false;
    }

    private static void Note(string result, bool error)
    {
        // Repeated outcomes are logged once, since the transpiler can run again each time the
        // method is repatched.
        if (result == s_reported)
        {
            return;
        }
        s_reported = result;
        if (error)
        {
            EnginePlugin.Log?.LogError($"GrassMainCameraOnly: InstanceRenderer.CustomUpdate {result}");
        }
        else
        {
            EnginePlugin.Log?.LogInfo($"GrassMainCameraOnly: InstanceRenderer.CustomUpdate {result}");
        }
    }

    /// <summary>True when nothing branches into the instruction and it opens no block.</summary>
    private static bool Plain(CodeInstruction ci)
    {
        // Labels are branch targets; blocks mark the start of an exception or try region.
        var labels = s_labels?.GetValue(ci) as System.Collections.ICollection;
        if (labels is { Count: > 0 })
        {
            return false;
        }
        var blocks = s_blocks?.GetValue(ci) as System.Collections.ICollection;
        return blocks == null || blocks.Count == 0;
    }

    /// <summary>
    /// Replaces CustomUpdate's Graphics.DrawMeshInstanced calls with <see cref="Draw"/>,
    /// which also takes the renderer.
    /// </summary>
    private static IEnumerable<CodeInstruction> CustomUpdateTranspiler(IEnumerable<CodeInstruction> code)
    {
        // Harmony reruns transpilers whenever the method is repatched, so the cached hook check is
        // invalidated here.
        s_hooksChecked = false;

        var instructions = new List<CodeInstruction>(code);
        var found = new List<int>();
        bool jumped = false;

        for (int i = 0; i < instructions.Count; i++)
        {
            if (!instructions[i].Calls(s_drawGame))
            {
                continue;
            }

            found.Add(i);
            // A label or block on the call means something could jump straight to it, past the
            // Ldarg_0 inserted below.
            jumped |= !Plain(instructions[i]);
        }

        // Exactly GameSites calls are required. Any other IL is returned unchanged and s_patched
        // stays false.
        if (found.Count != GameSites || jumped)
        {
            s_patched = false;
            string whereWhat = (found.Count != GameSites ? $"has {found.Count} calls of Graphics.DrawMeshInstanced(mesh, submesh, material, matrices, count, properties, shadows, receive, layer) where the game has {GameSites}" : "has a jump landing on its Graphics.DrawMeshInstanced call")
                               + " (changed by another mod or a game update?); left as the game's, GrassMainCameraOnly does nothing";
            Note(whereWhat, error: true);
            return instructions;
        }

        // Runs backwards so each insert does not shift the indices still to be handled. For found
        // = [40, 90], it inserts at 90 first, then at 40.
        for (int n = found.Count - 1; n >= 0; n--)
        {
            var call = instructions[found[n]];
            // Draw is static, so the opcode becomes Call. The nine arguments already on the stack
            // stay in the same order.
            call.opcode = OpCodes.Call;
            call.operand = s_drawOurs;

            // Ldarg_0 pushes the instance, the renderer, as the last argument, which lines up with
            // Draw's tenth parameter.
            instructions.Insert(found[n], new CodeInstruction(OpCodes.Ldarg_0));
        }

        s_patched = true;
        Note($"x{GameSites}: grass draws go through GrassMainCameraOnly", error: false);
        return instructions;
    }

    /// <summary>Takes CustomUpdate's grass draws: shadow casters and the path switched off
    /// go to every camera as in the game; the rest is drawn for the game camera only and
    /// retained for the other cameras of the frame.</summary>
    private static void Draw(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices,
        int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, InstanceRenderer renderer)
    {
        // While switched off or not installed, every call is the game's own draw to every camera.
        if (!Feature.On || !s_installed)
        {
            Graphics.DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer);
            return;
        }
        // Shadow casters stay on the every-camera path so shadow rendering still sees them. They
        // are never retained.
        if (castShadows != ShadowCastingMode.Off)
        {
            ShadowDraws++;
            Graphics.DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer);
            return;
        }

        int frame = Time.frameCount;
        // The first Draw of a frame clears the previous frame's batches and picks up this frame's
        // game camera.
        if (frame != s_frame)
        {
            NewFrame(frame);
        }

        var mainCamera = s_main;
        // With no game camera, or with hooks found missing at the last check, the draw is
        // untargeted and not retained.
        if (mainCamera == null || !s_hooksInPlace)
        {
            FallbackDraws++;
            Graphics.DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer);
            return;
        }

        // The camera overload queues the draw for mainCamera only.
        Graphics.DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer, mainCamera);
        s_targetedFrame = frame;
        MainDraws++;
        MainInstances += count;

        // Doubles capacity when full: 256, then 512, then 1024.
        if (s_count == s_batches.Length)
        {
            Array.Resize(ref s_batches, s_count * 2);
        }
        ref var batch = ref s_batches[s_count++];
        batch.Renderer = renderer;
        batch.Mesh = mesh;
        batch.Submesh = submeshIndex;
        batch.Material = material;
        batch.Matrices = matrices;
        batch.Count = count;
        batch.Properties = properties;
        batch.Shadows = castShadows;
        batch.ReceiveShadows = receiveShadows;
        batch.Layer = layer;
        // Bounds and their validity are read when the call is recorded, not when it is re-issued.
        batch.Bounds = s_boundsOf(renderer);
        batch.BoundsValid = !s_dirtyBoundsOf(renderer);
        // A batch on a layer outside the mask (and layer -1) saturates the frame's
        // layer test for every camera this frame.
        s_frameLayers |= (uint)layer < 32u ? 1 << layer : -1;
        if (s_count > MaxFrameBatches)
        {
            MaxFrameBatches = s_count;
        }

        // Handler exceptions are counted and logged, never thrown into the game's update.
        if (Submitted is { } submitted)
        {
            try
            {
                submitted(in batch);
            }
            catch (Exception e)
            {
                HookError("a Submitted handler", e);
            }
        }
    }

    private static void NewFrame(int frame)
    {
        // Clears the batches and the per-camera records of the previous frame.
        ClearBatches();
        s_frame = frame;
        // Fetched once per frame. A null here sends every shadowless draw of this frame down the
        // fallback path.
        s_main = Utils.GetMainCamera();
        s_mainRendersInFrame = 0;
        // Refreshes s_hooksInPlace, which Draw reads directly, within the one-second throttle.
        HooksInPlace();
        // Walks backwards so RemoveAt does not skip entries. Unity's null check drops destroyed
        // cameras.
        for (int i = s_excluded.Count - 1; i >= 0; i--)
        {
            if (s_excluded[i] == null)
            {
                s_excluded.RemoveAt(i);
            }
        }
    }

    private static void ClearBatches()
    {
        // The records go first, since their bit positions refer to the batches being cleared.
        ResetServed();
        s_frameLayers = 0;
        // An empty frame leaves LastFrameBatches at the last non-empty frame's value.
        if (s_count == 0)
        {
            return;
        }
        LastFrameBatches = s_count;
        // Clearing drops the references to meshes, materials and arrays held by finished batches.
        Array.Clear(s_batches, 0, s_count);
        s_count = 0;
    }

    /// <summary>
    /// Batches left from an earlier frame count as none until the next Draw or onPreCull clears
    /// them.
    /// </summary>
    private static bool HaveFrameBatches => s_count > 0 && s_frame == Time.frameCount;

    /// <summary>
    /// Searches the live records linearly by reference. A new record reuses a pooled object and
    /// resets Words and AheadAt; its old Sent contents are ignored past Words.
    /// </summary>
    private static Served Record(Camera cam, bool create)
    {
        for (int i = 0; i < s_servedCount; i++)
        {
            if (ReferenceEquals(s_served[i].Camera, cam))
            {
                return s_served[i];
            }
        }
        if (!create)
        {
            return null;
        }
        if (s_servedCount == s_served.Count)
        {
            s_served.Add(new Served());
        }
        var served = s_served[s_servedCount++];
        served.Camera = cam;
        served.Words = 0;
        served.AheadAt = -1L;
        return served;
    }

    private static void ResetServed()
    {
        for (int i = 0; i < s_servedCount; i++)
        {
            // Nulls the camera references so released records do not keep cameras alive.
            s_served[i].Camera = null;
        }
        s_servedCount = 0;
    }

    /// <summary>Hands the frame's grass to the game's DepthCamera before it renders,
    /// unless it was seen to raise onPreCull, where it is served instead.</summary>
    private static void BeforeRenderDepth(DepthCamera __instance, bool __runOriginal)
    {
        // __runOriginal is false when an earlier prefix has skipped RenderDepth; nothing is
        // submitted then.
        if (!__runOriginal || !s_installed || !HaveFrameBatches)
        {
            return;
        }
        var cam = s_depthCameraOf(__instance);
        // This checks for a game camera right now, not the s_main cached at the start of the
        // frame.
        if (cam == null || Utils.GetMainCamera() == null)
        {
            return;
        }
        s_depthCam = cam;
        // Stores the onPreCull count at this call, before any exclusion check, so PreCull can tell
        // whether RenderDepth raises the very next onPreCull.
        s_depthCallAt = s_preCulls;
        DepthCalls++;
        // An excluded depth camera is still recorded above, so detection keeps working, but it
        // gets no grass.
        if (IsExcluded(cam))
        {
            return;
        }
        Shader replacement = __instance.m_depthShader;
        NoteDepth(cam, replacement);
        NoteMaterials(replacement);
        if (DepthRaisesPreCull)
        {
            return;
        }
        // ahead: true stores AheadAt, so the onPreCull that RenderDepth may raise next does not
        // serve the same camera a second time.
        if (Submit(cam, view: false, ahead: true) > 0)
        {
            DepthRenders++;
        }
    }

    private static void PreCull(Camera cam)
    {
        // Counts every onPreCull call, a null camera included, because the ahead and depth checks
        // compare positions in this sequence.
        long call = ++s_preCulls;
        int frame = Time.frameCount;
        // The first onPreCull of a new frame clears stale batches even before any Draw. While the
        // feature is off, the handler removes itself here.
        if (s_frame != frame)
        {
            ClearBatches();
            if (!Feature.On)
            {
                Unsubscribe();
                return;
            }
        }
        if (cam is null)
        {
            return;
        }

        bool reflection = cam.cameraType == CameraType.Reflection;
        // The depth camera is recognised by reference to the camera taken from the last
        // RenderDepth prefix.
        bool depth = !reflection && ReferenceEquals(cam, s_depthCam);
        if (reflection)
        {
            NoteReflection(cam, frame);
        }
        else if (depth)
        {
            DepthPreCulls++;
            // Example: the prefix runs when s_preCulls is 41 and stores 41. If the next onPreCull
            // is call 42 and is for the depth camera, RenderDepth raised it.
            if (s_depthCallAt == call - 1L && !DepthRaisesPreCull)
            {
                DepthRaisesPreCull = true;
                EnginePlugin.Log?.LogInfo("GrassMainCameraOnly: the game's DepthCamera raises onPreCull in RenderWithShader; it is handed its grass there from now on");
            }
        }

        // Nothing to hand out, or batches belonging to another frame.
        if (s_count == 0 || s_frame != frame)
        {
            return;
        }
        // The game camera's first render already has Draw's targeted draws, so MainRender deals
        // only with repeat renders.
        if (ReferenceEquals(cam, s_main))
        {
            MainRender(cam);
            return;
        }
        // && binds tighter than ||. The camera is skipped if it is excluded, or if the lab switch
        // is on and the camera is neither a reflection nor the depth camera.
        if (IsExcluded(cam) || ExcludeOthersFeature.On && !reflection && !depth)
        {
            ExcludedRenders++;
            return;
        }

        if (ResubmitFeature.On)
        {
            // A submission made just ahead of this render already reached it.
            var served = Record(cam, create: false);
            if (served != null && served.AheadAt >= 0L)
            {
                // Only a submission made at the immediately preceding count is skipped. AheadAt is
                // cleared either way, so the camera's later renders get grass again.
                bool justAhead = served.AheadAt == call - 1L;
                served.AheadAt = -1L;
                if (justAhead)
                {
                    return;
                }
            }
        }

        // The view test applies only to ordinary cameras; reflection and depth renders get every
        // batch their mask passes.
        if (Submit(cam, FrustumFeature.On && !reflection && !depth, ahead: false) > 0)
        {
            if (reflection)
            {
                ReflectionRenders++;
                return;
            }
            if (depth)
            {
                DepthRenders++;
                return;
            }
            OtherRenders++;
        }
    }

    private static void MainRender(Camera cam)
    {
        // The first render counts as served by Draw. The second and later renders are resubmitted
        // only while every render gets its grass.
        if (++s_mainRendersInFrame < 2)
        {
            return;
        }
        MainRerenders++;
        if (ResubmitFeature.On)
        {
            Submit(cam, FrustumFeature.On, ahead: false);
        }
    }

    private static bool IsExcluded(Camera cam)
    {
        for (int i = 0; i < s_excluded.Count; i++)
        {
            if (ReferenceEquals(s_excluded[i], cam))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Hands the frame's retained batches to one camera, by its culling mask and,
    /// if asked, its view; once per camera per frame unless every render resubmits.
    /// Returns the number of batches drawn.</summary>
    private static int Submit(Camera cam, bool view, bool ahead)
    {
        int mask = cam.cullingMask;
        if ((mask & s_frameLayers) == 0)
        {
            return 0;
        }

        long start = Stopwatch.GetTimestamp();
        bool once = !ResubmitFeature.On;
        // A record is needed only for the once bitset or the ahead marker. Resubmitting at each
        // render with no ahead marker touches no record.
        Served served = once || ahead ? Record(cam, create: true) : null;
        ulong[] sent = null;
        if (once)
        {
            // One 64-bit word per 64 batches: 130 batches need (130 + 63) >> 6 = 3 words.
            int words = (s_count + 63) >> 6;
            if (served.Sent.Length < words)
            {
                // Grows to at least double, so repeated growth stays rare.
                Array.Resize(ref served.Sent, Math.Max(words, served.Sent.Length * 2));
            }
            if (served.Words < words)
            {
                // Clears only the words newly covered since the last call, because a reused record
                // may still carry bits from another camera or frame.
                Array.Clear(served.Sent, served.Words, words - served.Words);
                served.Words = words;
            }
            sent = served.Sent;
        }
        if (ahead)
        {
            // The next onPreCull will be counted as s_preCulls + 1, which is what PreCull compares
            // against.
            served.AheadAt = s_preCulls;
        }
        if (view)
        {
            GeometryUtility.CalculateFrustumPlanes(cam, s_planes);
        }

        int drawn = 0;
        for (int i = 0; i < s_count; i++)
        {
            // Batch 70 maps to word 70 >> 6 = 1, bit 70 & 63 = 6.
            ulong bit = 1UL << (i & 63);
            if (once && (sent[i >> 6] & bit) != 0UL)
            {
                continue;
            }
            ref var batch = ref s_batches[i];
            // Unity's null check also catches meshes and materials destroyed since they were
            // recorded.
            if (batch.Mesh == null || batch.Material == null)
            {
                continue;
            }
            // Layers outside 0 to 31 skip the mask test and are always drawn.
            if ((uint)batch.Layer < 32u && (mask & (1 << batch.Layer)) == 0)
            {
                SkippedByMask++;
                continue;
            }
            if (view && batch.BoundsValid && batch.Shadows == ShadowCastingMode.Off && Outside(in batch.Bounds))
            {
                SkippedByView++;
                continue;
            }
            // The bit is set before the draw, so a draw that throws is not retried for this camera
            // in the same frame.
            if (once)
            {
                sent[i >> 6] |= bit;
            }
            try
            {
                Graphics.DrawMeshInstanced(batch.Mesh, batch.Submesh, batch.Material, batch.Matrices, batch.Count, batch.Properties, batch.Shadows, batch.ReceiveShadows, batch.Layer, cam);
                drawn++;
            }
            catch (Exception e)
            {
                HookError("submitting again to " + cam.name, e);
            }
        }

        // The timing covers only calls that passed the early mask test.
        long ticks = Stopwatch.GetTimestamp() - start;
        SubmitTicks += ticks;
        // The per-frame sum restarts when the frame changes; its peak feeds MaxFrameSubmitTicks.
        if (s_submitFrame != s_frame)
        {
            s_submitFrame = s_frame;
            s_submitFrameTicks = 0L;
        }
        s_submitFrameTicks += ticks;
        if (s_submitFrameTicks > MaxFrameSubmitTicks)
        {
            MaxFrameSubmitTicks = s_submitFrameTicks;
        }
        if (drawn > 0)
        {
            Resubmitted += drawn;
            // Counts each frame once, however many cameras were served in it.
            if (s_resubmitFrame != s_frame)
            {
                s_resubmitFrame = s_frame;
                ResubmitFrames++;
            }
        }
        return drawn;
    }

    /// <summary>
    /// A sphere is outside only if it lies wholly behind one of the inward-facing frustum planes.
    /// For example, a distance of -5 with radius 3 is outside, while -2 is not.
    /// </summary>
    private static bool Outside(in BoundingSphere sphere)
    {
        for (int i = 0; i < s_planes.Length; i++)
        {
            if (s_planes[i].GetDistanceToPoint(sphere.position) < -sphere.radius)
            {
                return true;
            }
        }
        return false;
    }

    private static void NoteMaterials(Shader replacement)
    {
        if (replacement == null)
        {
            return;
        }
        // The cache restarts when the replacement shader changes or when it reaches 1024
        // materials, which keeps its size bounded.
        if (!ReferenceEquals(replacement, s_replacementSeen) || s_replacementDraws.Count >= 1024)
        {
            s_replacementDraws.Clear();
            s_replacementSeen = replacement;
            DepthMaterialsSeen = DepthGrassMaterials = 0;
        }
        Material last = null;
        for (int i = 0; i < s_count; i++)
        {
            var material = s_batches[i].Material;
            // Skips consecutive repeats only; the dictionary lookup in NoteMaterial handles the
            // rest.
            if (!ReferenceEquals(material, last) && material != null)
            {
                last = material;
                NoteMaterial(replacement, material);
            }
        }
    }

    private static void NoteMaterial(Shader replacement, Material material)
    {
        Shader shader = material.shader;
        // A known material whose shader has changed has its old verdict taken off the counts
        // before it is judged again.
        bool known = s_replacementDraws.TryGetValue(material, out var verdict);
        if (known && ReferenceEquals(verdict.Shader, shader))
        {
            return;
        }
        if (known)
        {
            DepthMaterialsSeen--;
            if (verdict.Draws)
            {
                DepthGrassMaterials--;
            }
        }

        // "?" stays in the log line if reading a tag throws.
        string own = "?";
        string withFallbacks = "?";
        bool draws;
        try
        {
            // With false, GetTag reads only the material's own shader; with true, it also searches
            // the fallback shaders.
            own = material.GetTag(RenderTypeTag, false);
            withFallbacks = material.GetTag(RenderTypeTag, true);
            draws = HasSubshaderFor(replacement, own) || HasSubshaderFor(replacement, withFallbacks);
        }
        catch (Exception e)
        {
            HookError("reading the RenderType of " + material.name, e);
            // If the tag cannot be read, the material is counted as drawn by the replacement.
            draws = true;
        }

        s_replacementDraws[material] = new Verdict { Shader = shader, Draws = draws };
        DepthMaterialsSeen++;
        if (draws)
        {
            DepthGrassMaterials++;
        }
        // Logs while no more than 64 materials are counted, which keeps the log bounded.
        if (DepthMaterialsSeen <= 64)
        {
            EnginePlugin.Log?.LogInfo("GrassMainCameraOnly: DepthCamera, material '" + material.name + "' (shader '" + (shader != null ? shader.name : "none") + "', RenderType '" + own + "'"
                                      + (withFallbacks != own ? " / '" + withFallbacks + "' through fallbacks" : "") + "): "
                                      + (draws ? "the replacement shader has a subshader for it, so the game's sky-occlusion picture has it" : "the replacement shader has no subshader for it, never in the picture"));
        }
    }

    /// <summary>
    /// Unity's replacement rendering draws an object with the replacement subshader whose
    /// RenderType value equals the object's. An empty value matches nothing here.
    /// </summary>
    private static bool HasSubshaderFor(Shader replacement, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        var tag = new ShaderTagId(RenderTypeTag);
        for (int i = 0, n = replacement.subshaderCount; i < n; i++)
        {
            if (replacement.FindSubshaderTagValue(i, tag).name == value)
            {
                return true;
            }
        }
        return false;
    }

    private static void NoteDepth(Camera cam, Shader replacement)
    {
        // Logs only on the first sighting, or when the mask or the replacement shader changes.
        int mask = cam.cullingMask;
        if (DepthCameraSeen && mask == DepthCameraMask && ReferenceEquals(replacement, s_depthShaderNoted))
        {
            return;
        }
        DepthCameraSeen = true;
        DepthCameraMask = mask;
        s_depthShaderNoted = replacement;

        // Uses the first retained batch's layer as the example. Its only caller,
        // BeforeRenderDepth, runs this only while the frame has batches.
        int layer = s_batches[0].Layer;
        bool inMask = (uint)layer < 32u && (mask & (1 << layer)) != 0;
        string types = "";
        try
        {
            if (replacement != null)
            {
                var names = new List<string>();
                var tag = new ShaderTagId(RenderTypeTag);
                for (int i = 0, n = replacement.subshaderCount; i < n; i++)
                {
                    names.Add(replacement.FindSubshaderTagValue(i, tag).name);
                }
                types = string.Join(", ", names.ToArray());
            }
        }
        catch (Exception e)
        {
            types = "unreadable: " + e.Message;
        }

        EnginePlugin.Log?.LogInfo($"GrassMainCameraOnly: the game's DepthCamera '{cam.name}': culling mask 0x{mask:X8}, InstanceRenderer layer {layer} "
                                  + (inMask ? "in it" : "not in it (the sky-occlusion picture never had grass; DepthRenders stays 0)")
                                  + "; replacement shader '" + (replacement != null ? replacement.name : "none") + "', subshader RenderTypes [" + types + "]");
    }

    private static void NoteReflection(Camera cam, int frame)
    {
        ReflectionPreCulls++;
        if (s_reflectionFrame != frame)
        {
            s_reflectionFrame = frame;
            s_reflectionsInFrame = 0;
        }
        // Tracks the busiest frame for reflection onPreCull calls.
        if (++s_reflectionsInFrame > MaxReflectionPreCullsPerFrame)
        {
            MaxReflectionPreCullsPerFrame = s_reflectionsInFrame;
        }
        if (!s_probesLogged)
        {
            // The flag is set only once an instance exists, so this is retried on every reflection
            // render until the probes can be read.
            LogGameProbes();
        }

        int mask = cam.cullingMask;
        ReflectionCameraSeen = true;
        ReflectionCameraMask = mask;
        // Logs each distinct mask once, up to 16 masks.
        if (s_reflectionMasks.Contains(mask) || s_reflectionMasks.Count >= 16)
        {
            return;
        }
        s_reflectionMasks.Add(mask);

        if (s_instanceLayer == -2)
        {
            // A missing layer gives -1, which makes inMask false below.
            s_instanceLayer = LayerMask.NameToLayer("InstanceRenderer");
        }
        int layer = s_instanceLayer;
        bool inMask = (uint)layer < 32u && (mask & (1 << layer)) != 0;
        EnginePlugin.Log?.LogInfo($"GrassMainCameraOnly: reflection camera '{cam.name}' culling mask 0x{mask:X8}: InstanceRenderer layer {layer} "
                                  + (inMask ? "in it, these probe renders draw grass" : "not in it, these probe renders never drew grass (ReflectionRenders 0 for them)"));
    }

    private static void LogGameProbes()
    {
        var update = ReflectionUpdate.instance;
        if (update == null)
        {
            return;
        }
        s_probesLogged = true;
        try
        {
            EnginePlugin.Log?.LogInfo("GrassMainCameraOnly: the game's reflection probes: " + DescribeProbe(update.m_probe1) + "; " + DescribeProbe(update.m_probe2));
        }
        catch (Exception e)
        {
            HookError("reading the game's reflection probes", e);
        }
    }

    private static string DescribeProbe(ReflectionProbe probe)
    {
        if (probe == null)
        {
            return "none";
        }
        return $"'{probe.name}' {probe.mode}/{probe.refreshMode}, time slicing {probe.timeSlicingMode}, culling mask 0x{probe.cullingMask:X8}";
    }

    private static void HookError(string where, Exception e)
    {
        HookErrors++;
        // Counts every failure but logs only the first 10.
        if (HookErrors <= 10L)
        {
            EnginePlugin.Log?.LogError($"GrassMainCameraOnly: {where} failed: {e}");
        }
    }

    /// <summary>The number of batches retained this frame, or 0.</summary>
    public static int FrameBatchCount => HaveFrameBatches ? s_count : 0;

    /// <summary>Retained batch <paramref name="index"/> of this frame, 0 to FrameBatchCount - 1.</summary>
    public static Batch FrameBatch(int index)
    {
        // The uint cast also rejects negative indexes.
        if ((uint)index >= (uint)FrameBatchCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"this frame has {FrameBatchCount} batches");
        }
        // Returns a copy of the struct; the matrix array inside still refers to the same array.
        return s_batches[index];
    }

    /// <summary>The game camera this frame's batches were drawn for, or null.</summary>
    public static Camera FrameCamera => HaveFrameBatches ? s_main : null;

    /// <summary>Hands the frame's retained batches to one camera, ahead of its render.
    /// Returns the number of batches drawn.</summary>
    public static int SubmitFrameTo(Camera camera)
    {
        // The game camera is refused because Draw already targets it. The call returns 0 unless
        // the module retained batches this frame.
        if (!s_installed || camera == null || !HaveFrameBatches || ReferenceEquals(camera, s_main))
        {
            return 0;
        }
        // The ahead marker lets PreCull skip this camera's render when that render is the very
        // next onPreCull.
        int n = Submit(camera, view: false, ahead: true);
        if (n > 0)
        {
            OtherRenders++;
        }
        return n;
    }

    public static void ExcludeCamera(Camera camera)
    {
        // Null is ignored, and a camera is never listed twice.
        if (camera == null || IsExcluded(camera))
        {
            return;
        }
        s_excluded.Add(camera);
    }

    public static void RemoveExcludedCamera(Camera camera)
    {
        // Removes every entry that refers to the camera.
        for (int i = s_excluded.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(s_excluded[i], camera))
            {
                s_excluded.RemoveAt(i);
            }
        }
    }

    /// <summary>The renderer's grass instance matrices and how many are valid; the array
    /// is referenced, not copied. (null, 0) while the module is not installed.</summary>
    public static void GetInstances(InstanceRenderer renderer, out Matrix4x4[] matrices, out int count)
    {
        if (!s_installed || renderer == null)
        {
            matrices = null;
            count = 0;
            return;
        }
        // Direct field reads through the FieldRefs set up in Install.
        matrices = s_instancesOf(renderer);
        count = s_countOf(renderer);
    }

    /// <summary>The renderer's instance count for a camera at the given position,
    /// computed the way its LOD does, at the renderer's own LOD distances:
    /// 0 while the module is not installed.</summary>
    public static int ViewCount(InstanceRenderer renderer, Vector3 viewPos)
    {
        // Uses the renderer's own LOD distances.
        return s_installed && renderer != null ? ViewCount(renderer, viewPos, renderer.m_lodMinDistance, renderer.m_lodMaxDistance) : 0;
    }

    public static int ViewCount(InstanceRenderer renderer, Vector3 viewPos, float lodMinDistance, float lodMaxDistance)
    {
        if (!s_installed || renderer == null)
        {
            return 0;
        }
        int total = s_countOf(renderer);
        // Without LOD, every instance counts.
        if (!renderer.m_useLod)
        {
            return total;
        }
        Vector3 position = renderer.transform.position;
        // With m_useXZLodDistance set, the distance ignores the height difference.
        float distance = renderer.m_useXZLodDistance ? Utils.DistanceXZ(viewPos, position) : Vector3.Distance(viewPos, position);
        // The LerpStep fraction removes that share of the instances: a fraction of 0.25 with 400
        // instances gives 300. The clamp keeps the result between 0 and total.
        return Mathf.Clamp((int)((1.0f - Utils.LerpStep(lodMinDistance, lodMaxDistance, distance)) * total), 0, total);
    }

    /// <summary>Current counters and switch states.</summary>
    public static string Report()
    {
        // Builds one line from the counters and switch states; reading it changes no state.
        return $"GrassMainCameraOnly {(Feature.On ? "on" : "off")}, {(Patched ? "patched" : "NOT patched")}; game camera only: {MainDraws} draws, "
               + $"{MainInstances} instances; shadow casters left to every camera {ShadowDraws}; batches last frame {LastFrameBatches}, max {MaxFrameBatches}; "
               + $"submitted again: {Resubmitted} (depth renders {DepthRenders} of {DepthCalls} calls, depth onPreCull {DepthPreCulls}"
               + $"{(DepthRaisesPreCull ? ", served there" : "")}; reflection {ReflectionRenders} of {ReflectionPreCulls} onPreCull, "
               + $"max {MaxReflectionPreCullsPerFrame}/frame; other {OtherRenders}; game camera again {MainRerenders}; left out by mask {SkippedByMask}, by view {SkippedByView}; "
               + $"excluded renders {ExcludedRenders}; {SubmitMs:0.0} ms in {ResubmitFrames} frames, worst frame {MaxFrameSubmitMs:0.00} ms"
               + (ResubmitEachRender ? "; every render" : "; once per camera per frame")
               + (FrustumFeature.On ? "" : "; no view test")
               + $"{(ExcludeOthersFeature.On ? "; game cameras only (lab)" : "")}); fallback {FallbackDraws}; hook errors {HookErrors}; "
               + $"excluded cameras {s_excluded.Count}; "
               + "depth camera " + (DepthCameraSeen ? $"mask 0x{DepthCameraMask:X8}, a subshader for {DepthGrassMaterials} of {DepthMaterialsSeen} materials" : "unseen")
               + "; reflection camera " + (ReflectionCameraSeen ? $"mask 0x{ReflectionCameraMask:X8}" : "unseen");
    }
}
