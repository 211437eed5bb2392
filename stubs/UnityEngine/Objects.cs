// Stand-in for UnityEngine's object model: Object (null when destroyed), GameObject, Component, Behaviour, MonoBehaviour, Transform hierarchy, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal int id;
        internal bool destroyed;
        string objectName = "";
        public Object() { Engine.Register(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        internal static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) Engine.pendingDestroy.Add(new KeyValuePair<Object, double>(obj, Time.timeD + Math.Max(0f, t))); }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, and assets are destroyed like any
        /// other object; Unity refuses to destroy an asset unless this flag is true and logs an
        /// error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsNull(go)) go.transform.root.gameObject.dontDestroy = true;
        }

        internal static void DestroyNow(Object o)
        {
            if (IsNull(o)) return;
            if (o is GameObject g)
            {
                foreach (var c in g.components.ToArray()) if (!c.destroyed) c.OnDestroying();
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                if (IsNull(g)) return;
                g.transform.parentT?.children.Remove(g.transform);
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
            }
            else if (o is Transform t) Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
            else if (o is Component c)
            {
                c.OnDestroying();
                c.gameObject?.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        // Clone without running constructors; the copy gets a new id and is registered as live.
        internal Object CloneRaw()
        {
            // This shallow-copies every field, private and non-serialized ones included, without
            // running constructors or field initializers, so the copy keeps the original's runtime
            // values. In Unity, Instantiate builds a fresh instance with its initializers and
            // copies only serialized fields into it.
            var c = (Object)MemberwiseClone();
            c.destroyed = false;
            Engine.Register(c);
            return c;
        }
        internal virtual void OnCloned() { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)CloneTree(go, null);
            if (original is Component comp) { var map = new Dictionary<Object, Object>(); CloneTree(comp.gameObject, null, map); return (T)map[comp]; }
            var copy = original.CloneRaw();
            copy.name = original.name + "(Clone)";
            copy.OnCloned();
            return (T)copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, false);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var tr = (copy as GameObject ?? (copy as Component)?.gameObject)?.transform;
            if (tr != null) { tr.position = position; tr.rotation = rotation; }
            return copy;
        }

        static GameObject CloneTree(GameObject root, Transform parent, Dictionary<Object, Object> map = null)
        {
            map = map ?? new Dictionary<Object, Object>();
            var comps = new List<Component>();
            var copy = CopyGameObject(root, map, comps);
            copy.name = root.name + "(Clone)";
            foreach (var c in comps) Remap(c, map);
            foreach (var c in comps) c.OnCloned();
            copy.transform.parentT = null;
            copy.transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.AwakenTree();
            return copy;
        }
        static GameObject CopyGameObject(GameObject src, Dictionary<Object, Object> map, List<Component> comps)
        {
            var go = new GameObject(src, true);
            map[src] = go;
            foreach (var c in src.components)
            {
                var cc = (Component)c.CloneRaw();
                cc.go = go; cc.awoken = false;
                go.components.Add(cc);
                map[c] = cc; comps.Add(cc);
            }
            foreach (var ch in src.transform.children) CopyGameObject(ch.gameObject, map, comps);
            return go;
        }
        // In the copy, arrays and lists get their own storage, and references into the original tree (objects, arrays and lists of them) point at the copy.
        static void Remap(object obj, Dictionary<Object, Object> map)
        {
            object Map(object e) => e is Object o && map.TryGetValue(o, out var m) ? m : e;
            for (var t = obj.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    object v = f.GetValue(obj);
                    if (v == null) continue;
                    if (typeof(Object).IsAssignableFrom(ft)) f.SetValue(obj, Map(v));
                    else if (v is Array arr)
                    {
                        var a = (Array)arr.Clone();
                        if (!ft.GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Map(a.GetValue(i)), i);
                        f.SetValue(obj, a);
                    }
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var l = (IList)Activator.CreateInstance(ft);
                        foreach (var e in (IList)v) l.Add(Map(e));
                        f.SetValue(obj, l);
                    }
                }
        }

        public static Object[] FindObjectsOfType(Type type) => Engine.objects.Where(o => !o.destroyed && type.IsInstanceOfType(o) && IsInScene(o)).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        static bool IsInScene(Object o) => o is GameObject g ? g.activeInHierarchy : !(o is Component c) || (c.gameObject != null && c.gameObject.activeInHierarchy);
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.objects.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy;
        bool active = true;
        public int layer;
        /// <summary>
        /// Tag is a plain field here, so any string is stored and CompareTag simply tests string
        /// equality. Unity throws when a tag is assigned that is not defined in the project's tag
        /// list.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; var t = new Transform(); t.go = this; components.Add(t); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
        internal GameObject(GameObject src, bool clone) { name = src.name; layer = src.layer; tag = src.tag; active = src.active; }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Only Awake runs here, the first time the object becomes active in the hierarchy. Unity
        /// also sends OnEnable and OnDisable to enabled behaviours whenever the active state
        /// changes, and this stub sends neither.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (activeInHierarchy) AwakenTree();
        }
        internal void AwakenTree()
        {
            foreach (var c in components.ToArray()) c.Awaken();
            foreach (var ch in transform.children.ToArray()) if (ch.gameObject.active) ch.gameObject.AwakenTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform)) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) c.Awaken();
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => components.Where(type.IsInstanceOfType).ToArray();
        public T[] GetComponents<T>() => components.Where(c => c is T).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(type, includeInactive, l); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        void Collect(Type type, bool includeInactive, List<Component> into)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.AddRange(components.Where(type.IsInstanceOfType));
            foreach (var ch in transform.children) ch.gameObject.Collect(type, includeInactive, into);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type == PrimitiveType.Quad ? new Vector3(1, 1, 0) : type == PrimitiveType.Plane ? new Vector3(10, 0, 10)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every primitive except the cube gets a MeshCollider in this stub. Unity gives a
            // sphere a SphereCollider and gives a capsule or cylinder a CapsuleCollider; only
            // Plane and Quad get a MeshCollider there.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.tag == t;
        internal void Awaken() { if (awoken || destroyed) return; awoken = true; OnAwake(); }
        internal virtual void OnAwake() { }
        internal virtual void OnDestroying() { }

        public Component GetComponent(Type type) => go.GetComponent(type);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain auto-property, so toggling it sends no messages. In Unity, changing
        /// enabled on a MonoBehaviour whose GameObject is active calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Engine.coroutines) if (c.owner == this && c.root == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.coroutines) if (ReferenceEquals(c.owner, this)) c.done = true; }
        public static void print(object message) => Debug.Log(message);
        internal override void OnAwake() => Engine.Send(this, "Awake");
        internal override void OnDestroying() { if (awoken) Engine.Send(this, "OnDestroy"); StopAllCoroutines(); }
        internal override void OnCloned() { started = false; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.normalized; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
        public Vector3 position { get => parentT == null ? localPos : parentT.TransformPoint(localPos); set => localPos = parentT == null ? value : parentT.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentT == null ? localRot : parentT.rotation * localRot; set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT == null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 p) { var v = localPos + localRot * Vector3.Scale(localScl, p); return parentT == null ? v : parentT.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p) { if (parentT != null) p = parentT.InverseTransformPoint(p); return Div(Quaternion.Inverse(localRot) * (p - localPos), localScl); }
        public Vector3 TransformVector(Vector3 v) { v = localRot * Vector3.Scale(localScl, v); return parentT == null ? v : parentT.TransformVector(v); }
        public Vector3 InverseTransformVector(Vector3 v) { if (parentT != null) v = parentT.InverseTransformVector(v); return Div(Quaternion.Inverse(localRot) * v, localScl); }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static Vector3 Div(Vector3 a, Vector3 s) => new Vector3(s.x != 0 ? a.x / s.x : 0, s.y != 0 ? a.y / s.y : 0, s.z != 0 ? a.z / s.z : 0);

        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRot * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (IsNull(newParent)) newParent = null;
            if (ReferenceEquals(newParent, parentT) || (newParent != null && newParent.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = newParent;
            parentT?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; localScl = parentT == null ? ws : Div(ws, parentT.lossyScale); }
            if (go != null && go.activeInHierarchy) go.AwakenTree();
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (ReferenceEquals(t, p)) return true; return false; }
        public Transform root { get { var t = this; while (t.parentT != null) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
