// Stand-in for Unity's UnityEngine core object model (the engine, not rebuilt here): Object with Unity's
// destroyed-equals-null rule and a registry of live objects, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, and Transform/RectTransform with the local/world hierarchy maths.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>An Il2CppArrayBase over a plain array, for any element type.</summary>
    internal sealed class Found<T> : Il2CppArrayBase<T>
    {
        public Found(T[] items) : base(items) { }
    }

    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int _nextId;
        private int _id;
        private bool _dead;

        public Object() { Register(this); }

        private static void Register(Object o) { o._id = ++_nextId; o._dead = false; Live.Add(o); }

        private string _name = "";
        /// <summary>A component's name is its GameObject's name.</summary>
        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        internal bool Alive => !_dead;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._dead, bn = b is null || b._dead;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _dead;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Called on a fresh copy made by Instantiate: copy any mutable containers the copy must not share.</summary>
        protected virtual void OnCopied() { }

        private static Object Copy(Object src)
        {
            var c = (Object)src.MemberwiseClone();
            c.RenewPointer();
            Register(c);
            c.OnCopied();
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)CloneGameObject(go, null, true);
            // A Component is copied on its own in this stub, and the copy keeps the original's
            // GameObject without being in its component list, whereas Unity clones the whole
            // GameObject and returns the clone's component.
            var o = (T)Copy(original);
            o.name = original.name + "(Clone)";
            return o;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return parent is not null && original is GameObject go ? (T)(Object)CloneGameObject(go, parent, false) : Instantiate(original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T o = Instantiate(original);
            if (o is GameObject g) { g.transform.position = position; g.transform.rotation = rotation; }
            return o;
        }

        private static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map);
            root.name = src.name + "(Clone)";
            if (parent is null)
            {
                root.transform.localPosition = src.transform.position;
                root.transform.localRotation = src.transform.rotation;
            }
            else root.transform.SetParent(parent, worldStays);
            // Fields of the copied components that point inside the copied tree point at the copies, as in Unity.
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform)) Remap(c, map);
            return root;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform)
            {
                layer = src.layer, tag = src.tag, hideFlags = src.hideFlags
            };
            go.SetActive(src.activeSelf);
            go.transform.CopyLocal(src.transform);
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.Components)
            {
                if (c is Transform) continue;
                var k = (Component)Copy(c);
                k.Attach(go);
                map[c] = k;
            }
            for (int i = 0; i < src.transform.childCount; i++)
            {
                GameObject child = CloneTree(src.transform.GetChild(i).gameObject, map);
                child.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out Object n))
                        f.SetValue(c, n);
        }

        /// <summary>
        /// Destroy acts at once in this stub, while Unity only destroys the object after the
        /// current Update loop, so there it stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._dead) return;
            if (obj is Transform) return; // Unity refuses to destroy a Transform on its own
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, true);
                go.DestroyTree();
                return;
            }
            if (obj is Component c) c.gameObject?.Components.Remove(c);
            obj.Kill();
        }

        internal void Kill() { _dead = true; Live.Remove(this); }

        /// <summary>
        /// Does nothing here, while Unity uses it to keep the object through a scene load that
        /// would otherwise destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live)
                if (o is T t && Visible(o, false)) return t;
            return null;
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var r = new List<T>();
            foreach (Object o in Live)
                if (o is T t && Visible(o, includeInactive)) r.Add(t);
            return new Il2CppReferenceArray<T>(r.ToArray());
        }

        internal static List<T> All<T>() where T : Object
        {
            var r = new List<T>();
            foreach (Object o in Live) if (o is T t) r.Add(t);
            return r;
        }

        private static bool Visible(Object o, bool includeInactive)
        {
            if (includeInactive) return true;
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject is not null && c.gameObject.activeInHierarchy;
            return true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool rect)
        {
            this.name = name ?? "";
            (rect ? new RectTransform() : new Transform()).Attach(this);
        }

        public Transform transform => Components.Count > 0 ? Components[0] as Transform : null;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub, while Unity also runs OnEnable or OnDisable on the
        /// object's scripts.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform)) return (T)(Component)MakeRect();
            var c = new T();
            c.Attach(this);
            return c;
        }

        /// <summary>Adding a RectTransform replaces the plain Transform, keeping its place in the hierarchy.</summary>
        private RectTransform MakeRect()
        {
            if (transform is RectTransform have) return have;
            Transform old = transform;
            var rt = new RectTransform();
            rt.TakeOver(old);
            Components[0] = rt;
            rt.SetGameObject(this);
            old.Kill();
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T t) return t;
            return default;
        }

        public Il2CppArrayBase<T> GetComponents<T>()
        {
            var r = new List<T>();
            foreach (Component c in Components) if (c is T t) r.Add(t);
            return new Found<T>(r.ToArray());
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(r, includeInactive, true);
            return r.Count > 0 ? r[0] : default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var r = new List<T>();
            Collect(r, includeInactive, false);
            return new Found<T>(r.ToArray());
        }

        private void Collect<T>(List<T> into, bool includeInactive, bool first)
        {
            if (includeInactive || activeInHierarchy)
                foreach (Component c in Components)
                    if (c is T t) { into.Add(t); if (first) return; }
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(into, includeInactive, first);
                if (first && into.Count > 0) return;
            }
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.Components) if (c is T k) return k;
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Every primitive gets a BoxCollider in this stub, while Unity gives a sphere a
            // SphereCollider, a capsule or cylinder a CapsuleCollider, and a plane or quad a
            // MeshCollider.
            var box = go.AddComponent<BoxCollider>();
            box.size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            return go;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) c.Kill();
            Components.Clear();
            Kill();
        }
    }

    public class Component : Object
    {
        private GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;

        internal void Attach(GameObject go) { _go = go; go.Components.Add(this); }
        internal void SetGameObject(GameObject go) => _go = go;

        public T GetComponent<T>() => _go is null ? default : _go.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() => _go?.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go is null ? default : _go.GetComponentInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() => _go?.GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => _go?.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go is null ? default : _go.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it only stores the flag here, while Unity also runs OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _lp;
        private Quaternion _lr = Quaternion.identity;
        private Vector3 _ls = Vector3.one;

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }

        /// <summary>
        /// The parent can only be read in this stub, while in Unity setting it works as SetParent
        /// with worldPositionStays true.
        /// </summary>
        public Transform parent { get => _parent; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p) { for (Transform t = this; t is not null; t = t._parent) if (t == p) return true; return false; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && !p.Alive) p = null;
            if (ReferenceEquals(p, _parent)) return;
            if (p is not null && p.IsChildOf(this)) return;
            Vector3 wp = position, ls = lossyScale;
            Quaternion wr = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            _ls = new Vector3(Div(ls.x, ps.x), Div(ls.y, ps.y), Div(ls.z, ps.z));
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => _parent is null ? _lp : _parent.localToWorldMatrix.MultiplyPoint3x4(_lp);
            set => _lp = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);

        public Vector3 forward { get => rotation * Vector3.forward; }
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_lp, _lr, _ls);
                return _parent is null ? m : _parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.InverseTRS(_lp, _lr, _ls);
                return _parent is null ? m : m * _parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) _lr = _lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        internal virtual void CopyLocal(Transform src) { _lp = src._lp; _lr = src._lr; _ls = src._ls; }

        /// <summary>Takes the place of another transform (same values, parent and children).</summary>
        internal void TakeOver(Transform old)
        {
            CopyLocal(old);
            _parent = old._parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (Transform c in old.Children) { c._parent = this; Children.Add(c); }
            old.Children.Clear();
            old._parent = null;
        }
    }

    public class RectTransform : Transform
    {
        private Vector2 _amin = new Vector2(0.5f, 0.5f), _amax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _pos, _size = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _amin; set { _amin = value; Sync(); } }
        public Vector2 anchorMax { get => _amax; set { _amax = value; Sync(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Sync(); } }
        public Vector2 anchoredPosition { get => _pos; set { _pos = value; Sync(); } }
        public Vector2 sizeDelta { get => _size; set { _size = value; Sync(); } }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                float w = _size.x + (_amax.x - _amin.x) * pr.width, h = _size.y + (_amax.y - _amin.y) * pr.height;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        /// <summary>Places the local position where the anchors, pivot and anchored position say.</summary>
        private void Sync()
        {
            Rect pr = ParentRect;
            float ax = pr.x + pr.width * (_amin.x + (_amax.x - _amin.x) * _pivot.x);
            float ay = pr.y + pr.height * (_amin.y + (_amax.y - _amin.y) * _pivot.y);
            localPosition = new Vector3(ax + _pos.x, ay + _pos.y, localPosition.z);
        }

        /// <summary>The four corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { _amin = r._amin; _amax = r._amax; _pivot = r._pivot; _pos = r._pos; _size = r._size; }
        }
    }
}
