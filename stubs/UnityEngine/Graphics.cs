// Stand-in for Unity's Graphics and SystemInfo: nothing is drawn; what the device reports is set by the host.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>Draws a mesh instanced for every camera this frame (nothing is drawn); the arguments are checked as Unity does.</summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer)
        {
            DrawMeshInstanced(mesh, submeshIndex, material, matrices, count, properties, castShadows, receiveShadows, layer, null);
        }

        /// <summary>As the overload without a camera, for <paramref name="camera"/> only (null: every camera).</summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            if (submeshIndex < 0) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            if (count < 0 || count > Math.Min(1023, matrices.Length)) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to " + Math.Min(1023, matrices.Length) + ".");
        }
    }

    public static partial class SystemInfo
    {
    }
}
