// Stand-in for Unity.Collections' NativeArray<T>: a fixed-size array over managed memory (pinned when T holds
// no references, so that a pointer to it stays valid), with the allocators and options Unity names; sub-arrays
// and reinterpreted arrays share that memory. Also UnsafeUtility.SizeOf and the jobs' handle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        // the memory: a T[], or an array of another element type that this one reinterprets; offset in bytes
        internal Array m_Array;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            // The options argument is ignored: the memory always comes zeroed, where Unity leaves
            // it uninitialized for UninitializedMemory.
            m_Array = RuntimeHelpers.IsReferenceOrContainsReferences<T>() ? new T[length] : GC.AllocateArray<T>(length, pinned: true);
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { array.CopyTo(AsSpan()); }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator) { Copy(array, this); }

        public int Length { get { return m_Length; } }
        public bool IsCreated { get { return m_Array != null; } }

        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
                return AsSpan()[index];
            }
            set
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
                AsSpan()[index] = value;
            }
        }

        public void Dispose()
        {
            if (m_Array == null) throw new ObjectDisposedException("The NativeArray is already disposed.");
            m_Array = null;
            m_Length = 0;
        }

        /// <summary>
        /// Disposes at once and hands back inputDeps, where Unity schedules the disposal as a job
        /// that runs after inputDeps and returns that job's handle.
        /// </summary>
        public Unity.Jobs.JobHandle Dispose(Unity.Jobs.JobHandle inputDeps)
        {
            Dispose();
            return inputDeps;
        }

        public T[] ToArray() { return AsSpan().ToArray(); }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T> { m_Array = m_Array, m_Offset = m_Offset + start * Unsafe.SizeOf<T>(), m_Length = length };
        }

        /// <summary>The same memory seen as elements of another type (type punning, no copy).</summary>
        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            int tSize = Unsafe.SizeOf<T>(), uSize = Unsafe.SizeOf<U>();
            if (m_Length * tSize % uSize != 0) throw new InvalidOperationException("Types " + typeof(T) + " and " + typeof(U) + " cannot be reinterpreted");
            return new NativeArray<U> { m_Array = m_Array, m_Offset = m_Offset, m_Length = m_Length * tSize / uSize };
        }

        /// <summary>As <see cref="Reinterpret{U}()"/>, once <paramref name="expectedTypeSize"/> is checked to be the size of T.</summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            if (expectedTypeSize != Unsafe.SizeOf<T>()) throw new InvalidOperationException("Type " + typeof(T) + " has size " + Unsafe.SizeOf<T>() + ", not " + expectedTypeSize);
            return Reinterpret<U>();
        }

        internal Span<T> AsSpan()
        {
            if (m_Array == null) return default;
            ref byte start = ref Unsafe.AddByteOffset(ref MemoryMarshal.GetArrayDataReference(m_Array), (nint)m_Offset);
            return MemoryMarshal.CreateSpan(ref Unsafe.As<byte, T>(ref start), m_Length);
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst)
        {
            if (src.Length != dst.Length) throw new ArgumentException("source and destination length must be the same");
            src.AsSpan().CopyTo(dst.AsSpan());
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) { Copy(src, 0, dst, 0, length); }
        public static void Copy(NativeArray<T> src, T[] dst, int length) { Copy(src, 0, dst, 0, length); }

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            if (srcIndex + length > src.Length || dstIndex + length > dst.Length) throw new ArgumentOutOfRangeException(nameof(length));
            src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            src.AsSpan().Slice(srcIndex, length).CopyTo(new Span<T>(dst, dstIndex, length));
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Equals(NativeArray<T> other) { return m_Array == other.m_Array && m_Offset == other.m_Offset && m_Length == other.m_Length; }
        public override bool Equals(object obj) { return obj is NativeArray<T> other && Equals(other); }
        public override int GetHashCode() { return (m_Array?.GetHashCode() ?? 0) ^ m_Offset ^ (m_Length << 16); }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }

    public static class UnsafeUtility
    {
        /// <summary>The size of a value of T in bytes, as laid out in a NativeArray.</summary>
        public static int SizeOf<T>() where T : struct { return System.Runtime.CompilerServices.Unsafe.SizeOf<T>(); }
    }
}

namespace Unity.Jobs
{
    /// <summary>A scheduled job: jobs run when they are scheduled, so a handle is always complete.</summary>
    public struct JobHandle
    {
        /// <summary>
        /// Complete does nothing and CombineDependencies gives a default handle whatever its
        /// inputs, where Unity blocks until the job is done and returns a handle that completes
        /// after both jobs; here every handle counts as already complete.
        /// </summary>
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) { return default; }
    }
}
