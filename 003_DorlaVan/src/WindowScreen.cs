/*
 * Draws a window's view without a camera, all through one reused command buffer. Render clears it
 * and records four steps in order: the far side's bodies into the G-buffer and depth, the sun's
 * casters into one atlas tile per cascade, a full-screen lighting pass into three outputs, then
 * the fog through a copy of the colour, and executes it once. The G-buffer, atlas and fog copy are
 * kept between renders and made anew only when their size or format changes. Static counters add
 * up each stage's main-thread time for DescribeProf, and AddAmbient fills the property blocks of
 * the bodies drawn into the G-buffer.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    /// <summary>
    /// Win.Virtual's screen pass: a window's view drawn with no camera. The content records the far side's
    /// bodies into a G-buffer and its sun shadow casters into a cascade atlas fitted to the virtual eye; one
    /// full-screen pass of the WindowScreen shader lights the G-buffer with the sun, its shadows, the ambient
    /// and the reflection probe there, and writes the view's colour, linear depth and normals; the game's fog
    /// is laid over the colour last.
    /// </summary>
    public sealed class WindowScreen : IDisposable
    {
        /// <summary>
        /// The lighting pass is found by this name; a shader without it leaves Ready false, so
        /// Render declines every view.
        /// </summary>
        const string LightPassName = "LIGHT";
        /// <summary>
        /// Albedo, specular, normal and emission, in that slot order; EnsureTargets picks their
        /// formats.
        /// </summary>
        const int GBuffers = 4;

        readonly Shader _shader;
        readonly Material _mat;
        /// <summary>
        /// Stays -1 when the shader is missing or unsupported, or when Material.FindPass finds no
        /// pass by that name.
        /// </summary>
        readonly int _lightPass = -1;
        /// <summary>
        /// Cleared before recording and again after execution, so no command from one render
        /// carries into the next.
        /// </summary>
        readonly CommandBuffer _cb = new CommandBuffer { name = "DorlaVan window screen" };
        readonly RenderTexture[] _gbuffer = new RenderTexture[GBuffers];
        readonly RenderTargetIdentifier[] _gbufferIds = new RenderTargetIdentifier[GBuffers];
        /// <summary>
        /// The lighting pass's outputs in slot order: colour, linear depth, normals.
        /// </summary>
        readonly RenderTargetIdentifier[] _outIds = new RenderTargetIdentifier[3];
        /// <summary>
        /// The view's four corner rays, refilled on each render and handed to the content's fog.
        /// </summary>
        readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// The atlas follows the size the shadow fit asks for; the fog copy follows the colour
        /// target's size and format.
        /// </summary>
        RenderTexture _depth, _atlas, _fogTemp;
        bool _disposed;

        /// <summary>The shadows fitted to each virtual view, from the game camera's captured cascades.</summary>
        public readonly WindowScreenShadows Shadows = new WindowScreenShadows();

        /// <summary>Draws recorded by the last render.</summary>
        public int LastDraws;

        /// <summary>Summed milliseconds per stage: body, casters, lighting, the content's maps and core objects.</summary>
        public static readonly double[] LabProf = new double[5];
        public static long LabProfRenders;
        /// <summary>
        /// Turns Stopwatch ticks into milliseconds: at a frequency of 10,000,000 ticks a second one
        /// tick is 0.0001 ms.
        /// </summary>
        public static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

        static readonly int s_gbuffer0 = Shader.PropertyToID("_RP_ScreenGBuffer0");
        static readonly int s_gbuffer1 = Shader.PropertyToID("_RP_ScreenGBuffer1");
        static readonly int s_gbuffer2 = Shader.PropertyToID("_RP_ScreenGBuffer2");
        static readonly int s_gbuffer3 = Shader.PropertyToID("_RP_ScreenGBuffer3");
        static readonly int s_depthTex = Shader.PropertyToID("_RP_ScreenDepth");
        static readonly int s_atlasTex = Shader.PropertyToID("_RP_ScreenShadows");
        static readonly int s_worldToShadow = Shader.PropertyToID("_RP_ScreenWorldToShadow");
        static readonly int s_splitSpheres = Shader.PropertyToID("_RP_ScreenSplitSpheres");
        static readonly int s_splitSqRadii = Shader.PropertyToID("_RP_ScreenSplitSqRadii");
        static readonly int s_shadowData = Shader.PropertyToID("_RP_ScreenShadowData");
        static readonly int s_cascades = Shader.PropertyToID("_RP_ScreenCascades");
        static readonly int s_sunDir = Shader.PropertyToID("_RP_ScreenSunDir");
        static readonly int s_sunColor = Shader.PropertyToID("_RP_ScreenSunColor");
        static readonly int s_invViewProj = Shader.PropertyToID("_RP_ScreenInvViewProj");
        static readonly int s_eye = Shader.PropertyToID("_RP_ScreenEye");
        static readonly int s_clip = Shader.PropertyToID("_RP_ScreenClip");
        static readonly int s_probe = Shader.PropertyToID("_RP_ScreenProbe");
        static readonly int s_probeHdr = Shader.PropertyToID("_RP_ScreenProbeHDR");
        static readonly int s_hasProbe = Shader.PropertyToID("_RP_ScreenHasProbe");
        static readonly int s_shAr = Shader.PropertyToID("unity_SHAr");
        static readonly int s_shAg = Shader.PropertyToID("unity_SHAg");
        static readonly int s_shAb = Shader.PropertyToID("unity_SHAb");
        static readonly int s_shBr = Shader.PropertyToID("unity_SHBr");
        static readonly int s_shBg = Shader.PropertyToID("unity_SHBg");
        static readonly int s_shBb = Shader.PropertyToID("unity_SHBb");
        static readonly int s_shC = Shader.PropertyToID("unity_SHC");
        static readonly int s_shArArray = Shader.PropertyToID("unity_SHArArray");
        static readonly int s_shAgArray = Shader.PropertyToID("unity_SHAgArray");
        static readonly int s_shAbArray = Shader.PropertyToID("unity_SHAbArray");
        /// <summary>
        /// Shared by every instance and only ever grown, so instanced draws do not allocate a new
        /// array each time.
        /// </summary>
        static Vector4[] s_ambientArray = new Vector4[0];

        public WindowScreen(Shader shader)
        {
            _shader = shader;
            // With no material the lighting pass stays -1, so Ready is false and the caller
            // renders the view through a camera.
            if (shader == null || !shader.isSupported) return;
            _mat = new Material(shader) { name = "DorlaVan window screen", hideFlags = HideFlags.HideAndDontSave };
            _lightPass = _mat.FindPass(LightPassName);
        }

        /// <summary>The shader is supported and has its lighting pass.</summary>
        public bool Ready => !_disposed && _mat != null && _lightPass >= 0;

        /// <summary>The G-buffer and the shadow atlas are held.</summary>
        public bool HasTargets => _gbuffer[0] != null || _atlas != null;

        /// <summary>
        /// Draws the view into color, depth and normal (all of the view's rect size). False, with why, when the
        /// view cannot be drawn here: the caller then renders it through a camera.
        /// </summary>
        public bool Render(in VirtualView v, IWindowScreenContent content, RenderTexture color, RenderTexture depth,
            RenderTexture normal, out string why)
        {
            why = null;
            LastDraws = 0;
            if (!Ready) { why = "no WindowScreen shader"; return false; }
            if (content == null || color == null || depth == null || normal == null) { why = "no content or no targets"; return false; }
            // The G-buffer takes the colour target's size; depth and normal are expected to match
            // it.
            int w = color.width, h = color.height;
            // Keeps the existing G-buffer when the size is unchanged, otherwise makes it anew.
            if (!EnsureTargets(w, h)) { why = "the G-buffer could not be made"; return false; }

            long t0 = Stopwatch.GetTimestamp();
            // The same projection is inverted in RecordLight, so the positions the lighting pass
            // rebuilds from depth agree with how the bodies were drawn.
            var proj = PortalMath.Scissor(v.Rect) * v.Oblique;
            _cb.Clear();
            for (int i = 0; i < GBuffers; i++) _gbufferIds[i] = _gbuffer[i];
            // All four G-buffer slots and the depth are cleared together before the bodies are
            // recorded.
            _cb.SetRenderTarget(_gbufferIds, _depth);
            _cb.ClearRenderTarget(true, true, Color.clear);
            _cb.SetViewProjectionMatrices(v.View, proj);
            int draws = content.RecordBody(_cb, in v);
            long t1 = Stopwatch.GetTimestamp();

            Light sun = content.Sun;
            // Casters are recorded only for a sun WindowScreenShadows.Casting accepts and a
            // positive shadow distance; otherwise the lighting pass gets zero cascades.
            bool shadows = WindowScreenShadows.Casting(sun) && v.ShadowDistance > 0f;
            if (shadows) draws += RecordCasters(in v, content, sun);
            long t2 = Stopwatch.GetTimestamp();

            // Lighting must come before the fog, because the fog reads the colour the lighting
            // writes.
            RecordLight(in v, proj, content, sun, shadows, color, depth, normal);
            RecordFog(in v, content, color);
            Graphics.ExecuteCommandBuffer(_cb);
            _cb.Clear();
            long t3 = Stopwatch.GetTimestamp();

            // The three spans are body recording, caster recording, and lighting plus fog
            // recording with the execution; all are main-thread times.
            LabProf[0] += (t1 - t0) * TickMs;
            LabProf[1] += (t2 - t1) * TickMs;
            LabProf[2] += (t3 - t2) * TickMs;
            LabProfRenders++;
            LastDraws = draws;
            return true;
        }

        // The sun's casters, one cascade tile of the atlas after the other.
        int RecordCasters(in VirtualView v, IWindowScreenContent content, Light sun)
        {
            // The map size is raised to at least 256: a content size of 128 fits as 256.
            Shadows.Fit(in v, sun, Mathf.Max(256, content.ShadowMapSize));
            // No cascades fitted means no caster draws.
            if (Shadows.Count <= 0) return 0;
            // The atlas is made again only when the fitted atlas size differs from the one held.
            if (_atlas == null || _atlas.width != Shadows.AtlasW || _atlas.height != Shadows.AtlasH)
            {
                if (_atlas != null) PortalMath.Kill(_atlas);
                _atlas = new RenderTexture(Shadows.AtlasW, Shadows.AtlasH, 24, RenderTextureFormat.Shadowmap) { name = "DorlaVan window screen shadows" };
            }
            int draws = 0;
            _cb.SetRenderTarget(_atlas);
            // Clears depth only; a shadow map holds no colour.
            _cb.ClearRenderTarget(true, false, Color.clear);
            for (int i = 0; i < Shadows.Count; i++)
            {
                Rect r = Shadows.Viewport[i];
                // The tile's normalized rect in pixels: (0.5, 0, 0.5, 0.5) on a 4096×4096 atlas
                // gives (2048, 0, 2048, 2048).
                _cb.SetViewport(new Rect(r.x * _atlas.width, r.y * _atlas.height, r.width * _atlas.width, r.height * _atlas.height));
                _cb.SetViewProjectionMatrices(Shadows.CasterView[i], Shadows.CasterProj[i]);
                draws += content.RecordCasters(_cb, in v, in Shadows.Cascades[i]);
            }
            return draws;
        }

        // The lighting pass: G-buffer, shadows, ambient and probe in; colour, linear depth and normals out.
        void RecordLight(in VirtualView v, Matrix4x4 proj, IWindowScreenContent content, Light sun, bool shadows,
            RenderTexture color, RenderTexture depth, RenderTexture normal)
        {
            // Textures are bound through the command buffer, so they take effect when it runs;
            // material values are set at once on the single material.
            _cb.SetGlobalTexture(s_gbuffer0, _gbuffer[0]);
            _cb.SetGlobalTexture(s_gbuffer1, _gbuffer[1]);
            _cb.SetGlobalTexture(s_gbuffer2, _gbuffer[2]);
            _cb.SetGlobalTexture(s_gbuffer3, _gbuffer[3]);
            _cb.SetGlobalTexture(s_depthTex, _depth);
            // The inverse view-projection lets the pass rebuild a world position from a screen
            // position and its depth.
            _mat.SetMatrix(s_invViewProj, (proj * v.View).inverse);
            _mat.SetVector(s_eye, v.Eye);
            _mat.SetVector(s_clip, new Vector4(v.Near, v.Far, 0f, 0f));
            // A missing or disabled sun gets an upward direction and black colour, so the sun adds
            // no light.
            bool lit = sun != null && sun.isActiveAndEnabled;
            _mat.SetVector(s_sunDir, lit ? -sun.transform.forward : Vector3.up);
            _mat.SetColor(s_sunColor, lit ? sun.color * sun.intensity : Color.black);
            _mat.SetInt(s_cascades, shadows ? Shadows.Count : 0);
            // The atlas and cascade data are uploaded only when shadows are on; otherwise only the
            // zero cascade count goes to the material.
            if (shadows)
            {
                _cb.SetGlobalTexture(s_atlasTex, _atlas);
                _mat.SetMatrixArray(s_worldToShadow, Shadows.WorldToShadow);
                _mat.SetVectorArray(s_splitSpheres, Shadows.SplitSpheres);
                _mat.SetVector(s_splitSqRadii, Shadows.SplitSqRadii);
                _mat.SetVector(s_shadowData, Shadows.ShadowData);
            }
            ReflectionProbe probe = content.Probe(in v);
            // A probe counts only when it has a texture.
            bool hasProbe = probe != null && probe.texture != null;
            _mat.SetFloat(s_hasProbe, hasProbe ? 1f : 0f);
            if (hasProbe)
            {
                _mat.SetTexture(s_probe, probe.texture);
                _mat.SetVector(s_probeHdr, probe.textureHDRDecodeValues);
            }
            _outIds[0] = color;
            _outIds[1] = depth;
            _outIds[2] = normal;
            // The depth attachment is taken from the colour target.
            _cb.SetRenderTarget(_outIds, color);
            // Identity matrices so the full-screen triangle's vertices are used as given.
            _cb.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            _cb.DrawMesh(WindowComposite.FullScreenTriangle, Matrix4x4.identity, _mat, 0, _lightPass);
        }

        // The game's fog over the colour, by the view's corner rays.
        void RecordFog(in VirtualView v, IWindowScreenContent content, RenderTexture color)
        {
            Matrix4x4 toWorld = Matrix4x4.Rotate(v.Rotation);
            // Horizontal half-extent from the aspect: FOV 60° gives tanY ≈ 0.577, and 1600×900
            // gives tanX ≈ 1.026; Max(1, Height) guards a zero height.
            float tanY = Mathf.Tan(v.FieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * v.Width / Mathf.Max(1f, v.Height);
            Rect r = v.Rect;
            // The corners run top-left, top-right, bottom-left, bottom-right, with yMax the top
            // edge.
            _corners[0] = Ray(toWorld, r.xMin, r.yMax, tanX, tanY);
            _corners[1] = Ray(toWorld, r.xMax, r.yMax, tanX, tanY);
            _corners[2] = Ray(toWorld, r.xMin, r.yMin, tanX, tanY);
            _corners[3] = Ray(toWorld, r.xMax, r.yMin, tanX, tanY);
            Material fog = content.Fog(in v, _corners, out int pass);
            // Content with no fog material leaves the colour as the lighting wrote it.
            if (fog == null) return;
            if (_fogTemp == null || _fogTemp.width != color.width || _fogTemp.height != color.height || _fogTemp.format != color.format)
            {
                if (_fogTemp != null) PortalMath.Kill(_fogTemp);
                _fogTemp = new RenderTexture(color.width, color.height, 0, color.format) { name = "DorlaVan window screen fog" };
            }
            // The colour is first copied, so the fog pass reads the copy while it writes the
            // colour.
            _cb.Blit(color, _fogTemp);
            _cb.Blit(_fogTemp, color, fog, pass);
        }

        // The world direction through a point of the screen, given in viewport units.
        static Vector3 Ray(Matrix4x4 toWorld, float u, float v, float tanX, float tanY)
            => toWorld.MultiplyVector(new Vector3((2f * u - 1f) * tanX, (2f * v - 1f) * tanY, 1f));

        bool EnsureTargets(int w, int h)
        {
            // A change in size releases every G-buffer target and depth before new ones are made.
            if (_gbuffer[0] != null && _gbuffer[0].width == w && _gbuffer[0].height == h) return true;
            ReleaseGBuffer();
            try
            {
                _gbuffer[0] = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "DorlaVan screen albedo" };
                _gbuffer[1] = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32) { name = "DorlaVan screen specular" };
                _gbuffer[2] = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB2101010) { name = "DorlaVan screen normal" };
                _gbuffer[3] = new RenderTexture(w, h, 0, RenderTextureFormat.DefaultHDR) { name = "DorlaVan screen emission" };
                _depth = new RenderTexture(w, h, 24, RenderTextureFormat.Depth) { name = "DorlaVan screen depth" };
                return true;
            }
            catch (Exception)
            {
                // Any target that fails to be made releases the ones already made, so the G-buffer
                // is held whole or not at all.
                ReleaseGBuffer();
                return false;
            }
        }

        void ReleaseGBuffer()
        {
            for (int i = 0; i < GBuffers; i++)
            {
                if (_gbuffer[i] != null) PortalMath.Kill(_gbuffer[i]);
                _gbuffer[i] = null;
            }
            if (_depth != null) PortalMath.Kill(_depth);
            _depth = null;
        }

        /// <summary>Lets the G-buffer, the atlas and the fog copy go (Win.Virtual turned off).</summary>
        public void ReleaseTargets()
        {
            ReleaseGBuffer();
            if (_atlas != null) PortalMath.Kill(_atlas);
            if (_fogTemp != null) PortalMath.Kill(_fogTemp);
            _atlas = _fogTemp = null;
        }

        /// <summary>
        /// The ambient of a body drawn into the screen's G-buffer: the scene's flat ambient as the constant
        /// band of the probe coefficients, per instance for n instanced draws.
        /// </summary>
        public static void AddAmbient(MaterialPropertyBlock block, int n)
        {
            Color a = RenderSettings.ambientLight;
            // In linear colour space the ambient colour is converted to linear before use.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) a = a.linear;
            // The ambient goes only in the w component of the first-band vectors, with every other
            // coefficient zero, so the probe lighting evaluates to the flat ambient in any
            // direction.
            var r = new Vector4(0f, 0f, 0f, a.r);
            var g = new Vector4(0f, 0f, 0f, a.g);
            var b = new Vector4(0f, 0f, 0f, a.b);
            block.SetVector(s_shAr, r);
            block.SetVector(s_shAg, g);
            block.SetVector(s_shAb, b);
            block.SetVector(s_shBr, Vector4.zero);
            block.SetVector(s_shBg, Vector4.zero);
            block.SetVector(s_shBb, Vector4.zero);
            block.SetVector(s_shC, Vector4.zero);
            if (n <= 0) return;
            // Grows to the next power of two: n = 5 gives 8. Slots past n keep older values.
            if (s_ambientArray.Length < n) s_ambientArray = new Vector4[Mathf.NextPowerOfTwo(n)];
            for (int i = 0; i < n; i++) s_ambientArray[i] = r;
            block.SetVectorArray(s_shArArray, s_ambientArray);
            for (int i = 0; i < n; i++) s_ambientArray[i] = g;
            block.SetVectorArray(s_shAgArray, s_ambientArray);
            for (int i = 0; i < n; i++) s_ambientArray[i] = b;
            block.SetVectorArray(s_shAbArray, s_ambientArray);
        }

        /// <summary>Mean milliseconds per render of each stage.</summary>
        public static string DescribeProf()
        {
            // Guards the division by a render count of zero.
            if (LabProfRenders == 0) return "window screen: no renders";
            double n = LabProfRenders;
            return $"window screen per render (ms, {LabProfRenders} renders): body {LabProf[0] / n:0.000} casters {LabProf[1] / n:0.000} " +
                $"light {LabProf[2] / n:0.000}, content maps {LabProf[3] / n:0.000} core {LabProf[4] / n:0.000}";
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            ReleaseTargets();
            _cb.Release();
            Shadows.Clear();
            if (_mat != null) PortalMath.Kill(_mat);
        }
    }
}
