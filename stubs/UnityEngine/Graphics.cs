// Stand-in for Unity's Graphics: nothing is drawn. What is asked of the device is checked as Unity checks it and
// counted (blits, draws, instances, compute dispatches: the host reads the counts); a blit binds its source to the
// material and makes its destination the active target; command buffers run their commands.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static partial class Graphics
    {
        /// <summary>The host's: blits, draws, instances drawn and compute dispatches asked for so far.</summary>
        public static long blitCount { get; internal set; }
        public static long drawCount { get; internal set; }
        public static long instanceCount { get; internal set; }
        public static long dispatchCount { get; internal set; }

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
            CheckInstanced(mesh, submeshIndex, material, matrices, count);
            Drew(count);
        }

        internal static void CheckInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (matrices == null) throw new ArgumentNullException(nameof(matrices));
            if (submeshIndex < 0) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            if (count < 0 || count > Math.Min(1023, matrices.Length)) throw new ArgumentOutOfRangeException(nameof(count), "Count must be in the range of 0 to " + Math.Min(1023, matrices.Length) + ".");
        }

        internal static void Drew(int instances)
        {
            drawCount++;
            instanceCount += instances;
        }

        // ---- RenderMeshInstanced: the instances of one mesh with the settings of rparams ----

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : struct
        {
            RenderInstances(rparams, mesh, submeshIndex, instanceData?.Length ?? 0, instanceCount, startInstance);
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, NativeArray<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : struct
        {
            RenderInstances(rparams, mesh, submeshIndex, instanceData.Length, instanceCount, startInstance);
        }

        private static void RenderInstances(in RenderParams rparams, Mesh mesh, int submeshIndex, int length, int instanceCount, int startInstance)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (rparams.material == null) throw new ArgumentNullException("rparams.material");
            if (submeshIndex < 0 || submeshIndex >= Math.Max(1, mesh.subMeshCount)) throw new ArgumentOutOfRangeException(nameof(submeshIndex));
            int count = instanceCount < 0 ? length - startInstance : instanceCount;
            if (startInstance < 0 || count < 0 || startInstance + count > length)
                throw new ArgumentOutOfRangeException(nameof(instanceCount), "Instance range [" + startInstance + ", " + (startInstance + count) + ") is out of the data's " + length + ".");
            Drew(count);
        }

        // ---- blits and copies ----

        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, null, -1); }

        /// <summary>Draws the source into the destination through the material's pass (all passes for -1): the
        /// source is bound as the material's _MainTex and the destination becomes the active target.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (mat != null)
            {
                if (pass >= mat.passCount && mat.passCount > 0) throw new ArgumentOutOfRangeException(nameof(pass));
                mat.SetTexture(s_mainTex, source);
            }
            RenderTexture.active = dest;
            blitCount++;
        }

        private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

        /// <summary>Copies a whole texture into another of the same size and format.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D s && dst is Texture2D d)
            {
                CopyTexture(s, 0, 0, 0, 0, s.width, s.height, d, 0, 0, 0, 0);
                return;
            }
            if (!(src is RenderTexture rs) || !(dst is RenderTexture rd)) throw new ArgumentException("CopyTexture: 2D or render textures only");
            if (rs.width != rd.width || rs.height != rd.height || rs.format != rd.format)
                throw new ArgumentException("CopyTexture: the textures differ in size or format");
            blitCount++;
        }

        /// <summary>Runs the buffer's commands now, outside any camera.</summary>
        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            buffer.Execute(null);
        }
    }
}
