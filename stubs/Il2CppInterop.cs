// Stands in for Il2CppInterop here; it is not that library. In the game it wraps IL2CPP objects and
// arrays; here the wrappers hold plain managed ones.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        readonly T[] items;
        public Il2CppReferenceArray(long size) { items = new T[size]; }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }

    public class Il2CppStructArray<T> where T : struct
    {
        readonly T[] items;
        Il2CppStructArray(T[] items) { this.items = items; }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
        public int Length => items.Length;
        public T this[int i] => items[i];
    }
}
