// A plain stand-in of the Unity engine's profiling and native collections.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Unity.Profiling
{
    // There is no profiler behind the frame loop: a started recorder is Valid but never receives a sample,
    // as a player without the counter's statistics reports (Count 0, values 0).
    public struct ProfilerRecorder : IDisposable
    {
        bool created;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder { created = true };
        public bool Valid => created;
        public int Count => 0;
        public long LastValue => 0;
        public void Dispose() => created = false;
    }
    public readonly struct ProfilerCategory
    {
        readonly string name;
        ProfilerCategory(string name) { this.name = name; }
        public static readonly ProfilerCategory Render = new ProfilerCategory("Render");
        public static readonly ProfilerCategory Memory = new ProfilerCategory("Memory");
        public static readonly ProfilerCategory Physics = new ProfilerCategory("Physics");
    }
    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16,
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame,
    }
}
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // Memory of the whole process, and of the managed heap.
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    // Backed by a managed byte buffer, so that sub-arrays and reinterpreted arrays share the memory of the array they
    // come from, as in the engine.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal byte[] buffer;
        internal int byteOffset;
        readonly int length;
        // Contract with other areas (mesh data): a view of length elements over buffer from byteOffset on.
        internal NativeArray(byte[] buffer, int byteOffset, int length) { this.buffer = buffer; this.byteOffset = byteOffset; this.length = length; }
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) : this(new byte[length * Unsafe.SizeOf<T>()], 0, length) { }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator) { array.AsSpan().CopyTo(AsSpan()); }
        internal Span<T> AsSpan() => MemoryMarshal.Cast<byte, T>(buffer.AsSpan(byteOffset, length * Unsafe.SizeOf<T>()));
        public int Length => length;
        public bool IsCreated => buffer != null;
        public T this[int index] { get => AsSpan()[index]; set => AsSpan()[index] = value; }
        public ReadOnlySpan<T> AsReadOnlySpan() => AsSpan();
        public T[] ToArray() => AsSpan().ToArray();
        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(AsSpan());
        }
        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > this.length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T>(buffer, byteOffset + start * Unsafe.SizeOf<T>(), length);
        }
        // expectedTypeSize is the size of the current element type; the bytes must divide into whole U elements.
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            int bytes = length * Unsafe.SizeOf<T>();
            if (expectedTypeSize != Unsafe.SizeOf<T>() || bytes % Unsafe.SizeOf<U>() != 0) throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} cannot be reinterpreted");
            return new NativeArray<U>(buffer, byteOffset, bytes / Unsafe.SizeOf<U>());
        }
        public void Dispose() => buffer = null;
    }
    // Elements stride bytes apart over the same memory as the array it was made from.
    public struct NativeSlice<T> where T : struct
    {
        readonly byte[] buffer;
        readonly int byteOffset, stride, length;
        internal NativeSlice(byte[] buffer, int byteOffset, int stride, int length) { this.buffer = buffer; this.byteOffset = byteOffset; this.stride = stride; this.length = length; }
        public NativeSlice(NativeArray<T> array) : this(array.buffer, array.byteOffset, Unsafe.SizeOf<T>(), array.Length) { }
        public int Length => length;
        public int Stride => stride;
        public T this[int index]
        {
            get => Unsafe.ReadUnaligned<T>(ref buffer[At(index)]);
            set => Unsafe.WriteUnaligned(ref buffer[At(index)], value);
        }
        int At(int index) => (uint)index < (uint)length ? byteOffset + index * stride : throw new IndexOutOfRangeException();
        // A slice of U fields that sit offset bytes into each element.
        public NativeSlice<U> SliceWithStride<U>(int offset = 0) where U : struct
        {
            if (offset < 0 || offset + Unsafe.SizeOf<U>() > stride) throw new ArgumentException("the field must lie inside the stride", nameof(offset));
            return new NativeSlice<U>(buffer, byteOffset + offset, stride, length);
        }
        public void CopyFrom(NativeSlice<T> slice)
        {
            if (slice.Length != length) throw new ArgumentException("source and destination length must be the same");
            for (int i = 0; i < length; i++) this[i] = slice[i];
        }
    }
}
namespace UnityEngine.Playables { public enum PlayState { Paused, Playing } }
