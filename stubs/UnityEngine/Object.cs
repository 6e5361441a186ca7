// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour and MonoBehaviour: plain managed
// objects with the engine's lifecycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable,
// OnDestroy), its destroyed-object null semantics, DontDestroyOnLoad and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _instanceId = Interlocked.Increment(ref _nextId);
        internal bool IsDestroyed;
        /// <summary>Objects passed to Destroy, destroyed at the end of the current phase.</summary>
        internal static readonly List<Object> PendingDestroy = new();

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => _instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj)
        {
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        /// <summary>
        /// The delay is ignored in this stub: the object is queued just as Destroy queues it and
        /// goes at the end of the current phase, whereas Unity destroys it only after the given
        /// number of seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyNow(); break;
                case Component c: c.DestroyNow(); break;
                default: obj.IsDestroyed = true; break;
            }
        }

        /// <summary>Destroys what Destroy queued; the engine calls it after each phase of a frame.</summary>
        internal static void ProcessPendingDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) DestroyImmediate(o);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.Persistent = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects and components can be cloned in this stub, and any other Object,
            // such as a Material, throws ArgumentException; Unity's Instantiate copies any
            // UnityEngine.Object.
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject
                           ?? throw new ArgumentException("Only GameObjects and components can be instantiated");
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            GameObject.RemapReferences(map);
            clone.ActivateTree();
            return (T)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// The sort mode is ignored here: results come in the order of GameObject.All and then each
        /// object's component list, while Unity sorts them by instance ID when InstanceID is asked
        /// for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.Components)
                    if (c is T t && (c is not Behaviour b || b.enabled)) result.Add(t);
            }
            return result.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, in creation order.</summary>
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        internal bool Persistent;
        private bool _activeSelf = true;

        public Transform transform { get; internal set; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        private GameObject(string name, bool rect) : this(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !IsDestroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            OnHierarchyActiveChanged(was);
        }

        /// <summary>Sends OnEnable/OnDisable through the subtree when its active state flipped.</summary>
        internal void OnHierarchyActiveChanged(bool wasActive)
        {
            bool now = activeInHierarchy;
            if (now == wasActive) return;
            if (now) ActivateTree();
            else DeactivateTree();
        }

        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.OnBecameActive();
            foreach (var child in transform.Children.ToArray()) child.gameObject.ActivateTree();
        }

        private void DeactivateTree()
        {
            foreach (var c in Components.ToArray())
                if (c is MonoBehaviour mb) mb.OnBecameInactive();
            foreach (var child in transform.Children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.DeactivateTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rt = new RectTransform();
                rt.Attach(this);
                rt.TakeHierarchyFrom(transform);
                Components[Components.IndexOf(transform)] = rt;
                transform = rt;
                return rt;
            }

            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.Type) == null) AddComponent(required.Type);
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.OnBecameActive();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => (c as Object));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
                if (c is T t && c) list.Add(t);
            foreach (var child in go.transform.Children) Collect(child.gameObject, list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Finds an active object by name, or by a path of names ("A/B/C"); a path that starts with
        /// '/' must begin at a root object.
        /// </summary>
        public static GameObject Find(string name)
        {
            var parts = name.Split('/', 2);
            bool rootOnly = parts[0].Length == 0;
            if (rootOnly) parts = parts[1].Split('/', 2);
            foreach (var go in All.ToArray())
            {
                if (!go || go.name != parts[0] || !go.activeInHierarchy || (rootOnly && go.transform.parent != null)) continue;
                if (parts.Length == 1) return go;
                var t = go.transform.Find(parts[1]);
                if (t && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        internal void DestroyNow()
        {
            if (IsDestroyed) return;
            bool was = activeInHierarchy;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            if (was) DeactivateTree();
            foreach (var c in Components.ToArray()) c.DestroyNow(fromGameObject: true);
            transform.SetParent(null, false);
            IsDestroyed = true;
            All.Remove(this);
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.transform is RectTransform) { layer = source.layer, tag = source.tag };
            clone._activeSelf = source._activeSelf;
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyLocalState(source.transform);
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                var copy = c.CloneFor(clone);
                clone.Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.Children)
                CloneHierarchy(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }

        /// <summary>Points fields of the clones that referred into the original tree at the copies.</summary>
        internal static void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (var copy in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(copy) is Object o && map.TryGetValue(o, out var mapped))
                            f.SetValue(copy, mapped);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        /// <summary>
        /// Read-only in this stub, unlike Unity, where Component.tag can also be set and writes the
        /// GameObject's tag.
        /// </summary>
        public string tag => _gameObject?.tag;

        internal virtual void Attach(GameObject go)
        {
            _gameObject = go;
            // The name is copied once, when the component is attached, so renaming the GameObject
            // later leaves this component's name as it was; in Unity a component's name is always
            // its GameObject's name, and setting either renames both.
            name = go.name;
        }

        internal Component CloneFor(GameObject go)
        {
            var copy = (Component)MemberwiseClone();
            copy.Reset();
            copy.Attach(go);
            return copy;
        }

        /// <summary>Clears the per-instance engine state of a memberwise copy.</summary>
        internal virtual void Reset() { IsDestroyed = false; }

        internal virtual void DestroyNow(bool fromGameObject = false)
        {
            if (IsDestroyed) return;
            if (!fromGameObject && this is Transform)
            {
                _gameObject.DestroyNow();
                return;
            }
            if (this is MonoBehaviour mb) mb.OnDestroyed();
            IsDestroyed = true;
            _gameObject.Components.Remove(this);
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) mb.OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject && gameObject.activeInHierarchy;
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
        public RequireComponent(Type type) { Type = type; }
        public Type Type { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Every live behaviour, in creation order; the engine updates them each frame.</summary>
        internal static readonly List<MonoBehaviour> Live = new();
        private static long _sequence;
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new();

        internal long Sequence;
        internal bool Awoken, Started, Enabled;
        private CancellationTokenSource _destroyCts;

        public bool useGUILayout { get; set; } = true;

        public CancellationToken destroyCancellationToken => (_destroyCts ??= new CancellationTokenSource()).Token;

        internal int ExecutionOrder => GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        internal override void Reset()
        {
            base.Reset();
            Awoken = Started = Enabled = false;
            _destroyCts = null;
        }

        internal void OnBecameActive()
        {
            if (!Awoken)
            {
                Awoken = true;
                Sequence = ++_sequence;
                Live.Add(this);
                SendMessageNow("Awake");
                if (IsDestroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabled && !Enabled)
            {
                Enabled = true;
                SendMessageNow("OnEnable");
            }
        }

        internal void OnBecameInactive()
        {
            Coroutines.StopAll(this);
            if (Enabled)
            {
                Enabled = false;
                SendMessageNow("OnDisable");
            }
        }

        internal void OnEnabledChanged()
        {
            if (!gameObject || !gameObject.activeInHierarchy) return;
            if (enabled) OnBecameActive();
            else if (Enabled)
            {
                Enabled = false;
                SendMessageNow("OnDisable");
            }
        }

        internal void OnDestroyed()
        {
            if (gameObject.activeInHierarchy) OnBecameInactive();
            Coroutines.StopAll(this);
            if (Awoken) SendMessageNow("OnDestroy");
            _destroyCts?.Cancel();
            Live.Remove(this);
        }

        /// <summary>Calls a message method such as Update; an exception is logged, as the engine does.</summary>
        internal void SendMessageNow(string message, params object[] args)
        {
            var m = FindMessage(GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                m.Invoke(this, args.Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message, int parameterCount = 0)
        {
            lock (MessageCache)
            {
                if (MessageCache.TryGetValue((type, message), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == parameterCount);
                return MessageCache[(type, message)] = found;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
