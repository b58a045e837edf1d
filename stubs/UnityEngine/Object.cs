// Stand-in for the Unity engine (assembly UnityEngine): the object model. Objects, game objects,
// components and behaviours with Unity's lifecycle (Awake/OnEnable on AddComponent, Start before
// the first Update, Update and LateUpdate each frame, Destroy deferred to the frame's end with an
// optional delay, OnDisable/OnDestroy), and a destroyed object that compares equal to null.
// EngineLoop.RunFrame is the host's call that runs one frame. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        internal bool destroyed;
        private string objName;

        public virtual string name { get => objName; set => objName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        internal void Renew() => id = ++nextId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object
        {
            // For a game object or a component, the copy keeps the original's name. Unity appends
            // "(Clone)" to the name of an instantiated object.
            if (original is GameObject go) return (T)(Object)go.Clone(null);
            if (original is Component c) return (T)(Object)c.gameObject.Clone(null).GetComponent(c.GetType());
            // This copy keeps the original's instance ID because Renew is not called, so
            // GetInstanceID and GetHashCode match the original's. Unity gives every instantiated
            // object a new ID.
            return (T)original.MemberwiseClone();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.all)
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (typeof(GameObject) == typeof(T)) { found.Add((T)(Object)go); continue; }
                foreach (Component c in go.components)
                    if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        /// <summary>
        /// Only the name is returned, or the type name when the name is null. Unity's ToString
        /// gives the name followed by the type in parentheses.
        /// </summary>
        public override string ToString() => name ?? GetType().Name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            all.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            Component c = AddComponentInternal(type);
            if (activeInHierarchy) EngineLoop.Awaken(c);
            return c;
        }

        private Component AddComponentInternal(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Inactive objects in the parent chain are searched too. Unity's GetComponentInParent
        /// without arguments returns only components on active game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is not null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            bool after = activeInHierarchy;
            if (before != after) EngineLoop.ActiveChanged(this, after);
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in components.ToArray())
                if (!c.destroyed) c.Dispose(wasActive);
            destroyed = true;
            transform.parent?.children.Remove(transform);
            all.Remove(this);
        }

        /// <summary>A copy of this object and its children: each component's fields are copied, and
        /// references into the copied hierarchy are pointed at the copies, as Instantiate does.</summary>
        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneInto(parent, map);
            foreach (Object o in map.Values)
                if (o is Component c) Remap(c, map);
            if (copy.activeInHierarchy)
                foreach (Object o in map.Values)
                    if (o is Component c && c is not Transform) EngineLoop.Awaken(c);
            return copy;
        }

        private GameObject CloneInto(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)MemberwiseClone();
            copy.Renew();
            typeof(GameObject).GetField(nameof(components), BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(copy, new List<Component>());
            map[this] = copy;
            all.Add(copy);
            foreach (Component c in components)
            {
                var cc = (Component)c.CopyFields();
                cc.Renew();
                cc.owner = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            Transform t = copy.transform;
            t.children = new List<Transform>();
            t.parentValue = parent;
            parent?.children.Add(t);
            foreach (Transform child in transform.children) child.gameObject.CloneInto(t, map);
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.Name == nameof(Transform.parentValue)) continue;
                    if (f.GetValue(c) is Object v && map.TryGetValue(v, out Object to)) f.SetValue(c, to);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal object CopyFields() => MemberwiseClone();

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole game object. Unity refuses to destroy
            // a Transform, logs an error and leaves the object in place.
            if (this is Transform) { owner.DestroyNow(); return; }
            Dispose(owner.activeInHierarchy);
            owner.components.Remove(this);
        }

        internal void Dispose(bool wasActive)
        {
            if (this is Behaviour b && wasActive && b.enabled && b.awoken) EngineLoop.Send(this, "OnDisable");
            if (this is MonoBehaviour mb && mb.awoken) EngineLoop.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (awoken && owner.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledValue && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Adding a component with this adds the required one first, if the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// This takes one type only. Unity's attribute also has constructors that take two or three
        /// types.
        /// </summary>
        public RequireComponent(Type type) { this.type = type; }
        public Type type { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every message the engine logs, errors and scripts' exceptions among them.</summary>
        public static event LogCallback logMessageReceived;

        internal static void Log(string message, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? message : type + ": " + message);
            logMessageReceived?.Invoke(message, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace, LogType.Exception);
    }

    /// <summary>
    /// Not Unity's API: the host's handle on the engine's player loop. RunFrame runs one frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Behaviour> pendingStart = new List<Behaviour>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awaken(Component c)
        {
            if (c is not Behaviour b || b.awoken) return;
            b.awoken = true;
            Send(c, "Awake");
            if (c.destroyed) return;
            if (b.enabled) Send(c, "OnEnable");
            pendingStart.Add(b);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c is not Behaviour b) continue;
                if (!b.awoken) { if (active) Awaken(c); }
                else if (b.enabled) Send(c, active ? "OnEnable" : "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroy.Add((obj, Time.time + delay));

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            // A message method that returns IEnumerator is only called, and the enumerator it
            // returns is dropped, so its body never runs. Unity runs a Start written this way as a
            // coroutine.
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs one frame of deltaTime seconds: Start, Update, LateUpdate, then the destroys that are due.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var starting = pendingStart.ToArray();
            pendingStart.Clear();
            foreach (Behaviour b in starting)
                if (!b.destroyed && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
                else if (!b.destroyed) pendingStart.Add(b);
            ForEachLive("Update");
            ForEachLive("LateUpdate");
            for (int i = 0; i < pendingDestroy.Count; i++)
            {
                if (pendingDestroy[i].at > Time.time + 1e-5f) continue;
                Object o = pendingDestroy[i].obj;
                pendingDestroy.RemoveAt(i--);
                if (!o.destroyed) o.DestroyNow();
            }
        }

        private static void ForEachLive(string message)
        {
            var live = new List<Behaviour>();
            foreach (GameObject go in GameObject.all.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is MonoBehaviour b && b.started && b.enabled) live.Add(b);
            // Scripts with a later execution order run after the others.
            foreach (Behaviour b in live.OrderBy(b => Order(b.GetType())))
                if (!b.destroyed && b.isActiveAndEnabled) Send(b, message);
        }

        private static int Order(Type t)
            => t.GetCustomAttributes(typeof(DefaultExecutionOrder), true) is DefaultExecutionOrder[] o && o.Length > 0 ? o[0].order : 0;
    }
}
