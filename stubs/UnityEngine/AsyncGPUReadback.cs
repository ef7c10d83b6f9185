// Stand-in for Unity's AsyncGPUReadback: reads back a region of what a texture holds on the GPU side. The stand-in
// has no frame delay to wait for, so the callback runs at once.
using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private byte[] m_data;

        internal AsyncGPUReadbackRequest(byte[] data) { m_data = data; }

        public bool done { get { return true; } }
        public bool hasError { get { return m_data == null; } }

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (typeof(T) != typeof(byte)) throw new NotSupportedException("GetData<" + typeof(T).Name + ">: bytes only");
            if (m_data == null) throw new InvalidOperationException("the readback failed");
            return (NativeArray<T>)(object)new NativeArray<byte>(m_data, Allocator.Temp);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, int x, int width, int y, int height, int z, int depth,
            Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = null;
            if (src is Texture2D t && mipIndex == 0 && z == 0 && depth == 1 && x >= 0 && y >= 0 && x + width <= t.width && y + height <= t.height)
            {
                int bpp = t.BytesPerPixel;
                data = new byte[width * height * bpp];
                for (int row = 0; row < height; row++)
                    Buffer.BlockCopy(t.m_gpu, ((y + row) * t.width + x) * bpp, data, row * width * bpp, width * bpp);
            }
            var request = new AsyncGPUReadbackRequest(data);
            callback?.Invoke(request);
            return request;
        }
    }
}
