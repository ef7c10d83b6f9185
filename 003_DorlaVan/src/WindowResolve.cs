#nullable enable
// WindowResolve: turns the window's captured partner view (color, depth and, when present,
// normal) into the window's look-through view with one full-screen pass per window per frame.
// The pass marches through the cache's own view-projection, testing the captured depth, and
// writes this window's color, depth and normal textures (sized to the on-screen opening rect).
// The sole fallback is RENDER FAILURE (shader missing or unsupported, draw error): then the
// window shows its flat reprojection.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    public sealed class WindowResolve : IWindowResolve
    {
        private readonly WindowPipelineSettings _settings;
        private readonly Shader _shader;
        private readonly Material? _mat;
        private readonly bool _ok;
        private bool _disposed;

        private static Mesh? s_triangle;

        private readonly MaterialPropertyBlock _props = new MaterialPropertyBlock();
        private readonly CommandBuffer _cb = new CommandBuffer { name = "DorlaVan window resolve" };
        private readonly RenderTargetIdentifier[] _mrt3 = new RenderTargetIdentifier[3];
        private readonly List<RenderTexture> _out = new List<RenderTexture>(16);
        private readonly List<WindowState> _resolved = new List<WindowState>(16);

        private int _count;
        /// <summary>
        /// Starts far in the past so ResolvesLastFrame reads 0 before any frame has run.
        /// </summary>
        private int _countFrame = -100;
        private bool _failedLogged;

        /// <summary>Linear resolution scale applied to the main camera's pixel size.</summary>
        internal float Resolution = 1f;

        public WindowResolve(WindowPipelineSettings settings, Shader shader)
        {
            _settings = settings ?? new WindowPipelineSettings();
            _shader = shader;
            try
            {
                // The pass writes three targets at once (color, depth, normal), so fewer than
                // three MRT slots leaves the resolve off.
                if (shader != null && shader.isSupported && SystemInfo.supportedRenderTargetCount >= 3)
                {
                    _mat = new Material(shader) { name = "DorlaVanResolve", hideFlags = HideFlags.HideAndDontSave };
                    // A material without the pass stays allocated but Ready reports false, so
                    // Resolve never draws with it.
                    _ok = _mat.FindPass(WindowPasses.ResolvePassName) >= 0;
                    if (!_ok) WindowLog.Warn("WindowResolve: the shader has no RESOLVE pass (Win.Resolve stays off).");
                }
            }
            catch (Exception ex)
            {
                _ok = false;
                WindowLog.Warn("WindowResolve: shader unusable (Win.Resolve stays off): " + ex.Message);
            }
        }

        /// <summary>Shader compiled and in use.</summary>
        public bool Ready => _ok && !_disposed && _mat != null;

        /// <summary>Windows whose resolve succeeded in the last frame.</summary>
        public int ResolvesLastFrame => _countFrame < Time.frameCount - 1 ? 0 : _count;

        private static Mesh Triangle()
        {
            // The one full-screen clip-space triangle: preserves per-pixel varyings, one
            // full-screen pass.
            if (s_triangle != null) return s_triangle;
            s_triangle = new Mesh { name = "DorlaVanFullScreenTriangle", hideFlags = HideFlags.HideAndDontSave };
            // Corners at -1 and 3 make one triangle whose inner part covers the whole [-1, 1] clip
            // square.
            s_triangle.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(-1f, 3f, 0f), new Vector3(3f, -1f, 0f) };
            s_triangle.triangles = new[] { 0, 1, 2 };
            // The huge bounds keep the mesh from ever being culled.
            s_triangle.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);  // always in frustum
            // This drops the CPU copy, so the mesh can no longer be read or edited afterwards.
            s_triangle.UploadMeshData(true);
            return s_triangle;
        }

        public void BeginFrame()
        {
            // Detach last frame's outputs before they go back to the pool, so no window keeps
            // textures that may be handed out again.
            for (int i = 0; i < _resolved.Count; i++)
            {
                var s = _resolved[i];
                s.ResolvedColor = s.ResolvedDepth = null!;
                s.ResolvedNormal = null;
            }
            _resolved.Clear();
            for (int i = 0; i < _out.Count; i++)
            {
                // Outputs live exactly one frame; everything tracked by the last Resolve calls
                // returns to the pool here.
                WindowRTPool.Return(_out[i]);
            }
            _out.Clear();
            if (_countFrame != Time.frameCount) { _countFrame = Time.frameCount; _count = 0; }
        }

        /// <summary>
        /// Rounds up to a multiple of 16, never below 16; the 0.001 keeps float noise from adding a
        /// block. For example, 100 px gives 112, 32.0005 px gives 32 and 5 px gives 16.
        /// </summary>
        private static int Ceil16(float px) => Mathf.Max(16, (Mathf.CeilToInt(px - 0.001f) + 15) / 16 * 16);

        public bool Resolve(WindowState s, in WindowFrameContext ctx)
        {
            if (!Ready || s == null || !s.Cache.Valid || ctx.Main == null) return false;
            var win = s.Window;
            if (win == null || win.Partner == null) return false;
            var cache = s.Cache;      // WindowCapture satisfied this window earlier this frame

            var mc = ctx.Main;
            int fbw = Mathf.Max(16, Mathf.RoundToInt(mc.pixelWidth * Resolution));
            int fbh = Mathf.Max(16, Mathf.RoundToInt(mc.pixelHeight * Resolution));

            // Resolve rect: screen-space quantized rect covering the opening (or the window
            // rect when there is none); resolver textures are rect sized.
            var opening = s.OpeningRect.width > 0f && s.OpeningRect.height > 0f ? s.OpeningRect : s.Rect;
            var rect = PortalRenderer.QuantizeOnScreen(opening, fbw, fbh, 32);
            // A rect entirely off screen gives nothing to resolve.
            if (rect.width <= 0f || rect.height <= 0f) return false;

            // Per-window cost scale: only applies when this frame's params are current; below 1
            // the output size is quantized to 16 pixels.
            float ws = s.ParamsFrame == ctx.Frame
                ? Mathf.Clamp(s.Params.ResolutionScale, 0.1f, 1f)
                : 1f;
            // At full scale the size matches the rect's pixels exactly; any smaller scale goes
            // through Ceil16.
            int rw = Mathf.Approximately(ws, 1f)
                ? Mathf.Max(1, Mathf.RoundToInt(rect.width * fbw))
                : Ceil16(rect.width * fbw * ws);       // 16-PIXEL quantization of the scaled size
            int rh = Mathf.Approximately(ws, 1f)
                ? Mathf.Max(1, Mathf.RoundToInt(rect.height * fbh))
                : Ceil16(rect.height * fbh * ws);

            RenderTexture? rtc = null, rtd = null, rtn = null;
            bool mrt = false;
            try
            {
                rtc = WindowRTPool.Get(rw, rh, 0, mc.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default);
                rtd = WindowRTPool.Get(rw, rh, 0, RenderTextureFormat.RFloat);
                rtd.filterMode = WindowFlags.PointDepth ? FilterMode.Point : FilterMode.Bilinear;
                mrt = cache.Normal != null && cache.Normal.IsCreated();
                // The normal target is always allocated; it is only published when the cache
                // carries normals.
                rtn = WindowRTPool.Get(rw, rh, 0, RenderTextureFormat.ARGB2101010);

                var P = s.Window.Partner.Frame;                     // partner frame
                var M = PortalMath.View(s.Window.Frame, P, ctx.Eye, out var _);
                var Pm = mc.nonJitteredProjectionMatrix;
                // off-center projection terms at this camera's crop
                var projP = new Vector4(Pm.m00, Pm.m11, Pm.m02 + 2f * ctx.Jitter.x, Pm.m12 + 2f * ctx.Jitter.y);
                var eyeP = M.MultiplyPoint3x4(ctx.Eye);
                var fwdP = M.MultiplyVector(ctx.Forward).normalized;
                var nP = P.Forward;      // the partner exit plane's normal
                // Plane as (n, d) with d = -dot(n, center), so dot(n, x) + d is zero on the exit
                // plane and positive on the side n points to.
                var exitPlane = new Vector4(nP.x, nP.y, nP.z, -Vector3.Dot(nP, P.Center));

                _props.Clear();
                _props.SetTexture(WindowShaderIds.CacheColor, cache.Color);
                _props.SetTexture(WindowShaderIds.CacheDepth, cache.Depth);
                if (mrt) _props.SetTexture(WindowShaderIds.CacheNormal, cache.Normal!);
                _props.SetFloat(WindowShaderIds.HasCacheNormal, mrt ? 1f : 0f);
                _props.SetMatrix(WindowShaderIds.CacheVP, cache.VP);
                _props.SetVector(WindowShaderIds.CacheEye, cache.Eye);
                _props.SetVector(WindowShaderIds.CacheFwd, cache.Forward);
                _props.SetVector(WindowShaderIds.CacheZ, new Vector4(cache.ZNear, cache.ZFar, cache.Near, cache.Far));
                _props.SetMatrix(WindowShaderIds.PairMatrix, M);
                _props.SetMatrix(WindowShaderIds.MainCamToWorld, mc.cameraToWorldMatrix);
                _props.SetVector(WindowShaderIds.MainProj, projP);
                _props.SetVector(WindowShaderIds.ResolveRect, new Vector4(rect.x, rect.y, rect.width, rect.height));
                _props.SetVector(WindowShaderIds.ResolveEye, eyeP);
                _props.SetVector(WindowShaderIds.ResolveFwd, fwdP);
                _props.SetVector(WindowShaderIds.ExitPlane, exitPlane);
                // pass params: march steps, refine steps, geometric thickness, far-plane bound.
                _props.SetVector(WindowShaderIds.ResolveParams, new Vector4(
                    _settings.ResolveSteps, _settings.ResolveRefine, _settings.ResolveThickness, 0.98f * cache.Far));

                _cb.Clear();
                _mrt3[0] = rtc; _mrt3[1] = rtd; _mrt3[2] = rtn;
                // Only colour targets are bound; depth is written as a colour value into the
                // RFloat target, and color also stands in as the depth slot argument.
                _cb.SetRenderTarget(_mrt3, rtc);      // depth not attached
                _cb.DrawMesh(Triangle(), Matrix4x4.identity, _mat!, 0, 0, _props);
                Graphics.ExecuteCommandBuffer(_cb);
            }
            catch (Exception ex)
            {
                // Pooled textures taken before the failure are given back, so a failed draw does
                // not leak them.
                WindowRTPool.Return(rtc);
                WindowRTPool.Return(rtd);
                WindowRTPool.Return(rtn);
                // Logged once per instance so a failure that repeats every frame doesn't flood the
                // log.
                if (!_failedLogged)
                {
                    _failedLogged = true;
                    WindowLog.Warn("WindowResolve failed (the window shows its flat reprojection): " + ex);   // RENDER failure only
                }
                return false;
            }
            // Success: track ALL THREE outputs so the next BeginFrame returns them to the pool.
            _out.Add(rtc);
            _out.Add(rtd);
            _out.Add(rtn);
            // Publish only after the whole output set exists: no partially initialized frame
            // state can leak into texture assignment.
            s.ResolvedColor = rtc;                   // BeginFrame clears these every frame
            s.ResolvedDepth = rtd;
            s.ResolvedNormal = mrt ? rtn : null;     // no normals without cache normals
            s.ResolvedRect = rect;
            s.ResolvedFrame = ctx.Frame;
            _resolved.Add(s);
            if (_countFrame != ctx.Frame) { _countFrame = ctx.Frame; _count = 0; }
            _count++;
            return true;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Dispose releases any outstanding outputs the same way a new frame does.
            BeginFrame();
            _disposed = true;
            _cb.Release();
            if (_mat != null) PortalMath.Kill(_mat);
        }
    }
}
