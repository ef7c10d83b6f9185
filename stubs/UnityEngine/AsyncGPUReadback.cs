// Stand-in for Unity's AsyncGPUReadback: reads back a region of what a texture holds on the GPU side, or a part of
// a compute buffer's data. The stand-in has no frame delay to wait for, so the callback runs at once.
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

        /// <summary>The bytes read back, seen as elements of T.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (m_data == null) throw new InvalidOperationException("the readback failed");
            return new NativeArray<byte>(m_data, Allocator.Temp).Reinterpret<T>();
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
            return Answer(data, callback);
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            return Request(src, src.count * src.stride, 0, callback);
        }

        /// <summary>Reads <paramref name="size"/> bytes of the buffer from <paramref name="offset"/>.</summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] data = null;
            if (src != null && src.IsValid() && size >= 0 && offset >= 0 && offset + size <= src.m_Data.Length)
            {
                data = new byte[size];
                Buffer.BlockCopy(src.m_Data, offset, data, 0, size);
            }
            return Answer(data, callback);
        }

        /// <summary>Waits for the requests still running: the stand-in's have all been answered.</summary>
        public static void WaitAllRequests() { }

        private static AsyncGPUReadbackRequest Answer(byte[] data, Action<AsyncGPUReadbackRequest> callback)
        {
            var request = new AsyncGPUReadbackRequest(data);
            callback?.Invoke(request);
            return request;
        }
    }
}
