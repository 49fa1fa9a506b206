/*
 * Stand-in for the Unity engine's object model (UnityEngine): objects that read as null once
 * destroyed, game objects with components, a transform hierarchy with real local/world maths,
 * MonoBehaviour messages and coroutines, Time, Debug and the log event. The engine's player loop
 * is Frame.Step: it advances Time, runs Update, the coroutines, then LateUpdate in
 * DefaultExecutionOrder order. Tests and the example call it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine {
    public enum HideFlags { None, HideInHierarchy }
    public enum LogType { Error, Warning, Log }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object {
        private bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;
        internal bool IsDestroyed { get { return destroyed; } }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }
        public static implicit operator bool(Object o) { return Alive(o); }
        public static bool operator ==(Object a, Object b) {
            if (!Alive(a) || !Alive(b)) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        /// <summary>
        /// Gives only the name, where Unity's ToString adds the type in brackets.
        /// </summary>
        public override string ToString() { return name; }

        /// <summary>Destroys at once: a game object takes its components and children with it.</summary>
        public static void Destroy(Object o) { if (Alive(o)) o.OnDestroyed(); }
        /// <summary>
        /// Since Destroy runs this at once, OnDisable and OnDestroy fire and the object reads as
        /// null before Destroy returns; Unity defers both to the end of the frame.
        /// </summary>
        internal virtual void OnDestroyed() { destroyed = true; }
        /// <summary>
        /// Does nothing here: Frame.Clear destroys the object anyway, while Unity keeps it across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>
        /// A component passed here is copied alone, keeping the same gameObject and running no
        /// Awake; Unity copies its whole game object and returns the matching component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.Clone(new Dictionary<Object, Object>()); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object {
            var clone = Instantiate(original);
            var go = clone as GameObject;
            if (go != null) go.transform.SetParent(parent, false);
            return clone;
        }
        internal virtual Object Clone(Dictionary<Object, Object> map) {
            var copy = (Object)MemberwiseClone();
            map[this] = copy;
            return copy;
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
        }
        public Scene scene { get { return new Scene(!IsDestroyed); } }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            component.Added();
            return component;
        }
        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() where T : class { return components.OfType<T>().ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return transform.GetComponentsInChildren<T>(includeInactive); }

        internal override void OnDestroyed() {
            if (IsDestroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.OnDestroyed();
            foreach (var c in components.ToArray()) c.Removed();
            components.Clear();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            base.OnDestroyed();
        }

        /// <summary>Copies the hierarchy and its components; references inside it point at the copies.</summary>
        internal override Object Clone(Dictionary<Object, Object> map) {
            var copy = Copy(map);
            copy.name = name + "(Clone)";
            var made = map.Values.OfType<Component>().Where(c => !(c is Transform)).ToArray();
            foreach (var c in made) Remap(c, map);
            foreach (var c in made) c.Added();
            return copy;
        }
        private GameObject Copy(Dictionary<Object, Object> map) {
            var copy = new GameObject(name);
            map[this] = copy; map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition; copy.transform.localRotation = transform.localRotation; copy.transform.localScale = transform.localScale;
            foreach (var c in components) {
                if (c is Transform) continue;
                var cc = (Component)c.Clone(map); cc.gameObject = copy; copy.components.Add(cc);
            }
            foreach (var child in transform.children) child.gameObject.Copy(map).transform.SetParent(copy.transform, false);
            return copy;
        }
        private static object Map(object value, Dictionary<Object, Object> map) {
            var o = value as Object; Object mapped;
            if (o != null) return map.TryGetValue(o, out mapped) ? mapped : o;
            var array = value as Array;
            if (array != null && !array.GetType().GetElementType().IsPrimitive) {
                array = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++) array.SetValue(Map(array.GetValue(i), map), i);
                return array;
            }
            // A struct of the game's (not a Unity value type) may hold references, as a limb pair does.
            if (value != null && value.GetType().IsValueType && !value.GetType().IsPrimitive && value.GetType().Namespace != "UnityEngine") Remap(value, map);
            return value;
        }
        private static void Remap(object target, Dictionary<Object, Object> map) {
            for (var type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly) field.SetValue(target, Map(field.GetValue(target), map));
        }
    }

    public class Component : Object {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } internal set { owner = value; } }
        public virtual Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }
        public T[] GetComponents<T>() where T : class { return owner.GetComponents<T>(); }
        public T GetComponentInParent<T>() where T : class {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive) where T : class { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        /// <summary>Every object of the stand-in is active, so none is ever left out as inactive.</summary>
        private static void Collect<T>(Transform t, List<T> found) where T : class {
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (var child in t.children) Collect(child, found);
        }
        internal virtual void Added() { }
        internal virtual void Removed() { base.OnDestroyed(); }
        internal override void OnDestroyed() {
            // Destroying a Transform directly does nothing here; Unity refuses it with an error.
            if (IsDestroyed || this is Transform) return;
            owner.components.Remove(this);
            Removed();
        }
    }

    public class Behaviour : Component {
        private bool isEnabled = true;
        public bool enabled {
            get { return isEnabled; }
            set {
                if (value == isEnabled) return;
                bool was = isActiveAndEnabled; isEnabled = value;
                if (was != isActiveAndEnabled) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return isEnabled && !IsDestroyed && owner != null; } }
        internal virtual void Send(string message) { }
    }

    public sealed class Coroutine {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        /// <summary>
        /// Runs to the next plain yield; a yielded IEnumerator runs nested, at once. An exception
        /// is logged and ends the coroutine.
        /// </summary>
        internal bool Step() {
            try {
                while (stack.Count > 0) {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    var nested = top.Current as IEnumerator;
                    if (nested != null) { stack.Push(nested); continue; }
                    // Any other yielded value, a Coroutine included, waits one frame; Unity would
                    // wait for that coroutine to end.
                    return true;
                }
            } catch (Exception e) { Debug.LogError(e.ToString()); }
            return false;
        }
    }

    public class MonoBehaviour : Behaviour {
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal override void Send(string message) {
            MethodInfo method;
            string key = GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out method)) {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); } catch (TargetInvocationException e) { Debug.LogError(e.InnerException.ToString()); }
        }
        internal override void Added() {
            live.Add(this);
            Send("Awake");
            if (isActiveAndEnabled) Send("OnEnable");
        }
        internal override void Removed() {
            if (isActiveAndEnabled) Send("OnDisable");
            Send("OnDestroy");
            base.Removed();
            live.Remove(this);
            coroutines.RemoveAll(c => ReferenceEquals(c.owner, this));
        }
        public Coroutine StartCoroutine(IEnumerator routine) {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            if (c.Step()) coroutines.Add(c);
            return c;
        }
    }

    public static class Time {
        /// <summary>Seconds since start, summed in double so long runs keep their steps exact.</summary>
        internal static double elapsed;
        public static float time { get { return (float)elapsed; } }
        public static float unscaledTime { get { return (float)elapsed; } }
    }

    /// <summary>The stand-in's player loop; the host's part, called by tests and the example.</summary>
    public static class Frame {
        private static int Order(MonoBehaviour b) {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder));
            return a == null ? 0 : a.order;
        }
        /// <summary>
        /// Unlike Unity's player loop, there is no Start or FixedUpdate, and DefaultExecutionOrder
        /// sorts only LateUpdate; Update runs in the order behaviours were added.
        /// </summary>
        public static void Step(float seconds = 1f / 60f) {
            Time.elapsed += seconds;
            foreach (var b in MonoBehaviour.live.ToArray()) if (b.isActiveAndEnabled) b.Send("Update");
            foreach (var c in MonoBehaviour.coroutines.ToArray())
                if (!c.owner.isActiveAndEnabled || !c.Step()) MonoBehaviour.coroutines.Remove(c);
            foreach (var b in MonoBehaviour.live.OrderBy(Order).ToArray()) if (b.isActiveAndEnabled) b.Send("LateUpdate");
        }
        public static void Steps(int count, float seconds = 1f / 60f) { for (int i = 0; i < count; i++) Step(seconds); }
        public static void Quit() { foreach (var b in MonoBehaviour.live.ToArray()) b.Send("OnApplicationQuit"); }
        /// <summary>Unloads the scene: destroys every root object still alive.</summary>
        public static void Clear() {
            // Only roots with a live MonoBehaviour somewhere in their hierarchy are reached,
            // whereas unloading a Unity scene destroys every object in it.
            foreach (var b in MonoBehaviour.live.ToArray()) if (b && b.transform) Object.Destroy(b.transform.root.gameObject);
            MonoBehaviour.coroutines.Clear();
        }
    }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace passed to listeners is always empty, where Unity supplies one.
        /// </summary>
        internal static void Log(string message, LogType type) { var e = logMessageReceived; if (e != null) e(message, "", type); }
    }

    public static class Debug {
        /// <summary>
        /// Messages reach only logMessageReceived listeners; nothing is written to a console or log
        /// file as in Unity.
        /// </summary>
        public static void Log(object message) { Application.Log(Convert.ToString(message), LogType.Log); }
        public static void LogWarning(object message) { Application.Log(Convert.ToString(message), LogType.Warning); }
        public static void LogError(object message) { Application.Log(Convert.ToString(message), LogType.Error); }
    }

    public class Transform : Component {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public override Transform transform { get { return this; } }
        public Transform parent { get { return parentTransform; } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }
        public void SetSiblingIndex(int index) {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }
        public bool IsChildOf(Transform other) {
            for (var t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays) {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = p; rotation = r;
            var ps = newParent == null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }
        public Matrix4x4 localToWorldMatrix {
            get {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 position {
            get { return parentTransform == null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint(value); }
        }
        public Quaternion rotation {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale {
            get {
                var s = localScale; if (parentTransform == null) return s;
                var p = parentTransform.lossyScale; return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
            }
        }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 InverseTransformVector(Vector3 vector) { return worldToLocalMatrix.MultiplyVector(vector); }
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        private readonly bool valid;
        internal Scene(bool valid) { this.valid = valid; }
        public bool IsValid() { return valid; }
    }
}
