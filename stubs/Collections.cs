// Stand-in for Unity's Collections package (Unity.Collections and Unity.Collections.LowLevel.Unsafe),
// which no registry serves: containers in unmanaged memory whose copies share their data, with the
// bounds checks that Unity's safety system makes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory,
        ClearMemory
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute
    {
    }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        /// <summary>
        /// No checks are made here. Unity throws ArgumentException for Allocator.None or Invalid
        /// and ArgumentOutOfRangeException for a negative length, while this stub takes any
        /// allocator label and only records it for Dispose.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            var size = (nuint)length * (nuint)UnsafeUtility.SizeOf<T>();
            m_Buffer = options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(size) : NativeMemory.Alloc(size);
            m_Length = length;
            m_AllocatorLabel = allocator;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            for (int i = 0; i < array.Length; i++)
            {
                this[i] = array[i];
            }
        }

        public bool IsCreated
        {
            get { return m_Buffer != null; }
        }

        public int Length
        {
            get { return m_Length; }
        }

        public T this[int index]
        {
            get { return Unsafe.Read<T>(ElementAt(index)); }
            set { Unsafe.Write(ElementAt(index), value); }
        }

        private void* ElementAt(int index)
        {
            if ((uint)index >= (uint)m_Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            }

            return (byte*)m_Buffer + (long)index * UnsafeUtility.SizeOf<T>();
        }

        public T[] ToArray()
        {
            var array = new T[m_Length];
            for (int i = 0; i < m_Length; i++)
            {
                array[i] = this[i];
            }

            return array;
        }

        /// <summary>
        /// An array made over existing data (Allocator.None or Invalid) owns nothing to free.
        /// </summary>
        public void Dispose()
        {
            if (m_AllocatorLabel > Allocator.None)
            {
                NativeMemory.Free(m_Buffer);
            }

            m_Buffer = null;
            m_Length = 0;
        }
    }

    public unsafe struct NativeSlice<T> where T : struct
    {
        internal byte* m_Buffer;
        internal int m_Stride;
        internal int m_Length;

        public int Length
        {
            get { return m_Length; }
        }

        /// <summary>
        /// The indexer has only a getter here, whereas Unity's NativeSlice indexer can also be set.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }

                return Unsafe.Read<T>(m_Buffer + (long)index * m_Stride);
            }
        }

        /// <summary>
        /// Reads the same memory as elements of another type of the same size.
        /// </summary>
        public NativeSlice<U> SliceConvert<U>() where U : struct
        {
            // Unity's SliceConvert also accepts a type of another size and rescales Length by the
            // ratio of the sizes. This stub throws unless the two sizes are equal.
            if (UnsafeUtility.SizeOf<U>() != m_Stride)
            {
                throw new InvalidOperationException($"SliceConvert needs an element type of {m_Stride} bytes.");
            }

            return new NativeSlice<U> { m_Buffer = m_Buffer, m_Stride = m_Stride, m_Length = m_Length };
        }
    }

    public static class NativeSliceExtensions
    {
        public static NativeSlice<T> Slice<T>(this NativeArray<T> thisArray) where T : struct
        {
            return thisArray.Slice(0, thisArray.Length);
        }

        public static unsafe NativeSlice<T> Slice<T>(this NativeArray<T> thisArray, int start, int length) where T : struct
        {
            if (start < 0 || length < 0 || start + length > thisArray.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length), $"Slice [{start}, {start + length}) is out of range of '{thisArray.Length}' Length.");
            }

            var stride = UnsafeUtility.SizeOf<T>();
            return new NativeSlice<T> { m_Buffer = (byte*)thisArray.m_Buffer + (long)start * stride, m_Stride = stride, m_Length = length };
        }
    }

    public unsafe struct NativeList<T> : IDisposable where T : unmanaged
    {
        // Length, capacity and the buffer live in one shared block, so every copy of the list sees
        // what another copy adds, removes or reallocates.
        private UnsafeListData* m_ListData;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        /// <summary>
        /// The allocator argument is ignored: the list always takes its memory from NativeMemory,
        /// and Dispose always frees it, whereas Unity allocates with the allocator given.
        /// </summary>
        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_ListData = (UnsafeListData*)NativeMemory.AllocZeroed((nuint)sizeof(UnsafeListData));
            Capacity = Math.Max(1, initialCapacity);
        }

        public bool IsCreated
        {
            get { return m_ListData != null; }
        }

        public int Length
        {
            get { return m_ListData->length; }
        }

        public int Capacity
        {
            get { return m_ListData->capacity; }
            set
            {
                if (value < Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), $"Capacity {value} is below Length {Length}.");
                }

                m_ListData->buffer = NativeMemory.Realloc(m_ListData->buffer, (nuint)value * (nuint)sizeof(T));
                m_ListData->capacity = value;
            }
        }

        public T this[int index]
        {
            get { return *ElementAt(index); }
            set { *ElementAt(index) = value; }
        }

        private T* ElementAt(int index)
        {
            if ((uint)index >= (uint)Length)
            {
                throw new IndexOutOfRangeException($"Index {index} is out of range of '{Length}' Length.");
            }

            return (T*)m_ListData->buffer + index;
        }

        public void Add(T value)
        {
            ResizeUninitialized(Length + 1);
            this[Length - 1] = value;
        }

        public void RemoveAtSwapBack(int index)
        {
            this[index] = this[Length - 1];
            m_ListData->length--;
        }

        public void ResizeUninitialized(int length)
        {
            if (length > Capacity)
            {
                Capacity = Math.Max(length, Capacity * 2);
            }

            m_ListData->length = length;
        }

        public void* GetUnsafePtr()
        {
            return m_ListData->buffer;
        }

        public NativeArray<T> AsArray()
        {
            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_ListData->buffer, Length, Allocator.None);
        }

        public void Dispose()
        {
            NativeMemory.Free(m_ListData->buffer);
            NativeMemory.Free(m_ListData);
            m_ListData = null;
        }
    }

    internal unsafe struct UnsafeListData
    {
        public void* buffer;
        public int length;
        public int capacity;
    }

    /// <summary>
    /// The entries live in one NativeList and a key is found by a linear scan, which is plenty for
    /// the few surfaces of a scene here.
    /// </summary>
    public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        private NativeList<Entry> m_Entries;

        public NativeHashMap(int capacity, Allocator allocator)
        {
            m_Entries = new NativeList<Entry>(capacity, allocator);
        }

        public bool IsCreated
        {
            get { return m_Entries.IsCreated; }
        }

        public int Count()
        {
            return m_Entries.Length;
        }

        public bool TryAdd(TKey key, TValue item)
        {
            if (IndexOf(key) != -1)
            {
                return false;
            }

            m_Entries.Add(new Entry { key = key, value = item });
            return true;
        }

        public bool Remove(TKey key)
        {
            var index = IndexOf(key);
            if (index != -1)
            {
                m_Entries.RemoveAtSwapBack(index);
            }

            return index != -1;
        }

        public bool TryGetValue(TKey key, out TValue item)
        {
            var index = IndexOf(key);
            item = index != -1 ? m_Entries[index].value : default;
            return index != -1;
        }

        private int IndexOf(TKey key)
        {
            for (int i = 0; i < m_Entries.Length; i++)
            {
                if (m_Entries[i].key.Equals(key))
                {
                    return i;
                }
            }

            return -1;
        }

        public void Dispose()
        {
            m_Entries.Dispose();
        }

        private struct Entry
        {
            public TKey key;
            public TValue value;
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Moves the last element into index and drops the last slot, so the order is not kept.
        /// </summary>
        public static void RemoveAtSwapBack<T>(this List<T> list, int index)
        {
            var last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute
    {
    }

    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct
        {
            return System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
        }

        public static void MemCpy(void* destination, void* source, long size)
        {
            NativeMemory.Copy(source, destination, (nuint)size);
        }

        /// <summary>
        /// Unlike MemCpy, the two blocks may overlap.
        /// </summary>
        public static void MemMove(void* destination, void* source, long size)
        {
            NativeMemory.Copy(source, destination, (nuint)size);
        }

        public static void* PinGCArrayAndGetDataAddress(Array target, out ulong gcHandle)
        {
            var handle = GCHandle.Alloc(target, GCHandleType.Pinned);
            gcHandle = (ulong)(long)GCHandle.ToIntPtr(handle);
            return (void*)handle.AddrOfPinnedObject();
        }

        public static void ReleaseGCObject(ulong gcHandle)
        {
            GCHandle.FromIntPtr((IntPtr)(long)gcHandle).Free();
        }
    }

    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
        {
            return new NativeArray<T> { m_Buffer = dataPointer, m_Length = length, m_AllocatorLabel = allocator };
        }

        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.m_Buffer;
        }
    }
}
