// Stand-in for Il2CppInterop, through which a MelonLoader mod sees an IL2CPP game's objects: the
// object base with its checked cast, and the game's reference and value arrays.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // This object as T, or null when it is not one.
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(long size) => _items = new T[size];

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(size) { }
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(size) { }
    }
}
