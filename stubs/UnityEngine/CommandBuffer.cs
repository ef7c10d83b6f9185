// Stand-in for Unity's CommandBuffer: records its commands; running it (at a camera's event, or by
// Graphics.ExecuteCommandBuffer) does their plain work: shader globals and compute values are set, temporary
// textures taken from and handed back to the pool under their ids, render targets made active, blits, draws and
// dispatches counted (nothing is drawn) and readbacks answered from the buffers' kept data. Commands that only
// shape what would be drawn (clears, viewports, view and projection) change nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer
    {
        // the temporary textures taken under each id, as the shaders see them (global)
        private static readonly Dictionary<int, RenderTexture> s_temporaries = new Dictionary<int, RenderTexture>();

        private readonly List<Action<Camera>> m_Commands = new List<Action<Camera>>();

        public string name { get; set; } = "";

        public void Clear() { m_Commands.Clear(); }
        public void Release() { m_Commands.Clear(); }

        /// <summary>Runs the commands in order, for <paramref name="camera"/> (null: none).</summary>
        internal void Execute(Camera camera)
        {
            foreach (Action<Camera> command in m_Commands.ToArray()) command(camera);
        }

        // ---- globals ----

        public void SetGlobalFloat(int nameID, float value) { m_Commands.Add(_ => Shader.SetGlobalFloat(nameID, value)); }
        public void SetGlobalVector(int nameID, Vector4 value) { m_Commands.Add(_ => Shader.SetGlobalVector(nameID, value)); }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { m_Commands.Add(_ => Shader.SetGlobalMatrix(nameID, value)); }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { m_Commands.Add(cam => Shader.SetGlobalTexture(nameID, value.Resolve(cam))); }

        // ---- targets ----

        /// <summary>Takes a texture from the pool under <paramref name="nameID"/> (a negative size: the camera's pixel
        /// size divided by it) and binds it globally under that id.</summary>
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer = 0, FilterMode filter = FilterMode.Point,
            RenderTextureFormat format = RenderTextureFormat.Default)
        {
            m_Commands.Add(cam =>
            {
                int w = width >= 0 ? width : (cam != null ? cam.pixelWidth : Screen.width) / -width;
                int h = height >= 0 ? height : (cam != null ? cam.pixelHeight : Screen.height) / -height;
                if (s_temporaries.TryGetValue(nameID, out RenderTexture old)) RenderTexture.ReleaseTemporary(old);
                RenderTexture rt = RenderTexture.GetTemporary(Math.Max(1, w), Math.Max(1, h), depthBuffer, format);
                rt.filterMode = filter;
                s_temporaries[nameID] = rt;
                Shader.SetGlobalTexture(nameID, rt);
            });
        }

        public void ReleaseTemporaryRT(int nameID)
        {
            m_Commands.Add(_ =>
            {
                if (s_temporaries.Remove(nameID, out RenderTexture rt)) RenderTexture.ReleaseTemporary(rt);
            });
        }

        public void SetRenderTarget(RenderTargetIdentifier rt) { m_Commands.Add(cam => RenderTexture.active = rt.Resolve(cam) as RenderTexture); }

        /// <summary>Several color targets and a depth target: the first color target becomes the active one.</summary>
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth)
        {
            if (colors == null || colors.Length == 0) throw new ArgumentException("SetRenderTarget: no color targets", nameof(colors));
            RenderTargetIdentifier first = colors[0];
            m_Commands.Add(cam => RenderTexture.active = first.Resolve(cam) as RenderTexture);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewport(Rect pixelRect) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }

        // ---- drawing ----

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Blit(source, dest, null, -1); }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass = -1)
        {
            m_Commands.Add(cam => Graphics.Blit(source.Resolve(cam), dest.Resolve(cam) as RenderTexture, mat, pass));
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            m_Commands.Add(_ => Graphics.Drew(1));
        }

        public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
        {
            Graphics.CheckInstanced(mesh, submeshIndex, material, matrices, count);
            m_Commands.Add(_ => Graphics.Drew(count));
        }

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
            if (renderer == null) throw new ArgumentNullException(nameof(renderer));
            if (material == null) throw new ArgumentNullException(nameof(material));
            m_Commands.Add(_ => Graphics.Drew(1));
        }

        // ---- compute ----

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer)
        {
            m_Commands.Add(_ => computeShader.m_Values[(kernelIndex, nameID)] = buffer);
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt)
        {
            m_Commands.Add(cam => computeShader.m_Values[(kernelIndex, nameID)] = rt.Resolve(cam));
        }

        public void SetComputeIntParams(ComputeShader computeShader, int nameID, params int[] values)
        {
            int[] copy = (int[])values.Clone();
            m_Commands.Add(_ => computeShader.m_Values[(-1, nameID)] = copy);
        }

        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val)
        {
            m_Commands.Add(_ => computeShader.m_Values[(-1, nameID)] = val);
        }

        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val)
        {
            m_Commands.Add(_ => computeShader.m_Values[(-1, nameID)] = val);
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            if (computeShader == null) throw new ArgumentNullException(nameof(computeShader));
            if (threadGroupsX <= 0 || threadGroupsY <= 0 || threadGroupsZ <= 0) throw new ArgumentException("DispatchCompute: thread group counts must be positive");
            m_Commands.Add(_ => Graphics.dispatchCount++);
        }

        public void RequestAsyncReadback(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            m_Commands.Add(_ => AsyncGPUReadback.Request(src, callback));
        }

        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            m_Commands.Add(_ => AsyncGPUReadback.Request(src, size, offset, callback));
        }
    }
}
