using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// One render window: a mesh anchored at the portal mouth that shows the view
    /// rendered for it, optionally with that view's depth and normals.
    /// </summary>
    public sealed class PortalWindow
    {
        // Shader property ids
        static readonly int s_tex = Shader.PropertyToID(TextureProp);
        /// <summary>
        /// TextureProp, ActiveProp and WindowIdProp are consts, so these initializers can use them
        /// although they are declared further down. A static readonly field declared below would
        /// not yet be set at this point.
        /// </summary>
        static readonly int s_active = Shader.PropertyToID(ActiveProp);
        static readonly int s_texRect = Shader.PropertyToID("_RP_TexRect");
        static readonly int s_depth = Shader.PropertyToID("_RP_ViewDepth");
        static readonly int s_normal = Shader.PropertyToID("_RP_ViewNormal");
        static readonly int s_hasDepth = Shader.PropertyToID("_RP_HasDepth");
        static readonly int s_hasNormal = Shader.PropertyToID("_RP_HasNormal");
        static readonly int s_normalRot = Shader.PropertyToID("_RP_NormalRot");
        static readonly int s_reproject = Shader.PropertyToID("_RP_Reproject");
        static readonly int s_reprojVP = Shader.PropertyToID("_RP_ReprojVP");
        static readonly int s_depthScale = Shader.PropertyToID("_RP_DepthScale");
        static readonly int s_windowId = Shader.PropertyToID(WindowIdProp);
        static readonly int s_parity = Shader.PropertyToID("_RP_Parity");
        public const string TextureProp = "_MainTex"; // window view color
        public const string ActiveProp = "_Active"; // 0: draw the fallback instead

        public readonly PortalFrame Frame;
        public readonly GameObject Root;
        public readonly MeshRenderer Renderer;
        public readonly Material Material;
        public PortalWindow Partner;

        /// <summary>
        /// Ids start at 1 and only increase, so no two windows share one and none is reused after
        /// Destroy.
        /// </summary>
        public readonly int Id; // unique per window, set on the material
        private static int s_nextId;
        public const string WindowIdProp = "_RP_WindowId";

        internal RenderTexture Texture;
        internal Rect TextureRect; // the view's region of Texture
        internal RenderTexture DepthTexture;
        internal RenderTexture NormalTexture;
        internal bool RenderedThisFrame;
        internal bool Stale; // shown without a fresh render: reprojected
        internal Matrix4x4 ViewVP; // the view's view*proj, to reproject stale frames
        internal Vector3 ViewPos;
        internal bool HasView;
        internal WindowState State;

        public bool Enabled = true;
        internal Matrix4x4 NormalRotation = Matrix4x4.identity;
        internal float DepthScale = 1f;
        internal int RenderedAtFrame = -100;
        internal int ShownAtFrame = -100;
        internal int DistantAtFrame = -100;
        internal int NestedAtFrame = -100;
        internal readonly Plane[] ViewFrustum = new Plane[6]; // the frustum that rendered Texture

        // Geometry
        const float Flat = 0.002f;
        /// <summary>
        /// Every round or square window shares these meshes, and Destroy never frees them. Only
        /// _ownMesh belongs to a single window.
        /// </summary>
        static Mesh s_round, s_square;
        Mesh _ownMesh; // shaped portals: one per window, destroyed with it

        static Mesh Round()
        {
            return s_round != null ? s_round : (s_round = Prism(48, true));
        }

        static Mesh Square()
        {
            return s_square != null ? s_square : (s_square = Prism(4, false));
        }

        static Mesh Prism(int n, bool round)
        {
            var v = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                if (round)
                {
                    // The points are evenly spaced on the unit circle and run counterclockwise
                    // seen from +z.
                    float a = Mathf.PI * 2f * i / n;
                    v[i] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                }
                else
                {
                    // corners of the unit square
                    float sx = (i == 0 || i == 3) ? -1f : 1f;
                    // The order (-1,-1), (1,-1), (1,1), (-1,1) walks the square the same way the
                    // round ring runs, and the triangle winding in Prism depends on that.
                    float sy = (i < 2) ? -1f : 1f;
                    v[i] = new Vector3(sx, sy, 0f);
                }
            }
            return Prism(v, round ? "DorlaVanRound" : "DorlaVanSquare");
        }

        /// <summary>A prism of the portal's own outline.</summary>
        static Mesh Prism(Vector2[] shape)
        {
            var v = new Vector3[shape.Length];
            for (int i = 0; i < shape.Length; i++)
                v[i] = new Vector3(shape[i].x, shape[i].y, 0f);
            return Prism(v, "DorlaVanShaped");
        }

        /// <summary>
        /// Builds a closed prism of unit depth: the ring at z = 0 and its copy at z = -1, with z
        /// later scaled by Depth in SyncTransform. The ring must run in order around (0,0) for the
        /// fan caps to cover it. For n = 4 this gives 10 vertices and 48 indices, four triangles
        /// per edge.
        /// </summary>
        static Mesh Prism(Vector3[] ring, string name)
        {
            int n = ring.Length;
            // Front ring, back ring, and one center vertex per face.
            var verts = new Vector3[n * 2 + 2];
            for (int i = 0; i < n; i++)
            {
                verts[i] = ring[i];
                verts[n + i] = ring[i] + Vector3.back;
            }
            verts[2 * n] = Vector3.zero;
            verts[2 * n + 1] = Vector3.back;
            var tris = new int[n * 12];
            int t = 0;
            for (int i = 0; i < n; i++)
            {
                // The last edge wraps back to vertex 0.
                int j = (i + 1) % n;
                tris[t++] = 2 * n; tris[t++] = j; tris[t++] = i; // front cap
                // The back cap winds the other way, so it faces -z.
                tris[t++] = 2 * n + 1; tris[t++] = n + i; tris[t++] = n + j; // back
                tris[t++] = i; tris[t++] = j; tris[t++] = n + j; // wall
                tris[t++] = i; tris[t++] = n + j; tris[t++] = n + i;
            }
            var m = new Mesh { name = name, vertices = verts, triangles = tris };
            // Normals are averaged over shared vertices, so the rim edges come out smoothed rather
            // than faceted.
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        public PortalWindow(PortalFrame frame, Transform parent, Material material, int layer)
        {
            Frame = frame;
            Id = ++s_nextId;
            Root = new GameObject("DorlaVanWindow") { layer = layer };
            Root.transform.SetParent(parent, false);

            // A shaped portal gets a mesh of its own outline; others share round or square.
            if (frame.Shape != null && frame.Shape.Length >= 3)
            {
                // _ownMesh is set only here. Destroy frees it, and the shared meshes stay.
                _ownMesh = Prism(frame.Shape);
                Root.AddComponent<MeshFilter>().sharedMesh = _ownMesh;
            }
            else
                Root.AddComponent<MeshFilter>().sharedMesh = frame.Round ? Round() : Square();
            Renderer = Root.AddComponent<MeshRenderer>();
            Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            Renderer.allowOcclusionWhenDynamic = false;
            Renderer.receiveShadows = false;
            Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Each window gets its own copy, so the window id, textures and flags set below never
            // reach the passed-in material or another window.
            Material = new Material(material);
            Renderer.sharedMaterial = Material;
            Material.SetFloat(s_windowId, Id);
            // SetDepth also places and scales Root, so it must come after Frame and Root are set.
            SetDepth(Flat);
            // The window shows the fallback until a view is shown.
            ShowFallback();
        }

        /// <summary>Places the window at the frame and scales it to the frame's half size
        /// and the window depth.</summary>
        internal void SyncTransform()
        {
            var t = Root.transform;
            t.SetPositionAndRotation(Frame.Center, Frame.Rotation);
            // divide out the parent's scale
            var ps = t.parent != null ? t.parent.lossyScale : Vector3.one;
            // The unit ring spans -1..1, so using HalfSize as the scale gives the full frame size.
            // Example: HalfSize (2, 3) under a parent lossy scale of 2 gives a local scale of (1,
            // 1.5).
            t.localScale = new Vector3(Frame.HalfSize.x / ps.x, Frame.HalfSize.y / ps.y, Depth / ps.z);
        }

        internal float Depth = Flat;
        internal bool ShaderHasFallbackFlag { get { return Material.HasProperty(s_windowId); } }
        internal bool ShaderHasParity { get { return Material.HasProperty(s_parity); } }

        /// <summary>Releases the owned textures and destroys the window's objects.</summary>
        public void Destroy()
        {
            ReleaseOwned();
            PortalMath.Kill(Root);
            PortalMath.Kill(Material);
            PortalMath.Kill(_ownMesh);
        }

        internal void SetDepth(float depth)
        {
            // Magnitudes below Flat snap to Flat.
            Depth = Mathf.Abs(depth) < Flat ? Flat : depth;
            SyncTransform();
        }

        /// <summary>The negated window depth.</summary>
        internal float FarDepth { get { return -Depth; } }

        public void ShowTexture(Texture tex)
        {
            ShowTexture(tex, new Rect(0f, 0f, 1f, 1f), null, null);
        }

        /// <param name="depth">Optional view depth.</param>
        /// <param name="normal">Optional view normals.</param>
        public void ShowTexture(Texture tex, Rect rect, Texture depth = null, Texture normal = null)
        {
            Material.SetTexture(s_tex, tex);
            Material.SetVector(s_texRect, new Vector4(rect.x, rect.y, rect.width, rect.height));
            Material.SetFloat(s_active, 1f);
            Material.SetFloat(s_hasDepth, depth != null ? 1f : 0f);
            Material.SetFloat(s_depthScale, DepthScale);
            // Without depth or normals, those texture slots keep whatever they held before; the
            // _RP_Has* flags tell the shader to ignore them.
            if (depth != null)
                Material.SetTexture(s_depth, depth);
            Material.SetFloat(s_hasNormal, normal != null ? 1f : 0f);
            if (normal != null)
            {
                Material.SetTexture(s_normal, normal);
                Material.SetMatrix(s_normalRot, NormalRotation);
            }

            // A fresh render needs no reprojection
            Material.SetFloat(s_reproject, 0f);
        }

        /// <summary>Turns reprojection of the shown frame on or off; when on, the shader
        /// gets the view*proj the frame was rendered with.</summary>
        void Reproject(bool on)
        {
            Material.SetFloat(s_reproject, on ? 1f : 0f);
            if (on)
                Material.SetMatrix(s_reprojVP, ViewVP);
        }

        internal readonly List<RenderTexture> Owned = new List<RenderTexture>();

        internal void ReleaseOwned()
        {
            // Every pooled texture goes back, and Texture, DepthTexture and NormalTexture are
            // cleared with it.
            for (int i = 0; i < Owned.Count; i++)
                if (Owned[i] != null) WindowRTPool.Return(Owned[i]);
            Owned.Clear();
            Texture = null;
            DepthTexture = NormalTexture = null;
            State?.OnCacheReleased();
        }

        public float LastRendered = -100f;
        public void ShowFallback()
        {
            Material.SetFloat(s_active, 0f);
        }

        /// <summary>Shows this window's own view (color, depth, normals, reprojected when
        /// stale). False when there is nothing rendered to show; the fallback is drawn then.
        /// DebugSolid, when set, is shown instead.</summary>
        public bool ShowOwn()
        {
            if (DebugSolid != null) { ShowTexture(DebugSolid); return true; }
            // ShowTexture resets reprojection, so Reproject must come after it.
            if (RenderedThisFrame && Texture != null) { ShowTexture(Texture, TextureRect, DepthTexture, NormalTexture); Reproject(Stale); return true; }
            ShowFallback(); return false;
        }

        public static Texture DebugSolid;
    }
}
