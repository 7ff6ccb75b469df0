// Stand-in for Unity's UnityEngine core: objects, components, transforms and the value types the mod
// uses. No renderer: these hold state as Unity would, so the mod's code runs and tests can read it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        public string name { get; set; }
        /// <summary>
        /// Destruction happens at once here, including OnDisable and removal from Live, while
        /// Unity's Destroy takes effect at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is GameObject go) go.Destroyed(); else if (obj is Component c) c.gameObject?.RemoveComponent(c); }
        /// <summary>
        /// Does nothing here; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>Copies a GameObject (or the GameObject of a component) with its components and children under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return go.Clone(parent) as T;
            var c = (Component)(Object)original;
            GameObject copy = c.gameObject.Clone(parent);
            return copy.Components[c.gameObject.IndexOf(c)] as T;
        }
    }

    public partial class GameObject : Object
    {
        static readonly List<GameObject> live = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool active = true;
        bool destroyed;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            live.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        GameObject(string name, bool active) { this.name = name; this.active = active; live.Add(this); }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            // Only OnDisable is sent here; turning an object on sends no OnEnable, which Unity
            // does send.
            if (was && !activeInHierarchy) SendInTree("OnDisable");
        }
        public IReadOnlyList<Component> Components => components;

        /// <summary>Host side: every GameObject created and not destroyed.</summary>
        public static IReadOnlyList<GameObject> Live => live;
        /// <summary>Host side: calls the named parameterless message on every enabled MonoBehaviour of every active GameObject.
        /// As in Unity, an exception from a script is logged (Debug.LogException) and the others still run.</summary>
        public static void SendToAll(string message)
        {
            foreach (GameObject go in live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour mb && mb.enabled && mb.gameObject == go)
                        try { mb.Send(message); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            if (c is Transform t) transform = t;
            components.Add(c);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake runs here, even on an inactive object; Unity also sends OnEnable and
            // later Start, and holds Awake back until the object is active.
            c.SendAwake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }

        internal int IndexOf(Component c) => components.IndexOf(c);
        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb && mb.enabled && activeInHierarchy) mb.Send("OnDisable");
            components.Remove(c);
            c.gameObject = null;
        }
        internal void Destroyed()
        {
            if (destroyed) return;
            // No OnDestroy is sent, as Unity would send, and an object that is already inactive
            // gets no message at all.
            if (activeInHierarchy) SendInTree("OnDisable");
            destroyed = true;
            live.Remove(this);
            transform.SetParent(null);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Destroyed();
        }

        void SendInTree(string message)
        {
            foreach (Component c in components.ToArray()) if (c is MonoBehaviour mb && mb.enabled) mb.Send(message);
            foreach (Transform child in transform.Children.ToArray()) if (child.gameObject.active) child.gameObject.SendInTree(message);
        }

        internal GameObject Clone(Transform parent)
        {
            Transform[] kids = transform.Children.ToArray();
            // The copy keeps the original's name; Unity appends "(Clone)" to the name of the
            // instantiated root.
            var go = new GameObject(name, active);
            foreach (Component c in components) go.Attach(c.Copy());
            go.transform.Reset();
            go.transform.SetParent(parent, false);
            foreach (Transform child in kids) child.gameObject.Clone(go.transform);
            foreach (Component c in go.components.ToArray()) c.SendAwake();
            return go;
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal void SendAwake() { if (this is MonoBehaviour mb) mb.Send("Awake"); }
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        /// <summary>Calls a Unity message (a parameterless method of any access, declared here or on a base class) if the script has one.</summary>
        internal void Send(string message)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    public partial class Transform : Component
    {
        List<Transform> children = new List<Transform>();
        Transform parentT;
        internal List<Transform> Children => children;
        internal void Reset() { children = new List<Transform>(); parentT = null; }

        public Transform parent { get => parentT; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p) => SetParent(p, true);
        /// <summary>
        /// worldPositionStays is ignored: local position, rotation and scale stay as they are,
        /// while Unity with true changes them so the world pose stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Max(0, Math.Min(index, parentT.children.Count)), this);
        }
        /// <summary>Finds a descendant by a slash-separated path of names, or null.</summary>
        public Transform Find(string path)
        {
            Transform cur = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>Where this transform's origin sits in its parent's space (a RectTransform places it from its anchors).</summary>
        internal virtual Vector3 Origin => localPosition;
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 s = localScale;
            Vector3 q = localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z) + Origin;
            return parentT == null ? q : parentT.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            Vector3 s = localScale, q = Quaternion.Inverse(localRotation) * (p - Origin);
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
    }
}
