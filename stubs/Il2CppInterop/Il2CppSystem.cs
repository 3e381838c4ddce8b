// Stand-in for the Il2CppSystem wrappers of the game's runtime (mscorlib under IL2CPP): Object, Type, Guid,
// Tuple and the generic List, backed by their .NET counterparts.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() { return new Type(GetType()); }
    }

    public class Type : Object
    {
        private readonly System.Type _t;
        public Type(System.Type t) { _t = t; }
        public string Name { get { return _t.Name; } }
    }

    public struct Guid
    {
        private readonly System.Guid _g;
        public Guid(System.Guid g) { _g = g; }
        public static Guid NewGuid() { return new Guid(System.Guid.NewGuid()); }
        public override string ToString() { return _g.ToString(); }
    }

    public class Tuple<T1, T2> : Object
    {
        public Tuple(T1 item1, T2 item2) { Item1 = item1; Item2 = item2; }
        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _l;
        public List() { _l = new System.Collections.Generic.List<T>(); }
        public List(IEnumerable<T> items) { _l = new System.Collections.Generic.List<T>(items); }
        public int Count { get { return _l.Count; } }
        /// <summary>
        /// The indexer can only be read in this stub, while the List it imitates can also be set by
        /// index.
        /// </summary>
        public T this[int index] { get { return _l[index]; } }
        public void Add(T item) { _l.Add(item); }
        public bool Remove(T item) { return _l.Remove(item); }
        public void RemoveAt(int index) { _l.RemoveAt(index); }
        public bool Contains(T item) { return _l.Contains(item); }
        public void Clear() { _l.Clear(); }
        public IEnumerator<T> GetEnumerator() { return _l.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _l.GetEnumerator(); }
    }
}
