// Stand-in for the Unity engine (not the engine itself): the object model, the component
// lifecycle, coroutines, scenes and the frame loop, written from how the scripts use them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string _name;

        public virtual string name { get => _name ?? string.Empty; set => _name = value; }

        static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is not null) Engine.destroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>
        /// The rotation argument is ignored in this stub, while Unity applies it to the copy. Only
        /// the position is set, and that happens after the copy is parented.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, parent);
            var go = copy as GameObject ?? (copy as Component)?.gameObject;
            if (go != null) go.transform.position = position;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects and Components can be copied in this stub, which throws
            // ArgumentException for anything else. Unity's Instantiate also copies other objects,
            // such as ScriptableObjects.
            var sourceObject = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only GameObjects and Components can be instantiated here.");
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            Engine.building++;
            try
            {
                copy = Cloner.CloneTree(sourceObject, map);
                copy.name = sourceObject.name + "(Clone)";
                Cloner.CopyAllFields(map);
                if (parent == null) Engine.roots.Add(copy);
                else copy.transform.SetParent(parent);
            }
            finally
            {
                Engine.building--;
            }
            if (copy.IsLive && copy.activeInHierarchy) Engine.ActivateTree(copy);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool dontDestroy;
        internal bool isPrefab;
        readonly RectTransform _transform;

        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool register)
        {
            this.name = name;
            // Every object gets a RectTransform in this stub, whereas Unity gives a plain
            // GameObject a Transform and only UI objects a RectTransform. A check for
            // RectTransform therefore finds one on any object here.
            _transform = new RectTransform();
            _transform.owner = this;
            components.Add(_transform);
            if (register) Engine.roots.Add(this);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Objects outside any prefab, and not being built, get lifecycle calls.</summary>
        internal bool IsLive => !destroyed && !transform.root.gameObject.isPrefab && Engine.building == 0;

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            if (!IsLive) return;
            if (!wasActive && activeInHierarchy) Engine.ActivateTree(this);
            else if (wasActive && !activeInHierarchy) Engine.DeactivateTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            if (IsLive && activeInHierarchy) Engine.ActivateComponent(component);
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        /// <summary>Self first, then active children, depth first.</summary>
        public T GetComponentInChildren<T>()
        {
            if (!owner.activeSelf) return default;
            var found = owner.GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.children)
            {
                var inChild = child.GetComponentInChildren<T>();
                if (inChild != null) return inChild;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too in this stub, while Unity's GetComponentInParent
            // skips components on inactive objects by default.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform _parent;

        /// <summary>
        /// Position is a plain field in this stub with no link to the hierarchy. Moving a parent
        /// does not move its children, and reparenting never changes it. Unity's position is a
        /// world position derived through the parents.
        /// </summary>
        public Vector3 position;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;

        public void SetParent(Transform newParent)
        {
            if (_parent == newParent) return;
            if (_parent != null) _parent.children.Remove(this);
            else Engine.roots.Remove(gameObject);
            _parent = newParent;
            if (_parent != null) _parent.children.Add(this);
            else if (!gameObject.isPrefab) Engine.roots.Add(gameObject);
        }

        internal void SetParentRaw(Transform newParent)
        {
            _parent = newParent;
            newParent.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Add(this);
        }

        /// <summary>Enumerates a snapshot, so children may be destroyed or added meanwhile.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        /// <summary>
        /// The rect here depends only on sizeDelta around a centred pivot. Unity's rect also
        /// depends on the anchors and the pivot.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal bool awoken, enableCalled, startCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!owner.IsLive || !owner.activeInHierarchy) return;
                if (value) Engine.ActivateComponent(this);
                else if (enableCalled)
                {
                    enableCalled = false;
                    Engine.Call(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enableCalled;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal object waitingFor;
        internal float resumeAt;
        internal int lastFrame;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Something a coroutine can wait on until it is done.</summary>
    public interface IAwaitable
    {
        bool IsDone { get; }
    }

    public class AsyncOperation : YieldInstruction, IAwaitable
    {
        public virtual bool isDone => true;
        bool IAwaitable.IsDone => isDone;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!owner.IsLive || !owner.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { routine = routine, owner = this };
            Engine.coroutines.Add(coroutine);
            Engine.Advance(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Engine.coroutines) if (c.owner == (object)this) c.done = true;
        }

        public static void print(object message) => Debug.Log(message);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// There is no time scale in this stub, so scaled and unscaled time are always equal. In
        /// Unity they differ whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// The frame loop that the player (and the tests) drive: Start, Update, coroutines, then the
    /// end of the frame (destroys, scene loads, input reset).
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int building;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every live root object, kept ones included, in creation order.</summary>
        public static IReadOnlyList<GameObject> Roots => roots.Where(r => !r.destroyed).ToList();

        /// <summary>Runs a scene builder with the lifecycle held back, then wakes what it built.</summary>
        public static void Build(Action builder)
        {
            var before = new HashSet<GameObject>(roots);
            building++;
            try { builder(); }
            finally { building--; }
            foreach (var root in roots.Where(r => !before.Contains(r)).ToList())
            {
                if (root.activeInHierarchy) ActivateTree(root);
            }
        }

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.time += deltaTime;

            RunStarts();
            foreach (var b in LiveBehaviours().Where(b => b.enableCalled && b.startCalled).ToList())
            {
                if (b.enableCalled && !b.destroyed) Call(b, "Update");
            }
            RunStarts();
            foreach (var c in coroutines.ToList())
            {
                if (!c.done && c.lastFrame != Time.frameCount && Ready(c)) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
            EndOfFrame();
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var pending = LiveBehaviours().Where(b => b.enableCalled && !b.startCalled).ToList();
                if (pending.Count == 0) return;
                foreach (var b in pending)
                {
                    if (b.startCalled || !b.enableCalled) continue;
                    b.startCalled = true;
                    var result = Call(b, "Start");
                    if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
            }
        }

        static void EndOfFrame()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToList();
                destroyQueue.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
            Input.Clear();
            SceneManagement.SceneManager.LoadPending();
        }

        /// <summary>Calls OnApplicationQuit everywhere and saves the PlayerPrefs.</summary>
        public static void Quit()
        {
            // Only OnApplicationQuit runs here. Unity follows it with OnDisable and OnDestroy on
            // the objects still alive, which this stub leaves uncalled.
            foreach (var b in LiveBehaviours(includeInactive: true).Where(b => b.awoken).ToList()) Call(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        /// <summary>Destroys every object, with their OnDisable and OnDestroy, and clears the loop.</summary>
        public static void Reset()
        {
            foreach (var root in roots.ToList()) DestroyNow(root);
            roots.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            building = 0;
            Input.Clear();
            SceneManagement.SceneManager.Clear();
            Localization.Settings.LocalizationSettings.Reset();
            EventSystems.EventSystem.current = null;
        }

        internal static void DestroyScene()
        {
            foreach (var root in roots.Where(r => !r.dontDestroy).ToList()) DestroyNow(root);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.IsLive && go.activeInHierarchy) DeactivateTree(go);
                    DestroyTree(go);
                    if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                    roots.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is Behaviour b)
                    {
                        if (b.enableCalled) { b.enableCalled = false; Call(b, "OnDisable"); }
                        if (b.awoken) Call(b, "OnDestroy");
                        if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    }
                    c.destroyed = true;
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToList())
            {
                if (c is Behaviour b && b.awoken) Call(b, "OnDestroy");
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c.destroyed = true;
            }
            go.destroyed = true;
            foreach (var child in go.transform.children.ToList()) DestroyTree(child.gameObject);
        }

        internal static void ActivateTree(GameObject go)
        {
            if (!go.active || go.destroyed) return;
            foreach (var c in go.components.ToList()) ActivateComponent(c);
            foreach (var child in go.transform.children.ToList())
            {
                if (go.activeInHierarchy) ActivateTree(child.gameObject);
            }
        }

        internal static void ActivateComponent(Component c)
        {
            if (c is not Behaviour b || b.destroyed || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.enableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enableCalled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void DeactivateTree(GameObject go)
        {
            foreach (var c in go.components.ToList())
            {
                if (c is Behaviour b && b.enableCalled)
                {
                    b.enableCalled = false;
                    Call(b, "OnDisable");
                }
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in go.transform.children.ToList())
            {
                if (child.gameObject.active) DeactivateTree(child.gameObject);
            }
        }

        internal static IEnumerable<Behaviour> LiveBehaviours(bool includeInactive = false)
        {
            var result = new List<Behaviour>();
            void Walk(GameObject go)
            {
                if (go.destroyed || (!includeInactive && !go.active)) return;
                foreach (var c in go.components) if (c is Behaviour b && !b.destroyed) result.Add(b);
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            foreach (var root in roots.ToList()) Walk(root);
            return result;
        }

        /// <summary>Calls a lifecycle method by name; an exception is logged, as the engine does.</summary>
        internal static object Call(Behaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var t = b.GetType(); t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[key] = info;
            }
            if (info == null) return null;
            try
            {
                return info.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        static bool Ready(Coroutine c)
        {
            switch (c.waitingFor)
            {
                case null: return true;
                case WaitForSeconds _:
                case WaitForSecondsRealtime _: return Time.time >= c.resumeAt;
                case Coroutine inner: return inner.done;
                case IAwaitable awaitable: return awaitable.IsDone;
                default: return true;
            }
        }

        internal static void Advance(Coroutine c)
        {
            c.lastFrame = Time.frameCount;
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                    return;
                }
                c.waitingFor = c.routine.Current;
                if (c.waitingFor is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                if (c.waitingFor is WaitForSecondsRealtime r) c.resumeAt = Time.time + r.seconds;
            }
            catch (Exception e)
            {
                c.done = true;
                Debug.LogException(e);
            }
        }
    }

    /// <summary>Creates prefabs: templates that live outside any scene and get no lifecycle calls.</summary>
    public static class Prefabs
    {
        public static GameObject Create(string name) => new GameObject(name, false) { isPrefab = true };
    }

    /// <summary>Instantiate's deep copy: serialized fields copied, inner references re-pointed.</summary>
    static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, false) { active = source.active, tag = source.tag };
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.owner = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (var child in source.transform.children)
            {
                if (child.destroyed) continue;
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        internal static void CopyAllFields(Dictionary<Object, Object> map)
        {
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component src) CopyFields(src, pair.Value, map, typeof(Component));
            }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Type stopAt)
        {
            for (var t = src.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case UnityEventBase e: return e.CloneFor(map);
            }
            var type = value.GetType();
            if (type.IsValueType) return value;
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = Activator.CreateInstance(type);
                CopyFields(value, copy, map, typeof(object));
                return copy;
            }
            // Any other reference, such as an array (arrays have no parameterless constructor) or
            // a dictionary, ends up shared between the original and the copy. Unity gives the copy
            // its own arrays and leaves types it cannot serialize at the copy's initial value.
            return value;
        }

        internal static Object Remap(Object o, Dictionary<Object, Object> map) => o is not null && map.TryGetValue(o, out var m) ? m : o;
    }
}
