// Stand-in for the Unity engine's object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour, attributes), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 4, HideAndDontSave = 7 }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        internal readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        internal static bool Dead(Object o) => (object)o == null || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => Dead(this) ? "null" : $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// Without a delay the object reads as null at once, while Unity keeps it non-null until
        /// the end of the frame. Removal from the scene and OnDestroy here wait for World.Flush.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            if (t > 0f) World.delayed.Add((obj, Time.time + t));
            else World.MarkDestroyed(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            World.MarkDestroyed(obj);
            World.Flush();
        }
        /// <summary>
        /// Does nothing in this stub, where Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            (T)World.Find(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => World.Find(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            World.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => World.Find(type, includeInactive).ToArray();
    }

    // The scene: every live GameObject in creation order, and objects awaiting removal.
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        internal static readonly List<(Object obj, float time)> delayed = new List<(Object, float)>();
        [ThreadStatic] internal static GameObject constructing;

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static void MarkDestroyed(Object o)
        {
            // A Transform is skipped here silently, while Unity refuses to destroy it and logs an
            // error.
            if (Object.Dead(o) || o is Transform) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) MarkDestroyed(child.gameObject);
                foreach (var c in go.components)
                    if (!c.destroyed) { c.destroyed = true; pending.Add(c); }
            }
            o.destroyed = true;
            pending.Add(o);
        }

        // Removes the objects destroyed so far, calling OnDestroy on the behaviours.
        internal static void Flush()
        {
            for (int i = delayed.Count - 1; i >= 0; i--)
                if (delayed[i].time <= Time.time) { var d = delayed[i].obj; delayed.RemoveAt(i); MarkDestroyed(d); }
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var o in batch.OfType<Component>())
                {
                    if (o is MonoBehaviour mb) Messages.Call(mb, "OnDestroy");
                    o.gameObject?.components.Remove(o);
                }
                foreach (var go in batch.OfType<GameObject>())
                {
                    go.transform.DetachFromParent();
                    objects.Remove(go);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            World.objects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>
        /// Only flips the flag, and unlike Unity no OnEnable or OnDisable reaches the behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public bool CompareTag(string t) => tag == t;

        Component Attach(Type t)
        {
            var prev = World.constructing;
            World.constructing = this;
            try
            {
                var c = (Component)Activator.CreateInstance(t, true);
                c.go = this;
                components.Add(c);
                return c;
            }
            finally { World.constructing = prev; }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            if (Dead(this)) return null;
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var c = Attach(t);
            // Awake runs here even when the object is inactive, and no OnEnable follows. Unity
            // holds Awake back until the object is active.
            if (c is MonoBehaviour mb) Messages.Call(mb, "Awake");
            return c;
        }

        IEnumerable<Component> Live => components.Where(c => !c.destroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);
        public Component GetComponent(string type) =>
            Live.FirstOrDefault(c => c.GetType().Name == type || c.GetType().FullName == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => Live.Where(type.IsInstanceOfType).ToArray();

        IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in Live.ToArray()) yield return c;
            foreach (var child in transform.children.ToArray())
                foreach (var c in child.gameObject.InChildren(includeInactive)) yield return c;
        }
        IEnumerable<Component> InParent(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.Live.ToArray()) yield return c;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            InChildren(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren(includeInactive).OfType<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            InChildren(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) => InParent(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) =>
            InParent(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => InParent(includeInactive).OfType<T>().ToArray();

        public void SendMessage(string methodName) => Send(methodName, false, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => Send(methodName, true, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => Send(methodName, false, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => Send(methodName, true, value, options);

        void Send(string methodName, bool hasArg, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var mb in Live.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo m = hasArg ? Messages.Find(mb.GetType(), methodName, 1) : null;
                object[] args = null;
                if (m != null) args = new[] { Messages.Convert(value, m.GetParameters()[0].ParameterType) };
                else m = Messages.Find(mb.GetType(), methodName, 0);
                if (m == null) continue;
                received = true;
                Messages.Invoke(mb, m, args);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        /// <summary>
        /// Matches the exact name only, while Unity also accepts a slash-separated path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            World.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);
        public static GameObject FindGameObjectWithTag(string tag) =>
            World.objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.tag == tag);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            World.objects.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();
    }

    public class Component : Object
    {
        internal GameObject go;
        public Component() { go = World.constructing; }

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public bool CompareTag(string t) => go.CompareTag(t);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public Component GetComponent(string type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public Component[] GetComponents(Type type) => go.GetComponents(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => go.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => go.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => go.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName) => go.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => go.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => go.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => go.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public static void print(object message) => Debug.Log(message);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : Attribute { public readonly float height; public SpaceAttribute(float height = 8f) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
}
