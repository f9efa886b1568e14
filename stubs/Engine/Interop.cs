// Stands in for the interop layer (Il2CppInterop.Runtime, Il2CppSystem): wrappers over pointers whose state lives in one store.
using System.Collections;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // The "native" object: its concrete type, its fields and the engine's own state, shared by every wrapper.
        internal sealed class Native(Type type)
        {
            public readonly Type Type = type;
            public readonly ConcurrentDictionary<string, object?> Fields = new();
            public Il2CppObjectBase? Primary;
            public object? Engine, Owner;
            public bool Destroyed, Awoken, Started;
        }

        static readonly ConcurrentDictionary<IntPtr, Native> store = new();
        static readonly ConcurrentDictionary<IntPtr, bool> destroyed = new();
        static long last = 0x10000;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            N = store.GetOrAdd(pointer, _ => new Native(GetType()) { Destroyed = destroyed.ContainsKey(pointer) });
            N.Primary ??= this;
        }

        // A fresh object of this wrapper's own type (plain data classes the code news up).
        protected Il2CppObjectBase() : this(Allocate()) { }

        internal static IntPtr Allocate() => (IntPtr)Interlocked.Add(ref last, 16);

        // Allocates an object of a concrete type and creates its first wrapper through the (IntPtr) constructor.
        internal static T Create<T>(Type type) where T : Il2CppObjectBase
        {
            var p = Allocate();
            store[p] = new Native(type);
            var o = (T)Activator.CreateInstance(type, p)!;
            store[p].Primary = o;
            return o;
        }

        // Each wrapper keeps its object, so a destroyed object stays destroyed for every old wrapper.
        internal Native N { get; }
        internal Il2CppObjectBase Primary => N.Primary ?? this;

        // A destroyed object leaves the store; a new wrapper of its pointer sees it destroyed.
        internal void MarkDestroyed()
        {
            N.Destroyed = true;
            destroyed[Pointer] = true;
            store.TryRemove(Pointer, out _);
        }

        // Engine-only state kept with the object under a key of its own.
        internal T Slot<T>(string key) where T : new() => (T)N.Fields.GetOrAdd("\u0001" + key, _ => new T())!;

        protected T GetField<T>(T fallback = default!, [CallerMemberName] string name = "") =>
            N.Fields.TryGetValue(name, out var v) && v is T t ? t : fallback;

        protected void SetField<T>(T value, [CallerMemberName] string name = "") => N.Fields[name] = value;

        public T Cast<T>() where T : Il2CppObjectBase => TryCast<T>() ?? throw new InvalidCastException($"{N.Type.FullName} is not {typeof(T).FullName}");

        public T? TryCast<T>() where T : Il2CppObjectBase
        {
            var n = N;
            if (!typeof(T).IsAssignableFrom(n.Type)) return null;
            if (n.Primary is T p) return p;
            if (this is T self) return self;
            return (T)Activator.CreateInstance(typeof(T), Pointer)!;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] items;
        public Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => new(a);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
        public static implicit operator Il2CppStringArray(string[] a) => new(a);
    }

}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Constructor)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    // Types need no registration here: the stand-in engine creates any managed type by reflection.
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}


namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() { }
        public Type GetIl2CppType() => Type.From(N.Type);
        public override string ToString() => N.Type.FullName ?? N.Type.Name;
    }

    public class Type : Object
    {
        public Type(IntPtr pointer) : base(pointer) { }
        Type(System.Type managed) { Managed = managed; }
        static readonly ConcurrentDictionary<System.Type, Type> types = new();
        internal static Type From(System.Type t) => types.GetOrAdd(t, x => new Type(x));
        internal System.Type Managed { get => GetField<System.Type>(typeof(object)); init => SetField(value); }
        public string Name => Managed.Name;
        public string? FullName => Managed.FullName;
        public override string ToString() => FullName ?? Name;
    }
}

namespace Il2CppSystem.Collections
{
    // A coroutine body as the interop layer shows it: the engine steps it with MoveNext once a frame.
    public abstract class IEnumerator : Object
    {
        protected IEnumerator(IntPtr pointer) : base(pointer) { }
        protected IEnumerator() { }
        public abstract bool MoveNext();
        public abstract Object? Current { get; }
        public abstract void Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        public List(IntPtr pointer) : base(pointer) { }
        public List() { }
        System.Collections.Generic.List<T> Items => Slot<System.Collections.Generic.List<T>>("items");
        public int Count => Items.Count;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public void Add(T item) => Items.Add(item);
        public bool Remove(T item) => Items.Remove(item);
        public T[] ToArray() => Items.ToArray();
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
