using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan
{
    // The window composite. The auxiliary pass writes, per pixel of the main view:
    //   [0] the fog depth
    //   [1] the depth through windows
    //   [2] the window sky
    //   [3] the window mask
    //   [4] the window id (R16_UInt)
    // The id pass writes only the window id target.
    public sealed class WindowComposite : IWindowComposite, IWindowPart, System.IDisposable
    {
        readonly WindowPipelineSettings _settings;
        readonly Shader _windowShader;
        Material _base;                                   // the composite material over the window shader
        bool _mrtOk;                                      // Probe(): auxiliary pass supported
        bool _idsOk;
        bool _restoreOk;
        bool _broken;                                     // a target-creation failure
        RenderTexture _fog;
        RenderTexture _view;
        RenderTexture _sky;
        RenderTexture _mask;
        RenderTexture _ids;
        int _width;
        int _height;
        /// <summary>
        /// Indexed like the targets in the header: fog, view, sky, mask, ids. It is filled only
        /// once every target has been created.
        /// </summary>
        readonly RenderTargetIdentifier[] _aux = new RenderTargetIdentifier[5];
        int _passAuxBase = -1;                            // AUXBASE: the full-screen base pass
        int _passAuxMrt = -1;                             // AUXMRT: the per-window pass into the five targets
        int _passIds = -1;                                // WINDOWID: the window id per WindowState.VisId
        int _passRestoreView = -1;                        // RESTOREVIEW: the view depth restore
        /// <summary>
        /// -100 means no frame has written yet. IdTexture then yields null, and DrawsLastFrame
        /// yields 0 because -100 is below frameCount - 1.
        /// </summary>
        int _idsFrame = -100;
        int _draws;
        int _drawsFrame = -100;
        static Mesh s_triangle;

        public WindowComposite(WindowPipelineSettings settings, Shader windowShader)
        {
            _settings = settings;
            _windowShader = windowShader;
            Probe();
        }

        public bool Ready => _mrtOk && !_broken;
        public bool ReadyIds => _idsOk && !_broken;
        public bool ReadyRestoreFromWindow => _restoreOk;
        /// <summary>
        /// Only valid in the frame that recorded the ids; in a later frame it reads null.
        /// </summary>
        public RenderTexture IdTexture => _idsFrame == Time.frameCount ? _ids : null;  // null outside a frame that wrote it
        /// <summary>
        /// Also accepts the previous frame, so a reader that runs the frame after recording still
        /// sees the count.
        /// </summary>
        public int DrawsLastFrame => _drawsFrame >= Time.frameCount - 1 ? _draws : 0;
        public RenderTexture FogDepth => _fog;
        public RenderTexture ViewDepth => _view;
        public RenderTexture SkyDepth => _sky;
        public RenderTexture WindowMask => _mask;

        // Check shader passes, properties and render target support, and log what stays off.
        void Probe()
        {
            // With no shader or a null graphics device nothing is probed, so every Ready flag
            // stays false and no warning is logged.
            if (_windowShader == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            if (!_windowShader.isSupported)
            {
                WindowLog.Warn("Window composite: the window shader is not supported here; Win.CompositeMRT, Win.Occlusion and Win.RestoreFromWindow stay off.");
                return;
            }
            _base = new Material(_windowShader) { name = "DorlaVan composite", hideFlags = HideFlags.HideAndDontSave };
            _passAuxBase = _base.FindPass(WindowPasses.AuxBaseName);
            _passAuxMrt = _base.FindPass(WindowPasses.AuxMrtName);
            _passIds = _base.FindPass(WindowPasses.WindowIdName);
            _passRestoreView = _base.FindPass(WindowPasses.RestoreViewName);
            bool hasProps = _base.HasProperty(WindowShaderIds.VisId) && _base.HasProperty(WindowShaderIds.Resolved);
            bool haveCopy = _passAuxBase >= 0 && _passAuxMrt >= 0;
            bool r16 = SystemInfo.IsFormatSupported(UnityEngine.Experimental.Rendering.GraphicsFormat.R16_UInt, UnityEngine.Experimental.Rendering.GraphicsFormatUsage.Render);
            bool f32 = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat);
            bool unorm = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8);
            int targets = SystemInfo.supportedRenderTargetCount;
            // The auxiliary pass binds five colour targets at once, so fewer than five supported
            // targets turns it off.
            _mrtOk = hasProps && haveCopy && r16 && f32 && unorm && targets >= 5;
            // The id pass needs only the properties, the WINDOWID pass and the R16_UInt target.
            _idsOk = hasProps && _passIds >= 0 && r16;
            // The restore pass needs no target, only the pass.
            _restoreOk = _passRestoreView >= 0;
            // A warning is logged only when at least one mechanism is off.
            if (_mrtOk && _idsOk && _restoreOk) return;
            var reasons = new System.Collections.Generic.List<string>();
            if (!hasProps || !haveCopy || _passIds < 0 || !_restoreOk) reasons.Add("the window shader lacks the S3 passes (dorlavan.bundle built before them)");
            if (!r16) reasons.Add("no R16_UInt render target");
            if (!f32 || !unorm) reasons.Add("no RFloat/R8 render target");
            if (targets < 5) reasons.Add(string.Format("{0} render targets at once (5 needed)", targets));
            var disabled = new System.Collections.Generic.List<string>();
            if (!_mrtOk) disabled.Add("Win.CompositeMRT");
            if (!_idsOk) disabled.Add("Win.Occlusion");
            if (!_restoreOk) disabled.Add("Win.RestoreFromWindow");
            WindowLog.Warn("Window composite: " + string.Join(", ", reasons) + "; " + string.Join(", ", disabled) + " stay on the post-S1 passes.");
        }

        // The auxiliary pass for one main camera. Returns the number of window draws
        // recorded, or -1 when nothing was recorded.
        public int RecordAux(CommandBuffer cb, Camera main, System.Collections.Generic.IList<PortalWindow> windows, float fogPatchMode)
        {
            if (cb == null || main == null || windows == null || !Ready || !Ensure(main.pixelWidth, main.pixelHeight, all: true)) return -1;
            Collect(main, windows, idsOnly: false);
            cb.SetGlobalFloat(WindowShaderIds.FogPatchMode, fogPatchMode);
            cb.SetRenderTarget(_aux, _aux[0]);
            // The full-screen base pass runs before the per-window draws, which then draw over its
            // output.
            cb.DrawMesh(FullScreenTriangle, Matrix4x4.identity, _base, 0, _passAuxBase);
            for (int i = 0; i < _seen.Count; i++)
            {
                var w = _seen[i];
                SetIds(w);
                cb.DrawRenderer(w.Renderer, w.Material, 0, _passAuxMrt);
            }
            // The auxiliary pass writes the id target as its fifth output, so IdTexture is valid
            // for this frame too.
            _idsFrame = Time.frameCount;
            CountDraws(_seen.Count);
            return _seen.Count;
        }

        // The window id pass: clears the id target and draws every collected window into it.
        // Returns the number of draws recorded (-1: nothing recorded).
        public int RecordIds(CommandBuffer cb, Camera main, System.Collections.Generic.IList<PortalWindow> windows)
        {
            if (cb == null || main == null || windows == null || !ReadyIds || !Ensure(main.pixelWidth, main.pixelHeight, all: false)) return -1;
            Collect(main, windows, idsOnly: true);
            cb.SetRenderTarget(_ids);
            // Clears to zero, so pixels outside every window read id 0, the same value VisIdOf
            // gives a window without state.
            cb.ClearRenderTarget(false, true, Color.clear);
            for (int i = 0; i < _seen.Count; i++)
            {
                var w = _seen[i];
                SetIds(w);
                cb.DrawRenderer(w.Renderer, w.Material, 0, _passIds);
            }
            _idsFrame = Time.frameCount;
            CountDraws(_seen.Count);
            return _seen.Count;
        }

        // The view restore pass for every window rendered this frame. The caller sets the
        // render target. Returns the draw count, -1 when not recorded.
        public int RecordRestoreView(CommandBuffer cb, System.Collections.Generic.IList<PortalWindow> windows)
        {
            if (cb == null || windows == null || !ReadyRestoreFromWindow) return -1;
            int drawn = 0;
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Only windows rendered this frame are restored. Others are neither drawn nor
                // counted.
                if (!w.RenderedThisFrame) continue;
                cb.DrawRenderer(w.Renderer, w.Material, 0, _passRestoreView);
                drawn++;
            }
            CountDraws(drawn);
            return drawn;
        }

        // The same gate the record calls check, with the targets allocated here.
        internal bool Prepare(Camera main, bool all)
        {
            if (main == null || (all ? !Ready : !ReadyIds)) return false;
            return Ensure(main.pixelWidth, main.pixelHeight, all);
        }

        // The per-frame draw counter.
        public void CountDraws(int n)
        {
            int frame = Time.frameCount;
            // The first call in a new frame resets the count. Later calls in the same frame, from
            // any record method, add to it.
            if (_drawsFrame != frame) { _drawsFrame = frame; _draws = 0; }
            _draws += n;
        }

        readonly Plane[] _planes = new Plane[6];
        readonly System.Collections.Generic.List<PortalWindow> _seen = new System.Collections.Generic.List<PortalWindow>();

        void Collect(Camera main, System.Collections.Generic.IList<PortalWindow> windows, bool idsOnly)
        {
            _seen.Clear();
            // The planes are recomputed on every call because the camera can differ between calls.
            GeometryUtility.CalculateFrustumPlanes(main, _planes);
            // Windows not rendered this frame that have an id and may be seen by this camera
            // come first; the windows rendered this frame follow.
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Windows not rendered this frame must have a non-zero id and pass the frustum and
                // enabled checks. Rendered windows skip those checks below.
                if (w.RenderedThisFrame || VisIdOf(w) == 0 || !MaySee(w)) continue;
                _seen.Add(w);
            }
            for (int i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                if (!w.RenderedThisFrame || w.Renderer == null) continue;
                // In the id pass a rendered window with id 0 is skipped. The auxiliary pass still
                // draws it, since it also writes the other four targets.
                if (idsOnly && VisIdOf(w) == 0) continue;
                _seen.Add(w);
            }
        }

        bool MaySee(PortalWindow w)
        {
            return w.Enabled && w.Partner != null && w.Partner.Enabled
                && w.Renderer != null && w.Renderer.enabled && w.Root.activeInHierarchy
                && GeometryUtility.TestPlanesAABB(_planes, w.Renderer.bounds);
        }

        // The window's id, 0 when the window has no state yet.
        static int VisIdOf(PortalWindow w) => w.State != null ? w.State.VisId : 0;
        static void SetIds(PortalWindow w)
        {
            // _VisId is the owning WindowState's 8 bit id; _Resolved marks whether the window
            // shows this frame's resolved colour.
            var s = w.State;
            // The window counts as resolved only if the resolve ran this frame and the window
            // shows that exact resolved texture object.
            bool resolved = s != null && s.ResolvedFrame == Time.frameCount && w.Texture != null && w.Texture == s.ResolvedColor;
            // Clamped to the 8 bit range, e.g. a VisId of 300 is written as 255 and -3 as 0.
            w.Material.SetFloat(WindowShaderIds.VisId, s != null ? Mathf.Clamp(s.VisId, 0, 255) : 0);
            w.Material.SetFloat(WindowShaderIds.Resolved, resolved ? 1f : 0f);
        }

        // (Re)create the targets for the current size: the id target always, the four others
        // when all is set. Any failure marks the composite broken.
        bool Ensure(int width, int height, bool all)
        {
            // _broken is never cleared, so after one creation failure every later call returns
            // false.
            if (_broken || width <= 0 || height <= 0) return false;
            // A size change releases all five targets, the id target included, so everything below
            // is recreated at the new size.
            if (width != _width || height != _height) { ReleaseTargets(); _width = width; _height = height; }
            bool ok = true;
            if (_ids == null)
            {
                var desc = new RenderTextureDescriptor(width, height, UnityEngine.Experimental.Rendering.GraphicsFormat.R16_UInt, 0)
                {
                    msaaSamples = 1, useMipMap = false, autoGenerateMips = false,
                };
                ok &= Make(ref _ids, new RenderTexture(desc), FilterMode.Point, "DorlaVan window ids");
            }
            if (all)
            {
                // After a resize all four are null, so this branch also refills _aux with the new
                // targets.
                if (_fog == null || _view == null || _sky == null || _mask == null)
                {
                    if (_fog == null) ok &= Make(ref _fog, new RenderTexture(width, height, 0, RenderTextureFormat.RFloat), FilterMode.Point, "DorlaVan fog depth");
                    if (_view == null) ok &= Make(ref _view, new RenderTexture(width, height, 0, RenderTextureFormat.RFloat), FilterMode.Point, "DorlaVan depth through windows");
                    if (_sky == null) ok &= Make(ref _sky, new RenderTexture(width, height, 0, RenderTextureFormat.RFloat), FilterMode.Point, "DorlaVan window sky");
                    if (_mask == null) ok &= Make(ref _mask, new RenderTexture(width, height, 0, RenderTextureFormat.R8), FilterMode.Bilinear, "DorlaVan window mask");
                    if (ok) { _aux[0] = _fog; _aux[1] = _view; _aux[2] = _sky; _aux[3] = _mask; _aux[4] = _ids; }
                }
            }
            // A failure releases every target, including ones that were created, so no partial set
            // remains.
            if (!ok) { _broken = true; ReleaseTargets(); WindowLog.Warn("Window composite: its render targets could not be created; Win.CompositeMRT and Win.Occlusion stay on the post-S1 passes."); }
            return ok;
        }

        // A target that fails to create is destroyed and the field left null.
        static bool Make(ref RenderTexture rt, RenderTexture made, FilterMode filter, string name)
        {
            rt = made;
            rt.name = name;
            rt.filterMode = filter;
            if (rt.Create()) return true;
            // Make destroys the failed texture so nothing is left half-created.
            PortalMath.Kill(rt);
            rt = null;
            return false;
        }

        void ReleaseTargets()
        {
            PortalMath.Kill(_fog);
            PortalMath.Kill(_view);
            PortalMath.Kill(_sky);
            PortalMath.Kill(_mask);
            PortalMath.Kill(_ids);
            _fog = _view = _sky = _mask = null;
            _ids = null;
            for (int i = 0; i < _aux.Length; i++) _aux[i] = default;
            _width = _height = 0;
            // Resets the frame marker, so IdTexture returns null until the next record.
            _idsFrame = -100;
        }

        public void Dispose()
        {
            ReleaseTargets();
            PortalMath.Kill(_base);
            _base = null;
            // Clearing the flags makes Ready, ReadyIds and ReadyRestoreFromWindow false after
            // disposal.
            _mrtOk = _idsOk = _restoreOk = false;
            _seen.Clear();
        }

        public static Mesh FullScreenTriangle
        {
            get
            {
                // One triangle covering clip space from -1 to 1.
                if (s_triangle == null)
                {
                    s_triangle = new Mesh { name = "DorlaVan full-screen triangle", hideFlags = HideFlags.HideAndDontSave };
                    // A right triangle with its corner at (-1,-1) and legs of length 4. Its long
                    // edge x + y = 2 passes through (1,1), so the square from -1 to 1 is fully
                    // covered.
                    s_triangle.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(-1f, 3f, 0f), new Vector3(3f, -1f, 0f) };
                    s_triangle.triangles = new[] { 0, 1, 2 };
                    // The bounds are set explicitly so they enclose every vertex and the triangle
                    // isn't culled.
                    s_triangle.bounds = new Bounds(Vector3.zero, new Vector3(8f, 8f, 2f));
                    // Passing true frees the CPU copy, so the mesh is no longer readable
                    // afterwards.
                    s_triangle.UploadMeshData(true);
                }
                return s_triangle;
            }
        }
    }
}
