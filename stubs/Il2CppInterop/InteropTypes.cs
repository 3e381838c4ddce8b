// Stand-in for Il2CppInterop.Runtime (the IL2CPP interop layer MelonLoader ships): the wrapper base, the
// interop arrays and the class and field look-ups, mapped onto plain .NET objects and reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The root of every wrapped object: a stable unique Pointer and a checked cast.</summary>
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        private IntPtr _ptr = NextPointer();
        private static IntPtr NextPointer() { return new IntPtr(Interlocked.Add(ref _next, 16)); }
        public IntPtr Pointer { get { return _ptr; } }
        /// <summary>A copied object (MemberwiseClone) is a new native object: it takes a pointer of its own.</summary>
        protected void RenewPointer() { _ptr = NextPointer(); }
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items ?? new T[0]; }
        public int Length { get { return Items.Length; } }
        public T this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Items.GetEnumerator(); }
        public T[] ToArray() { return (T[])Items.Clone(); }
    }

    // The real constraint is unmanaged; struct lets CombineInstance keep a Mesh reference here.
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] array) : base(array) { }
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppStructArray<T>(T[] array) { return array == null ? null : new Il2CppStructArray<T>(array); }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] array) : base(array) { }
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] array) { return array == null ? null : new Il2CppReferenceArray<T>(array); }
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>Class handles: one non-zero handle per wrapped type.</summary>
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr = IL2CPP.ClassHandle(typeof(T));
    }

    /// <summary>Class and field look-ups over .NET reflection. Field flags are .NET's FieldAttributes, which
    /// agree with IL2CPP's (static 0x10, literal 0x40); a wrapped field may also be a property of that name.</summary>
    public static class IL2CPP
    {
        private static readonly List<Type> Classes = new List<Type>();
        private static readonly List<MemberInfo> Fields = new List<MemberInfo>();
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

        internal static IntPtr ClassHandle(Type t)
        {
            lock (Classes)
            {
                if (t == null) return IntPtr.Zero;
                int i = Classes.IndexOf(t);
                if (i < 0) { Classes.Add(t); i = Classes.Count - 1; }
                return new IntPtr(i + 1);
            }
        }

        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            lock (Classes)
            {
                int c = (int)clazz - 1;
                if (c < 0 || c >= Classes.Count || fieldName == null) return IntPtr.Zero;
                MemberInfo m = (MemberInfo)Classes[c].GetField(fieldName, All) ?? Classes[c].GetProperty(fieldName, All);
                if (m == null) return IntPtr.Zero;
                int i = Fields.IndexOf(m);
                if (i < 0) { Fields.Add(m); i = Fields.Count - 1; }
                return new IntPtr(i + 1);
            }
        }

        public static int il2cpp_field_get_flags(IntPtr field)
        {
            lock (Classes)
            {
                int i = (int)field - 1;
                if (i < 0 || i >= Fields.Count) return 0;
                if (Fields[i] is FieldInfo f) return (int)f.Attributes;
                var p = (PropertyInfo)Fields[i];
                var acc = p.GetGetMethod(true);
                return acc != null && acc.IsStatic ? 0x10 : 0;
            }
        }
    }
}
