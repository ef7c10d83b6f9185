// Stand-in for Unity's NativeSlice<T>: a window on a NativeArray's memory (no copy).
using System;

namespace Unity.Collections
{
    public struct NativeSlice<T> where T : struct
    {
        private NativeArray<T> m_Array;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > array.Length)
                throw new ArgumentException("Slice [" + start + ", " + (start + length) + ") is out of range of '" + array.Length + "' Length.");
            m_Array = array.GetSubArray(start, length);
        }

        public int Length { get { return m_Array.Length; } }
    }
}
