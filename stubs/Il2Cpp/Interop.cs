// Stand-in for Il2CppInterop and the Il2CppSystem types the plug-in names: plain managed objects
// with an id in place of a native pointer, casts that are plain type tests, arrays and lists that
// hold their items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public IntPtr Pointer { get; }
        /// <summary>set once the object is destroyed; the native side is gone.</summary>
        public bool WasCollected { get; protected internal set; }
        public Il2CppObjectBase() => Pointer = (IntPtr)Interlocked.Add(ref _next, 16);
        /// <summary>
        /// The pointer argument is ignored and a fresh id is taken instead, unlike Il2CppInterop,
        /// where Pointer is the native object that was passed in.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) : this() { }
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is no {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) => Items = items;
        public Il2CppArrayBase(long size) => Items = new T[size];
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(size) { }
        /// <summary>
        /// Wraps the given array itself without copying, so later writes through either one show in
        /// both; Il2CppInterop copies the items into a new native array.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new(items);
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(size) { }
        /// <summary>
        /// Shares the given array in the same way as the struct array above.
        /// </summary>
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
    public sealed class Type
    {
        public readonly System.Type Managed;
        public Type(System.Type managed) => Managed = managed;
        public string Name => Managed.Name;
        public string FullName => Managed.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Remove(T item) => _items.Remove(item);
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
    public class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public int Count => _items.Count;
        public TValue this[TKey k] { get => _items[k]; set => _items[k] = value; }
        public bool ContainsKey(TKey k) => _items.ContainsKey(k);
        public bool TryGetValue(TKey k, out TValue v) => _items.TryGetValue(k, out v);
        public void Add(TKey k, TValue v) => _items.Add(k, v);
        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
