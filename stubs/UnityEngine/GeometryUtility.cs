// Stand-in for Unity's GeometryUtility: frustum planes from a camera or a world-to-clip matrix, with real math.
using System;

namespace UnityEngine
{
    public static partial class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
        }

        /// <summary>The six planes of the clip volume (left, right, bottom, top, near, far), normals inward.</summary>
        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null) throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 x = worldToProjectionMatrix.GetRow(0), y = worldToProjectionMatrix.GetRow(1);
            Vector4 z = worldToProjectionMatrix.GetRow(2), w = worldToProjectionMatrix.GetRow(3);
            planes[0] = Make(w + x);
            planes[1] = Make(w - x);
            planes[2] = Make(w + y);
            planes[3] = Make(w - y);
            planes[4] = Make(w + z);
            planes[5] = Make(w - z);
        }

        private static Plane Make(Vector4 p)
        {
            float length = new Vector3(p.x, p.y, p.z).magnitude;
            return new Plane { normal = new Vector3(p.x, p.y, p.z) / length, distance = p.w / length };
        }
    }
}
