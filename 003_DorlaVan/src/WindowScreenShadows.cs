using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// One cascade of the screen sun shadow as the virtual camera would cast it.
    /// </summary>
    public struct VirtualCascade
    {
        public int Index;
        public Vector4 RowU, RowV, RowZ;
        /// <summary>Atlas area this cascade's caster view covers (x0, y0, x1, y1), 0..1.</summary>
        public Vector4 Tile;
        /// <summary>The sun's travel direction.</summary>
        public Vector3 LightDir;
        public float ScaleU, ScaleV, ScaleZ, FarDepth, TowardLight;

        /// <summary>Whether a sphere of radius r around c can cast into this
        /// cascade: it has to overlap the tile and reach the caster's depth range.</summary>
        public bool Casts(Vector3 c, float r)
        {
            float u = RowU.x * c.x + RowU.y * c.y + RowU.z * c.z + RowU.w;
            float v = RowV.x * c.x + RowV.y * c.y + RowV.z * c.z + RowV.w;
            float du = r * ScaleU, dv = r * ScaleV;
            // The radius is turned into atlas units by each row's length before the overlap test.
            if (u + du < Tile.x || u - du > Tile.z || v + dv < Tile.y || v - dv > Tile.w) return false;
            float z = RowZ.x * c.x + RowZ.y * c.y + RowZ.z * c.z + RowZ.w;
            // TowardLight tells which way stored depth grows toward the light. The sphere's depth
            // extent must reach FarDepth on that side to cast into the tile.
            return TowardLight > 0f ? z + r * ScaleZ >= FarDepth : z - r * ScaleZ <= FarDepth;
        }
    }

    /// <summary>
    /// The game camera's sun shadow as it would render from the virtual camera.
    ///
    /// Either taken from the game's own captured shadow matrices, moved to the
    /// virtual eye, or, when the capture does not apply, computed from the
    /// quality settings.
    /// </summary>
    public sealed class WindowScreenShadows
    {
        public const int MaxCascades = 4;
        const int Hypotheses = 6;

        int _count;

        internal int Count;
        internal int AtlasW, AtlasH;

        /// <summary>One world-to-shadow matrix per cascade.</summary>
        internal readonly Matrix4x4[] WorldToShadow = new Matrix4x4[MaxCascades];
        internal readonly Vector4[] SplitSpheres = new Vector4[MaxCascades];
        internal readonly Vector4[] Bias = new Vector4[MaxCascades];
        /// <summary>The caster's eye for each tile, before its projection.</summary>
        internal readonly Matrix4x4[] CasterView = new Matrix4x4[MaxCascades];
        internal readonly Matrix4x4[] CasterProj = new Matrix4x4[MaxCascades];

        int _atlasW, _atlasH;
        internal readonly Rect[] Viewport = new Rect[MaxCascades];
        internal readonly VirtualCascade[] Cascades = new VirtualCascade[MaxCascades];
        internal Vector4 SplitSqRadii, ShadowData, FadeCenter;
        internal Vector3 LightDir;
        Quaternion _lightRotation = Quaternion.identity;

        /// <summary>True when the last fit came from the captured matrices;
        /// false when it fell back to the model.</summary>
        internal bool Calibrated;

        /// <summary>Centre of each split sphere, camera-relative, as captured.</summary>
        readonly Vector3[] _centreCam = new Vector3[MaxCascades];
        readonly float[] _sphereW = new float[MaxCascades];

        /// <summary>Light-space (right, up, forward) coefficients of each
        /// world-to-shadow row, per cascade.</summary>
        readonly Vector3[] _coef = new Vector3[MaxCascades * 3];

        /// <summary>Translation terms per snap hypothesis (texel width 1 x,
        /// 0.5 x, 2 x; floor or round), cascade and row, for the current and
        /// the previous capture.</summary>
        readonly double[] _k = new double[MaxCascades * 3 * Hypotheses];
        readonly double[] _kPrev = new double[MaxCascades * 3 * Hypotheses];
        bool _hasPrev;

        /// <summary>The settings the capture was taken under.</summary>
        int _cascades = -1, _res = -1;
        /// <summary>
        /// The −1 sentinels make the first capture fail the shape check.
        /// </summary>
        float _near = -1f, _fov = -1f, _aspect = -1f, _distance = -1f;
        int _pixW = -1, _pixH = -1;
        Vector3 _split4;
        float _split2 = -1f;
        ShadowProjection _projection;
        Vector4 _sqRadii, _shadowData, _biasLast;
        Vector3 _fadeCam;
        float _fadeW;
        bool _valid;

        internal static int CascadeCount()
        {
            int n = QualitySettings.shadowCascades;
            // Three cascades map to 2, and zero or fewer map to 1.
            return n >= 4 ? 4 : n >= 2 ? 2 : 1;
        }

        /// <summary>Whether the sun casts soft shadows at full shadow quality.</summary>
        internal static bool Soft(Light sun)
            => sun != null && sun.shadows == LightShadows.Soft && QualitySettings.shadows == ShadowQuality.All;

        /// <summary>Whether there is a directional sun with shadows on to
        /// capture or model at all.</summary>
        internal static bool Casting(Light sun)
        {
            return sun != null && sun.isActiveAndEnabled && sun.type == LightType.Directional
                && sun.shadows != LightShadows.None && sun.intensity > 0f
                && QualitySettings.shadows != ShadowQuality.Disable
                && QualitySettings.shadowDistance > 0f;
        }

        /// <summary>Reads the shadow globals the game camera left behind and
        /// keeps them camera-relative; refuses and invalidates the capture when
        /// they are missing or inconsistent.</summary>
        internal void Capture(Camera main, Light sun, int res)
        {
            if (main == null || !Casting(sun)) { Refuse("no sun shadows in the game camera's render"); return; }
            int cascades = CascadeCount();
            Vector3 eye = main.transform.position;
            Quaternion rotation = main.transform.rotation;

            s_vectors.Clear();
            Shader.GetGlobalVectorArray(s_spheres, s_vectors);
            // The array global is used only when it holds all four entries. Otherwise the numbered
            // per-cascade globals are read.
            bool many = s_vectors.Count >= MaxCascades;
            Vector4 sq = Shader.GetGlobalVector(s_sqRadii);

            Vector4 splitsNear = Shader.GetGlobalVector(s_splitsNear);
            float distance = QualitySettings.shadowDistance;
            // The tolerance is 1% of the near plane, but at least 0.01. For example, near 0.3
            // allows 0.01 and near 5 allows 0.05.
            if (Mathf.Abs(splitsNear.x - main.nearClipPlane) > 0.01f * Mathf.Max(1f, main.nearClipPlane))
            { Refuse("the first split is not the game camera's near plane"); return; }
            for (int i = 0; i < cascades; i++)
            {
                Vector4 s = many ? s_vectors[i] : Shader.GetGlobalVector(s_sphereN[i]);
                float r = sq[i];
                // Written as !(r > 0) so that NaN is rejected along with zero and negative values.
                if (!(r > 0f) || float.IsInfinity(r) || float.IsNaN(s.x + s.y + s.z))
                { Refuse("a cascade has no sphere"); return; }
                // The sphere has to lie within the shadow distance around the camera.
                if ((new Vector3(s.x, s.y, s.z) - eye).magnitude > Mathf.Sqrt(r) + distance)
                { Refuse("a cascade's sphere is not round the game camera"); return; }
                // The centre is stored in camera axes so FitCaptured can re-place it around the
                // virtual eye and rotation.
                _centreCam[i] = Quaternion.Inverse(rotation) * (new Vector3(s.x, s.y, s.z) - eye);
                _sphereW[i] = s.w;
            }

            s_matrices.Clear();
            Shader.GetGlobalMatrixArray(s_toShadow, s_matrices);
            bool mMany = s_matrices.Count >= MaxCascades;
            Vector3 right = sun.transform.right, up = sun.transform.up, fwd = sun.transform.forward;
            for (int i = 0; i < cascades; i++)
            {
                Matrix4x4 m = mMany ? s_matrices[i] : Shader.GetGlobalMatrix(s_toShadowN[i]);
                for (int j = 0; j < 3; j++)
                {
                    var r3 = new Vector3(m[j, 0], m[j, 1], m[j, 2]);
                    if (!(r3.sqrMagnitude > 0f) || float.IsNaN(r3.x + r3.y + r3.z + m[j, 3]) || float.IsInfinity(m[j, 3]))
                    { Refuse("a cascade has no world-to-shadow matrix"); return; }
                    // The coefficients are kept in the sun's axes so FitCaptured can rebuild each
                    // row with the sun's current orientation.
                    _coef[i * 3 + j] = new Vector3(Vector3.Dot(r3, right), Vector3.Dot(r3, up), Vector3.Dot(r3, fwd));
                }
            }

            Vector4 fade = Shader.GetGlobalVector(s_fade);
            Vector4 shadowData = Shader.GetGlobalVector(s_shadowData);
            if (float.IsNaN(fade.x + fade.y + fade.z + shadowData.z + shadowData.w)) { Refuse("no shadow fade"); return; }

            // This has to be computed before the fields below are overwritten, because it compares
            // against the previous capture's settings. When it fails, the previous terms are
            // dropped.
            bool shape = _valid && _cascades == cascades && _res == res
                && Mathf.Approximately(_near, main.nearClipPlane)
                && Mathf.Approximately(_fov, main.fieldOfView)
                && Mathf.Approximately(_aspect, main.aspect)
                && Mathf.Approximately(_distance, distance)
                && _pixW == main.pixelWidth && _pixH == main.pixelHeight;

            _count = cascades;
            _cascades = cascades; _res = res;
            _near = main.nearClipPlane; _fov = main.fieldOfView;
            _aspect = main.aspect; _distance = distance;
            _pixW = main.pixelWidth; _pixH = main.pixelHeight;
            _split2 = QualitySettings.shadowCascade2Split;
            _split4 = QualitySettings.shadowCascade4Split;
            _projection = QualitySettings.shadowProjection;
            _sqRadii = sq;
            _shadowData = shadowData;
            _biasLast = Shader.GetGlobalVector(s_bias);
            _fadeCam = Quaternion.Inverse(rotation) * (new Vector3(fade.x, fade.y, fade.z) - eye);
            _fadeW = fade.w;

            float uScale = new Vector3(_coef[0].x, _coef[0].y, _coef[0].z).magnitude;
            float vScale = new Vector3(_coef[1].x, _coef[1].y, _coef[1].z).magnitude;
            _atlasW = Mathf.Max(16, res);
            // The height follows the ratio of row lengths, rounded to a power of two. For example,
            // res 2048 with uScale / vScale = 0.5 gives 1024.
            _atlasH = vScale > 0f ? Mathf.Max(16, Mathf.ClosestPowerOfTwo(Mathf.RoundToInt(_atlasW * uScale / vScale))) : _atlasW;

            if (!shape) _hasPrev = false;
            // The old terms are copied out before the loop overwrites them, so the jump test
            // compares against the prior capture.
            System.Array.Copy(_k, _kPrev, _k.Length);
            for (int hypothesis = 0; hypothesis < Hypotheses; hypothesis++)
            {
                for (int i = 0; i < cascades; i++)
                {
                    Matrix4x4 m = mMany ? s_matrices[i] : Shader.GetGlobalMatrix(s_toShadowN[i]);
                    Vector3 src = eye + rotation * _centreCam[i];
                    Snap(src, right, up, i, hypothesis, out double sx, out double sy);
                    bool jump = false;
                    for (int j = 0; j < 3; j++)
                    {
                        Vector3 row3 = new Vector3(m[j, 0], m[j, 1], m[j, 2]);
                        int k = (hypothesis * MaxCascades + i) * 3 + j;
                        Vector3 c = _coef[i * 3 + j];
                        // This term is what the captured row yields at the centre plus that
                        // hypothesis' snap offset. When the hypothesis matches how the game
                        // snapped, it stays constant while the camera moves.
                        _k[k] = m[j, 3] + Dot(row3, src) + c.x * sx + c.y * sy;
                        // Only the U and V rows are tested, since depth is not snapped. The
                        // threshold is half a texel in atlas units, for example 0.5 / 2048 ≈
                        // 0.000244.
                        if (_hasPrev && j < 2 && System.Math.Abs(_k[k] - _kPrev[k]) > 0.5 / (j == 0 ? _atlasW : _atlasH))
                            jump = true;
                    }
                    // The counter is static, so it accumulates over every capture and is shared by
                    // all instances.
                    if (jump) LabSnapJumps[hypothesis]++;
                }
            }
            _hasPrev = true;
            _valid = true;
            LabCaptures++;
            ModelError(main);
        }

        /// <summary>
        /// Dropping _hasPrev keeps the next capture from comparing against terms from before the
        /// refusal.
        /// </summary>
        void Refuse(string why) { LabCaptureRefused++; LabCaptureWhy = why; _valid = false; _hasPrev = false; }

        internal void Clear() { _valid = false; _hasPrev = false; }

        /// <summary>Light-space texel extents of cascade i under hypothesis h:
        /// U from the row with the larger right coefficient, V from the row
        /// with the larger up coefficient, scaled by the hypothesis' texel width.</summary>
        void Texels(int i, int h, out double tx, out double ty)
        {
            // The value h % 3 picks the texel multiplier and h ≥ 3 picks rounding, giving six
            // hypotheses in total.
            double s = h % 3 == 0 ? 1.0 : h % 3 == 1 ? 0.5 : 2.0;
            Vector3 u = _coef[i * 3], v = _coef[i * 3 + 1];
            // The U texel comes from whichever of the U and V rows carries more of the sun's right
            // axis, so an atlas with swapped axes still gives the right width. For example,
            // coefficient 0.01 per metre with atlas 2048 and s = 1 gives a texel of about 0.049 m.
            double tu = Math.Abs(u.x) >= Math.Abs(v.x) ? Math.Abs(u.x) * _atlasW : Math.Abs(v.x) * _atlasH;
            double tv = Math.Abs(v.y) >= Math.Abs(u.y) ? Math.Abs(v.y) * _atlasH : Math.Abs(u.y) * _atlasW;
            // A zero coefficient falls back to 1 so the snap never divides by zero.
            tx = tu > 0 ? 1.0 / (tu * s) : 1.0;
            ty = tv > 0 ? 1.0 / (tv * s) : 1.0;
        }

        /// <summary>The offset of the point's light coordinates to that
        /// hypothesis' texel grid (floored for h below 3, rounded otherwise).</summary>
        void Snap(Vector3 c, Vector3 right, Vector3 up, int i, int h, out double dx, out double dy)
        {
            Texels(i, h, out double tx, out double ty);
            double u = Dot(right, c), v = Dot(up, c);
            bool r = h >= 3;
            // The offset is the snapped value minus the original. Flooring gives (−tx, 0] and
            // rounding gives about [−tx/2, tx/2].
            dx = (r ? Math.Round(u / tx) : Math.Floor(u / tx)) * tx - u;
            dy = (r ? Math.Round(v / ty) : Math.Floor(v / ty)) * ty - v;
        }

        /// <summary>
        /// Computed in double so that texel-sized offsets survive large world coordinates.
        /// </summary>
        static double Dot(Vector3 a, Vector3 b) => (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z;

        bool Applies(in VirtualView v, int res)
        {
            return _valid && !LabForceModel && _cascades == CascadeCount() && _res == res
                && Mathf.Approximately(_near, v.Near) && Mathf.Approximately(_fov, v.FieldOfView)
                && Mathf.Approximately(_distance, QualitySettings.shadowDistance) && _pixW == v.Width && _pixH == v.Height
                && _projection == QualitySettings.shadowProjection
                && Mathf.Approximately(_split2, QualitySettings.shadowCascade2Split)
                && _split4 == QualitySettings.shadowCascade4Split;
        }

        /// <summary>Fills every WorldToShadow, SplitSphere, Viewport and caster
        /// matrix for the view, from the capture when it applies and from the
        /// model otherwise.</summary>
        internal void Fit(in VirtualView v, Light sun, int res)
        {
            LightDir = sun.transform.forward;
            _lightRotation = sun.transform.rotation;
            bool captured = Applies(in v, res);
            if (captured) { FitCaptured(in v, sun); Calibrated = true; LabFitCalibrated++; }
            else { FitModel(in v, sun, res); Calibrated = false; LabFitModel++; }
            // This has to run after either fit, because it reads Count, the spheres, the radii and
            // the atlas size they set.
            for (int i = 0; i < Count; i++) MakeCaster(i);
        }

        /// <summary>Moves the captured matrices to the virtual eye, snapping
        /// each cascade's centre to the texel grid of the chosen hypothesis.</summary>
        void FitCaptured(in VirtualView v, Light sun)
        {
            Count = _count;

            // The hypothesis with the fewest jumps between captures is taken.
            int pick = 0;
            // On a tie the lower index is kept, so floor ×1 wins when no hypothesis jumped.
            for (int h = 1; h < Hypotheses; h++)
                if (LabSnapJumps[h] < LabSnapJumps[pick]) pick = h;
            LabSnapPick = pick;
            double mul = pick % 3 == 0 ? 1.0 : pick % 3 == 1 ? 0.5 : 2.0;
            // The atlas follows the picked multiplier. For example, ×0.5 on 2048 gives 1024, and
            // it never drops below 16.
            AtlasW = Mathf.Max(16, (int)(_atlasW * mul));
            AtlasH = Mathf.Max(16, (int)(_atlasH * mul));

            Vector3 right = sun.transform.right, up = sun.transform.up, fwd = sun.transform.forward;
            // The last cascade's texel width and depth scale are the reference
            // the captured bias is rescaled against.
            Texels(Count - 1, pick, out double tx, out double ty);
            float tileZ = Mathf.Abs(_coef[(Count - 1) * 3 + 2].z);

            for (int i = 0; i < MaxCascades; i++)
            {
                // Unused cascades get an identity matrix, a zero-radius sphere at the eye and no
                // bias.
                if (i >= Count) { WorldToShadow[i] = Matrix4x4.identity; SplitSpheres[i] = new Vector4(v.Eye.x, v.Eye.y, v.Eye.z, 0f); Bias[i] = Vector4.zero; continue; }

                Vector3 c = v.Eye + v.Rotation * _centreCam[i];
                Snap(c, right, up, i, pick, out double sx, out double sy);

                Matrix4x4 m = Matrix4x4.zero;
                for (int j = 0; j < 3; j++)
                {
                    // The row rebuilt from its light-space coefficients; its
                    // translation is solved so the snapped centre lands where
                    // the capture had it.
                    Vector3 src = right * _coef[i * 3 + j].x + up * _coef[i * 3 + j].y + fwd * _coef[i * 3 + j].z;
                    // The translation is solved so that this row applied to the snapped centre,
                    // plus the snap offset weighted by the row's coefficients, gives back the term
                    // stored at capture time.
                    double delta = _k[(pick * MaxCascades + i) * 3 + j] - (Dot(src, c) + _coef[i * 3 + j].x * sx + _coef[i * 3 + j].y * sy);
                    m[j, 0] = src.x; m[j, 1] = src.y; m[j, 2] = src.z; m[j, 3] = (float)delta;
                }
                m[3, 3] = 1;
                WorldToShadow[i] = m;
                SplitSpheres[i] = new Vector4(c.x, c.y, c.z, _sphereW[i]);

                // The captured bias, scaled by this cascade's texel width and
                // depth scale over the last cascade's.
                Texels(i, pick, out double tx2, out double _);
                // For example, a texel of 0.05 m here against 0.4 m in the last cascade gives s =
                // 0.125.
                float s = tx > 0 ? (float)(tx2 / tx) : 1f;
                float t = tileZ > 0f ? Mathf.Abs(_coef[i * 3 + 2].z) / tileZ : 1f;
                // Only x (texel and depth ratio) and z (texel ratio) are rescaled. The y and w
                // components pass through unchanged.
                Bias[i] = new Vector4(_biasLast.x * s * t, _biasLast.y, _biasLast.z * s, _biasLast.w);
            }

            SplitSqRadii = _sqRadii;
            // Zero radii mark the unused cascades.
            for (int i = Count; i < MaxCascades; i++) SplitSqRadii[i] = 0f;

            Vector3 fc = v.Eye + v.Rotation * _fadeCam;
            FadeCenter = new Vector4(fc.x, fc.y, fc.z, _fadeW);
            // Strength comes from the sun now, not from the capture.
            ShadowData = new Vector4(1f - sun.shadowStrength, _shadowData.y, _shadowData.z, _shadowData.w);
        }

        /// <summary>Fallback for a camera without a usable shadow capture:
        /// splits from the quality settings, one bounding sphere per slice of
        /// the view frustum, centres snapped to the tile's texel spacing and
        /// a fade from 0.7444 of the shadow distance over 0.2 of it.</summary>
        void FitModel(in VirtualView v, Light sun, int res)
        {
            int n = CascadeCount();
            Count = n;
            float near = v.Near, far = Mathf.Min(QualitySettings.shadowDistance, v.Far);
            AtlasW = Mathf.Max(16, res);
            // Two cascades sit side by side at half height. For example, 2048 gives 2048×1024 with
            // two 1024×1024 tiles, while one or four cascades use a square atlas.
            AtlasH = n == 2 ? Mathf.Max(16, res / 2) : AtlasW;

            float scaleU = n == 1 ? 1f : 0.5f, scaleV = n == 4 ? 0.5f : 1f;
            Vector3 right = sun.transform.right, up = sun.transform.up, fwd = sun.transform.forward;
            float bias = QualitySettings.shadowNearPlaneOffset;
            bool reversed = SystemInfo.usesReversedZBuffer;

            for (int i = 0; i < MaxCascades; i++)
            {
                if (i >= n) { WorldToShadow[i] = Matrix4x4.identity; SplitSpheres[i] = new Vector4(v.Eye.x, v.Eye.y, v.Eye.z, 0f); SplitSqRadii[i] = 0f; Bias[i] = Vector4.zero; continue; }

                // Each cascade is a slice of the camera's own frustum between
                // its split planes, one sphere per slice.
                float d0 = i == 0 ? near : near + (far - near) * SplitAt(n, i - 1);
                float d1 = i == n - 1 ? far : near + (far - near) * SplitAt(n, i);
                SliceSphere(in v.Proj, d0, d1, out Vector3 c, out float r);

                // The centre snaps to the tile's texel spacing in light space.
                Vector3 center = v.Eye + v.Rotation * c;
                // Cascade i sits in column i % 2 and row i / 2 of the atlas.
                float ox = scaleU == 1 ? 0f : i % 2 * 0.5f, oy = scaleV == 1 ? 0f : i / 2 * 0.5f;
                float tileU = scaleU * AtlasW, tileV = scaleV * AtlasH;
                // One texel in metres is the diameter over the tile's pixels. For example, r = 10
                // with 1024 pixels gives about 0.0195 m.
                double snapU = 2.0 * r / tileU, snapV = 2.0 * r / tileV;
                // Flooring in the sun's axes means a moving camera shifts the tile by whole texels
                // only.
                double sx = Math.Floor(Vector3.Dot(right, center) / snapU) * snapU;
                double sy = Math.Floor(Vector3.Dot(up, center) / snapV) * snapV;
                float su = scaleU / (2f * r), sv = scaleV / (2f * r);
                float f = 2f * r + bias;
                float centerDepth = Vector3.Dot(fwd, center);

                Matrix4x4 m = Matrix4x4.zero;
                m.SetRow(0, new Vector4(right.x * su, right.y * su, right.z * su, (float)(-sx * su) + ox + scaleU * 0.5f));
                m.SetRow(1, new Vector4(up.x * sv, up.y * sv, up.z * sv, (float)(-sy * sv) + oy + scaleV * 0.5f));
                // Depth across the sphere plus the near-plane offset, 0..1.
                m.SetRow(2, reversed ? new Vector4(-fwd.x / f, -fwd.y / f, -fwd.z / f, (centerDepth + r) / f)
                                     : new Vector4(fwd.x / f, fwd.y / f, fwd.z / f, -(centerDepth - r - bias) / f));
                m.SetRow(3, new Vector4(0, 0, 0, 1));
                WorldToShadow[i] = m;
                SplitSpheres[i] = new Vector4(center.x, center.y, center.z, r * r);
                SplitSqRadii[i] = r * r;
                // The bias is scaled by the texel size so it grows with the cascade.
                float depthBias = sun.shadowBias * (float)snapU;
                Bias[i] = new Vector4(reversed ? -depthBias / f : depthBias / f, 1f, sun.shadowNormalBias * (float)snapU, 0f);
            }

            // Fade 0.2 x distance wide, ending 0.7444 x distance in.
            float fadeOut = 0.2f * far, fadeEnd = 0.7444f * far;
            Vector3 fadeCenter = v.Eye + v.Forward * (far - fadeEnd);
            FadeCenter = new Vector4(fadeCenter.x, fadeCenter.y, fadeCenter.z, 1f);
            // For example, far = 100 gives fadeOut 20, fadeEnd 74.44, a centre 25.56 m ahead of
            // the eye, z = 0.05 and w ≈ −2.722.
            ShadowData = new Vector4(1f - sun.shadowStrength, far, 1f / fadeOut, 1f - fadeEnd / fadeOut);
        }

        /// <summary>Projects the corners of the frustum slice between depths
        /// d0 and d1 back into camera-relative view space and bounds them with
        /// a sphere.</summary>
        static void SliceSphere(in Matrix4x4 proj, float d0, float d1, out Vector3 centre, out float radius)
        {
            Matrix4x4 inv = proj.inverse;
            // The buffer is a shared static, so no two calls may run at once.
            var cs = s_corners;
            Vector3 m0 = Vector3.zero, m1 = Vector3.zero;
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 picks the x side and bit 1 picks the y side of each corner.
                float px = (i & 1) == 0 ? -1f : 1f, py = (i & 2) == 0 ? -1f : 1f;
                Vector3 n = inv.MultiplyPoint(new Vector3(px, py, -1f));
                // Turns the unprojected near corner into a view ray with z = 1 pointing forward,
                // so multiplying by a depth d gives the corner at that depth. This matches the
                // camera-relative frame of _centreCam, where forward is +z.
                Vector3 c = new Vector3(n.x, n.y, -n.z) / -n.z;
                cs[i] = c * d0; cs[i + 4] = c * d1;
                m0 += cs[i]; m1 += cs[i + 4];
            }
            m0 *= 0.25f; m1 *= 0.25f;
            float q0 = 0f, q1 = 0f;
            for (int i = 0; i < 4; i++) { q0 = Mathf.Max(q0, (cs[i] - m0).sqrMagnitude); q1 = Mathf.Max(q1, (cs[i + 4] - m1).sqrMagnitude); }
            Vector3 d = m1 - m0;
            float dl = d.magnitude;
            // A sphere through both end rings, its centre clamped to the slice axis.
            float t = dl > 1e-6f ? Mathf.Clamp((dl * dl + q1 - q0) / (2f * dl), 0f, dl) : 0f;
            centre = dl > 1e-6f ? m0 + d * (t / dl) : m0;
            radius = Mathf.Sqrt(Mathf.Max(t * t + q0, (dl - t) * (dl - t) + q1));
        }

        static float SplitAt(int n, int i)
            => n == 2 ? QualitySettings.shadowCascade2Split
                      : (i == 0 ? QualitySettings.shadowCascade4Split.x
                       : i == 1 ? QualitySettings.shadowCascade4Split.y
                       : QualitySettings.shadowCascade4Split.z);

        static readonly List<Vector4> s_vectors = new List<Vector4>(MaxCascades);
        static readonly List<Matrix4x4> s_matrices = new List<Matrix4x4>(MaxCascades);
        static readonly int s_spheres = Shader.PropertyToID("unity_ShadowSplitSpheres");
        static readonly int[] s_sphereN =
        {
            Shader.PropertyToID("unity_ShadowSplitSpheres0"),
            Shader.PropertyToID("unity_ShadowSplitSpheres1"),
            Shader.PropertyToID("unity_ShadowSplitSpheres2"),
            Shader.PropertyToID("unity_ShadowSplitSpheres3")
        };
        static readonly int s_sqRadii = Shader.PropertyToID("unity_ShadowSplitSqRadii");
        static readonly int s_toShadow = Shader.PropertyToID("unity_WorldToShadow");
        static readonly int[] s_toShadowN =
        {
            Shader.PropertyToID("unity_WorldToShadow0"),
            Shader.PropertyToID("unity_WorldToShadow1"),
            Shader.PropertyToID("unity_WorldToShadow2"),
            Shader.PropertyToID("unity_WorldToShadow3")
        };
        static readonly int s_splitsNear = Shader.PropertyToID("_LightSplitsNear");
        static readonly int s_shadowData = Shader.PropertyToID("_LightShadowData");
        static readonly int s_fade = Shader.PropertyToID("unity_ShadowFadeCenterAndType");
        static readonly int s_bias = Shader.PropertyToID("unity_LightShadowBias");
        static readonly Vector3[] s_corners = new Vector3[8];
        /// <summary>Diagnostics: snap jumps per hypothesis, capture and fit
        /// counts. LabForceModel pins every fit to the model.</summary>
        internal static string LabCaptureWhy = "";
        internal static readonly long[] LabSnapJumps = new long[Hypotheses];
        internal static long LabCaptures, LabCaptureRefused, LabFitCalibrated, LabFitModel;
        internal static int LabSnapPick;
        /// <summary>The model's sphere answered against the capture: centre
        /// metres, radius metres.</summary>
        internal static float LabModelCentreError, LabModelRadiusError;
        internal static bool LabForceModel;

        void ModelError(Camera main)
        {
            float centre = 0f, radius = 0f;
            Matrix4x4 proj = main.projectionMatrix;
            float far = Mathf.Min(QualitySettings.shadowDistance, main.farClipPlane);
            for (int i = 0; i < _count; i++)
            {
                float d0 = i == 0 ? main.nearClipPlane : main.nearClipPlane + (far - main.nearClipPlane) * SplitAt(_count, i - 1);
                float d1 = i == _count - 1 ? far : main.nearClipPlane + (far - main.nearClipPlane) * SplitAt(_count, i);
                SliceSphere(in proj, d0, d1, out Vector3 c, out float r);
                centre = Mathf.Max(centre, (c - _centreCam[i]).magnitude);
                // Compares this slice sphere with the captured one in camera-relative metres,
                // keeping the worst cascade.
                radius = Mathf.Max(radius, Mathf.Abs(r - Mathf.Sqrt(_sqRadii[i])));
            }
            LabModelCentreError = centre;
            LabModelRadiusError = radius;
        }

        /// <summary>The caster's camera for one tile: a view at the split
        /// sphere's centre along the light, and a projection that maps the
        /// tile's atlas window, covering the sphere, onto the full clip range.</summary>
        void MakeCaster(int i)
        {
            var row0 = WorldToShadow[i].GetRow(0);
            var row1 = WorldToShadow[i].GetRow(1);
            var row2 = WorldToShadow[i].GetRow(2);
            Vector4 sph = SplitSpheres[i];
            float r = Mathf.Sqrt(Mathf.Max(SplitSqRadii[i], 0f));
            float ru = new Vector3(row0.x, row0.y, row0.z).magnitude;
            float rv = new Vector3(row1.x, row1.y, row1.z).magnitude;
            float rw = new Vector3(row2.x, row2.y, row2.z).magnitude;
            float c0 = row0.x * sph.x + row0.y * sph.y + row0.z * sph.z + row0.w;
            float c1 = row1.x * sph.x + row1.y * sph.y + row1.z * sph.z + row1.w;

            // The atlas pixels the sphere covers.
            int vx = Mathf.Clamp(Mathf.FloorToInt((c0 - r * ru) * AtlasW + 0.001f), 0, AtlasW);
            int vxMax = Mathf.Clamp(Mathf.CeilToInt((c0 + r * ru) * AtlasW - 0.001f), 0, AtlasW);
            int vy = Mathf.Clamp(Mathf.FloorToInt((c1 - r * rv) * AtlasH + 0.001f), 0, AtlasH);
            int vyMax = Mathf.Clamp(Mathf.CeilToInt((c1 + r * rv) * AtlasH - 0.001f), 0, AtlasH);
            // This keeps at least one pixel each way when the clamp collapses the window.
            if (vxMax <= vx) vxMax = Mathf.Min(AtlasW, vx + 1);
            if (vyMax <= vy) vyMax = Mathf.Min(AtlasH, vy + 1);
            Viewport[i] = new Rect(vx, vy, vxMax - vx, vyMax - vy);

            float sx0 = (float)vx / AtlasW, sx = (float)(vxMax - vx) / AtlasW;
            float sy0 = (float)vy / AtlasH, sy = (float)(vyMax - vy) / AtlasH;
            var view = Matrix4x4.zero;
            // Maps the viewport window [sx0, sx0 + sx] onto −1..1. For example, sx0 = 0.5 and sx =
            // 0.25 send atlas u = 0.5 to −1 and u = 0.75 to +1.
            view.SetRow(0, row0 * (2f / sx) - new Vector4(0f, 0f, 0f, 2f * sx0 / sx + 1f));
            view.SetRow(1, row1 * (2f / sy) - new Vector4(0f, 0f, 0f, 2f * sy0 / sy + 1f));
            bool reversed = SystemInfo.usesReversedZBuffer;
            // Depth 0..1 is stretched to −1..1. With a reversed Z buffer the rows are negated so 1
            // maps to −1.
            view.SetRow(2, reversed ? -2f * row2 + new Vector4(0f, 0f, 0f, 1f) : 2f * row2 - new Vector4(0f, 0f, 0f, 1f));
            view.SetRow(3, new Vector4(0f, 0f, 0f, 1f));

            var pos = new Vector3(sph.x, sph.y, sph.z);
            // Here local is the exact inverse of CasterView, which flips z to the camera's
            // looking-down-minus-z convention. So CasterProj * CasterView reproduces the tile
            // mapping built in view.
            Matrix4x4 local = Matrix4x4.TRS(pos, _lightRotation, Vector3.one)
                              * Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            CasterView[i] = Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
                          * Matrix4x4.TRS(pos, _lightRotation, Vector3.one).inverse;
            CasterProj[i] = view * local;

            Vector3 toLight = -LightDir;
            Cascades[i] = new VirtualCascade
            {
                Index = i,
                RowU = row0, RowV = row1, RowZ = row2,
                Tile = new Vector4(sx0, sy0, sx0 + sx, sy0 + sy),
                LightDir = LightDir,
                ScaleU = ru, ScaleV = rv, ScaleZ = rw,
                FarDepth = reversed ? 0f : 1f,
                TowardLight = row2.x * toLight.x + row2.y * toLight.y + row2.z * toLight.z >= 0f ? 1f : -1f
            };
        }

        internal static string Describe()
            => $"shadow fit: captures {LabCaptures} (refused {LabCaptureRefused}: {LabCaptureWhy}), fits from the capture {LabFitCalibrated}, model {LabFitModel}, "
             + $"snap jumps floor x1/x0.5/x2 {LabSnapJumps[0]}/{LabSnapJumps[1]}/{LabSnapJumps[2]} round x1/x0.5/x2 {LabSnapJumps[3]}/{LabSnapJumps[4]}/{LabSnapJumps[5]} (picked {LabSnapPick}), "
             + $"model vs capture: centre {LabModelCentreError:0.###} m, radius {LabModelRadiusError:0.###} m";
    }
}
