/*
 * Draws the game's shield domes inside portal window cameras. A Harmony prefix and finalizer
 * around the effect's OnRenderImage swap its material for a clone fed the portal plane's depth,
 * then put the original back. Install hooks Camera.onPreCull; for each window camera seen during a
 * window render, PreCull stages the domes that can reach it (Pick, OneSide), copies the game's
 * settings and dome data into a second clone and a compute buffer (Fill), and attaches a shared
 * command buffer for the camera's LDR or HDR format (On). Off detaches it, and Clear unhooks and
 * releases everything. All state is static and shared by every window camera, so Fill rewrites the
 * window material in each camera's pre-cull.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// Draws the game's shield domes inside portal windows. The main camera's own dome pass is
    /// pointed at the portal plane's depth for its length, and each window camera gets a dome
    /// pass of its own, built from a clone of the game's material and the domes that can reach it.
    /// </summary>
    [HarmonyPatch]
    internal static class FarShieldDome
    {
        /// <summary>
        /// Attached at BeforeImageEffects, the window pass draws onto the camera target before that
        /// camera's own image effects run.
        /// </summary>
        private const CameraEvent Event = CameraEvent.BeforeImageEffects;

        /// <summary>
        /// Extra reach, in world units, added to the game's smoothing when deciding whether a
        /// dome can reach the window.
        /// </summary>
        private const float SurfaceSlack = 0.25f;

        /// <summary>
        /// Counters bumped by plane-depth swaps, built window passes and domes rejected by OneSide;
        /// nothing here reads them.
        /// </summary>
        internal static long LabPlaneDepth, LabWindowPasses, LabDomesLeftOut;

        /// <summary>
        /// Harmony field refs read and write the effect's private fields by name on a given
        /// instance; assigning through s_material is how both patches swap the material.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShieldDomeImageEffect, Material> s_material =
            AccessTools.FieldRefAccess<ShieldDomeImageEffect, Material>("m_effectMaterial");
        private static readonly AccessTools.FieldRef<ShieldDomeImageEffect,
            ShieldDomeImageEffect.ShieldDome[]> s_domes =
            AccessTools.FieldRefAccess<ShieldDomeImageEffect, ShieldDomeImageEffect.ShieldDome[]>("m_shieldDomes");
        private static readonly AccessTools.FieldRef<ShieldDomeImageEffect, Texture2D> s_gradient =
            AccessTools.FieldRefAccess<ShieldDomeImageEffect, Texture2D>("m_gradientTex");
        /// <summary>
        /// The byte size of one dome element, so the window's compute buffer matches the layout the
        /// game's shader reads.
        /// </summary>
        private static readonly AccessTools.FieldRef<ShieldDomeImageEffect, int> s_stride =
            AccessTools.FieldRefAccess<ShieldDomeImageEffect, int>("m_ShieldDomeStride");

        // PropertyToID, resolved ONCE.
        private static readonly int s_topLeft = Shader.PropertyToID("_TopLeft");
        private static readonly int s_topRight = Shader.PropertyToID("_TopRight");
        private static readonly int s_bottomLeft = Shader.PropertyToID("_BottomLeft");
        private static readonly int s_bottomRight = Shader.PropertyToID("_BottomRight");
        private static readonly int s_smoothing = Shader.PropertyToID("_Smoothing");
        private static readonly int s_depthFade = Shader.PropertyToID("_DepthFade");
        private static readonly int s_edgeGlow = Shader.PropertyToID("_EdgeGlow");
        private static readonly int s_drawDistance = Shader.PropertyToID("_DrawDistance");
        private static readonly int s_domeBuffer = Shader.PropertyToID("_DomeBuffer");
        private static readonly int s_domeCount = Shader.PropertyToID("_DomeCount");
        private static readonly int s_maxSteps = Shader.PropertyToID("_MaxSteps");
        private static readonly int s_surfaceDistance = Shader.PropertyToID("_SurfaceDistance");
        private static readonly int s_normalBias = Shader.PropertyToID("_NormalBias");
        private static readonly int s_refractStrength = Shader.PropertyToID("_RefractStrength");
        private static readonly int s_colorGradient = Shader.PropertyToID("_ShieldColorGradient");
        private static readonly int s_shieldTime = Shader.PropertyToID("_ShieldTime");
        private static readonly int s_noise = Shader.PropertyToID("_NoiseTexture");
        private static readonly int s_curlNoise = Shader.PropertyToID("_CurlNoiseTexture");
        private static readonly int s_noiseSize = Shader.PropertyToID("_NoiseSize");
        private static readonly int s_curlSize = Shader.PropertyToID("_CurlNoiseSize");
        private static readonly int s_curlStrength = Shader.PropertyToID("_CurlNoiseStrength");
        /// <summary>
        /// Set on the plane clone so the game's pass samples the portal plane's depth in place of
        /// the camera's.
        /// </summary>
        private static readonly int s_cameraDepth = Shader.PropertyToID("_CameraDepthTexture");
        /// <summary>
        /// Identifier of the temporary render texture the command buffer copies the camera target
        /// into.
        /// </summary>
        private static readonly int s_temp = Shader.PropertyToID("_RP_DomeTemp");

        /// <summary>The window camera's dome pass, one command buffer per LDR/HDR (the blit's format).</summary>
        private static readonly List<Slot> s_slots = new List<Slot>();
        /// <summary>
        /// Index 0 is the LDR buffer and index 1 the HDR one; each is shared by all window cameras
        /// of that format.
        /// </summary>
        private static readonly CommandBuffer[] s_cb = new CommandBuffer[2];
        /// <summary>
        /// s_planeMat is the main camera's swapped-in clone, s_gameMat holds the original during
        /// the swap, and s_windowMat is the material both command buffers blit with.
        /// </summary>
        private static Material s_planeMat, s_gameMat, s_windowMat;
        /// <summary>
        /// Only the first count entries returned by Pick are valid; it starts empty and grows in
        /// powers of two.
        /// </summary>
        private static ShieldDomeImageEffect.ShieldDome[] s_stage = new ShieldDomeImageEffect.ShieldDome[0];
        /// <summary>
        /// One flag per format; cleared whenever s_windowMat is rebuilt, so On records that buffer
        /// again.
        /// </summary>
        private static readonly bool[] s_recorded = new bool[2];
        private static ComputeBuffer s_buffer;
        /// <summary>
        /// Cache of the main camera and its dome effect, kept by GameEffect.
        /// </summary>
        private static Camera s_gameCamera;
        private static ShieldDomeImageEffect s_game;

        /// <summary>The effect whose material is swapped for the plane-depth clone right now.</summary>
        private static ShieldDomeImageEffect s_swappedOn;
        private static bool s_installed;
        /// <summary>
        /// Unscaled time after which SlotOf may next prune slots.
        /// </summary>
        private static float s_sweepAt;

        /// <summary>Swaps the game's dome material for a clone that reads the portal plane's depth,
        /// for the length of the game's own pass; the finalizer always swaps it back.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ShieldDomeImageEffect), "OnRenderImage")]
        private static void GameBefore(ShieldDomeImageEffect __instance)
        {
            // Reset first so that after any early return the finalizer finds no swap and leaves
            // the material alone.
            s_swappedOn = null;
            if (!WindowFlags.ShieldDome) return;
            PortalSystem sys = PortalSystem.Instance;
            // Only an effect for which PlaneDepthFor returns a texture is swapped; otherwise
            // original stays null and the game's pass runs unchanged.
            RenderTexture planeDepth = sys != null ? sys.PlaneDepthFor(__instance) : null;
            Material original = planeDepth != null ? s_material(__instance) : null;
            if (original == null) return;
            // The clone is rebuilt when missing or when the game's shader differs; the old one is
            // destroyed first.
            if (s_planeMat == null || s_planeMat.shader != original.shader)
            {
                if (s_planeMat != null) UnityEngine.Object.Destroy(s_planeMat);
                s_planeMat = new Material(original) {hideFlags = HideFlags.DontSave,
                    name = "DorlaVan shield domes, windows flat"};
            }
            // Set on every call, since the depth texture is looked up per effect on each call.
            s_planeMat.SetTexture(s_cameraDepth, planeDepth);
            s_gameMat = original;
            // Writing the clone into the private field makes the game's own OnRenderImage draw
            // with it.
            s_material(__instance) = s_planeMat;
            s_swappedOn = __instance;
            LabPlaneDepth++;
        }

        /// <summary>
        /// A Harmony finalizer runs even when OnRenderImage throws, so the restore below is reached
        /// on that path too.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ShieldDomeImageEffect), "OnRenderImage")]
        private static void GameAfter(ShieldDomeImageEffect __instance)
        {
            // Restores only the instance the prefix swapped, leaving any other effect's material
            // untouched.
            if (s_swappedOn == null || s_swappedOn != __instance) return;
            s_material(__instance) = s_gameMat;
            s_swappedOn = null;
            s_gameMat = null;
        }

        internal static void Install()
        {
            // A second Install is a no-op, so PreCull is subscribed at most once.
            if (s_installed) return;
            s_installed = true;
            Camera.onPreCull += PreCull;
        }

        internal static void Clear()
        {
            if (s_installed) { s_installed = false; Camera.onPreCull -= PreCull; }
            // Detaches from every camera before the buffers are released below.
            for (int i = 0; i < s_slots.Count; i++) Off(s_slots[i]);
            s_slots.Clear();
            for (int i = 0; i < s_cb.Length; i++) { if (s_cb[i] != null) { s_cb[i].Release(); s_cb[i] = null; } }
            if (s_buffer != null) { s_buffer.Release(); s_buffer = null; }
            if (s_windowMat != null) { UnityEngine.Object.Destroy(s_windowMat); s_windowMat = null; }
            if (s_planeMat != null) { UnityEngine.Object.Destroy(s_planeMat); s_planeMat = null; }
            // Dropping the cache makes GameEffect look the effect up again.
            s_gameCamera = null;
            s_game = null;
        }

        private static void PreCull(Camera cam)
        {
            // Cameras that render outside a window render are ignored.
            if (!PortalRenderer.InWindowRender || cam == null) return;
            // With the flag off, every known window camera's pass is detached.
            if (!WindowFlags.ShieldDome) { foreach (Slot s in s_slots) Off(s); return; }
            PortalSystem sys = PortalSystem.Instance;
            if (sys == null || !sys.IsWindowCamera(cam)) return;
            // Fetched before the try so the catch can still detach this slot.
            Slot slot = SlotOf(cam);
            try
            {
                int count = Pick(sys, cam, out ShieldDomeImageEffect game);
                // With no domes staged the pass is detached, so a stale pass is not drawn.
                if (count == 0) { Off(slot); return; }
                Fill(game, cam, count);
                On(slot, cam);
                LabWindowPasses++;
            }
            catch (Exception ex) { Off(slot); WindowLog.WarnEvery("FarShieldDome", 10f, "Win.ShieldDome: the window's dome pass failed: " + ex.Message); }
        }

        private static Slot SlotOf(Camera cam)
        {
            // Matched by identity; each camera gets one slot.
            foreach (Slot s in s_slots) if (ReferenceEquals(s.Cam, cam)) return s;
            // Pruning runs only when a new camera appears, at most once every ten seconds; Unity's
            // == reports destroyed cameras as null.
            if (Time.unscaledTime >= s_sweepAt)
            {
                s_sweepAt = Time.unscaledTime + 10f;
                for (int i = s_slots.Count - 1; i >= 0; i--) if (s_slots[i].Cam == null) s_slots.RemoveAt(i);
            }
            Slot fresh = new Slot { Cam = cam };
            s_slots.Add(fresh);
            return fresh;
        }

        private static ShieldDomeImageEffect GameEffect(PortalSystem sys)
        {
            Camera main = sys.MainForWindows;
            // Looks again when the main camera changes; if the effect is missing, retries on every
            // 60th frame (frame 120 yes, 121 no).
            if (!ReferenceEquals(main, s_gameCamera) || (s_game == null && main != null && (Time.frameCount % 60) == 0))
            {
                s_gameCamera = main;
                s_game = main != null ? main.GetComponent<ShieldDomeImageEffect>() : null;
            }
            return s_game;
        }

        /// <summary>Stages the game's domes that can reach the window camera and returns their count.</summary>
        private static int Pick(PortalSystem sys, Camera cam, out ShieldDomeImageEffect game)
        {
            game = GameEffect(sys);
            // A missing or disabled effect yields zero, which makes PreCull detach the pass.
            if (game == null || !game.isActiveAndEnabled) return 0;
            ShieldDomeImageEffect.ShieldDome[] all = s_domes(game);
            PortalWindow window = sys.RenderingWindow;
            if (all == null || all.Length == 0 || window == null || window.Partner == null) return 0;
            // Grows to the next power of two, so 5 domes allocate 8 entries and 6 to 8 domes then
            // reuse them.
            if (s_stage.Length < all.Length) s_stage = new ShieldDomeImageEffect.ShieldDome[Mathf.NextPowerOfTwo(all.Length)];
            PortalFrame frame = window.Partner.Frame;
            Vector3 eye = cam.transform.position;
            // The half-diagonal bounds the window's corners around its centre; a half size of
            // (1.5, 2) gives 2.5.
            float halfDiag = frame.HalfSize.magnitude;
            float slack = game.m_smoothing + SurfaceSlack;
            float limit = game.m_drawDistance;
            int count = 0;
            for (int i = 0; i < all.Length; i++)
            {
                ShieldDomeImageEffect.ShieldDome d = all[i];
                if (d.radius <= 0f) continue;
                // Drops domes whose nearest surface is beyond the draw distance: eye 110 away,
                // radius 10, slack 0.75 gives 99.25, kept under a limit of 100.
                if (Vector3.Distance(eye, d.position) - d.radius - slack > limit) continue;
                if (!OneSide(eye, frame.Center, halfDiag, d.position, d.radius, slack)) { LabDomesLeftOut++; continue; }
                s_stage[count++] = d;
            }
            return count;
        }

        /// <summary>Whether a dome is kept for the window's pass, judged against the eye and the
        /// window's centre.</summary>
        private static bool OneSide(Vector3 eye, Vector3 center, float open, Vector3 c, float r, float slack)
        {
            // The dome's radius shrunk by the slack, the inside region counted as surely within
            // the dome.
            float grey = r - slack;
            // With the eye inside that region, the dome is kept only if the whole window, centre
            // plus half-diagonal, lies inside too: grey 9, centre 5 away, open 2.5 gives 7.5,
            // kept.
            if (grey > 0f && (eye - c).sqrMagnitude < grey * grey)
                return Vector3.Distance(center, c) + open < grey;
            // Otherwise it is kept only if the eye-to-window segment, widened by the
            // half-diagonal, stays clear of the padded sphere: distance 15, open 2.5 gives 12.5,
            // above 11 for r 10 and slack 1, kept.
            return DistanceToSegment(c, eye, center) - open > r + slack;
        }

        /// <summary>The distance from a point to the segment a-b.</summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            // t is the projection of p onto a-b clamped to [0, 1]; a near-zero segment uses a. For
            // a at origin, b (10,0,0), p (4,3,0): t 0.4, nearest (4,0,0), distance 3.
            float t = len > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
            return Vector3.Distance(p, a + ab * t);
        }

        private static void Fill(ShieldDomeImageEffect game, Camera cam, int n)
        {
            // A clone of the game's material, rebuilt only when the game's shader changes.
            Material src = s_material(game);
            // If the game's material is null while a clone exists, the old clone is kept and
            // reused.
            if (s_windowMat == null || (src != null && s_windowMat.shader != src.shader))
            {
                // Thrown only when no clone can be made; PreCull catches it and detaches the pass.
                if (src == null) throw new InvalidOperationException("the game's dome material is missing");
                if (s_windowMat != null) UnityEngine.Object.Destroy(s_windowMat);
                s_windowMat = new Material(src) {hideFlags = HideFlags.DontSave,
                    name = "DorlaVan window shield domes"};
                // The buffers refer to the old clone, so they are recorded again.
                for (int i = 0; i < s_cb.Length; i++) s_cb[i]?.Clear();
                s_recorded[0] = s_recorded[1] = false;
            }
            Material m = s_windowMat;
            // The four view corners, through the window camera.
            m.SetVector(s_topLeft, cam.ViewportPointToRay(new Vector3(0f, 1f, 0f)).direction);
            m.SetVector(s_topRight, cam.ViewportPointToRay(new Vector3(1f, 1f, 0f)).direction);
            m.SetVector(s_bottomLeft, cam.ViewportPointToRay(new Vector3(0f, 0f, 0f)).direction);
            m.SetVector(s_bottomRight, cam.ViewportPointToRay(new Vector3(1f, 0f, 0f)).direction);

            m.SetFloat(s_smoothing, game.m_smoothing);
            m.SetFloat(s_depthFade, game.m_depthFadeDistance);
            m.SetFloat(s_edgeGlow, game.m_edgeGlowDistance);
            m.SetFloat(s_drawDistance, game.m_drawDistance);
            m.SetTexture(s_colorGradient, s_gradient(game));
            m.SetFloat(s_shieldTime, Time.time);
            m.SetTexture(s_noise, game.m_noiseTexture);
            m.SetTexture(s_curlNoise, game.m_curlNoiseTexture);
            m.SetFloat(s_noiseSize, game.m_noiseSize);
            m.SetFloat(s_curlSize, game.m_curlSize);
            m.SetFloat(s_curlStrength, game.m_curlStrength);

            // The march steps follow the quality setting's lod (32 + lod * 32).
            GraphicsSettingsManager gs = GraphicsSettingsManager.Instance;
            // A lod of 2 gives 96 steps; without a settings manager it is 32.
            m.SetInt(s_maxSteps, 32 + (gs != null ? gs.ActiveSettings.m_lod : 0) * 32);

            m.SetFloat(s_surfaceDistance, game.m_surfaceDistance);
            m.SetFloat(s_normalBias, game.m_normalBias);
            m.SetFloat(s_refractStrength, game.m_refractStrength);

            int stride = s_stride(game);
            // Recreated when too small or when the element stride changes; sizing to the stage's
            // capacity lets counts up to that capacity reuse it.
            if (s_buffer == null || s_buffer.count < n || s_buffer.stride != stride)
            {
                s_buffer?.Release();
                s_buffer = new ComputeBuffer(Mathf.Max(n, s_stage.Length), stride, ComputeBufferType.Structured);
            }
            // Copies only the first n staged domes to the start of the buffer.
            s_buffer.SetData(s_stage, 0, 0, n);
            m.SetBuffer(s_domeBuffer, s_buffer);
            m.SetInt(s_domeCount, n);
        }

        private static void On(Slot slot, Camera cam)
        {
            bool hdr = cam.allowHDR;
            // A camera whose HDR setting changed is detached from the other format's buffer before
            // attaching this one.
            if (slot.Attached && slot.Hdr != hdr) Off(slot);
            int slotIx = hdr ? 1 : 0;
            if (s_cb[slotIx] == null) s_cb[slotIx] = new CommandBuffer { name = "DorlaVan window shield domes" };

            // Recorded once per clone; attaching it is free.
            if (!s_recorded[slotIx])
            {
                CommandBuffer c = s_cb[slotIx];
                c.Clear();
                // Width and height of -1 take the camera's pixel size; no depth buffer is
                // allocated.
                c.GetTemporaryRT(s_temp, -1, -1, 0, FilterMode.Bilinear, hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
                // The target is copied out first so the dome blit reads from the copy and writes
                // back into the camera target, using pass 0.
                c.Blit(BuiltinRenderTextureType.CameraTarget, s_temp);
                c.Blit(s_temp, BuiltinRenderTextureType.CameraTarget, s_windowMat, 0);
                c.ReleaseTemporaryRT(s_temp);
                s_recorded[slotIx] = true;
            }
            // Attached guards against adding the same buffer to a camera twice; Hdr records which
            // buffer Off must remove.
            if (!slot.Attached)
            {
                cam.AddCommandBuffer(Event, s_cb[slotIx]);
                slot.Attached = true;
                slot.Hdr = hdr;
            }
            // The dome shader reads scene depth, so the camera must produce it.
            if ((cam.depthTextureMode & DepthTextureMode.Depth) == 0) cam.depthTextureMode |= DepthTextureMode.Depth;
        }

        private static void Off(Slot slot)
        {
            // Safe to call on a detached slot; nothing happens.
            if (!slot.Attached) return;
            slot.Attached = false;
            // Uses the format recorded at attach time, so the buffer removed is the one that was
            // added.
            CommandBuffer c = s_cb[slot.Hdr ? 1 : 0];
            // A destroyed camera or released buffer is skipped; the slot is still marked detached.
            if (slot.Cam != null && c != null) slot.Cam.RemoveCommandBuffer(Event, c);
        }

        /// <summary>
        /// Per-camera record of whether a dome buffer is attached and which format it used.
        /// </summary>
        private sealed class Slot { public Camera Cam; public bool Attached; public bool Hdr; }
    }
}
