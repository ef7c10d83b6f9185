/*
 * Keeps a list of slot cameras and, before each slot render, gives each one of three fog paths: a
 * recorded copy-and-blit command buffer, a post-processing component bound to a shared profile, or
 * no fog. Before, Prewarm and Virtual read the game-fog flag and settings that FrameSync last
 * wrote. FrameSync copies those values into the shared profile and drops slots whose camera was
 * destroyed. Release undoes everything a slot owns, and Clear tears down all slots, the shared
 * profile and the virtual-window material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // Fog for the slot cameras. When `Win.OwnFog` is in effect and the fog shader is present, a deferred slot camera
    // gets a command buffer after the opaque image effects. It copies the frame and blits it back through the fog
    // shader: pass 0, or pass 1 when the skybox is excluded. Otherwise the slot camera carries a
    // `PostProcessingBehaviour` with a shared profile that mirrors the game camera's fog settings.
    //
    // Threading: the main thread only.
    internal static class FogCommandBuffer
    {
        private const string ShaderName = "Hidden/Post FX/Fog";
        private const CameraEvent Event = CameraEvent.AfterImageEffectsOpaque;

        /// <summary>
        /// Result of the shader lookup. s_looked limits Shader.Find to one call, and Clear does not
        /// reset it, so a missing shader stays missing.
        /// </summary>
        private static Shader s_shader;
        private static bool s_looked;
        /// <summary>
        /// True when the plugin's fog option is on and the game camera's post-processing profile
        /// has fog enabled, as of the last FrameSync.
        /// </summary>
        private static bool s_gameOn;
        private static GameCamera s_gameCamera;
        private static PostProcessingBehaviour s_gamePost;
        /// <summary>
        /// Profile shared by every slot's post-processing component. The first PostOn creates it,
        /// and FrameSync mirrors the game camera into it.
        /// </summary>
        private static PostProcessingProfile s_profile;

        // Hit counts: own command-buffer fog, post-processing fog, no fog.
        internal static long LabOwn;
        internal static long LabPost;
        internal static long LabNone;

        /// <summary>
        /// One material for all virtual windows, with its own fog-mode tracking kept apart from the
        /// slots'.
        /// </summary>
        private static Material s_virtual;
        private static FogMode s_virtualMode;
        private static bool s_virtualHasMode;

        internal static bool Supported
        {
            get
            {
                if (!s_looked)
                {
                    // Set before the lookup, so the warning is logged only once even when Find
                    // returns null.
                    s_looked = true;
                    s_shader = Shader.Find(ShaderName);
                    if (s_shader == null)
                        Plugin.Log.LogWarning("Win.OwnFog: shader '" + ShaderName
                            + "' not found; slot cameras fog with a post-processing stack as before.");
                }
                return s_shader != null;
            }
        }

        private static IWindowManager Manager
        {
            get { return PortalSystem.Instance != null ? PortalSystem.Instance.Manager : null; }
        }

        private static Slot Find(Camera cam)
        {
            for (int i = 0; i < s_slots.Count; i++)
            {
                // Compares references rather than using Unity's ==, so a slot whose camera was
                // destroyed can still be found, for example by Detach.
                if (ReferenceEquals(s_slots[i].Cam, cam)) return s_slots[i];
            }
            return null;
        }

        internal static void Attach(Camera cam)
        {
            // Null and already-listed cameras are ignored, so each camera has at most one slot.
            if (ReferenceEquals(cam, null) || Find(cam) != null) return;
            s_slots.Add(new Slot { Cam = cam });
        }

        internal static void Detach(Camera cam)
        {
            // Walks backwards so RemoveAt does not shift an entry still to be visited. Release
            // runs first, so the buffer leaves the camera before the slot is lost.
            for (int i = s_slots.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(s_slots[i].Cam, cam))
                {
                    Release(s_slots[i]);
                    s_slots.RemoveAt(i);
                }
            }
        }

        // Once per frame: takes over the game camera's fog state into the shared profile and drops slots whose
        // camera is gone.
        internal static void FrameSync(GameCamera gameCamera, IWindowManager manager)
        {
            // Fetches the component again when the camera changes or the cached component was
            // destroyed, since Unity's == reports a destroyed object as null.
            if (gameCamera != s_gameCamera || s_gamePost == null)
            {
                s_gameCamera = gameCamera;
                s_gamePost = gameCamera != null ? gameCamera.GetComponent<PostProcessingBehaviour>() : null;
            }
            PostProcessingBehaviour post = s_gamePost;
            s_gameOn = Plugin.Fog.Value && post != null && post.profile != null && post.profile.fog.enabled;
            // While game fog is off, the settings keep their last value, so pass selection keeps
            // reading the previous excludeSkybox.
            if (s_gameOn) s_gameSettings = post.profile.fog.settings;

            // There is no profile before the first PostOn; PostOn then seeds it from the same flag
            // and settings.
            if (s_profile != null)
            {
                if (s_profile.fog.enabled != s_gameOn) s_profile.fog.enabled = s_gameOn;
                if (s_gameOn) s_profile.fog.settings = s_gameSettings;
            }

            for (int i = s_slots.Count - 1; i >= 0; i--)
            {
                // Uses Unity's == here so destroyed cameras are caught. Release then skips the
                // removal call, because the camera is gone.
                if (s_slots[i].Cam == null)
                {
                    Release(s_slots[i]);
                    s_slots.RemoveAt(i);
                }
            }
        }

        internal static void Before(WindowState s, Camera cam)
        {
            Slot slot = Find(cam);
            if (slot == null) return;
            IWindowManager manager = Manager;
            // Own fog needs a manager, the mechanism in effect and the shader present. If any of
            // these is missing, the post-processing path below is used.
            if (manager != null && WindowMechanisms.Effective(manager, WindowMechanism.OwnFog) && Supported)
            {
                // The post-processing component is removed first, so a slot never fogs through
                // both paths.
                PostOff(slot);
                // Own fog also needs the scene's fog on and deferred shading. In forward
                // rendering, or with fog off, the buffer is removed and the render counts as
                // fog-free.
                if (s_gameOn && RenderSettings.fog && cam.actualRenderingPath == RenderingPath.DeferredShading)
                {
                    Fill(slot, cam);
                    LabOwn++;
                    return;
                }
                BufferOff(slot);
                LabNone++;
                return;
            }
            BufferOff(slot);
            // The component is added even when game fog is off, but PostOn then leaves it
            // disabled.
            PostOn(slot, cam);
            if (s_gameOn)
            {
                LabPost++;
                return;
            }
            LabNone++;
        }

        internal static void After(WindowState s, Camera cam)
        {
        }

        // Records the command buffer ahead of time; true when something had to be (re)built.
        internal static bool Prewarm(Camera cam)
        {
            Slot slot = Find(cam);
            // Prewarm only records the buffer. Attaching it, the keywords and the corner rays are
            // left to Fill in Before.
            if (slot == null || cam == null || !s_gameOn) return false;
            IWindowManager manager = Manager;
            if (manager == null || !WindowMechanisms.Effective(manager, WindowMechanism.OwnFog) || !Supported) return false;
            int pass = s_gameSettings.excludeSkybox ? 1 : 0;
            // Skips the work when the buffer was recorded for the same pass and HDR flag. For
            // example, if excludeSkybox is now true (pass 1) and the buffer holds pass 0, it is
            // recorded again and true is returned.
            if (slot.Mat != null && slot.Cb != null && slot.RecordedPass == pass && slot.RecordedHdr == cam.allowHDR)
                return false;
            MakeMaterial(slot);
            Record(slot, slot.Mat, pass, cam.allowHDR);
            return true;
        }

        private static void MakeMaterial(Slot slot)
        {
            if (slot.Mat == null)
            {
                slot.Mat = new Material(s_shader) { name = "DorlaVan slot fog", hideFlags = HideFlags.DontSave };
                // A fresh material has no fog keywords yet. RecordedPass of -1 makes the next
                // Record rebuild the buffer around this material.
                slot.HasMode = false;
                slot.RecordedPass = -1;
            }
        }

        private static void ConfigFog(Material mat, ref FogMode current, ref bool hasMode)
        {
            FogMode mode = RenderSettings.fogMode;
            // Keywords change only on the first call or when the scene's fog mode changes. All
            // three are cleared first, so exactly one is left enabled.
            if (!hasMode || current != mode)
            {
                mat.DisableKeyword("FOG_LINEAR");
                mat.DisableKeyword("FOG_EXP");
                mat.DisableKeyword("FOG_EXP2");
                if (mode == FogMode.Linear) mat.EnableKeyword("FOG_LINEAR");
                else if (mode == FogMode.Exponential) mat.EnableKeyword("FOG_EXP");
                else if (mode == FogMode.ExponentialSquared) mat.EnableKeyword("FOG_EXP2");
                current = mode;
                hasMode = true;
            }
            Color c = RenderSettings.fogColor;
            // The fog colour is converted to linear when the project renders in linear colour
            // space.
            mat.SetColor(s_fogColor, QualitySettings.activeColorSpace == ColorSpace.Linear ? c.linear : c);
            mat.SetFloat(s_density, RenderSettings.fogDensity);
            mat.SetFloat(s_start, RenderSettings.fogStartDistance);
            mat.SetFloat(s_end, RenderSettings.fogEndDistance);
        }

        private static void SetCorners(Material mat, Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, Vector3 bottomRight)
        {
            // The cast to Vector4 gives each direction w = 0.
            mat.SetVector(s_topLeft, (Vector4)topLeft);
            mat.SetVector(s_topRight, (Vector4)topRight);
            mat.SetVector(s_bottomLeft, (Vector4)bottomLeft);
            mat.SetVector(s_bottomRight, (Vector4)bottomRight);
        }

        private static void Fill(Slot slot, Camera cam)
        {
            MakeMaterial(slot);
            Material mat = slot.Mat;
            ConfigFog(mat, ref slot.Mode, ref slot.HasMode);
            // Viewport (0,1) is the top-left corner and (1,0) the bottom-right. The rays are
            // re-read every render, so the values follow camera movement.
            SetCorners(mat,
                cam.ViewportPointToRay(new Vector3(0f, 1f, 0f)).direction,
                cam.ViewportPointToRay(new Vector3(1f, 1f, 0f)).direction,
                cam.ViewportPointToRay(new Vector3(0f, 0f, 0f)).direction,
                cam.ViewportPointToRay(new Vector3(1f, 0f, 0f)).direction);
            int pass = s_gameSettings.excludeSkybox ? 1 : 0;
            // Record rebuilds only when the pass or HDR flag changed, while the material values
            // set above are refreshed on every call.
            Record(slot, mat, pass, cam.allowHDR);
            // The Attached flag keeps the buffer from being added to the camera twice.
            if (!slot.Attached)
            {
                cam.AddCommandBuffer(Event, slot.Cb);
                slot.Attached = true;
            }
            // Adds the depth texture flag if it is missing. Nothing here clears it again, even
            // after the buffer is removed.
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0)
                cam.depthTextureMode |= DepthTextureMode.Depth;
        }

        private static void Record(Slot slot, Material mat, int pass, bool hdr)
        {
            if (slot.Cb == null) slot.Cb = new CommandBuffer { name = "DorlaVan slot fog" };
            // RecordedPass starts at -1, which never equals pass 0 or 1, so the first call always
            // records.
            if (slot.RecordedPass != pass || slot.RecordedHdr != hdr)
            {
                CommandBuffer cb = slot.Cb;
                cb.Clear();
                // The -1, -1 size makes the copy match the camera's pixel size, with no depth
                // buffer. The format follows HDR, which is why HDR is part of the recording check.
                cb.GetTemporaryRT(s_temp, -1, -1, 0, FilterMode.Bilinear,
                    hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
                // The frame is copied out first, so the fog blit can read the copy while it writes
                // back into the camera target.
                cb.Blit(new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget), new RenderTargetIdentifier(s_temp));
                cb.Blit(new RenderTargetIdentifier(s_temp), new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget), mat, pass);
                cb.ReleaseTemporaryRT(s_temp);
                slot.RecordedPass = pass;
                slot.RecordedHdr = hdr;
            }
        }

        private static void BufferOff(Slot slot)
        {
            if (!slot.Attached) return;
            // The flag is cleared even when the camera is already destroyed, because then there is
            // nothing to remove.
            slot.Attached = false;
            if (slot.Cam != null && slot.Cb != null) slot.Cam.RemoveCommandBuffer(Event, slot.Cb);
        }

        private static void PostOn(Slot slot, Camera cam)
        {
            // The shared profile is made once and seeded with the current game fog; FrameSync
            // keeps it in step after that.
            if (s_profile == null)
            {
                s_profile = ScriptableObject.CreateInstance<PostProcessingProfile>();
                s_profile.hideFlags = HideFlags.DontSave;
                s_profile.fog.enabled = s_gameOn;
                if (s_gameOn) s_profile.fog.settings = s_gameSettings;
            }
            if (slot.Post == null)
            {
                slot.Post = cam.gameObject.AddComponent<PostProcessingBehaviour>();
                slot.Post.profile = s_profile;
            }
            // The component follows the game-fog flag, so it stays disabled while the game camera
            // has no fog.
            if (slot.Post.enabled != s_gameOn) slot.Post.enabled = s_gameOn;
        }

        private static void PostOff(Slot slot)
        {
            if (slot.Post == null) return;
            slot.Post.enabled = false;  // the instance is taken straight away; OnDisable may wait for the end of the frame
            Object.Destroy(slot.Post);
            // Cleared so that a later PostOn adds a fresh component.
            slot.Post = null;
        }

        private static void Release(Slot slot)
        {
            // The buffer is taken off the camera before it is released.
            BufferOff(slot);
            if (slot.Cb != null)
            {
                slot.Cb.Release();
                slot.Cb = null;
            }
            if (slot.Mat != null)
            {
                Object.Destroy(slot.Mat);
                slot.Mat = null;
            }
            if (slot.Post != null)
            {
                Object.Destroy(slot.Post);
                slot.Post = null;
            }
        }

        internal static void Clear()
        {
            for (int i = 0; i < s_slots.Count; i++) Release(s_slots[i]);
            s_slots.Clear();
            if (s_profile != null)
            {
                Object.Destroy(s_profile);
                s_profile = null;
            }
            if (s_virtual != null)
            {
                Object.Destroy(s_virtual);
                s_virtual = null;
            }
            // Forgetting the game camera makes the next FrameSync fetch its component again. The
            // shader lookup and the counters are kept.
            s_gameCamera = null;
            s_gamePost = null;
        }

        // The fog material for a virtual window; `corners` holds the top-left, top-right, bottom-left and bottom-right
        // ray directions. Null when there is no fog to apply.
        internal static Material Virtual(Vector3[] corners, out int pass)
        {
            pass = 0;
            // Returns null with pass 0 when game fog or scene fog is off, or when the shader is
            // missing.
            if (!s_gameOn || !RenderSettings.fog || !Supported) return null;
            if (s_virtual == null)
            {
                s_virtual = new Material(s_shader) { name = "DorlaVan virtual window fog", hideFlags = HideFlags.DontSave };
                s_virtualHasMode = false;
            }
            Material mat = s_virtual;
            ConfigFog(mat, ref s_virtualMode, ref s_virtualHasMode);
            // corners must hold at least four entries, in the order given above.
            SetCorners(mat, corners[0], corners[1], corners[2], corners[3]);
            pass = s_gameSettings.excludeSkybox ? 1 : 0;
            return mat;
        }

        private static readonly List<Slot> s_slots = new List<Slot>();
        /// <summary>
        /// Holds the default settings until game fog is first seen on.
        /// </summary>
        private static FogModel.Settings s_gameSettings = FogModel.Settings.defaultSettings;

        /// <summary>
        /// Property ID of the temporary copy of the frame; the IDs below it are the fog shader's
        /// properties.
        /// </summary>
        private static readonly int s_temp = Shader.PropertyToID("_RP_SlotFogTemp");
        private static readonly int s_fogColor = Shader.PropertyToID("_FogColor");
        private static readonly int s_density = Shader.PropertyToID("_Density");
        private static readonly int s_start = Shader.PropertyToID("_Start");
        private static readonly int s_end = Shader.PropertyToID("_End");
        private static readonly int s_topLeft = Shader.PropertyToID("_TopLeft");
        private static readonly int s_topRight = Shader.PropertyToID("_TopRight");
        private static readonly int s_bottomLeft = Shader.PropertyToID("_BottomLeft");
        private static readonly int s_bottomRight = Shader.PropertyToID("_BottomRight");

        /// <summary>
        /// Per-camera state: the command buffer with the pass and HDR flag it was recorded for, its
        /// material with the last keyword mode, whether the buffer is on the camera, and the
        /// post-processing component, if any.
        /// </summary>
        private sealed class Slot
        {
            public Camera Cam;
            public CommandBuffer Cb;
            public Material Mat;
            public bool Attached;
            public bool RecordedHdr;
            public FogMode Mode;
            public bool HasMode;
            public PostProcessingBehaviour Post;
            /// <summary>
            /// -1 means the buffer has not been recorded yet.
            /// </summary>
            public int RecordedPass = -1;
        }
    }
}
