// Stand-in for Unity's ComputeBuffer: a GPU buffer whose data is kept (as bytes) on the CPU; the members that
// DorlaVan uses.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed partial class ComputeBuffer
    {
        internal byte[] m_Data;

        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length compute buffer", nameof(count));
            if (stride <= 0 || stride % 4 != 0) throw new ArgumentException("Stride must be a multiple of 4 and more than 0", nameof(stride));
            this.count = count;
            this.stride = stride;
            m_Data = new byte[count * stride];
        }

        public int count { get; }
        public int stride { get; }

        public bool IsValid() { return m_Data != null; }

        public void Release() { m_Data = null; }

        /// <summary>Copies <paramref name="count"/> elements of <paramref name="data"/> from one index into the
        /// buffer from another (element indices, of the array's element size).</summary>
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            if (m_Data == null) throw new ObjectDisposedException("ComputeBuffer");
            int size = Marshal.SizeOf<T>();
            if (managedBufferStartIndex < 0 || computeBufferStartIndex < 0 || count < 0 || managedBufferStartIndex + count > data.Length
                || (computeBufferStartIndex + count) * size > m_Data.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Bad indices/count arguments (managed: " + managedBufferStartIndex
                    + ", compute: " + computeBufferStartIndex + ", count: " + count + ")");
            MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, managedBufferStartIndex, count)).CopyTo(new Span<byte>(m_Data, computeBufferStartIndex * size, count * size));
        }
    }
}
