// Stand-in for Unity's Collections and Mathematics packages: the allocators, native containers and random
// number generator that the project uses, on managed memory.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>Where native memory comes from; the stand-in uses managed memory for each.</summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>A set; copies share their contents.</summary>
    public struct NativeHashSet<T> : IDisposable where T : struct, IEquatable<T>
    {
        private HashSet<T> m_Items;

        public NativeHashSet(int initialCapacity, Allocator allocator) { m_Items = new HashSet<T>(initialCapacity); }
        public bool Add(T item) => m_Items.Add(item);
        public void Dispose() => m_Items = null;
    }

    /// <summary>A list; copies share their contents.</summary>
    public struct NativeList<T> : IDisposable where T : struct
    {
        private List<T> m_Items;

        public NativeList(int initialCapacity, Allocator allocator) { m_Items = new List<T>(initialCapacity); }
        public int Length => m_Items.Count;
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public void Add(in T item) => m_Items.Add(item);
        public void Dispose() => m_Items = null;
    }
}

namespace Unity.Mathematics
{
    /// <summary>
    /// A xorshift random number generator. A state of 0 is never produced, so it can mark a generator not yet created.
    /// </summary>
    public struct Random
    {
        public uint state;

        /// <summary>A generator seeded from the index through an integer hash, so nearby indices give unrelated sequences.</summary>
        public static Random CreateFromIndex(uint index)
        {
            var hash = (index + 1) * 0x9E3779B9u;
            hash ^= hash >> 16;
            hash *= 0x85EBCA6Bu;
            hash ^= hash >> 13;
            return new Random { state = hash != 0 ? hash : 1u };
        }

        /// <summary>A number from 0 up to but not including max.</summary>
        public int NextInt(int max) => (int)(((ulong)NextState() * (ulong)max) >> 32);

        private uint NextState()
        {
            var current = state;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return current;
        }
    }
}
