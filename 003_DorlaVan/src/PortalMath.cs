using UnityEngine;

namespace DorlaVan
{
    /// The portal basis: centre, plane rotation and opening size. The plane is the XY
    /// plane in the frame's own space: local +Z forward. Only geometry lives here.
    public sealed class PortalFrame
    {
        public Vector3 Center;
        public Quaternion Rotation = Quaternion.identity;
        public Vector2 HalfSize = Vector2.one;
        public bool Round = true;
        public Vector2[] Shape;
        public float BaseDrop;
        public float[] Clip;
        public float ViewFit = 1f;
        public float ViewLift;

        /// Rays cast round the opening, how far past its half size they start, and the
        /// slack allowed when comparing edges.
        private const int FitResolution = 64;
        private const float ClipTop = 1.5f;
        private const float ClipTolerance = 0.02f;

        /// How far the view through this portal must shrink, and how high it must stand,
        /// for the part of this opening above its base to fit inside the other opening.
        public static void FitView(PortalFrame mine, PortalFrame other, out float fit, out float lift)
        {
            Vector2[] outline = new Vector2[FitResolution];
            // 1.5 times the larger half size is past the corner of a rectangle (at most √2 times)
            // or an ellipse, so rays start outside. Half size (1, 2) gives 3.1.
            float top = Mathf.Max(mine.HalfSize.x, mine.HalfSize.y) * ClipTop + 0.1f;
            for (int i = 0; i < FitResolution; i++)
            {
                float angle = 2f * Mathf.PI * i / FitResolution;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                outline[i] = dir * Edge(delegate(float reach)
                {
                    return mine.InOpening(dir * reach);
                }, top);
            }

            // Only the rim above the base has to fit.
            int kept = 0;
            for (int i = 0; i < FitResolution; i++)
            {
                if (outline[i].y >= -mine.BaseDrop)
                {
                    outline[kept++] = outline[i];
                }
            }

            System.Array.Resize(ref outline, kept);
            // Rim points landing below the other opening's base fail, less a small tolerance.
            float floor = -other.BaseDrop - ClipTolerance;
            // The lift that Pair itself gives, the pair being joined at their feet.
            float exact = mine.BaseDrop - other.BaseDrop;
            fit = 1f;
            lift = exact;
            // At full size the fit stays 1 and the lift stays exact, even if Fits found another
            // lift. View then treats this portal as unfitted and uses Pair.
            if (FitsAt(outline, other, floor, 1f, exact) || Fits(outline, other, floor, 1f, out float unused))
            {
                return;
            }

            float small = 0.2f, large = 1f;
            // If even a fifth of the size fits nowhere, fit 1 and the exact lift are left as they
            // are.
            if (!Fits(outline, other, floor, small, out float feasible))
            {
                return;
            }

            // Sixteen halvings of the 0.2 to 1 range leave about 0.8 / 65536 of uncertainty.
            for (int i = 0; i < 16; i++)
            {
                float test = (small + large) * 0.5f;
                if (Fits(outline, other, floor, test, out float testLift))
                {
                    small = test;
                    feasible = testLift;
                }
                else
                {
                    large = test;
                }
            }

            // The 0.94 leaves room below the bisected limit. The lift is searched again at that
            // scale, falling back to the last lift that fitted.
            fit = small * 0.94f;
            lift = Fits(outline, other, floor, fit, out float best) ? best : feasible;
        }

        /// The lowest lift, in centimetre steps, at which the scaled rim fits.
        private static bool Fits(Vector2[] outline, PortalFrame other, float floor, float scale, out float lift)
        {
            // The lift is scanned from -reach up to +reach, so the first hit is the lowest. Half
            // size 1 gives reach 3, 600 steps and 601 tries, each over the whole rim.
            float reach = Mathf.Max(other.HalfSize.x, other.HalfSize.y) * 2f + 1f;
            const float step = 0.01f;
            int steps = Mathf.CeilToInt(reach * 2f / step);
            for (int i = 0; i <= steps; i++)
            {
                lift = -reach + i * step;
                if (FitsAt(outline, other, floor, scale, lift))
                {
                    return true;
                }
            }

            lift = 0f;
            return false;
        }

        private static bool FitsAt(Vector2[] outline, PortalFrame other, float floor, float scale, float lift)
        {
            foreach (Vector2 point in outline)
            {
                // Mirrored, as the half turn between the pair flips x.
                Vector2 image = new Vector2(-point.x * scale, point.y * scale + lift);
                // The 0.01 margin lets rim points lying right on the other edge still pass.
                if (image.y < floor || !other.InOpening(image, 0.01f))
                {
                    return false;
                }
            }

            return true;
        }

        public Vector3 Forward => Rotation * Vector3.forward;

        public Matrix4x4 LocalToWorld => Matrix4x4.TRS(Center, Rotation, Vector3.one);
        public Matrix4x4 WorldToLocal => Matrix4x4.TRS(Center, Rotation, Vector3.one).inverse;

        /// The point on the base below the centre, where a pair of portals is joined.
        public Vector3 Foot => Center + Rotation * new Vector3(0f, -BaseDrop, 0f);
        public Matrix4x4 FootToWorld => Matrix4x4.TRS(Foot, Rotation, Vector3.one);
        public Matrix4x4 WorldToFoot => FootToWorld.inverse;

        public float SignedDistance(Vector3 world)
        {
            return Vector3.Dot(Forward, world - Center);
        }

        /// Whether a local point is within the opening and its clip, allowing a little slack.
        public bool ContainsLocal(Vector2 p, float margin = 0f)
        {
            if (Clip != null && p.magnitude > ClipRadius(Mathf.Atan2(p.y, p.x)) + margin)
            {
                return false;
            }

            return InOpening(p, margin);
        }

        public float ClipRadius(float angle)
        {
            int n = Clip.Length;
            // Clip holds reaches at even angular steps from 0. The angle wraps, and the last
            // sample interpolates back to the first.
            float f = Mathf.Repeat(angle, 2f * Mathf.PI) / (2f * Mathf.PI / n);
            int i = Mathf.FloorToInt(f) % n;
            return Mathf.Lerp(Clip[i], Clip[(i + 1) % n], f - Mathf.Floor(f));
        }

        /// Per angle, how far from the centre this opening is still seen through the
        /// other one; null if the other cuts nothing off.
        public static float[] Overlap(PortalFrame mine, PortalFrame other, int n = 64)
        {
            Matrix4x4 theirsInMine = other.WorldToLocal * PortalMath.Pair(mine, other) * mine.LocalToWorld;
            // Null also when this centre does not land inside the other opening, not only when
            // nothing is cut.
            if (!other.InOpening(theirsInMine.MultiplyPoint3x4(Vector3.zero)))
            {
                return null;
            }

            float[] edge = new float[n];
            bool cut = false;
            float top = Mathf.Max(mine.HalfSize.x, mine.HalfSize.y) * ClipTop + 0.1f;
            for (int i = 0; i < n; i++)
            {
                float angle = 2f * Mathf.PI * i / n;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                float wall = Edge(delegate(float reach)
                {
                    return mine.InOpening(dir * reach);
                }, top);
                // The other opening's edge, up to where this one's ends.
                float through = Edge(delegate(float reach)
                {
                    Vector3 atOther = theirsInMine.MultiplyPoint3x4(dir * reach);
                    return other.InOpening(atOther);
                }, wall);
                edge[i] = through;
                cut |= through < wall - ClipTolerance;
            }

            return cut ? edge : null;
        }

        /// The largest reach along a ray that still passes, found by twenty halvings.
        private static float Edge(System.Func<float, bool> inside, float max)
        {
            if (inside(max))
            {
                return max;
            }

            // Starting low at 0 assumes the ray passes near the centre. If nothing passes, the
            // result is 0. Twenty halvings of 3.1 leave about 3e-6.
            float low = 0f, high = max;
            for (int i = 0; i < 20; i++)
            {
                float test = (low + high) * 0.5f;
                if (inside(test))
                {
                    low = test;
                }
                else
                {
                    high = test;
                }
            }

            return low;
        }

        /// Whether a local point is within the opening, allowing a little slack.
        public bool InOpening(Vector2 p, float margin = 0f)
        {
            float hx = HalfSize.x + margin, hy = HalfSize.y + margin;
            // A margin can make a half size non-positive; nothing is inside then.
            if (hx <= 0f || hy <= 0f)
            {
                return false;
            }

            if (Shape != null && Shape.Length >= 3)
            {
                // Shape vertices are in units of the half size, so the point is scaled into those
                // units before comparing.
                Vector2 u = new Vector2(p.x / HalfSize.x, p.y / HalfSize.y);
                float limit = ShapeRadius(Mathf.Atan2(u.y, u.x));
                // The margin in the shape's own units, so the slack holds all round.
                float slack = margin / Mathf.Min(HalfSize.x, HalfSize.y);
                return u.magnitude <= limit + slack;
            }
            if (Round)
            {
                float nx = p.x / hx, ny = p.y / hy;
                return nx * nx + ny * ny <= 1f;
            }
            return Mathf.Abs(p.x) <= hx && Mathf.Abs(p.y) <= hy;
        }

        /// Whether a world-space segment crosses this frame's plane within its opening.
        public bool Crosses(Vector3 a, Vector3 b, out Vector3 hit, out float t, float margin = 0f)
        {
            hit = default;
            t = 0f;
            float da = SignedDistance(a), db = SignedDistance(b);
            // Same side, or equal distances (a segment parallel to the plane), cannot cross. A
            // point exactly on the plane counts as behind it.
            if (da > 0f == db > 0f || Mathf.Approximately(da, db))
            {
                return false;
            }

            // da and db have opposite signs here, so t lies in 0 to 1.
            t = da / (da - db);
            hit = Vector3.LerpUnclamped(a, b, t);
            Vector3 local = Quaternion.Inverse(Rotation) * (hit - Center);
            return ContainsLocal(new Vector2(local.x, local.y), margin);
        }

        /// The reach of the shape's boundary at this angle: where the ray meets the
        /// straight edge between the vertices either side, which sit at even angular steps.
        public float ShapeRadius(float a)
        {
            int n = Shape.Length;
            float step = 2f * Mathf.PI / n;
            float f = Mathf.Repeat(a, 2f * Mathf.PI) / step;
            int i = Mathf.FloorToInt(f) % n;
            int j = (i + 1) % n;
            Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Vector2 p = Shape[i], q = Shape[j];
            Vector2 edge = q - p;
            // Ray dir·r meets p + s·edge. Crossing both sides with edge gives r = (p × edge) /
            // (dir × edge).
            float denominator = dir.x * edge.y - dir.y * edge.x;
            // A ray parallel to the edge has no crossing, so the reach falls back to the vertices'
            // interpolated lengths.
            if (Mathf.Abs(denominator) < 1e-6f)
            {
                return Mathf.Lerp(p.magnitude, q.magnitude, f - Mathf.Floor(f));
            }

            return (p.x * edge.y - p.y * edge.x) / denominator;
        }

        /// The opening's outline in world space, at a depth either side of the plane.
        public void Outline(Vector3[] into, int count, float depth)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 p;
                if (Shape != null && Shape.Length >= 3)
                {
                    float angle = 2f * Mathf.PI * i / count;
                    // Circumscribed, so the outline never cuts inside the opening.
                    float scale = ShapeRadius(angle) / Mathf.Cos(Mathf.PI / count);
                    p = new Vector3(Mathf.Cos(angle) * HalfSize.x * scale, Mathf.Sin(angle) * HalfSize.y * scale, depth);
                }
                else if (Round)
                {
                    float angle = 2f * Mathf.PI * i / count;
                    // The rim circumscribes the opening rather than touching it inside.
                    float scale = 1f / Mathf.Cos(Mathf.PI / count);
                    p = new Vector3(Mathf.Cos(angle) * HalfSize.x * scale, Mathf.Sin(angle) * HalfSize.y * scale, depth);
                }
                else
                {
                    // Corners run (-,-), (+,-), (+,+), (-,+); a count above 4 repeats them.
                    int corner = i % 4;
                    p = new Vector3(corner == 0 || corner == 3 ? -HalfSize.x : HalfSize.x, corner < 2 ? -HalfSize.y : HalfSize.y, depth);
                }

                into[i] = Center + Rotation * p;
            }
        }
    }

    /// The one place the portal geometry is composed.
    public static class PortalMath
    {
        public const float ViewScaleFrom = 0.5f;
        public const float ViewScaleTo = 5f;
        /// <summary>
        /// The half turn negates x and z, which is why FitsAt mirrors x.
        /// </summary>
        private static readonly Matrix4x4 HalfTurn = Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f));

        /// Maps world space at one portal to world space at the other, joined at their
        /// feet and turned half round.
        public static Matrix4x4 Pair(PortalFrame from, PortalFrame to)
        {
            return to.FootToWorld * HalfTurn * from.WorldToFoot;
        }

        /// As `Pair`, but shrunk towards the portal's fitted view as the eye moves away
        /// from its plane. Without a fitted view it is `Pair` itself.
        public static Matrix4x4 View(PortalFrame from, PortalFrame to, Vector3 eye, out float scale)
        {
            scale = 1f;
            if (from.ViewFit >= 0.999f)
            {
                return Pair(from, to);
            }

            // Within 0.5 of the plane the view is exactly Pair; it eases to the full fit by 5.
            float far = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ViewScaleFrom, ViewScaleTo, Mathf.Abs(from.SignedDistance(eye))));
            if (far <= 0f)
            {
                return Pair(from, to);
            }

            scale = Mathf.Lerp(1f, from.ViewFit, far);
            // At far 0 the lift is the foot offset and the scale is 1, which equals Pair, so the
            // change is continuous.
            float lift = Mathf.Lerp(from.BaseDrop - to.BaseDrop, from.ViewLift, far);
            return to.LocalToWorld * HalfTurn * Matrix4x4.TRS(new Vector3(0f, lift, 0f), Quaternion.identity, Vector3.one * scale) * from.WorldToLocal;
        }

        /// The exact rotation of a rigid transform.
        public static Quaternion Rotation(Matrix4x4 m)
        {
            // Columns 2 and 1 are the mapped forward and up. LookRotation normalises them, so the
            // uniform scale View adds does not change the result.
            return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
        }

        /// Replaces the projection's near plane with the given camera-space plane
        /// (Lengyel's oblique view frustum).
        public static Matrix4x4 Oblique(Matrix4x4 p, Vector4 plane)
        {
            // q is the frustum corner opposite the plane, taken back from clip space to camera
            // space. Scaling by 2 / dot(plane, q) puts that corner on the far plane.
            Vector4 q = p.inverse * new Vector4(Mathf.Sign(plane.x), Mathf.Sign(plane.y), 1f, 1f);
            // Unity indexes matrices column-major, so 2, 6, 10 and 14 are the third row and 3, 7,
            // 11 and 15 the fourth. Third row = scaled plane minus fourth row makes the given
            // plane the near clip plane.
            Vector4 scaled = plane * (2f / Vector4.Dot(plane, q));
            p[2] = scaled.x - p[3];
            p[6] = scaled.y - p[7];
            p[10] = scaled.z - p[11];
            p[14] = scaled.w - p[15];
            return p;
        }

        /// A plane in camera space through the point, pushed along its normal by offset.
        public static Vector4 CameraSpacePlane(Matrix4x4 worldToCamera, Vector3 point, Vector3 visibleNormal, float offset)
        {
            Vector3 anchor = worldToCamera.MultiplyPoint(point + visibleNormal * offset);
            // MultiplyVector carries a normal correctly only for a transform without non-uniform
            // scale.
            Vector3 normal = worldToCamera.MultiplyVector(visibleNormal).normalized;
            // w is set so the anchor lies on the plane.
            return new Vector4(normal.x, normal.y, normal.z, -Vector3.Dot(anchor, normal));
        }

        /// Maps the given normalised rect, in clip space, onto the full clip range.
        public static Matrix4x4 Scissor(Rect r)
        {
            float x0 = 2f * r.xMin - 1f;
            float x1 = 2f * r.xMax - 1f;
            float y0 = 2f * r.yMin - 1f;
            float y1 = 2f * r.yMax - 1f;
            Matrix4x4 m = Matrix4x4.identity;
            // For rect (0.25, 0.25, 0.5, 0.5): x0 = -0.5 and x1 = 0, giving m00 = 4 and m03 = 1. A
            // zero-width rect divides by zero.
            m.m00 = 2f / (x1 - x0);
            m.m03 = -(x0 + x1) / (x1 - x0);
            m.m11 = 2f / (y1 - y0);
            m.m13 = -(y0 + y1) / (y1 - y0);
            return m;
        }

        public static bool ScreenRect(Matrix4x4 vp, Vector3[] points, int count, out Rect rect)
        {
            return ScreenRect(vp, points, count, out rect, out _);
        }

        /// extent is the points' spread on screen, without clamping at the edges.
        public static bool ScreenRect(Matrix4x4 vp, Vector3[] points, int count, out Rect rect, out Vector2 extent)
        {
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            bool behind = false;
            bool front = false;
            for (int i = 0; i < count; i++)
            {
                Vector4 clip = vp * new Vector4(points[i].x, points[i].y, points[i].z, 1f);
                // One point at or behind the eye makes its projection meaningless, so the whole
                // screen is used.
                if (clip.w <= 0.001f)
                {
                    behind = true;
                    continue;
                }

                front = true;
                float sx = clip.x / clip.w * 0.5f + 0.5f;
                float sy = clip.y / clip.w * 0.5f + 0.5f;
                minX = Mathf.Min(minX, sx);
                maxX = Mathf.Max(maxX, sx);
                minY = Mathf.Min(minY, sy);
                maxY = Mathf.Max(maxY, sy);
            }

            if (behind)
            {
                rect = new Rect(0f, 0f, 1f, 1f);
                extent = Vector2.one;
                return true;
            }

            extent = front ? new Vector2(maxX - minX, maxY - minY) : Vector2.zero;
            rect = Rect.MinMaxRect(Mathf.Clamp01(minX), Mathf.Clamp01(minY), Mathf.Clamp01(maxX), Mathf.Clamp01(maxY));
            // False when no point is in front, or the clamped rect has no area.
            return front && rect.width > 0f && rect.height > 0f;
        }

        public static void Kill(Object o)
        {
            if (o == null)
            {
                return;
            }

            // Destroy is deferred and only allowed while playing; edit mode needs
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Object.Destroy(o);
            }
            else
            {
                Object.DestroyImmediate(o);
            }
        }

        public static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin);
            float y0 = Mathf.Max(a.yMin, b.yMin);
            float x1 = Mathf.Min(a.xMax, b.xMax);
            float y1 = Mathf.Min(a.yMax, b.yMax);
            if (x1 <= x0 || y1 <= y0)
            {
                // Disjoint or touching rects give Rect.zero.
                return Rect.zero;
            }

            return Rect.MinMaxRect(x0, y0, x1, y1);
        }

        /// Rounds a normalised rect out to whole pixels.
        public static Rect SnapToPixels(Rect r, int w, int h)
        {
            // The 0.001 pixel slack keeps edges already on a pixel, give or take float error, from
            // growing by one. With w 100, xMin 0.25 gives 25.001, floored to 25.
            float x0 = Mathf.Floor(r.xMin * w + 0.001f) / w;
            float y0 = Mathf.Floor(r.yMin * h + 0.001f) / h;
            float x1 = Mathf.Ceil(r.xMax * w - 0.001f) / w;
            float y1 = Mathf.Ceil(r.yMax * h - 0.001f) / h;
            return Rect.MinMaxRect(Mathf.Clamp01(x0), Mathf.Clamp01(y0), Mathf.Clamp01(x1), Mathf.Clamp01(y1));
        }
    }
}
