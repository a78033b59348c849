// Stand-in for Unity's Entities blob assets: a blob's root and arrays live in managed memory that its references share.
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>An array inside a blob.</summary>
    public struct BlobArray<T> where T : struct
    {
        internal T[] m_Elements;

        public int Length => m_Elements == null ? 0 : m_Elements.Length;
        public ref T this[int index] => ref m_Elements[index];
    }

    /// <summary>The array that a blob builder allocated, being filled.</summary>
    public struct BlobBuilderArray<T> where T : struct
    {
        private readonly T[] m_Elements;

        internal BlobBuilderArray(T[] elements) { m_Elements = elements; }
        public ref T this[int index] => ref m_Elements[index];
    }

    /// <summary>A reference to a built blob.</summary>
    public struct BlobAssetReference<T> where T : struct
    {
        internal StrongBox<T> m_Root;

        public bool IsCreated => m_Root != null;
        public ref T Value => ref m_Root.Value;

        /// <summary>Frees the blob's data.</summary>
        public void Dispose()
        {
            m_Root.Value = default;
            m_Root = null;
        }
    }

    /// <summary>Builds a blob: its root, then the arrays inside it.</summary>
    public sealed class BlobBuilder : IDisposable
    {
        private object m_Root;

        public BlobBuilder(Allocator allocator, int chunkSize = 65536) { }

        public ref T ConstructRoot<T>() where T : struct
        {
            var root = new StrongBox<T>();
            m_Root = root;
            return ref root.Value;
        }

        public BlobBuilderArray<T> Allocate<T>(ref BlobArray<T> array, int length) where T : struct
        {
            array.m_Elements = new T[length];
            return new BlobBuilderArray<T>(array.m_Elements);
        }

        public BlobAssetReference<T> CreateBlobAssetReference<T>(Allocator allocator) where T : struct => new BlobAssetReference<T> { m_Root = (StrongBox<T>)m_Root };

        public void Dispose() => m_Root = null;
    }
}
