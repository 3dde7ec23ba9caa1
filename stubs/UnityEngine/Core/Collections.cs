// Stand-in for the game engine's native containers and pools (Unity.Collections, UnityEngine.Pool, Unity.Mathematics): managed arrays and list pools; see README.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Buffer;
        /// <summary>
        /// The allocator and options are ignored here: the managed array is always zeroed, and
        /// Unity's checks on the allocator never run.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Buffer = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Buffer = (T[])array.Clone(); }
        public bool IsCreated => m_Buffer != null;
        public int Length => m_Buffer?.Length ?? 0;
        public T this[int index] { get => m_Buffer[index]; set => m_Buffer[index] = value; }
        public void Dispose() { m_Buffer = null; }
        public T[] ToArray() => (T[])m_Buffer.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Buffer, m_Buffer.Length);
        public void CopyTo(T[] array) => Array.Copy(m_Buffer, array, m_Buffer.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.m_Buffer, dst.m_Buffer, length);
        public ReadOnly AsReadOnly() => new(m_Buffer);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public readonly struct ReadOnly : IEnumerable<T>
        {
            internal readonly T[] m_Buffer;
            internal ReadOnly(T[] buffer) { m_Buffer = buffer; }
            public int Length => m_Buffer?.Length ?? 0;
            public T this[int index] => m_Buffer[index];
            public T[] ToArray() => (T[])m_Buffer.Clone();
            public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Buffer ?? Array.Empty<T>())).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}

namespace Unity.Mathematics
{
    // Only the namespace is imported by the plug-in; nothing of it is called.
#pragma warning disable CS8981
    public static class math { }
#pragma warning restore CS8981
}

namespace UnityEngine.Pool
{
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T m_Value;
        readonly Action<T> m_Release;
        internal PooledObject(T value, Action<T> release) { m_Value = value; m_Release = release; }
        void IDisposable.Dispose() => m_Release(m_Value);
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> s_Pool = new();
        public static TCollection Get() => s_Pool.Count > 0 ? s_Pool.Pop() : new TCollection();
        public static PooledObject<TCollection> Get(out TCollection value) { value = Get(); return new PooledObject<TCollection>(value, Release); }
        /// <summary>
        /// Releasing the same collection twice pushes it onto the stack twice here, while Unity's
        /// pool throws an InvalidOperationException for an object it already holds.
        /// </summary>
        public static void Release(TCollection toRelease) { toRelease.Clear(); s_Pool.Push(toRelease); }
    }
    public class ListPool<T> : CollectionPool<List<T>, T> { }
    public class HashSetPool<T> : CollectionPool<HashSet<T>, T> { }
}
