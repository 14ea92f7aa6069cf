// Stand-in for the Unity engine's object model (UnityEngine): objects and Unity's null rule,
// GameObjects, components, the MonoBehaviour lifecycle, transforms, Instantiate and Destroy, time,
// input, resources, coroutines and events. Not the real engine: one static world that
// StandInEngine steps frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity numbers these flags otherwise (DontUnloadUnusedAsset 32, DontSave 52, HideAndDontSave
    /// 61) and also has HideInInspector, DontSaveInEditor, NotEditable and DontSaveInBuild, so a
    /// cast of these values to or from int differs from Unity's.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 2, DontUnloadUnusedAsset = 4, HideAndDontSave = 7 }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        // Unity's null rule: a destroyed object equals null and is false.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !this;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o) => StandInEngine.DestroyLater(o);
        public static void DestroyImmediate(Object o) => StandInEngine.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject copy = StandInEngine.Clone(GameObjectOf(original));
            copy.transform.SetParent(parent, false);
            return StandInEngine.Wake(copy, original);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = StandInEngine.Clone(GameObjectOf(original));
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return StandInEngine.Wake(copy, original);
        }

        /// <summary>
        /// Only GameObjects and components can be copied: any other Object, such as a
        /// ScriptableObject, throws InvalidCastException here, while Unity's Instantiate clones it.
        /// </summary>
        private static GameObject GameObjectOf(Object o) => o as GameObject ?? ((Component)o).gameObject;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            StandInEngine.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            StandInEngine.Refresh(this);
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour mb) StandInEngine.behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// There is no [RequireComponent] or [DisallowMultipleComponent] handling: Unity adds
        /// required components and refuses a second Transform, while here the given type is created
        /// and attached as it stands.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            StandInEngine.Refresh(this);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && c) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
                if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components)
                if (c is T x && c) found.Add(x);
            foreach (Transform child in t.children.ToArray())
                Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        // Lifecycle bookkeeping, kept here so that Instantiate never copies it.
        internal bool awoken, started, onEnabled;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (go != null) StandInEngine.Refresh(go);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this, routine = routine };
            StandInEngine.coroutines.Add(c);
            StandInEngine.Advance(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object; Unity's CreateInstance also sends Awake and OnEnable,
        /// which never run here.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Transform : Component, IEnumerable
    {
        private Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.position + parentT.rotation * Vector3.Scale(parentT.lossyScale, localPosition);
            set
            {
                if (parentT == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parentT.rotation) * (value - parentT.position);
                Vector3 s = parentT.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; Unity also changes localScale so that the world
            // scale stays the same.
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            StandInEngine.Refresh(gameObject);
        }

        internal void Link(Transform newParent)
        {
            parentT = newParent;
            newParent.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    /// <summary>
    /// These are only some of Unity's keys, numbered in order from None = 0. Unity's values follow
    /// ASCII where they can (Backspace 8, Space 32, A 97), so a cast to or from int gives other
    /// numbers here.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Insert, Delete, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object =>
            assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    /// <summary>
    /// The stand-in engine's world: every live GameObject and MonoBehaviour, the frame step, the
    /// lifecycle calls, the end-of-frame destroys and the coroutines.
    /// </summary>
    public static class StandInEngine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedTime;

        /// <summary>Drops every object without callbacks and clears the engine; the clock runs on.</summary>
        public static void Reset()
        {
            foreach (GameObject g in objects)
            {
                g.destroyed = true;
                foreach (Component c in g.components) c.destroyed = true;
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            pressed.Clear();
            Input.down.Clear();
            Resources.assets.Clear();
        }

        /// <summary>Holds the key down during the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);

        /// <summary>Runs frames at 60 a second for the given time.</summary>
        public static void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds * 60f); i > 0; i--) Step();
        }

        /// <summary>One frame: clock, Start, FixedUpdate, Update, coroutines, LateUpdate, destroys.</summary>
        public static void Step()
        {
            float dt = 1f / 60f;
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.down.UnionWith(pressed);
            pressed.Clear();

            foreach (MonoBehaviour b in Live())
                if (!b.started)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            // Time.time and Time.deltaTime keep their frame values during FixedUpdate here, while
            // Unity reports the fixed-step time and fixedDeltaTime there.
            for (fixedTime += dt; fixedTime >= Time.fixedDeltaTime; fixedTime -= Time.fixedDeltaTime)
                foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "FixedUpdate");
            foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "Update");
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.done && Time.time >= c.resumeAt) Advance(c);
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in Live()) if (b.started) Send(b, "LateUpdate");

            Object[] doomed = destroyQueue.ToArray();
            destroyQueue.Clear();
            foreach (Object o in doomed) DestroyNow(o);
            Input.down.Clear();
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b && b.enabled && b.awoken && b.gameObject.activeInHierarchy) yield return b;
        }

        internal static void Advance(Coroutine c)
        {
            // A coroutine stops with its object's deactivation or destruction, as in the engine.
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            }
            catch (Exception e)
            {
                c.done = true;
                Console.WriteLine("[Error:Unity] " + e);
                return;
            }
            // Any yield other than WaitForSeconds, such as a Coroutine or a nested IEnumerator,
            // waits one frame here; Unity waits for that coroutine or enumerator to finish.
            c.resumeAt = c.routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
        }

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                // A Start declared as IEnumerator only returns its enumerator here, and that
                // enumerator is dropped, so none of its body runs; Unity runs such a Start as a
                // coroutine.
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a message and carries on.
                Console.WriteLine("[Error:Unity] " + e.InnerException);
            }
        }

        /// <summary>
        /// Brings every MonoBehaviour under root in line with its object's state: Awake once its
        /// object is active in the hierarchy, OnEnable and OnDisable as it turns on and off.
        /// </summary>
        internal static void Refresh(GameObject root)
        {
            List<MonoBehaviour> all = new List<MonoBehaviour>();
            Gather(root.transform, all);
            foreach (MonoBehaviour b in all)
            {
                if (!b || b.go == null) continue;
                bool active = b.gameObject.activeInHierarchy;
                if (active && !b.awoken)
                {
                    b.awoken = true;
                    Send(b, "Awake");
                }
                bool on = b && active && b.enabled;
                if (on && !b.onEnabled)
                {
                    b.onEnabled = true;
                    Send(b, "OnEnable");
                }
                else if (!on && b.onEnabled && !b.destroyed)
                {
                    b.onEnabled = false;
                    Send(b, "OnDisable");
                }
            }
        }

        private static void Gather(Transform t, List<MonoBehaviour> into)
        {
            foreach (Component c in t.gameObject.components.ToArray())
                if (c is MonoBehaviour b) into.Add(b);
            foreach (Transform child in t.children.ToArray()) Gather(child, into);
        }

        internal static void DestroyLater(Object o)
        {
            if (o && !destroyQueue.Contains(o)) destroyQueue.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in g.components.ToArray())
                    if (!(c is Transform)) DestroyNow(c);
                g.transform.parent?.children.Remove(g.transform);
                objects.Remove(g);
                g.destroyed = g.transform.destroyed = true;
            }
            else if (o is Component c)
            {
                // Unity refuses to destroy a Transform and logs an error; here the whole
                // GameObject is destroyed instead.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is MonoBehaviour b)
                {
                    if (b.onEnabled) { b.onEnabled = false; Send(b, "OnDisable"); }
                    if (b.awoken) Send(b, "OnDestroy");
                    behaviours.Remove(b);
                }
                c.go.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        /// <summary>
        /// Copies the hierarchy under original, each component with its fields; a field that points
        /// inside the copied hierarchy points at the copy. Nothing wakes until Wake.
        /// </summary>
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CloneTree(original, null, map);
            // Every instance field of the component's own types is copied, private ones included;
            // Unity's clone copies only serialized fields and leaves the rest at their initial
            // values.
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from && !(from is Transform))
                    for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                            BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            f.SetValue(pair.Value, Remap(f.GetValue(from), map));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer, hideFlags = original.hideFlags };
            copy.SetActive(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            Transform from = original.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            // Linked by hand: the copy stays asleep until the whole tree exists.
            if (parent != null) to.Link(parent);
            foreach (Component c in original.components)
                if (!(c is Transform))
                {
                    Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.Attach(n);
                    map[c] = n;
                }
            foreach (Transform child in from.children) CloneTree(child.gameObject, to, map);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Events.UnityEvent _:
                    // Listeners added at run time are not part of the copy.
                    return new Events.UnityEvent();
                case Array a:
                    Array arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                // Other references, such as a Dictionary or a plain class instance, end up shared
                // by the original and the copy, while Unity's clone copies serializable classes by
                // value.
                default:
                    return value;
            }
        }

        internal static T Wake<T>(GameObject copy, T original) where T : Object
        {
            Refresh(copy);
            if (original is GameObject) return copy as T;
            // This returns the first T on the copy's root, which is not the clone of the original
            // when the root holds several components of that type; Unity returns the clone of that
            // exact component.
            return copy.GetComponent<T>();
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction a in listeners.ToArray()) a();
        }
    }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier;
        public static Locale CreateLocale(string code) => new Locale { Identifier = new LocaleIdentifier { Code = code } };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
