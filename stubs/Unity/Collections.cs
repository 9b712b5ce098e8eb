// Stand-in for the Unity engine (xr): not Unity's code. Written from the toolkit's calls; native buffers as views on managed bytes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory }

    /// A view on a managed byte buffer, so sub-arrays and reinterpreted arrays share memory.
    public struct NativeArray<T> where T : struct
    {
        byte[] buffer;
        int offset;

        /// <summary>
        /// Memory is always zeroed here and the allocator and options are ignored, unlike Unity,
        /// where UninitializedMemory leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
            : this(new byte[length * Unsafe.SizeOf<T>()], 0, length) { }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, default) { CopyFrom(array); }

        NativeArray(byte[] buffer, int offset, int length) { this.buffer = buffer; this.offset = offset; Length = length; }

        public int Length { get; private set; }
        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get => MemoryMarshal.Read<T>(At(index));
            set => MemoryMarshal.Write(At(index), in value);
        }

        Span<byte> At(int index)
        {
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
            return buffer.AsSpan(offset + index * Unsafe.SizeOf<T>(), Unsafe.SizeOf<T>());
        }

        public void Dispose() { buffer = null; Length = 0; }

        public void CopyFrom(T[] array)
        {
            if (array.Length != Length) throw new ArgumentException("Length mismatch");
            MemoryMarshal.AsBytes(array.AsSpan()).CopyTo(buffer.AsSpan(offset));
        }

        public NativeArray<T> GetSubArray(int start, int length) =>
            new NativeArray<T>(buffer, offset + start * Unsafe.SizeOf<T>(), length);

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct =>
            new NativeArray<U>(buffer, offset, Length * expectedTypeSize / Unsafe.SizeOf<U>());

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }
    }

    public struct NativeSlice<T> where T : struct
    {
        readonly NativeArray<T> array;

        public NativeSlice(NativeArray<T> array) { this.array = array; }

        public int Length => array.Length;
        /// <summary>
        /// Read-only here, unlike Unity, whose NativeSlice indexer can also write.
        /// </summary>
        public T this[int index] => array[index];
    }
}

namespace Unity.XR.CoreUtils.Collections
{
    public class ReadOnlyList<T>
    {
        readonly List<T> list;

        internal ReadOnlyList(List<T> list) { this.list = list; }

        public int Count => list.Count;
        public List<T>.Enumerator GetEnumerator() => list.GetEnumerator();
    }
}
